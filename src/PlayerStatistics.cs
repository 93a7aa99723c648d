using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using WattleScript.Interpreter;

/// <summary>
/// Holds one value per STATISTIC, typed by _statisticDataTypes, and persists them through Easy Save
/// under the single key "statistics".
/// </summary>
public class PlayerStatistics : MonoBehaviour
{
    #region Serializable Methods

    /// <summary>
    /// Initializes the statistics, loading saved values and adding default values for missing statistics.
    /// </summary>
    public void InitStatistics(bool clearExistingStatistics = false)
    {
        // Make sure the previous stats are removed or not saved at all
        if (clearExistingStatistics)
        {
            // Clearing skips the load, so the loop below refills every statistic with its default
            // and the saved values are ignored until the next save overwrites them.
            statistics.Clear();
        }
        else if (ES3.KeyExists("statistics", GameHandler.INSTANCE.e3Settings) && !clearExistingStatistics)
        {
            // Loaded with string keys because the save holds enum names, not numeric values, so
            // renumbering the enum does not shift saved values.
            Dictionary<string, object> loadedStatistics =
                ES3.Load<Dictionary<string, object>>("statistics", GameHandler.INSTANCE.e3Settings);

            // This replaces the dictionary instead of merging, so any statistic absent from the
            // save is left for the loop below to fill.
            statistics = ConvertFromSerializable(loadedStatistics);
        }

        // Every statistic with a declared type ends up with a value, so later lookups by indexer
        // do not throw for these keys; a statistic missing from _statisticDataTypes gets no entry.
        foreach (var key in _statisticDataTypes.Keys)
        {
            if (!statistics.TryGetValue(key, out _))
            {
                Type statType = _statisticDataTypes[key];

                // Any declared type other than int, float or bool falls through to null, which
                // GetStatistic reports as Nil.
                object defaultValue = statType switch
                {
                    Type t when t == typeof(int) => 0,
                    Type t when t == typeof(float) => 0f,
                    Type t when t == typeof(bool) => false,
                    _ => null
                };

                // FASTEST_WIN is kept as a low score, so it starts at float.MaxValue; any first
                // finish time, for example 312.5, is below it and replaces it. A zero default
                // could never be beaten.
                if (key == STATISTIC.FASTEST_WIN)
                {
                    defaultValue = float.MaxValue;
                }

                // Only missing keys are written here, so values loaded from the save are never
                // reset.
                statistics[key] = defaultValue;

                if (_verbose)
                {
                    ADVRLogger.LogWarning("PlayerStats",
                        $"Loaded existing statistics dict from save but {key} was missing. Added {key} with {defaultValue}");
                }
            }
        }
    }

    /// <summary>
    /// Converts the statistics dictionary with enum keys to a serializable format
    /// </summary>
    /// <param name="statistics">The statistics dictionary with enum keys</param>
    /// <returns>A dictionary with string keys that can be serialized</returns>
    public static Dictionary<string, object> ConvertToSerializable(Dictionary<STATISTIC, object> statistics)
    {
        // Enum names become the keys, for example STATISTIC.CHESTS_OPENED is stored as
        // "CHESTS_OPENED", so renaming a member orphans its saved value.
        var serializable = new Dictionary<string, object>();

        foreach (var entry in statistics)
        {
            serializable[entry.Key.ToString()] = entry.Value;
        }

        return serializable;
    }

    /// <summary>
    /// Converts the serialized statistics dictionary back to the original format with enum keys
    /// </summary>
    /// <param name="serializedStatistics">The serialized dictionary with string keys</param>
    /// <returns>A dictionary with STATISTIC enum keys</returns>
    public static Dictionary<STATISTIC, object> ConvertFromSerializable(Dictionary<string, object> serializedStatistics)
    {
        var result = new Dictionary<STATISTIC, object>();

        // Entries whose name no longer matches an enum member are dropped with a warning rather
        // than failing the load; the next save then leaves them out.
        foreach (var entry in serializedStatistics)
        {
            STATISTIC key;
            // Enum.TryParse also accepts numeric strings such as "5", so a numeric key maps to
            // whichever member holds that number.
            if (Enum.TryParse(entry.Key, out key))
            {
                result[key] = entry.Value;
            }
            else
            {
                Debug.LogWarning($"Failed to parse {entry.Key} to Statistic enum.");
            }
        }

        return result;
    }

    /// <summary>
    /// Writes the whole dictionary, so a cleared dictionary that is then saved replaces all stored
    /// values.
    /// </summary>
    public void SaveStatistics()
    {
        // Create serializable version before saving
        Dictionary<string, object> serializableStats = ConvertToSerializable(statistics);
        ES3.Save("statistics", serializableStats, GameHandler.INSTANCE.e3Settings);
    }

    /// <summary>
    /// Increases an integer statistic by a specified value.
    /// </summary>
    /// <param name="statistic">The statistic to update.</param>
    /// <param name="value">The value to add to the current statistic.</param>
    public void IncreasePlayerStatistic(STATISTIC statistic, int value = 1)
    {
        // The indexer throws KeyNotFoundException if the statistic has no entry, which happens
        // only when InitStatistics has not run or the statistic has no declared type.
        if (statistics[statistic] is int)
        {
            // Plain int addition is unchecked, so a total past int.MaxValue wraps to a negative
            // number. A negative value decreases the statistic.
            statistics[statistic] = (int)statistics[statistic] + value;
            // Listeners are told only after the stored value has changed.
            StatisticUpdated?.Invoke(statistic);

            if (_verbose)
            {
                ADVRLogger.Log("Statistics", $"Increased stat {statistic.ToString()} by {value}");
            }
        }
        else
        {
            ADVRLogger.LogError("Statistics",
                $"Called IncreasePlayerStatistic() of {statistic.ToString()} with wrong value type. Called with int, but statistic has type: {_statisticDataTypes[statistic].ToString()}");
        }
    }

    /// Updates an integer statistic if the new value is higher than the existing one.
    /// <param name="statistic">The statistic to potentially update.</param>
    /// <param name="value">The new value to compare against and potentially set.</param>
    /// <param name="setHighScore">Determines whether to set the value as high or low score. Default is high score</param>
    public void SetHighLowScore(STATISTIC statistic, int value, bool setHighScore = true)
    {
        // Only a strict improvement stores the value and raises StatisticUpdated, so an equal
        // value changes nothing and fires no event.
        int currentValue;
        object statValue = statistics[statistic];

        // A float statistic sent here is rejected rather than converted; the float overload
        // handles those.
        if (statValue is int)
        {
            currentValue = (int)statValue;
            if (setHighScore)
            {
                // High score: a stored 10 is replaced by 12 but not by 10 or 8.
                if (currentValue < value)
                {
                    statistics[statistic] = value;
                    StatisticUpdated?.Invoke(statistic);

                    if (_verbose)
                    {
                        ADVRLogger.Log("Statistics", $"Set new Highscore of {value} for stat {statistic.ToString()}");
                    }
                }
            }
            else if (currentValue > value)
            {
                statistics[statistic] = value;
                StatisticUpdated?.Invoke(statistic);

                if (_verbose)
                {
                    ADVRLogger.Log("Statistics", $"Set new Lowscore of {value} for stat {statistic.ToString()}");
                }
            }
        }
        else
        {
            ADVRLogger.LogError("Statistics",
                $"Called SetHighscore() of {statistic.ToString()} with wrong value type. Called with int, but statistic has type: {_statisticDataTypes[statistic].ToString()}");
        }
    }

    /// <summary>
    /// Updates an float statistic if the new value is higher than the existing one.
    /// </summary>
    /// <param name="statistic">The statistic to potentially update.</param>
    /// <param name="value">The new float value to compare against and potentially set.</param>
    /// <param name="setHighScore">Determines whether to set the value as high or low score. Default is high score</param>
    public void SetHighLowScore(STATISTIC statistic, float value, bool setHighScore = true)
    {
        float currentValue;
        object statValue = statistics[statistic];

        // The boxed value must be a float; a statistic loaded as another numeric type fails this
        // test and is reported as a type mismatch.
        if (statValue is float)
        {
            currentValue = (float)statValue;
            if (setHighScore)
            {
                // Same strict rule as the int overload: for a low score on FASTEST_WIN, the
                // float.MaxValue default is replaced by the first real time.
                if (currentValue < value)
                {
                    statistics[statistic] = value;
                    StatisticUpdated?.Invoke(statistic);

                    if (_verbose)
                    {
                        ADVRLogger.Log("Statistics", $"Set new Highscore of {value} for stat {statistic.ToString()}");
                    }
                }
            }
            else if (currentValue > value)
            {
                statistics[statistic] = value;
                StatisticUpdated?.Invoke(statistic);

                if (_verbose)
                {
                    ADVRLogger.Log("Statistics", $"Set new Lowscore of {value} for stat {statistic.ToString()}");
                }
            }
        }
        else
        {
            ADVRLogger.LogError("Statistics",
                $"Called SetHighscore() of {statistic.ToString()} with wrong value type. Called with float, but statistic has type: {_statisticDataTypes[statistic].ToString()}");
        }
    }

    /// <summary>
    /// Retrieves a statistic.
    /// </summary>
    /// <typeparam name="TValue">The expected type of the statistic.</typeparam>
    /// <param name="statistic">The statistic to retrieve.</param>
    /// <returns>The value of the 'statistic' of type 'TValue'</returns>
    /// <exception cref="InvalidOperationException">Generic type needs to match (int, float, bool)</exception>
    /// <exception cref="ArgumentException">Generic type needs to match (int, float, bool)</exception>
    public TValue GetValue<TValue>(STATISTIC statistic)
    {
        // The check uses the declared type table, not the stored value, so a wrong TValue is
        // reported even when the statistic has no stored entry yet.
        if (!_statisticDataTypes.TryGetValue(statistic, out var expectedType))
        {
            throw new InvalidOperationException($"Statistic {statistic} has no statistic data type!");
        }

        // TValue must match exactly; asking for a float statistic as double or int throws instead
        // of converting.
        if (typeof(TValue) != expectedType)
        {
            throw new ArgumentException("The generic type doesn't match the expected statistic type " + expectedType + "!",
                nameof(TValue));
        }

        // A statistic with no entry returns null unboxed to TValue, which throws
        // NullReferenceException for int, float or bool.
        return (TValue)statistics.GetValueOrDefault(statistic);
    }

    /// <param name="statistic">The statistic to retrieve.</param>
    /// Returns the value of the specified 'statistic' as a DynValue (WattleScript compatible).
    public DynValue GetStatistic(STATISTIC statistic)
    {
        // The indexer throws for a statistic with no entry, unlike GetValue, which uses
        // GetValueOrDefault.
        object value = statistics[statistic];

        switch (value)
        {
            case int intValue:
                return DynValue.NewNumber(intValue);
            case float floatValue:
                return DynValue.NewNumber(floatValue);
            case bool boolValue:
                return DynValue.NewBoolean(boolValue);
            case null:
                return DynValue.Nil;
            // A stored value of any other type, such as a double or long from a save, is logged
            // and returned as Nil instead of throwing.
            default:
                ADVRLogger.LogError("Statistics", $"Unsupported type for statistic {statistic}");
                return DynValue.Nil;
        }
    }
    
    #endregion
    
    /// <summary>
    /// Defines categories for grouping related player statistics.
    /// </summary>
    /// <remarks>
    /// These categories are used to organize and filter different types of player performance metrics.
    /// </remarks>
    public enum STATISTIC_CATEGORY
    {
        RUN_PERFORMANCE_METRICS,
        EXPLORATION_AND_ENVIRONMENTAL_INTERACTION,
        DEATHS_AND_ENVIRONMENTAL_HAZARDS,
        COMBAT_AND_ENEMY_ENGAGEMENT,
        CONSUMABLES,
        WEAPON_AND_LOADOUT,
        MISCELLANEOUS
    }

    /// <summary>
    /// Enumerates all possible player statistics tracked during gameplay.
    /// </summary>
    /// <remarks>
    /// These statistics cover various gameplay metrics such as performance, exploration,
    /// combat, consumables, and other player interactions across different run categories.
    /// Used in 'GetStatisticCategory()' to determine what category this stat belongs to.
    /// </remarks>
    public enum STATISTIC
    {
        AVERAGE_RUN_LENGTH,
        CASH_COLLECTED,
        CASH_SPEND_IN_SHOP,
        CHESTS_OPENED,
        TIMES_DIED_FROM_A_BAT,
        TIMES_DIED_FROM_A_TRAP,
        TIMES_DIED_FROM_A_BOSS,
        TIMES_DIED_FROM_THE_BEAST,
        DAMAGE_FROM_FALLING_PITS,
        ENEMIES_OF_OVERGROWN_GATEHOUSE_KILLED,
        ENEMIES_OF_INFESTED_DUNGEON_KILLED,
        ENEMIES_OF_NOXIOUS_SEWER_KILLED,
        ENEMIES_OF_SEALED_APOCRYPHA_KILLED,
        ENEMIES_OF_FORGOTTEN_LIBRARY_KILLED,
        ENEMIES_OF_WHISPERING_ROOMS_KILLED,
        ENEMIES_OF_GLOAMING_MINES_KILLED,
        ENEMIES_OF_LUMINOUS_DEPTHS_KILLED,
        FASTEST_WIN,
        FLOORS_COMPLETED,
        HIGHEST_HARD_MODE_WIN,
        HIGHEST_NG_PLUS_WIN,
        LONGEST_RUN_LENGTH,
        LOCKS_OPENED,
        POTS_DESTROYED,
        TOTAL_DRAGONFRUITS_CONSUMED,
        TOTAL_APPLES_CONSUMED,
        TOTAL_STEAKS_CONSUMED,
        TOTAL_POTATOES_CONSUMED,
        TOTAL_ENEMIES_BURNED,
        TOTAL_ENEMIES_KILLED,
        TOTAL_ENEMIES_POISONED,
        TOTAL_ENEMIES_DETONATED,
        TOTAL_ENEMIES_THROWN_IN_PIT,
        TOTAL_FOOD_CONSUMED,
        TOTAL_INSIGHT_GAINED,
        /// <summary>
        /// Explicit numbers leave gaps at 35 and 38; members after each gap continue counting from
        /// the assigned value.
        /// </summary>
        TOTAL_MARKS_TRIGGERED = 36,
        TOTAL_PICKUPS_COLLECTED,
        /// <summary>
        /// Saves store member names, so changing these numbers does not alter saved data, but code
        /// that stores the numeric value would be affected.
        /// </summary>
        SHOPKEEPERS_KILLED = 39,
        RUNS_STARTED_WITH_SWORD,
        RUNS_WON_WITH_SWORD,
        RUNS_STARTED_WITH_CROSSBOW,
        RUNS_WON_WITH_CROSSBOW,
        TOTAL_AMOUNT_OF_KNIFE_THROWN,
        TOTAL_AMOUNT_OF_CROSSBOW_SHOT,
        HIGHTEST_PLAYER_DAMAGE_DEALT,
        TOTAL_AMOUNT_OF_GAMBLES,
        TOTAL_AMOUNT_OF_JACKPOTS,
        TOTAL_AMOUNT_OF_ABERRANT_ENEMIES_KILLED,
        SACRIFICE_STATUES_DESTROYED,
        SACRIFICE_STATUES_USED,
        HIDDEN_PASSAGES_FOUND,
        TOTAL_BEETS_CONSUMED,
        TOTAL_CHEESE_CONSUMED,
        TOTAL_CHICKENS_CONSUMED,
        TOTAL_ORANGES_CONSUMED,
        TOTAL_PEARS_CONSUMED,
        TOTAL_PLUMS_CONSUMED,
        TOTAL_YAM_CONSUMED,
        TOTAL_AMOUNT_ORBS_SHOT,
        RUNS_WON_WITH_TOME,
        RUNS_STARTED_WITH_TOME,
        TOTAL_ARENA_MODE_ENEMY_KILLS,
        TOTAL_CRATES_DESTROYED,
        RUNS_WON_WITH_FLAIL,
        RUNS_STARTED_WITH_FLAIL,
    }

    /// <summary>
    /// Maps each player statistic to its corresponding data type.
    /// </summary>
    /// <remarks>
    /// This dictionary defines the expected value type for each statistic, ensuring type consistency
    /// when storing and retrieving player statistics. All integer-based metrics use 'int' type,
    /// while time and performance metrics use 'float'.
    /// </remarks>
    ///
    /// <example>
    /// Example usage:
    /// <code>
    /// Type statType = _statisticDataTypes[STATISTIC.CASH_COLLECTED]; // Returns typeof(int)
    /// </code>
    /// </example>
    private static Dictionary<STATISTIC, Type> _statisticDataTypes = new()
    {
        { STATISTIC.AVERAGE_RUN_LENGTH, typeof(float) },
        { STATISTIC.CASH_COLLECTED, typeof(int) },
        { STATISTIC.CASH_SPEND_IN_SHOP, typeof(int) },
        { STATISTIC.CHESTS_OPENED, typeof(int) },
        { STATISTIC.TIMES_DIED_FROM_A_BAT, typeof(int) },
        { STATISTIC.TIMES_DIED_FROM_A_TRAP, typeof(int) },
        { STATISTIC.TIMES_DIED_FROM_A_BOSS, typeof(int) },
        { STATISTIC.TIMES_DIED_FROM_THE_BEAST, typeof(int) },
        { STATISTIC.DAMAGE_FROM_FALLING_PITS, typeof(int) },
        { STATISTIC.ENEMIES_OF_OVERGROWN_GATEHOUSE_KILLED, typeof(int) },
        { STATISTIC.ENEMIES_OF_INFESTED_DUNGEON_KILLED, typeof(int) },
        { STATISTIC.ENEMIES_OF_NOXIOUS_SEWER_KILLED, typeof(int) },
        { STATISTIC.ENEMIES_OF_SEALED_APOCRYPHA_KILLED, typeof(int) },
        { STATISTIC.ENEMIES_OF_FORGOTTEN_LIBRARY_KILLED, typeof(int) },
        { STATISTIC.ENEMIES_OF_WHISPERING_ROOMS_KILLED, typeof(int) },
        { STATISTIC.ENEMIES_OF_GLOAMING_MINES_KILLED, typeof(int) },
        { STATISTIC.ENEMIES_OF_LUMINOUS_DEPTHS_KILLED, typeof(int) },
        { STATISTIC.FASTEST_WIN, typeof(float) },
        { STATISTIC.FLOORS_COMPLETED, typeof(int) },
        { STATISTIC.HIGHEST_HARD_MODE_WIN, typeof(float) },
        { STATISTIC.HIGHEST_NG_PLUS_WIN, typeof(int) },
        { STATISTIC.LONGEST_RUN_LENGTH, typeof(float) },
        { STATISTIC.LOCKS_OPENED, typeof(int) },
        { STATISTIC.POTS_DESTROYED, typeof(int) },
        { STATISTIC.TOTAL_DRAGONFRUITS_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_APPLES_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_STEAKS_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_POTATOES_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_ENEMIES_BURNED, typeof(int) },
        { STATISTIC.TOTAL_ENEMIES_KILLED, typeof(int) },
        { STATISTIC.TOTAL_ENEMIES_POISONED, typeof(int) },
        { STATISTIC.TOTAL_ENEMIES_THROWN_IN_PIT, typeof(int) },
        { STATISTIC.TOTAL_ENEMIES_DETONATED, typeof(int) },
        { STATISTIC.TOTAL_FOOD_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_INSIGHT_GAINED, typeof(int) },
        { STATISTIC.TOTAL_MARKS_TRIGGERED, typeof(int) },
        { STATISTIC.TOTAL_PICKUPS_COLLECTED, typeof(int) },
        { STATISTIC.SHOPKEEPERS_KILLED, typeof(int) },
        { STATISTIC.RUNS_STARTED_WITH_SWORD, typeof(int) },
        { STATISTIC.RUNS_WON_WITH_SWORD, typeof(int) },
        { STATISTIC.RUNS_STARTED_WITH_CROSSBOW, typeof(int) },
        { STATISTIC.RUNS_WON_WITH_CROSSBOW, typeof(int) },
        { STATISTIC.RUNS_STARTED_WITH_FLAIL, typeof(int) },
        { STATISTIC.RUNS_WON_WITH_FLAIL, typeof(int) },
        { STATISTIC.TOTAL_AMOUNT_OF_KNIFE_THROWN, typeof(int) },
        { STATISTIC.TOTAL_AMOUNT_OF_CROSSBOW_SHOT, typeof(int) },
        { STATISTIC.HIGHTEST_PLAYER_DAMAGE_DEALT, typeof(int) },
        { STATISTIC.TOTAL_AMOUNT_OF_GAMBLES, typeof(int) },
        { STATISTIC.TOTAL_AMOUNT_OF_JACKPOTS, typeof(int) },
        { STATISTIC.TOTAL_AMOUNT_OF_ABERRANT_ENEMIES_KILLED, typeof(int) },
        { STATISTIC.SACRIFICE_STATUES_DESTROYED, typeof(int) },
        { STATISTIC.SACRIFICE_STATUES_USED, typeof(int) },
        { STATISTIC.HIDDEN_PASSAGES_FOUND, typeof(int) },
        { STATISTIC.TOTAL_BEETS_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_CHEESE_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_CHICKENS_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_ORANGES_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_PEARS_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_PLUMS_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_YAM_CONSUMED, typeof(int) },
        { STATISTIC.TOTAL_AMOUNT_ORBS_SHOT, typeof(int) },
        { STATISTIC.RUNS_WON_WITH_TOME, typeof(int) },
        { STATISTIC.RUNS_STARTED_WITH_TOME, typeof(int) },
        { STATISTIC.TOTAL_ARENA_MODE_ENEMY_KILLS, typeof(int) },
        { STATISTIC.TOTAL_CRATES_DESTROYED, typeof(int) }
    };

    /// <summary>
    /// Returns the category a given stat should be in.
    /// </summary>
    public static STATISTIC_CATEGORY GetStatisticCategory(STATISTIC stat)
    {
        // A statistic not listed in any case below falls to MISCELLANEOUS, so a new member needs a
        // case here to appear elsewhere.
        switch (stat)
        {
            // RUN_PERFORMANCE_METRICS
            case STATISTIC.AVERAGE_RUN_LENGTH:
            case STATISTIC.FASTEST_WIN:
            case STATISTIC.FLOORS_COMPLETED:
            case STATISTIC.HIGHEST_HARD_MODE_WIN:
            case STATISTIC.HIGHEST_NG_PLUS_WIN:
            case STATISTIC.LONGEST_RUN_LENGTH:
                return STATISTIC_CATEGORY.RUN_PERFORMANCE_METRICS;

            // EXPLORATION_AND_ENVIRONMENTAL_INTERACTION
            case STATISTIC.CHESTS_OPENED:
            case STATISTIC.LOCKS_OPENED:
            case STATISTIC.POTS_DESTROYED:
            case STATISTIC.TOTAL_PICKUPS_COLLECTED:
            case STATISTIC.HIDDEN_PASSAGES_FOUND:
            case STATISTIC.TOTAL_CRATES_DESTROYED:
                return STATISTIC_CATEGORY.EXPLORATION_AND_ENVIRONMENTAL_INTERACTION;

            // DEATHS_AND_ENVIRONMENTAL_HAZARDS
            case STATISTIC.TIMES_DIED_FROM_A_BAT:
            case STATISTIC.TIMES_DIED_FROM_A_TRAP:
            case STATISTIC.TIMES_DIED_FROM_A_BOSS:
            case STATISTIC.TIMES_DIED_FROM_THE_BEAST:
            case STATISTIC.DAMAGE_FROM_FALLING_PITS:
                return STATISTIC_CATEGORY.DEATHS_AND_ENVIRONMENTAL_HAZARDS;

            // COMBAT_AND_ENEMY_ENGAGEMENT
            case STATISTIC.ENEMIES_OF_OVERGROWN_GATEHOUSE_KILLED:
            case STATISTIC.ENEMIES_OF_INFESTED_DUNGEON_KILLED:
            case STATISTIC.ENEMIES_OF_NOXIOUS_SEWER_KILLED:
            case STATISTIC.ENEMIES_OF_SEALED_APOCRYPHA_KILLED:
            case STATISTIC.ENEMIES_OF_FORGOTTEN_LIBRARY_KILLED:
            case STATISTIC.ENEMIES_OF_WHISPERING_ROOMS_KILLED:
            case STATISTIC.ENEMIES_OF_GLOAMING_MINES_KILLED:
            case STATISTIC.ENEMIES_OF_LUMINOUS_DEPTHS_KILLED:
            case STATISTIC.TOTAL_ENEMIES_BURNED:
            case STATISTIC.TOTAL_ENEMIES_KILLED:
            case STATISTIC.TOTAL_ENEMIES_POISONED:
            case STATISTIC.TOTAL_ENEMIES_DETONATED:
            case STATISTIC.TOTAL_ENEMIES_THROWN_IN_PIT:
            case STATISTIC.SHOPKEEPERS_KILLED:
            case STATISTIC.TOTAL_AMOUNT_OF_KNIFE_THROWN:
            case STATISTIC.TOTAL_AMOUNT_OF_CROSSBOW_SHOT:
            case STATISTIC.HIGHTEST_PLAYER_DAMAGE_DEALT:
            case STATISTIC.TOTAL_AMOUNT_OF_ABERRANT_ENEMIES_KILLED:
            case STATISTIC.TOTAL_AMOUNT_ORBS_SHOT:
            case STATISTIC.TOTAL_ARENA_MODE_ENEMY_KILLS:
                return STATISTIC_CATEGORY.COMBAT_AND_ENEMY_ENGAGEMENT;
            // CONSUMABLES
            case STATISTIC.TOTAL_DRAGONFRUITS_CONSUMED:
            case STATISTIC.TOTAL_APPLES_CONSUMED:
            case STATISTIC.TOTAL_STEAKS_CONSUMED:
            case STATISTIC.TOTAL_POTATOES_CONSUMED:
            case STATISTIC.TOTAL_FOOD_CONSUMED:
            case STATISTIC.TOTAL_BEETS_CONSUMED:
            case STATISTIC.TOTAL_CHEESE_CONSUMED:
            case STATISTIC.TOTAL_CHICKENS_CONSUMED:
            case STATISTIC.TOTAL_ORANGES_CONSUMED:
            case STATISTIC.TOTAL_PEARS_CONSUMED:
            case STATISTIC.TOTAL_PLUMS_CONSUMED:
            case STATISTIC.TOTAL_YAM_CONSUMED:
                return STATISTIC_CATEGORY.CONSUMABLES;

            // WEAPON_AND_LOADOUT
            case STATISTIC.RUNS_STARTED_WITH_SWORD:
            case STATISTIC.RUNS_WON_WITH_SWORD:
            case STATISTIC.RUNS_STARTED_WITH_CROSSBOW:
            case STATISTIC.RUNS_WON_WITH_CROSSBOW:
            case STATISTIC.RUNS_WON_WITH_TOME:
            case STATISTIC.RUNS_STARTED_WITH_TOME:
            case STATISTIC.RUNS_WON_WITH_FLAIL:
            case STATISTIC.RUNS_STARTED_WITH_FLAIL:
                return STATISTIC_CATEGORY.WEAPON_AND_LOADOUT;

            // MISCELLANEOUS
            default:
                return STATISTIC_CATEGORY.MISCELLANEOUS;
        }
    }

    /// <summary>
    /// Fires when a stat is updated.
    /// </summary>
    public event Action<STATISTIC> StatisticUpdated;
    
    /// <summary>
    /// The playerstats while the player plays the game
    /// </summary>
    public Dictionary<STATISTIC, object> statistics = new();

    /// <summary>
    /// Its entry count is expected to equal NETWORKED_INTEGER_STATISTICS_SIZE; both currently hold
    /// 8.
    /// </summary>
    public static readonly HashSet<STATISTIC> NetworkedIntegerStatistics = new HashSet<STATISTIC>()
    {
        STATISTIC.POTS_DESTROYED,
        STATISTIC.TOTAL_CRATES_DESTROYED,
        STATISTIC.ENEMIES_OF_OVERGROWN_GATEHOUSE_KILLED,
        STATISTIC.ENEMIES_OF_INFESTED_DUNGEON_KILLED,
        STATISTIC.ENEMIES_OF_NOXIOUS_SEWER_KILLED,
        STATISTIC.ENEMIES_OF_FORGOTTEN_LIBRARY_KILLED,
        STATISTIC.ENEMIES_OF_LUMINOUS_DEPTHS_KILLED,
        STATISTIC.ENEMIES_OF_GLOAMING_MINES_KILLED
    };

    private bool _verbose = false;
    /// <summary>
    /// Must be kept equal to the number of entries in NetworkedIntegerStatistics when one of them
    /// changes.
    /// </summary>
    public const int NETWORKED_INTEGER_STATISTICS_SIZE = 8;
}
