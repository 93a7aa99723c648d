/*
 * Rebuilds the statistics list from the player's statistics. Hidden entries and ones still at an
 * empty value are skipped, and the rest are grouped by category. The old rows are then destroyed,
 * and a header plus one row per statistic are created in a fixed category order. Start fills the
 * hidden list before the first load, and RefreshStatistics relies on that list already existing.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using System;
using System.Globalization;
using System.Linq;

public class StatisticsUI : MonoBehaviour {

    public GameObject statisticsEntry;
    public GameObject statisticsHeader;
    public GameObject noDataYet;
    public Transform layoutGroup;
    public GameObject hoverInfos;

    private List<PlayerStatistics.STATISTIC> _hiddenStatistics;

    // Start is called before the first frame update
    void Start() {

        // Statistics in this list are never shown, even when they hold a value.
        _hiddenStatistics = new List<PlayerStatistics.STATISTIC>() {
            PlayerStatistics.STATISTIC.AVERAGE_RUN_LENGTH,
            PlayerStatistics.STATISTIC.TIMES_DIED_FROM_A_BAT,
            PlayerStatistics.STATISTIC.TIMES_DIED_FROM_A_BOSS,
            PlayerStatistics.STATISTIC.TIMES_DIED_FROM_A_TRAP,
            PlayerStatistics.STATISTIC.TIMES_DIED_FROM_THE_BEAST,
            PlayerStatistics.STATISTIC.ENEMIES_OF_SEALED_APOCRYPHA_KILLED,
            PlayerStatistics.STATISTIC.ENEMIES_OF_WHISPERING_ROOMS_KILLED
        };

        LoadStatistics();
    }

    public void RefreshStatistics() {
        LoadStatistics();
    }

    private void LoadStatistics() {
        noDataYet.SetActive(true);

        // Dictionary to categorize statistics (category -> list of statistics)
        Dictionary<PlayerStatistics.STATISTIC_CATEGORY, List<KeyValuePair<PlayerStatistics.STATISTIC, object>>> categorizedStats = new();

        foreach (KeyValuePair<PlayerStatistics.STATISTIC, object> ps in GameHandler.INSTANCE.playerStatistics.statistics) {
            if (_hiddenStatistics.Contains(ps.Key)) {
                continue;
            }

            // Skip statistics without a value yet
            if (ps.Value is int i) {
                if (i == 0) {
                    continue;
                }
            }

            if (ps.Value is float f) {
                if (f == 0 || f == float.MaxValue) {
                    continue;
                }
            }

            // The "no data" object is hidden as soon as one statistic passes the filters, and
            // stays visible otherwise.
            noDataYet.SetActive(false);

            PlayerStatistics.STATISTIC_CATEGORY category = PlayerStatistics.GetStatisticCategory(ps.Key);

            // Add statistic to the appropriate category
            if (!categorizedStats.ContainsKey(category)) {
                // Within a category, statistics keep the order in which the source dictionary
                // enumerates them.
                categorizedStats[category] = new List<KeyValuePair<PlayerStatistics.STATISTIC, object>>();
            }

            categorizedStats[category].Add(ps);
        }

        // Order in which the categories are displayed
        List<PlayerStatistics.STATISTIC_CATEGORY> categoryOrder = new() {
            PlayerStatistics.STATISTIC_CATEGORY.RUN_PERFORMANCE_METRICS,
            PlayerStatistics.STATISTIC_CATEGORY.EXPLORATION_AND_ENVIRONMENTAL_INTERACTION,
            PlayerStatistics.STATISTIC_CATEGORY.DEATHS_AND_ENVIRONMENTAL_HAZARDS,
            PlayerStatistics.STATISTIC_CATEGORY.COMBAT_AND_ENEMY_ENGAGEMENT,
            PlayerStatistics.STATISTIC_CATEGORY.WEAPON_AND_LOADOUT,
            PlayerStatistics.STATISTIC_CATEGORY.CONSUMABLES,
            PlayerStatistics.STATISTIC_CATEGORY.MISCELLANEOUS
        };

        // Clear previous UI
        for (int i = layoutGroup.childCount - 1; i >= 0; --i) {
            // Destroy takes effect at the end of the frame, so the new rows are added while the
            // old ones are still present.
            Destroy(layoutGroup.GetChild(i).gameObject);
        }

        // Generate UI in correct category order
        foreach (PlayerStatistics.STATISTIC_CATEGORY category in categoryOrder) {
            if (categorizedStats.ContainsKey(category)) {
                // Instantiate category header
                GameObject headerInstance = Instantiate(statisticsHeader, layoutGroup);
                // Headers pass a null value, so their value text stays as in the prefab. The
                // lowercase enum name becomes the "stats_" translation key.
                headerInstance.GetComponent<StatisticsEntry>().InitEntry(category.ToString().ToLowerInvariant(), null, this);

                // Instantiate all statistics for this category
                foreach (KeyValuePair<PlayerStatistics.STATISTIC, object> ps in categorizedStats[category]) {
                    GameObject instance = Instantiate(statisticsEntry, layoutGroup);

                    // Convert object to a readable string value
                    string stringValue = "";

                    // Format time-based statistics as hh:mm:ss
                    if (ps.Key == PlayerStatistics.STATISTIC.LONGEST_RUN_LENGTH || ps.Key == PlayerStatistics.STATISTIC.FASTEST_WIN) {
                        // These two statistics are formatted as durations whatever type they are
                        // stored as, so Convert.ToSingle turns them into seconds first.
                        float totalSeconds = Convert.ToSingle(ps.Value);
                        if (totalSeconds == float.MaxValue || totalSeconds == 0) {
                            stringValue = "-";
                        } else {
                            TimeSpan time = TimeSpan.FromSeconds(totalSeconds);
                            // For example, 3725 seconds gives "1h 02m 05s", and 125 seconds gives
                            // "2m 05s" with the minutes left unpadded.
                            stringValue = time.TotalHours >= 1
                                ? $"{(int)time.TotalHours}h {time.Minutes:D2}m {time.Seconds:D2}s"
                                : $"{time.Minutes}m {time.Seconds:D2}s";
                        }
                    } else if (ps.Value is int intValue) {
                        stringValue = intValue.ToString();
                    } else if (ps.Value is float floatValue) {
                        // Floats get two decimals with invariant culture, so 3.5 is shown as
                        // "3.50".
                        stringValue = floatValue == float.MaxValue ? "-" : floatValue.ToString("F2", CultureInfo.InvariantCulture);
                    } else {
                        stringValue = ps.Value.ToString();
                    }

                    instance.GetComponent<StatisticsEntry>().InitEntry(ps.Key.ToString(), stringValue, this);
                }
            }
        }
    }

}
