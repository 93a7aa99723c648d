/*
 * Utility methods for gameplay code, most of them reaching game state through the
 * GameHandler.INSTANCE singleton. Stat helpers map numeric stat IDs 0 to MAX_AMOUNT_OF_STATS - 1
 * onto player stats, and the random pickers feed those IDs into ChangePlayerStatSlightlyByNumber.
 * For that reason, the switch, the constant and _excludedNegativeStats must stay in step. Weapon
 * helpers either recolor the weapons of a player found by PlayerRef or route stat modifiers to the
 * primary or secondary stat, depending on which equipped weapon is melee or ranged. Other members
 * attach key/value data to GameObjects through a CustomData component, or answer floor, type and
 * position queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Random = UnityEngine.Random;

// ReSharper disable PossiblyImpureMethodCallOnReadonlyVariable
// ReSharper disable AssignNullToNotNullAttribute
// ReSharper disable PossibleNullReferenceException
// ReSharper disable Unity.PerformanceCriticalCodeCameraMain
// ReSharper disable Unity.PerformanceCriticalCodeNullComparison
// ReSharper disable Unity.PerformanceCriticalCodeInvocation

public class HelperMethods : MonoBehaviour
{
    /// <summary>
    /// Matches the switch cases 0 through 7 in ChangePlayerStatSlightlyByNumber. Raising it without
    /// adding a case makes random picks of the new IDs return "Error" and change nothing.
    /// </summary>
    public const int MAX_AMOUNT_OF_STATS = 8;

    /// <summary>
    /// Stat IDs that random reductions try to avoid. GetStatPossibilitiesList(true) removes them
    /// outright, while the unique picker only retries up to five times before accepting one.
    /// </summary>
    private readonly int[] _excludedNegativeStats = {7}; //index of max hp increase

    public GameHandler GI => GameHandler.INSTANCE;

    public void AddWallDecoratorEntryFor(DUNGEON_FLOOR generatorFloor, WallDecorator.WallInfo wallInfo)
    {
        // First throws InvalidOperationException when no generator in worldGeneratorList has this
        // floor. A generator without a WallDecorator is skipped silently.
        var dec = GetWorldGeneratorForFloor(generatorFloor).GetComponent<WallDecorator>();
        if (dec != null)
        {
            // decorationInfos is an array, so the entry is appended by copying to a list and
            // assigning a new array back, rather than by growing it in place.
            var infos = dec.decorationInfos.ToList();
            infos.Add(wallInfo);
            dec.decorationInfos = infos.ToArray();
            // Initialize runs only after the new array is assigned, so it sees the appended entry.
            dec.Initialize();
        }
    }

    public bool IsInFirstDungeon()
    {
        // Any new game plus level other than 0 returns false, whatever the floor.
        if (GameHandler.INSTANCE.playerLiving.newGamePlusLevel == 0)
        {
            var floor = GI.currentWorldGenerator.worldGeneratorFloor;
            // Both the gatehouse floor and the arena count as the first dungeon.
            return floor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE || floor == DUNGEON_FLOOR.ARENA;
        }

        return false;
    }

    /// <summary>
    /// Same rule as the parameterless overload, but it reads the floor of the given generator
    /// instead of GI.currentWorldGenerator.
    /// </summary>
    public bool IsInFirstDungeon(WorldGeneratorEvolved worldGenerator)
    {
        if (GameHandler.INSTANCE.playerLiving.newGamePlusLevel == 0)
        {
            var floor = worldGenerator.worldGeneratorFloor;
            return floor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE || floor == DUNGEON_FLOOR.ARENA;
        }

        return false;
    }

    public bool IsInstanceOfType(object objectToCheck, string type)
    {
        if (objectToCheck != null && !string.IsNullOrEmpty(type))
        {
            // Type.GetType resolves a plain type name only from the calling assembly or the core
            // library; other types need an assembly-qualified name. An exact runtime type match
            // returns true before any cast.
            if (objectToCheck.GetType() == Type.GetType(type))
            {
                return true;
            }

            // Past the exact-type check, objectToCheck must be a GameObject: any other type throws
            // InvalidCastException here. A GameObject passes when it carries a component of the
            // named type.
            var go = (GameObject) objectToCheck;
            var t = Type.GetType(type);
            if (go.GetComponent(t) != null)
            {
                return true;
            }
        }

        return false;
    }

    public WorldGeneratorEvolved GetWorldGeneratorForFloor(DUNGEON_FLOOR generatorFloor)
    {
        // Returns the first generator whose floor matches, and throws InvalidOperationException if
        // none does.
        return GameHandler.INSTANCE.worldGeneratorList.First(x => x.worldGeneratorFloor == generatorFloor);
    }

    public float RandomFromPosition(Vector3 position)
    {
        // Turns the position's hash into a repeatable value in [0, 0.9999]. For example, a hash of
        // -123456 gives abs 123456, then % 10000 gives 3456, so the result is 0.3456. Equal
        // vectors always give the same value.
        return Mathf.Abs(Mathf.Abs(position.GetHashCode()) % 10000) / 10000f;
    }

    public int GetHashFromPosition(Vector3 position)
    {
        return Util.GetHashFromPosition(position);
    }

    public void AttachCustomData(GameObject g, string key, object data)
    {
        AttachCustomDataStatic(g, key, data);
    }

    /// <summary>
    /// Reuses an existing CustomData component, so each object keeps one component holding all of
    /// its keys. The component is added only the first time.
    /// </summary>
    public static void AttachCustomDataStatic(GameObject objectToAttachTo, string key, object data)
    {
        if (objectToAttachTo.TryGetComponent(out CustomData foundCustomData))
        {
            foundCustomData.customData.Add(key, data);
        }
        else
        {
            var cData = objectToAttachTo.AddComponent<CustomData>();
            cData.customData.Add(key, data);
        }
    }

    public object GetCustomData(GameObject g, string key)
    {
        // Objects that were never given data return null rather than throwing.
        if (!g.TryGetComponent(out CustomData cData))
        {
            return null;
        }

        // A key that is absent yields the default value, which is null for object.
        return cData.customData.GetValueOrDefault(key);
    }

    /// <summary>
    /// Applies one step of the stat with the given ID, scaled by statMultiplier, and returns its
    /// display name. IDs 0 and 1 add the multiplier directly to damage. IDs 2 to 6 add 0.05 per
    /// step, so a multiplier of -2 registers -0.1. ID 7 changes max health. Any other ID changes
    /// nothing and returns "Error". The name comes from StatNameProvider, giving null if that is
    /// unset. key is the registration name handed to RegisterAddend.
    /// </summary>
    public string ChangePlayerStatSlightlyByNumber(string key, int statID, int statMultiplier = 1,
        bool showPopup = true)
    {
        PlayerLiving playerLiving = GameHandler.INSTANCE.playerLiving;
        
        switch (statID)
        {
            case 0:
                playerLiving.PrimaryDamage.RegisterAddend(key, statMultiplier, showPopup);
                return playerLiving.PrimaryDamage.StatNameProvider?.Invoke();
    
            case 1:
                playerLiving.SecondaryDamage.RegisterAddend(key, statMultiplier, showPopup);
                return playerLiving.SecondaryDamage.StatNameProvider?.Invoke();
    
            case 2:
                playerLiving.PrimaryCritChance.RegisterAddend(key, 0.05f * statMultiplier, showPopup);
                return playerLiving.PrimaryCritChance.StatNameProvider?.Invoke();
    
            case 3:
                playerLiving.SecondaryCritChance.RegisterAddend(key, 0.05f * statMultiplier, showPopup);
                return playerLiving.SecondaryCritChance.StatNameProvider?.Invoke();
    
            case 4:
                playerLiving.EvasionChance.RegisterAddend(key, 0.05f * statMultiplier, showPopup);
                return playerLiving.EvasionChance.StatNameProvider?.Invoke();
    
            case 5:
                playerLiving.ShopDiscount.RegisterAddend(key, 0.05f * statMultiplier, showPopup);
                return playerLiving.ShopDiscount.StatNameProvider?.Invoke();
    
            case 6:
                playerLiving.Luck.RegisterAddend(key, 0.05f * statMultiplier, showPopup);
                return playerLiving.Luck.StatNameProvider?.Invoke();
    
            case 7:
                // Two max-health points per step, cast to short. A multiplier of 3 adds 6, and -1
                // removes 2.
                playerLiving.MaxHealth += (short) (2 * statMultiplier);
                // Health is reassigned to its current value right after MaxHealth changes, so any
                // setter logic runs against the new maximum. This must stay after the MaxHealth
                // line.
                playerLiving.Health = playerLiving.Health;
                string message = LocalizationInterpreter.GetTranslation("stat_screen_heart_containers");

                if (showPopup)
                {
                    // The "+#;-#;0" format gives "+2" for 2, "-1" for -1 and "0" for 0. The flag
                    // marks only strictly positive changes as gains.
                    GameHandler.INSTANCE.ShowStatPopupInWorld(
                        statMultiplier.ToString("+#;-#;0"), 
                        statMultiplier > 0, 
                        this.GI.playerController.playerStatsUI.playerHP.spriteHPFull, 
                        message);
                }
                
                return message;
    
            default:
                return "Error";
        }
    }

    /// <summary>
    /// Builds a new array one element longer and leaves _array unchanged. A null _array makes
    /// AddRange throw ArgumentNullException.
    /// </summary>
    public object[] AddToArray(object[] _array, object _obj)
    {
        List<object> newArray = new List<object>();
        newArray.AddRange(_array);
        newArray.Add(_obj);
        return newArray.ToArray();
    }

    public void UpdateWeaponColorsPrimary(PlayerRef playerRef, Color c0, Color c1, Color c2, Color c3, Color c4,
        Color c5, Color c6)
    {
        // This variant and the secondary one do nothing if the player, its controller or the
        // weapon is missing. networkedPlayerInventory itself is not checked.
        var spi = GameHandler.INSTANCE.GetPlayerById(playerRef);
        if (spi != null && spi.playerController != null &&
            spi.playerController.networkedPlayerInventory.currentPrimaryWeapon != null)
        {
            spi.playerController.networkedPlayerInventory.currentPrimaryWeapon.UpdateWeaponColors(c0, c1, c2, c3, c4,
                c5, c6);
        }
    }

    public void UpdateWeaponColorsSecondary(PlayerRef playerRef, Color c0, Color c1, Color c2, Color c3, Color c4,
        Color c5, Color c6)
    {
        var spi = GameHandler.INSTANCE.GetPlayerById(playerRef);
        if (spi != null && spi.playerController != null &&
            spi.playerController.networkedPlayerInventory.currentSecondaryWeapon != null)
        {
            spi.playerController.networkedPlayerInventory.currentSecondaryWeapon.UpdateWeaponColors(c0, c1, c2, c3, c4,
                c5, c6);
        }
    }

    public void UpdateWeaponColorsAll(PlayerRef playerRef, Color c0, Color c1, Color c2, Color c3, Color c4, Color c5,
        Color c6)
    {
        // Each half does its own null checks, so a missing primary weapon does not stop the
        // secondary from being recolored.
        UpdateWeaponColorsPrimary(playerRef, c0, c1, c2, c3, c4, c5, c6);
        UpdateWeaponColorsSecondary(playerRef, c0, c1, c2, c3, c4, c5, c6);
    }

    public void UpdateWeaponColorsMelee(PlayerRef playerRef, Color c0, Color c1, Color c2, Color c3, Color c4,
        Color c5, Color c6)
    {
        // Unlike the primary and secondary variants, this does not check the looked-up player or
        // controller, so the player must exist. Both slots are recolored when both hold melee
        // weapons.
        var data = GameHandler.INSTANCE.GetPlayerById(playerRef);

        var primary = data.playerController.networkedPlayerInventory.currentPrimaryWeapon;
        var secondary = data.playerController.networkedPlayerInventory.currentSecondaryWeapon;

        if (primary != null && primary.weaponType == WeaponBase.WEAPON_TYPE.MELEE)
        {
            primary.UpdateWeaponColors(c0, c1, c2, c3, c4, c5, c6);
        }

        if (secondary != null && secondary.weaponType == WeaponBase.WEAPON_TYPE.MELEE)
        {
            secondary.UpdateWeaponColors(c0, c1, c2, c3, c4, c5, c6);
        }
    }

    public void UpdateWeaponColorsRanged(PlayerRef playerRef, Color c0, Color c1, Color c2, Color c3, Color c4,
        Color c5, Color c6)
    {
        // Same shape as the melee variant, filtering on RANGED. The player lookup must succeed
        // here as well.
        var data = GameHandler.INSTANCE.GetPlayerById(playerRef);

        var primary = data.playerController.networkedPlayerInventory.currentPrimaryWeapon;
        var secondary = data.playerController.networkedPlayerInventory.currentSecondaryWeapon;

        if (primary != null && primary.weaponType == WeaponBase.WEAPON_TYPE.RANGED)
        {
            primary.UpdateWeaponColors(c0, c1, c2, c3, c4, c5, c6);
        }

        if (secondary != null && secondary.weaponType == WeaponBase.WEAPON_TYPE.RANGED)
        {
            secondary.UpdateWeaponColors(c0, c1, c2, c3, c4, c5, c6);
        }
    }

    public void SetTrailColorPrimary(PlayerRef playerRef, Color c0, float weight = 0.8f)
    {
        var pi = GameHandler.INSTANCE.GetPlayerById(playerRef);
        // Only the weapon is null-checked; the player and controller are assumed present. weight
        // defaults to 0.8 and is passed through unchanged.
        if (pi.playerController.networkedPlayerInventory.currentPrimaryWeapon == null)
            return;
        var weapon = pi.playerController.networkedPlayerInventory.currentPrimaryWeapon;
        weapon.SetTrailColor(c0, weight);
    }

    public void SetTrailColorSecondary(PlayerRef playerRef, Color c0, float weight = 0.8f)
    {
        var pi = GameHandler.INSTANCE.GetPlayerById(playerRef);
        if (pi.playerController.networkedPlayerInventory.currentSecondaryWeapon == null)
            return;
        var weapon = pi.playerController.networkedPlayerInventory.currentSecondaryWeapon;
        weapon.SetTrailColor(c0, weight);
    }

    public void SetTrailColorAll(PlayerRef playerRef, Color c0, float weight = 0.8f)
    {
        // Primary then secondary, each returning early on its own when its slot is empty.
        SetTrailColorPrimary(playerRef, c0, weight);
        SetTrailColorSecondary(playerRef, c0, weight);
    }

    public void SetTrailColorMelee(PlayerRef playerRef, Color c0, float weight = 0.8f)
    {
        // Applies the trail color to every equipped melee weapon, so both slots change if both are
        // melee.
        var data = GameHandler.INSTANCE.GetPlayerById(playerRef);

        var primary = data.playerController.networkedPlayerInventory.currentPrimaryWeapon;
        var secondary = data.playerController.networkedPlayerInventory.currentSecondaryWeapon;

        if (primary != null && primary.weaponType == WeaponBase.WEAPON_TYPE.MELEE)
        {
            primary.SetTrailColor(c0, weight);
        }

        if (secondary != null && secondary.weaponType == WeaponBase.WEAPON_TYPE.MELEE)
        {
            secondary.SetTrailColor(c0, weight);
        }
    }

    public void SetTrailColorRanged(PlayerRef playerRef, Color c0, float weight = 0.8f)
    {
        // Ranged counterpart of SetTrailColorMelee, with the same requirement that the player
        // lookup succeeds.
        var data = GameHandler.INSTANCE.GetPlayerById(playerRef);

        var primary = data.playerController.networkedPlayerInventory.currentPrimaryWeapon;
        var secondary = data.playerController.networkedPlayerInventory.currentSecondaryWeapon;

        if (primary != null && primary.weaponType == WeaponBase.WEAPON_TYPE.RANGED)
        {
            primary.SetTrailColor(c0, weight);
        }

        if (secondary != null && secondary.weaponType == WeaponBase.WEAPON_TYPE.RANGED)
        {
            secondary.SetTrailColor(c0, weight);
        }
    }

    public void SetTrailEmissionPrimary(PlayerRef playerRef, Color c0, float emission, float weight = 0.8f)
    {
        var pi = GameHandler.INSTANCE.GetPlayerById(playerRef);
        // Same guard pattern as SetTrailColorPrimary, forwarding color, emission and weight to the
        // weapon.
        if (pi.playerController.networkedPlayerInventory.currentPrimaryWeapon == null)
            return;
        var weapon = pi.playerController.networkedPlayerInventory.currentPrimaryWeapon;
        weapon.SetTrailEmission(c0, emission, weight);
    }

    public void SetTrailEmissionSecondary(PlayerRef playerRef, Color c0, float emission, float weight = 0.8f)
    {
        var pi = GameHandler.INSTANCE.GetPlayerById(playerRef);
        if (pi.playerController.networkedPlayerInventory.currentSecondaryWeapon == null)
            return;
        var weapon = pi.playerController.networkedPlayerInventory.currentSecondaryWeapon;
        weapon.SetTrailEmission(c0, emission, weight);
    }

    public void SetTrailEmissionAll(PlayerRef playerRef, Color c0, float emission, float weight = 0.8f)
    {
        // Forwards identical arguments to both slot variants.
        SetTrailEmissionPrimary(playerRef, c0, emission, weight);
        SetTrailEmissionSecondary(playerRef, c0, emission, weight);
    }

    public void SetTrailEmissionMelee(PlayerRef playerRef, Color c0, float emission, float weight = 0.8f)
    {
        // Changes emission only on slots holding melee weapons.
        var data = GameHandler.INSTANCE.GetPlayerById(playerRef);

        var primary = data.playerController.networkedPlayerInventory.currentPrimaryWeapon;
        var secondary = data.playerController.networkedPlayerInventory.currentSecondaryWeapon;

        if (primary != null && primary.weaponType == WeaponBase.WEAPON_TYPE.MELEE)
        {
            primary.SetTrailEmission(c0, emission, weight);
        }

        if (secondary != null && secondary.weaponType == WeaponBase.WEAPON_TYPE.MELEE)
        {
            secondary.SetTrailEmission(c0, emission, weight);
        }
    }

    public void SetTrailEmissionRanged(PlayerRef playerRef, Color c0, float emission, float weight = 0.8f)
    {
        // Changes emission only on slots holding ranged weapons.
        var data = GameHandler.INSTANCE.GetPlayerById(playerRef);

        var primary = data.playerController.networkedPlayerInventory.currentPrimaryWeapon;
        var secondary = data.playerController.networkedPlayerInventory.currentSecondaryWeapon;

        if (primary != null && primary.weaponType == WeaponBase.WEAPON_TYPE.RANGED)
        {
            primary.SetTrailEmission(c0, emission, weight);
        }

        if (secondary != null && secondary.weaponType == WeaponBase.WEAPON_TYPE.RANGED)
        {
            secondary.SetTrailEmission(c0, emission, weight);
        }
    }

    public string[] ChangeRandomPlayerStatsSlightlyUnique(string key, params int[] statMultipliers)
    {
        // This overload always shows popups. Each multiplier adds one distinct random stat change.
        return ChangeRandomPlayerStatsSlightlyUniqueInternal(key, true, statMultipliers);
    }

    public string[] ChangeRandomPlayerStatsSlightlyUnique(string key, bool showPopup, params int[] statMultipliers)
    {
        // Lets callers suppress popups while keeping the same unique-pick rules.
        return ChangeRandomPlayerStatsSlightlyUniqueInternal(key, showPopup, statMultipliers);
    }

    /// <summary>
    /// Gives each multiplier its own distinct stat, returning the stat names in the same order.
    /// Null or empty input returns an empty array without touching stats. At most
    /// MAX_AMOUNT_OF_STATS multipliers fit. A ninth would call Random.Range(0, 0), which returns 0,
    /// and then indexing the empty pool throws ArgumentOutOfRangeException.
    /// </summary>
    private string[] ChangeRandomPlayerStatsSlightlyUniqueInternal(string key, bool showPopup, int[] statMultipliers)
    {
        if (statMultipliers == null || statMultipliers.Length == 0)
        {
            return Array.Empty<string>();
        }

        // Starts from the full pool, IDs 0 to 7. Avoiding excluded IDs for reductions is left to
        // the retry loop below.
        List<int> availableStats = GetStatPossibilitiesList(false);

        string[] statNames = new string[statMultipliers.Length];

        for (int i = 0; i < statMultipliers.Length; i++)
        {
            // Ensure we don't pick excluded stats if reducing (negative multiplier)
            int rndStatId;
            int attempts = 0;

            do
            {
                // The int overload of Random.Range excludes its maximum, so the index always falls
                // inside the current pool.
                rndStatId = Random.Range(0, availableStats.Count);
                attempts++;
            } while (statMultipliers[i] < 0 && _excludedNegativeStats.Contains(availableStats[rndStatId]) &&
                     attempts < 5);

            statNames[i] =
                ChangePlayerStatSlightlyByNumber(key, availableStats[rndStatId], statMultipliers[i], showPopup);
            // Removing the used ID keeps later picks unique. The index refers to the shrunken
            // list, never to stat IDs directly.
            availableStats.RemoveAt(rndStatId);
        }

        return statNames;
    }

    public string ChangeRandomPlayerStatSlightly(string key, int statMultiplier = 1, bool showPopup = true)
    {
        int rndStatId;
        // Positive changes may pick any ID 0 to 7, including max health. A multiplier of 0 takes
        // the else branch.
        if (statMultiplier > 0)
        {
            rndStatId = Random.Range(0, MAX_AMOUNT_OF_STATS);
        }
        else
        {
            // Zero or negative changes draw only from the filtered list, so a random reduction
            // here never lowers max health.
            List<int> possibilitiesList = GetStatPossibilitiesList(true);
            
            rndStatId = possibilitiesList[Random.Range(0, possibilitiesList.Count)];
        }

        return ChangePlayerStatSlightlyByNumber(key, rndStatId, statMultiplier, showPopup);
    }

    /// <summary>
    /// Gets a list of possible id values that can be passed into the ChangePlayerStatSlightlyByNumber function
    /// </summary>
    /// <param name="negative">If true, the result does not include stat IDs with positive increases only (health)</param>
    /// <returns></returns>
    private List<int> GetStatPossibilitiesList(bool negative)
    {
        // With negative false the result is [0..7]. With true it is [0..6], given the current
        // exclusion list.
        List<int> result = new List<int>(MAX_AMOUNT_OF_STATS);
        for (int i = 0; i < MAX_AMOUNT_OF_STATS; i++)
        {
            // An ID is kept unless negative is set and the ID is in the excluded list.
            if (!negative || !_excludedNegativeStats.Contains(i))
                result.Add(i);
        }

        return result;
    }

    /// <summary>
    /// Basically with this method you can increase the chances of something being eligible with higher luck
    /// </summary>
    /// <param name="minChance">The minimal chance with 0 luck</param>
    /// <param name="maxChance">The max chance with 1 luck. And maxValue luck</param>
    /// <returns></returns>
    public bool IsValidWithLuck(float minChance, float maxChance)
    {
        // Reads the player's luck as a float and passes it with both chances to
        // Util.IsValidWithLuck, where the mapping from luck to chance is worked out.
        return Util.IsValidWithLuck(GameHandler.INSTANCE.playerLiving.Luck.GetGroupValueFloat(), minChance, maxChance);
    }

    /// <summary>
    /// Basically with this method you can increase the chances of something being eligible with higher luck. This will return defaultValue if luck is completely out of whack
    /// </summary>
    /// <param name="minChance">The minimal chance with 0 luck</param>
    /// <param name="maxChance">The max chance with 1 luck. And maxValue luck</param>
    /// <param name="defaultValue">The value to be returned in case the luck is outside bounds. For people using high luck debugging for example </param>
    /// <returns></returns>
    public bool IsValidWithLuck(float minChance, float maxChance, float defaultValue)
    {
        // Same luck lookup, also forwarding defaultValue to Util for out-of-range luck.
        return Util.IsValidWithLuck(GameHandler.INSTANCE.playerLiving.Luck.GetGroupValueFloat(), minChance, maxChance,
            defaultValue);
    }

    #region Weapon Replacement Stat Methods

    public PlayerLiving.PlayerStat GetMeleeDamageStat()
    {
        // Returns the damage stat of whichever slot holds a melee weapon, or null if neither does.
        return GetWeaponTypeStatFor(WeaponBase.WEAPON_TYPE.MELEE, damageStat: true);
    }

    public PlayerLiving.PlayerStat GetRangedDamageStat()
    {
        // Ranged counterpart of GetMeleeDamageStat, following the same null-on-no-match rule.
        return GetWeaponTypeStatFor(WeaponBase.WEAPON_TYPE.RANGED, damageStat: true);
    }

    public PlayerLiving.PlayerStat GetMeleeCritStat()
    {
        // Crit chance stat of the melee slot, or null.
        return GetWeaponTypeStatFor(WeaponBase.WEAPON_TYPE.MELEE, damageStat: false);
    }

    public PlayerLiving.PlayerStat GetRangedCritStat()
    {
        // Crit chance stat of the ranged slot, or null.
        return GetWeaponTypeStatFor(WeaponBase.WEAPON_TYPE.RANGED, damageStat: false);
    }

    private PlayerLiving.PlayerStat GetWeaponTypeStatFor(WeaponBase.WEAPON_TYPE type, bool damageStat)
    {
        // Reads the local GameHandler inventory, not a player found by PlayerRef.
        var inventory = GameHandler.INSTANCE.inventory;
        var playerLiving = GameHandler.INSTANCE.playerLiving;

        // The primary slot is checked first, so when both weapons share the type only the primary
        // stat is returned. Callers must handle null when no weapon matches.
        if (inventory.currentPrimaryWeapon != null && inventory.currentPrimaryWeapon.weaponType == type)
        {
            if (damageStat)
                return playerLiving.PrimaryDamage;
            return playerLiving.PrimaryCritChance;
        }

        if (inventory.currentSecondaryWeapon != null && inventory.currentSecondaryWeapon.weaponType == type)
        {
            if (damageStat)
                return playerLiving.SecondaryDamage;
            return playerLiving.SecondaryCritChance;
        }

        return null;
    }

    public void RegisterMeleeDamageAddMult(string id, float add, float multiplier, bool showPopup = false)
    {
        // The Register helpers pass both the primary and secondary stat. Unlike the Get helpers,
        // they apply the change to every matching slot, so two melee weapons both receive it.
        AttemptRegisterAddMult(id, add, multiplier, WeaponBase.WEAPON_TYPE.MELEE,
            GameHandler.INSTANCE.playerLiving.PrimaryDamage,
            GameHandler.INSTANCE.playerLiving.SecondaryDamage, showPopup);
    }

    public void RegisterMeleeCritAddMult(string id, float add, float multiplier, bool showPopup = false)
    {
        AttemptRegisterAddMult(id, add, multiplier, WeaponBase.WEAPON_TYPE.MELEE,
            GameHandler.INSTANCE.playerLiving.PrimaryCritChance,
            GameHandler.INSTANCE.playerLiving.SecondaryCritChance, showPopup);
    }

    public void RegisterRangedDamageAddMult(string id, float add, float multiplier, bool showPopup = false)
    {
        AttemptRegisterAddMult(id, add, multiplier, WeaponBase.WEAPON_TYPE.RANGED,
            GameHandler.INSTANCE.playerLiving.PrimaryDamage,
            GameHandler.INSTANCE.playerLiving.SecondaryDamage, showPopup);
    }

    public void RegisterRangedCritAddMult(string id, float add, float multiplier, bool showPopup = false)
    {
        AttemptRegisterAddMult(id, add, multiplier, WeaponBase.WEAPON_TYPE.RANGED,
            GameHandler.INSTANCE.playerLiving.PrimaryCritChance,
            GameHandler.INSTANCE.playerLiving.SecondaryCritChance, showPopup);
    }

    public void RegisterMeleeDamageAddend(string id, float addend, bool showPopup = false)
    {
        // Without a matching equipped weapon, nothing is registered, and no popup appears either.
        AttemptRegisterAddend(id, addend, WeaponBase.WEAPON_TYPE.MELEE, GameHandler.INSTANCE.playerLiving.PrimaryDamage,
            GameHandler.INSTANCE.playerLiving.SecondaryDamage, showPopup);
    }

    public void RegisterMeleeCritAddend(string id, float addend, bool showPopup = false)
    {
        AttemptRegisterAddend(id, addend, WeaponBase.WEAPON_TYPE.MELEE,
            GameHandler.INSTANCE.playerLiving.PrimaryCritChance,
            GameHandler.INSTANCE.playerLiving.SecondaryCritChance, showPopup);
    }

    public void RegisterMeleeDamageMultiplier(string id, float multiplier, bool showPopup = false)
    {
        // Multiplier form of the melee damage change, using the same slot matching.
        AttemptRegisterMultiplier(id, multiplier, WeaponBase.WEAPON_TYPE.MELEE,
            GameHandler.INSTANCE.playerLiving.PrimaryDamage,
            GameHandler.INSTANCE.playerLiving.SecondaryDamage, showPopup);
    }

    public void RegisterMeleeCritMultiplier(string id, float multiplier, bool showPopup = false)
    {
        AttemptRegisterMultiplier(id, multiplier, WeaponBase.WEAPON_TYPE.MELEE,
            GameHandler.INSTANCE.playerLiving.PrimaryCritChance,
            GameHandler.INSTANCE.playerLiving.SecondaryCritChance, showPopup);
    }

    public void RegisterRangedDamageAddend(string id, float addend, bool showPopup = false)
    {
        AttemptRegisterAddend(id, addend, WeaponBase.WEAPON_TYPE.RANGED,
            GameHandler.INSTANCE.playerLiving.PrimaryDamage,
            GameHandler.INSTANCE.playerLiving.SecondaryDamage, showPopup);
    }

    public void RegisterRangedCritAddend(string id, float addend, bool showPopup = false)
    {
        AttemptRegisterAddend(id, addend, WeaponBase.WEAPON_TYPE.RANGED,
            GameHandler.INSTANCE.playerLiving.PrimaryCritChance,
            GameHandler.INSTANCE.playerLiving.SecondaryCritChance, showPopup);
    }

    public void RegisterRangedDamageMultiplier(string id, float multiplier, bool showPopup = false)
    {
        AttemptRegisterMultiplier(id, multiplier, WeaponBase.WEAPON_TYPE.RANGED,
            GameHandler.INSTANCE.playerLiving.PrimaryDamage,
            GameHandler.INSTANCE.playerLiving.SecondaryDamage, showPopup);
    }

    public void RegisterRangedCritMultiplier(string id, float multiplier, bool showPopup = false)
    {
        AttemptRegisterMultiplier(id, multiplier, WeaponBase.WEAPON_TYPE.RANGED,
            GameHandler.INSTANCE.playerLiving.PrimaryCritChance,
            GameHandler.INSTANCE.playerLiving.SecondaryCritChance, showPopup);
    }

    /// <summary>
    /// Wraps the addend registration in a callback, so the slot matching in
    /// AttemptRegisterStatChange is shared by all three change kinds.
    /// </summary>
    private void AttemptRegisterAddend(string id, float addend, WeaponBase.WEAPON_TYPE weaponType,
        PlayerLiving.PlayerStat primaryStat, PlayerLiving.PlayerStat secondaryStat, bool showPopup)
    {
        AttemptRegisterStatChange(weaponType, primaryStat, secondaryStat,
            callbackStat => callbackStat.RegisterAddend(id, addend, showPopup));
    }

    private void AttemptRegisterMultiplier(string id, float multiplier, WeaponBase.WEAPON_TYPE weaponType,
        PlayerLiving.PlayerStat primaryStat, PlayerLiving.PlayerStat secondaryStat, bool showPopup)
    {
        AttemptRegisterStatChange(weaponType, primaryStat, secondaryStat,
            callbackStat => callbackStat.RegisterMultiplier(id, multiplier, showPopup));
    }

    private void AttemptRegisterAddMult(string id, float add, float multiplier, WeaponBase.WEAPON_TYPE weaponType,
        PlayerLiving.PlayerStat primaryStat, PlayerLiving.PlayerStat secondaryStat, bool showPopup)
    {
        AttemptRegisterStatChange(weaponType, primaryStat, secondaryStat,
            callbackStat => callbackStat.RegisterAddMult(id, add, multiplier, showPopup));
    }

    /// <summary>
    /// Checks each slot on its own against weaponType and invokes the callback once per matching
    /// slot: zero, one or two times.
    /// </summary>
    private void AttemptRegisterStatChange(WeaponBase.WEAPON_TYPE weaponType,
        PlayerLiving.PlayerStat primaryStat, PlayerLiving.PlayerStat secondaryStat,
        Action<PlayerLiving.PlayerStat> registerCallback)
    {
        var inventory = GameHandler.INSTANCE.inventory;

        if (inventory.currentPrimaryWeapon != null && inventory.currentPrimaryWeapon.weaponType == weaponType)
        {
            registerCallback.Invoke(primaryStat);
        }

        if (inventory.currentSecondaryWeapon != null && inventory.currentSecondaryWeapon.weaponType == weaponType)
        {
            registerCallback.Invoke(secondaryStat);
        }
    }

    #endregion

    public int GetYear()
    {
        // DateTime.Now uses the local clock and time zone of the machine.
        return DateTime.Now.Year;
    }

    public int GetMonth()
    {
        return DateTime.Now.Month;
    }

    public int GetDay()
    {
        return DateTime.Now.Day;
    }

    /// <summary>
    /// Shows a popup indicating a change in max health by the specified amount.
    /// </summary>
    /// <param name="amount">The amount by which the max health has changed.
    /// </param>
    public void ShowMaxHealthPopup(int amount)
    {
        // A zero amount shows nothing. Unlike stat ID 7, this only shows the popup and leaves
        // MaxHealth unchanged.
        if (amount == 0)
            return;

        string message = LocalizationInterpreter.GetTranslation("stat_screen_heart_containers");
        var sprite = this.GI.playerController.playerStatsUI.playerHP.spriteHPFull;
        GameHandler.INSTANCE.ShowStatPopupInWorld(amount.ToString("+#;-#;0"), amount > 0, sprite, message);
    }
}
