/*
 * Shows the total run and win counts as localized lines, filled once in Start and again whenever
 * the game handler raises GameReloaded.
 */
using Fusion;
using TMPro;
using UnityEngine;

public class RunStatsUI : MonoBehaviour
{
    /// <summary>
    /// Placeholders 0 and 2 take the translated labels; 1 and 3 take the counts, tinted yellow.
    /// </summary>
    private const string FORMAT_STR = "{0}\n<color=#EE0>{1}\n</color>{2}\n<color=#EE0>{3}</color>";

    public TextMeshProUGUI txt;
    
    private void Start()
    {
        UpdateText();
        GameHandler.INSTANCE.GameReloaded += OnGameReloaded;
    }

    private void UpdateText()
    {
        txt.text = string.Format(FORMAT_STR, LocalizationInterpreter.GetTranslation("run_stats_adventurers_entered"), GameHandler.INSTANCE.playerLiving.TotalRuns,  LocalizationInterpreter.GetTranslation("run_stats_adventurers_returned"), GameHandler.INSTANCE.playerLiving.TotalWins);
    }

    private void OnGameReloaded()
    {
        UpdateText();
    }
}
