/*
 * Builds the networked end-of-run screen for the local player and plays its count-up sequence.
 * Spawned reads this run's stats from GI.playerLiving, fills the table entries and hover texts,
 * and colors and titles the panel by outcome (won run, arena, or game over). It also places the
 * panel in front of the headset, records statistics and listens to both triggers. The public
 * CountUp methods start coroutines that animate a number and then fire the Animator's nextCard
 * trigger to move to the next step, and CountUpBeastBlood and MoveXPBar also write the earned
 * rewards. FixedUpdate turns held triggers or debug settings into one speed shared by the Animator
 * and every coroutine. EndRun on the master client runs RpcEndRun on all peers, which fades out,
 * ends the run, and has the state authority despawn the screen once every player is back home.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Declares zero words of networked state, so every field below is local to each peer and only the
/// RPC is shared.
/// </summary>
[NetworkBehaviourWeaved(0)]
public class GameOverUI : ADVRNetworkBehaviourSimple
{

    /// <summary>
    /// Editor-only preview; the int passed matches the _wonRun constant used by Spawned.
    /// </summary>
    [ContextMenu("Set Color to Won Run")]
    void CONTEXT_SetToWonRun()
    {
        SetColorsTo(0);
    }

    /// <summary>
    /// Editor-only preview; the int passed matches the _gameOver constant.
    /// </summary>
    [ContextMenu("Set Color to Game Over")]
    void CONTEXT_SetToGameOver()
    {
        SetColorsTo(1);
    }

    /// <summary>
    /// Editor-only preview; the int passed matches the _arena constant.
    /// </summary>
    [ContextMenu("Set Color to Arena")]
    void CONTEXT_SetToArena()
    {
        SetColorsTo(2);
    }

    /// <summary>
    /// Recolored with the colorText_* value for the chosen outcome.
    /// </summary>
    public TextMeshProUGUI[] textsToColor;
    /// <summary>
    /// Recolored with the colorBG_* value for the chosen outcome.
    /// </summary>
    public Image[] imagesToColor;

    /// <summary>
    /// Maps 0 to won run, 1 to game over and 2 to arena; any other value leaves every text and
    /// image at its current color.
    /// </summary>
    void SetColorsTo(int type)
    {
        foreach (TextMeshProUGUI txt in textsToColor)
        {
            txt.color = type switch
            {
                0 => colorText_WonRun,
                1 => colorText_GameOver,
                2 => colorText_Arena,
                _ => txt.color
            };
        }

        foreach (Image img in imagesToColor)
        {
            img.color = type switch
            {
                0 => colorBG_WonRun,
                1 => colorBG_GameOver,
                2 => colorBG_Arena,
                _ => img.color
            };
        }
    }

    [Header("Colors")]
    public Color colorBG_GameOver;
    public Color colorText_GameOver;
    public Color colorBG_WonRun;
    public Color colorText_WonRun;
    public Color colorBG_Arena;
    public Color colorText_Arena;

    /// <summary>
    /// Outcome codes passed to SetColorsTo; their values must stay in step with the switch arms
    /// there.
    /// </summary>
    private const byte _wonRun = 0;
    private const byte _gameOver = 1;
    private const byte _arena = 2;

    /// <summary>
    /// A run counts as won only when the current floor is the won-run area, so arena and death
    /// endings both return false.
    /// </summary>
    bool IsWonRun()
    {
        return GI.currentFloor == DUNGEON_FLOOR.WON_RUN_AREA;
    }

    [Header("Insight Stats")]
    public GameOverUI_TableEntry entryNewJournalPages;
    public GameOverUI_TableEntry entryNewRelics;
    public GameOverUI_TableEntry entryNewBestiaryEntries;
    public GameOverUI_TableEntry entryNewPOIs;
    public GameOverUI_TableEntry entryNewWeaponParts;
    public TextMeshProUGUI txtNewInsight;

    [Header("Weapon Proficiency Stats")]
    public GameOverUI_TableEntry entryEnemiesKilled;
    public GameOverUI_TableEntry entryAbberrantsKilled;
    public GameOverUI_TableEntry entryBossesKilled;
    public Image imgWeaponIcon;
    public Image xpProgressBarFiller;
    public TextMeshProUGUI txtWeaponLevel;
    public TextMeshProUGUI txtWeaponXp;
    public TextMeshProUGUI txtTotalXP;

    [Header("Beast Blood Stats")]
    public GameOverUI_TableEntry entryBeastDamage;
    public TextMeshProUGUI txtTotalBeastBlood;
    public GameObject bgBeastBloodLocked;

    [FormerlySerializedAs("entryBeastBloodMultiplier")] public GameOverUI_TableEntry entryBeastDeathPenalties;

    [Header("Library Coin Tax")]
    public GameOverUI_TableEntry entryMoneyInInventory;
    public TextMeshProUGUI txtCoinsSaved;
    public GameObject bgCoinsDonatedLocked;

    [Header("Detail Configuration")]
    public GameObject hoverInformation;
    public GameObject listEntryPrefab;

    [Header("Text Fields")]
    public TextMeshProUGUI txtTitle;
    public TextMeshProUGUI txtInsightGained;
    public TextMeshProUGUI txtFlavorText;
    public TextMeshProUGUI txtFlavorText2;

    public Button endRunButton;

    #region SPAWNED

    /// <summary>
    /// Fetched in Spawned; FixedUpdate dereferences it, so it must be set before the first physics
    /// step.
    /// </summary>
    private Animator _animo;
    /// <summary>
    /// Scales Time.deltaTime in every coroutine here, and FixedUpdate always sets it together with
    /// the Animator speed so the count-ups and animations speed up as one.
    /// </summary>
    private float _coroutineSpeedMultiplier = 1;

    /// <summary>
    /// Number of triggers currently held across both hands; Trigger_canceled never lets it drop
    /// below zero.
    /// </summary>
    int _triggersPressed = 0;

    private const string _uiPointerId = "GameOverUI";
    private static readonly int _nextCard = Animator.StringToHash("nextCard");

    /// <summary>
    /// Beast blood multiplier applied when a run on New Game Plus level 1 or higher ends without a
    /// win.
    /// </summary>
    private const float _beastBloodPenaltyWhenDiedInNgPlus = 0.33f;
    /// <summary>
    /// Death penalty for any death count that has no override below.
    /// </summary>
    private const float _defaultDeathPenalty = 0.4f;
    /// <summary>
    /// Deaths this run mapped to the beast blood multiplier: 0 deaths keep 1x, 1 gives 0.8x, 2
    /// gives 0.6x, and 3 or more fall back to 0.4x.
    /// </summary>
    private static readonly Dictionary<int, float> _deathPenaltyOverrides = new()
    {
        { 0, 1f },
        { 1, 0.8f },
        { 2, 0.6f }
    };

    public override void Spawned()
    {
        base.Spawned();

        _animo = GetComponent<Animator>();

        // The hover panel stays hidden until ShowHoverInfo is called.
        hoverInformation.gameObject.SetActive(false);

        bool isWonRun = IsWonRun();
        bool isArena = GI.currentFloor == DUNGEON_FLOOR.ARENA;

        //Locks
        bool hasBeastBloodThisRun = GI.playerLiving.statsBeastBloodCollectedThisRun.Count > 0;
        // The beast blood section is locked only when the run was lost, the player has never won,
        // and no beast blood was collected this run.
        bgBeastBloodLocked.gameObject.SetActive(!isWonRun && GI.playerLiving.TotalWins == 0 && !hasBeastBloodThisRun);

        // Reads the flag from the ES3 save with a default of false, so a save without the key
        // shows the coins section as locked.
        bool talkedToScryingGlass = ES3.Load<bool>("talked_to_scrying_glass", false, GI.e3Settings);
        bgCoinsDonatedLocked.gameObject.SetActive(!talkedToScryingGlass);

        //Default Values
        txtInsightGained.text = $"+0<sprite=0>";
        txtTotalXP.text = $"+0XP";
        txtTotalBeastBlood.text = $"+0<sprite=1>";
        txtCoinsSaved.text = $"+0<sprite=2>";

        //Insight Stuff
        entryNewJournalPages.SetAmount(GI.playerLiving.statsJournalPagesCollectedThisRun.Count);
        entryNewRelics.SetAmount(GI.playerLiving.statsNewRelicsFoundThisRun.Count);
        entryNewBestiaryEntries.SetAmount(GI.playerLiving.statsNewBestiaryEntriesThisRun.Count);
        entryNewPOIs.SetAmount(GI.playerLiving.statsNewPOIsFoundThisRun.Count);
        entryNewWeaponParts.SetAmount(GI.playerLiving.statsNewWeaponPartsFoundThisRun.Count);

        //Weapon Proficiency Stuff
        var normalEnemyKillStats = GI.playerLiving.statsEnemiesKilledThisRun.Where(x => !x.Key.Contains("abberrant") && !x.Key.Contains("boss")).ToArray();
        // Each row shows the sum of kill counts, not the number of distinct enemy types.
        entryEnemiesKilled.SetAmount(normalEnemyKillStats.Sum(x => x.Value));

        var abberrantEnemyKillStats = GI.playerLiving.statsEnemiesKilledThisRun.Where(x => x.Key.Contains("abberrant")).ToArray();
        entryAbberrantsKilled.SetAmount(abberrantEnemyKillStats.Sum(x => x.Value));

        var bossEnemyKillStats = GI.playerLiving.statsEnemiesKilledThisRun.Where(x => x.Key.Contains("boss")).ToArray();
        entryBossesKilled.SetAmount(bossEnemyKillStats.Sum(x => x.Value));

        imgWeaponIcon.sprite = GI.weaponComboInterpreter.currentSelectedWeaponCombo.uiComboIcon;
        xpProgressBarFiller.fillAmount = GI.weaponComboInterpreter.currentSelectedWeaponCombo.GetLevelProgress();
        var (xp, levelStartXP, xpNeededForNextLevel, _, _, levelName) = GI.weaponComboInterpreter.currentSelectedWeaponCombo.GetProficiencyInfo();

        txtWeaponLevel.text = levelName;
        // At max proficiency the text reads MAX; otherwise it shows the tuple's levelStartXP and
        // xpNeededForNextLevel values as given.
        txtWeaponXp.text = GI.weaponComboInterpreter.currentSelectedWeaponCombo.IsMaxProficiencyLevel() ? "MAX" : $"{levelStartXP}/{xpNeededForNextLevel}";

        //Beast Blood Sum
        CalculateBeastBloodGained();

        //Coins Donated
        entryMoneyInInventory.SetAmount(GI.playerLiving.statsNewGrandLibraryCoinsDonatedThisRun);
        entryMoneyInInventory.DisableHover();

        //Hover Information
        string bestiaryMiddleText = GI.playerLiving.statsJournalPagesCollectedThisRun.Aggregate("", (fullString, jp) => fullString + "<line-height=0>" + jp.GetLocalizedJournalTitle() + "\n<line-height=100%><align=\"right\"><color=#AEFFFD>4</color></align>\n");
        entryNewJournalPages.SetHoverInfo(bestiaryMiddleText);

        // Relic lines show the tier, which is also each relic's share of insight in
        // CountUpInsight.
        string relicMiddleText = GI.playerLiving.statsNewRelicsFoundThisRun.Aggregate("", (fullString, r) =>  fullString + "<line-height=0>" + r.GetLocalizedName() + "\n<line-height=100%><align=\"right\"><color=#AEFFFD>+" + r.tier.ToString() + "</color></align>\n");
        entryNewRelics.SetHoverInfo(relicMiddleText);

        // Bestiary ids are localized with the "_bestiary_name" suffix, and their value comes from
        // the enemy registry's insightOnFind.
        string bookMiddleText = GI.playerLiving.statsNewBestiaryEntriesThisRun.Aggregate("", (fullString, bestiaryId) => fullString + "<line-height=0>" + LocalizationInterpreter.GetTranslation(bestiaryId + "_bestiary_name", "") + "\n<line-height=100%><align=\"right\"><color=#AEFFFD>+" +GI.enemyRegistry.GetEntryFromId(bestiaryId).insightOnFind.ToString() + "</color></align>\n");
        entryNewBestiaryEntries.SetHoverInfo(bookMiddleText);

        string poiMiddleText = GI.playerLiving.statsNewPOIsFoundThisRun.Aggregate("", (fullString, poiId) => fullString + "<line-height=0>" + GI.poiInterpreter.GetPOIById(poiId).GetLocalizedName() + "\n<line-height=100%><align=\"right\"><color=#AEFFFD>+" + GI.poiInterpreter.GetPOIById(poiId).insightOnFind.ToString() + "</color></align>\n");
        entryNewPOIs.SetHoverInfo(poiMiddleText);

        // Each weapon part shows a fixed 4, matching wpInsight in CountUpInsight.
        string wpMiddleText = GI.playerLiving.statsNewWeaponPartsFoundThisRun.Aggregate("", (fullString, wp) => fullString + "<line-height=0>" + LocalizationInterpreter.GetTranslation("game_over_ui_text_" + wp, "") + "\n<line-height=100%><align=\"right\"><color=#AEFFFD>+" + 4.ToString() + "</color></align>\n");
        entryNewWeaponParts.SetHoverInfo(wpMiddleText);

        // Each line shows the kill count and the localized enemy name, and the green figure is
        // built from that count and the registry's xpOnKill; the aberrant and boss rows below use
        // the same format.
        string middleTextEnemies = normalEnemyKillStats.Aggregate("", (fullString, killStat) => fullString + "<line-height=0>" + killStat.Value.ToString() + " " + LocalizationInterpreter.GetTranslation(killStat.Key + "_bestiary_name", "") + "\n<line-height=100%><align=\"right\"><color=#AEFFC1>+" + (killStat.Value + GI.enemyRegistry.GetEntryFromId(killStat.Key).xpOnKill).ToString() + "</color></align>\n");
        entryEnemiesKilled.SetHoverInfo(middleTextEnemies);

        string middleTextAbberrants = abberrantEnemyKillStats.Aggregate("", (fullString, killStat) => fullString + "<line-height=0>" + killStat.Value.ToString() + " " + LocalizationInterpreter.GetTranslation(killStat.Key + "_bestiary_name", "") + "\n<line-height=100%><align=\"right\"><color=#AEFFC1>+" + (killStat.Value + GI.enemyRegistry.GetEntryFromId(killStat.Key).xpOnKill).ToString() + "</color></align>\n");
        entryAbberrantsKilled.SetHoverInfo(middleTextAbberrants);

        string middleTextBosses = bossEnemyKillStats.Aggregate("", (fullString, killStat) => fullString + "<line-height=0>" + killStat.Value.ToString() + " " + LocalizationInterpreter.GetTranslation(killStat.Key + "_bestiary_name", "") + "\n<line-height=100%><align=\"right\"><color=#AEFFC1>+" + (killStat.Value + GI.enemyRegistry.GetEntryFromId(killStat.Key).xpOnKill).ToString() + "</color></align>\n");
        entryBossesKilled.SetHoverInfo(middleTextBosses);

        // Won run takes precedence over arena, so a won run always gets the won colors and title.
        SetColorsTo(isWonRun? _wonRun : isArena? _arena : _gameOver);

        txtTitle.text = LocalizationInterpreter.GetTranslation(isWonRun? "won_run_title" : isArena ? "arena_ended_title" : "game_over_title", "");
        PlayerLiving playerLiving = GI.playerLiving;
        // Before the screen takes over, the hit effect is cleared, every player model is hidden
        // and both weapons are unequipped.
        playerLiving.playerHitEffect.DisableActiveEffect();

        foreach (NetworkHandler.SpawnedPlayerInfo player in GI.GetAllPlayers())
        {
            player.playerController.SetMultiplayerModelState(PlayerController.MULTIPLAYER_MODEL_STATE.HIDDEN);
        }

        if (GI.inventory.currentPrimaryWeapon != null) GI.inventory.currentPrimaryWeapon.UnequipWeapon();
        if (GI.inventory.currentSecondaryWeapon != null) GI.inventory.currentSecondaryWeapon.UnequipWeapon();

        // Networked screen state; DelayBeforeEndRunRoutine waits until every player has moved from
        // this state to IN_HOME_BASE.
        GI.playerController.networkedPlayerCurrentScreen = PlayerController.PLAYER_CURRENT_SCREEN.IN_DEATH_SCREEN;

        // The panel appears at the headset, with its forward set to the flattened reverse of the
        // gaze so it stays upright and faces the player.
        transform.position = GI.playerHeadset.position;
        Vector3 forwardLookingTowardsPlayer = (-GI.playerHeadset.forward);
        forwardLookingTowardsPlayer.y = 0;
        transform.forward = forwardLookingTowardsPlayer.normalized;
        GI.playerController.SetUIPointerLength(5f);
        // Paired with UnregisterForUiPointer in RpcEndRun under the same id.
        GI.playerController.RegisterForUiPointer(_uiPointerId);

        _animo = transform.GetComponent<Animator>();

        // Only the master client can end the run; the other peers see a disabled button with a
        // "wait for host" label.
        if (!GI.IsMasterClient())
        {
            endRunButton.GetComponentInChildren<LocalizationKey>().localizationId = "wait_for_host";
            endRunButton.interactable = false;
        }

        // Fades the fog to dark green on a win and dark red otherwise over 1.25 seconds.
        GI.playerController.playerFog.SetFogColorOverTime(isWonRun? new Color(0, 0.15f, 0, 1) : new Color(0.25f, 0, 0, 1), 1.25f);

        IncreaseStatistics(isWonRun);

        // High scores are recorded only for won vanilla runs; run time is passed with false,
        // unlike the NG+ and difficulty calls.
        if (isWonRun && GI.IsVanillaRun())
        {
            GI.playerStatistics.SetHighLowScore(PlayerStatistics.STATISTIC.HIGHEST_NG_PLUS_WIN, playerLiving.newGamePlusLevel);
            GI.playerStatistics.SetHighLowScore(PlayerStatistics.STATISTIC.HIGHEST_HARD_MODE_WIN, playerLiving.GetDifficultyMultiplier());
            GI.playerStatistics.SetHighLowScore(PlayerStatistics.STATISTIC.FASTEST_WIN, playerLiving.runPlayTime, false);
        }

        // Saved after IncreaseStatistics and the high scores so both are kept.
        GI.playerStatistics.SaveStatistics();

        int totalRuns = GI.playerLiving.TotalRuns;

        // Result is part1 text, then the run count and a space, then the win or loss part2 text.
        txtFlavorText.text = LocalizationInterpreter.GetTranslation("game_over_text_part1", "") + totalRuns + " " +
                             LocalizationInterpreter.GetTranslation(isWonRun ? "won_run_text_part2" : "game_over_text_part2", "");
        txtFlavorText2.text = LocalizationInterpreter.GetTranslation(isWonRun ? "won_run_text_part3" : "game_over_text_part3", "");

        var inputActions = GameHandler.INSTANCE.playerController.InputActions;
        // Both hands feed the same counter, so holding either trigger speeds up the sequence.
        inputActions.LeftHand.Trigger.performed += Trigger_performed;
        inputActions.RightHand.Trigger.performed += Trigger_performed;
        inputActions.LeftHand.Trigger.canceled += Trigger_canceled;
        inputActions.RightHand.Trigger.canceled += Trigger_canceled;

        //Hide other players' models
        foreach(var player2 in GI.GetAllPlayers().Where(player2 => player2.spawnedPlayerId != Runner.LocalPlayer))
        {
            player2.playerController.SetMultiplayerModelState(PlayerController.MULTIPLAYER_MODEL_STATE.HIDDEN);
        }

        // FixedUpdate applies the trigger speed-up only while the Animator speed is at least 1;
        // this sets it to 1 after one second.
        RunInSeconds(() =>
        {
            _animo.speed = 1f;
        }, 1f);

        // Analytics go out once, from the state authority: arena runs always report DEATH,
        // challenge runs send nothing, and other runs report WIN or DEATH.
        if (HasStateAuthority)
        {
            if (GI.IsInArenaMode())
                GI.StartCoroutine(ADVRAnalyticsSender.SendArenaAnalytics("DEATH"));
            else
            {
                if (!GI.IN_CHALLENGE_RUN)
                    GI.StartCoroutine(ADVRAnalyticsSender.SendNormalAnalytics(IsWonRun()? "WIN" : "DEATH"));
            }
        }
    }


    /// <summary>
    /// Fills the beast blood rows. The death row is the full total minus the damage-only total, so
    /// it is zero or negative. For example, 100 blood at 1.5x difficulty with 1 death on a lost
    /// NG+1 run gives 100 × 0.8 × 0.33 × 1.5 = 39.6, rounded to 40, while damage alone gives 150,
    /// so the row shows -110.
    /// </summary>
    private void CalculateBeastBloodGained()
    {
        int totalBloodWithEverything = GetAmountOfBeastBloodGained(true, true, true);
        int bloodFromDamage = GetAmountOfBeastBloodGained(true, false, false);
        int bloodLostFromDeaths = totalBloodWithEverything - bloodFromDamage;

        var playerLiving = GI.playerLiving;

        string hardModeMultiplierText = null;
        if (playerLiving.IsHardModeUnlocked())
        {
            float hardModeMultiplier = playerLiving.GetDifficultyMultiplier();
            // Multipliers up to 1.01 are treated as no bonus, so a value that would print as 1.00x
            // never appears in the label.
            if (hardModeMultiplier > 1.01f)
            {
                hardModeMultiplierText = $"{hardModeMultiplier:0.00}x";
                entryBeastDamage.txtEntryName.text += $" ({hardModeMultiplierText})";
            }
        }

        entryBeastDamage.SetAmount(bloodFromDamage);
        entryBeastDamage.SetHoverInfo(GetDamageToBeastHoverInfo(hardModeMultiplierText));

        int deathsThisRun = playerLiving.deathsThisRun;
        int newGamePlusLevel = playerLiving.newGamePlusLevel;
        
        // With no deaths the penalty row is hidden, and any NG+ reduction on a lost run then
        // appears only in the total.
        if (deathsThisRun > 0)
        {
            entryBeastDeathPenalties.SetAmount(bloodLostFromDeaths);
            entryBeastDeathPenalties.SetHoverInfo(GetBeastDeathPenaltiesHoverInfo(deathsThisRun, newGamePlusLevel));
        }
        else
        {
            entryBeastDeathPenalties.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Insight is 4 per journal page, plus each relic's tier, plus registry insightOnFind for each
    /// bestiary entry and POI, plus 4 per weapon part. For example, 2 pages, one tier-3 relic and
    /// one part give 8 + 3 + 4 = 15 before bestiary and POI values. The total is only displayed
    /// here and is not stored.
    /// </summary>
    public void CountUpInsight()
    {
        float jpInsight = GI.playerLiving.statsJournalPagesCollectedThisRun.Sum(x => 4);
        int relicInsight = GI.playerLiving.statsNewRelicsFoundThisRun.Sum(x => x.tier);
        int encInsight = GI.playerLiving.statsNewBestiaryEntriesThisRun.Sum(x => GI.enemyRegistry.GetEntryFromId(x).insightOnFind);
        int poiInsight = GI.playerLiving.statsNewPOIsFoundThisRun.Sum(x => GI.poiInterpreter.GetPOIById(x).insightOnFind);
        int wpInsight = GI.playerLiving.statsNewWeaponPartsFoundThisRun.Count * 4;

        var finalInsightValue = jpInsight + relicInsight + encInsight + poiInsight + wpInsight;
        StartCoroutine(CountUpRoutine(txtInsightGained, Mathf.RoundToInt(finalInsightValue), 1.5f, "<sprite=0>"));
    }

    /// <summary>
    /// XP is the kill count times the registry xpOnKill for each enemy type; 5 kills worth 10 and
    /// one worth 200 give 250.
    /// </summary>
    public void CountUpWeaponXP()
    {
        // Calculate total XP from all enemy kills
        int totalXP = GI.playerLiving.statsEnemiesKilledThisRun.Aggregate(0, (total, kill) =>
            total + (kill.Value * GI.enemyRegistry.GetEntryFromId(kill.Key).xpOnKill));

        // Text and bar share this duration and the same speed multiplier, so they finish together.
        const float duration = 4f;

        // Start counting up the total XP
        StartCoroutine(CountUpRoutine(txtTotalXP, Mathf.RoundToInt(totalXP), duration, "XP"));

        // Start animating the XP progress bar
        StartCoroutine(MoveXPBar(Mathf.RoundToInt(totalXP), duration));
    }

    /// <summary>
    /// Lists one line per key in the collected-blood dictionary: key 0 is labeled "Beast Damage"
    /// and key n is labeled "NG+n Damage". A hard mode line is added only when
    /// CalculateBeastBloodGained produced multiplier text.
    /// </summary>
    private string GetDamageToBeastHoverInfo(string hardModeMultiplier)
    {
        StringBuilder middleText = new StringBuilder();

        foreach (KeyValuePair<int, int> entry in GI.playerLiving.statsBeastBloodCollectedThisRun)
        {
            string key = entry.Key == 0 ? "Beast Damage" : $"NG+{entry.Key} Damage";
            AppendHoverInfoLine(middleText, key, entry.Value.ToString());
        }

        if (hardModeMultiplier != null)
        {
            AppendHoverInfoLine(middleText, "Hard Mode Bonus", hardModeMultiplier);
        }

        return middleText.ToString();
    }

    /// <summary>
    /// Example: 3 deaths gives "3 deaths" with 0.40x, and 1 death gives "1 death" with 0.80x; the
    /// NG+ line appears for any level above zero.
    /// </summary>
    private string GetBeastDeathPenaltiesHoverInfo(int deathsThisRun, int newGamePlusLevel)
    {
        StringBuilder middleText = new StringBuilder();
        
        if (deathsThisRun > 0)
        {
            string label = $"{deathsThisRun} death";
            if (deathsThisRun != 1) label += "s";
            AppendHoverInfoLine(middleText, label, $"{GetDeathPenaltyMultipler():0.00}x");
        }
        
        if (newGamePlusLevel > 0)
        {
            AppendHoverInfoLine(middleText, $"NG+ {newGamePlusLevel}", $"{_beastBloodPenaltyWhenDiedInNgPlus:0.00}x");
        }

        return middleText.ToString();
    }

    /// <summary>
    /// Uses the same two-line rich-text layout as the hover strings in Spawned, without a color
    /// tag.
    /// </summary>
    private static void AppendHoverInfoLine(StringBuilder builder, string key, string value)
    {
        builder.Append("<line-height=0>");
        builder.Append(key);
        builder.Append("\n<line-height=100%><align=\"right\">");
        builder.Append(value);
        builder.Append("</align>\n");
    }

    /// <summary>
    /// Sums all collected blood, then applies the death penalty, the lost-NG+ penalty and the
    /// difficulty multiplier, each only when its flag is set and its condition holds. The result is
    /// rounded only once, at the end. Non-vanilla runs always return 0 whatever the flags.
    /// </summary>
    private int GetAmountOfBeastBloodGained(bool calcHardmode, bool calcDiedInNgPlus, bool includeDeathPenalty)
    {
        float total = GI.playerLiving.statsBeastBloodCollectedThisRun.Values.Sum();

        if (!GI.IsVanillaRun())
        {
            return 0;
        }

        if (includeDeathPenalty)
        {
            float deathPenaltyMultiplier = GetDeathPenaltyMultipler();
            total *= deathPenaltyMultiplier;
        }

        if (calcDiedInNgPlus && !IsWonRun() && (GI.playerLiving.newGamePlusLevel > 0))
        {
            total *= _beastBloodPenaltyWhenDiedInNgPlus;
        }

        // A difficulty multiplier of 1 or below is ignored, so difficulty can only raise the
        // amount.
        if (calcHardmode &&
            GI.playerLiving.GetDifficultyMultiplier() > 1)
        {
            total *= GI.playerLiving.GetDifficultyMultiplier();
        }

        return Mathf.RoundToInt(total);
    }

    private float GetDeathPenaltyMultipler()
    {
        int deaths = GI.playerLiving.deathsThisRun;
        // Death counts without an override get the 0.4 default.
        return _deathPenaltyOverrides.GetValueOrDefault(deaths, _defaultDeathPenalty);
    }

    /// <summary>
    /// Adds the reward to the stored BeastBlood at once, before the count-up starts, and computes
    /// the same amount again for display; each call adds the reward again.
    /// </summary>
    public void CountUpBeastBlood()
    {
        GI.playerLiving.BeastBlood += GetAmountOfBeastBloodGained(true, true, true);
        StartCoroutine(CountUpRoutine(txtTotalBeastBlood, GetAmountOfBeastBloodGained(true, true, true), 1.5f, "<sprite=1>"));
    }

    public void CountUpCoinsSaved()
    {
        // Only displays the donated amount; no currency is changed here.
        StartCoroutine(CountUpRoutine(txtCoinsSaved, GI.playerLiving.statsNewGrandLibraryCoinsDonatedThisRun, 1.5f, "<sprite=2>"));
    }

    /// <summary>
    /// Animates the weapon XP bar from its current total to the total plus xpToMove, rolling over
    /// levels as they are crossed, and commits the XP only after the animation ends. Level is
    /// floor(cube root(totalXP / 50)) capped at 10, so 3200 XP gives level 4 and 50000 XP gives the
    /// max level, 10.
    /// </summary>
    IEnumerator MoveXPBar(int xpToMove, float duration)
    {
        var combo = GI.weaponComboInterpreter.currentSelectedWeaponCombo;

        var (startingTotalXP, _, _, _, _, _) = combo.GetProficiencyInfo();

        // The level is derived here from the first tuple element rather than read from the combo.
        int currentLevel = Mathf.Min(10, (int)Mathf.Pow(startingTotalXP / 50f, 1f / 3f));
        bool isMaxLevel = currentLevel >= 10;

        int currentLevelStartXP = combo.GetXPRequiredForLevel(currentLevel);
        int xpIntoLevel = startingTotalXP - currentLevelStartXP;
        int xpNeededForNextLevel = combo.GetXPRequiredForLevel(currentLevel + 1) - currentLevelStartXP;

        // At max level the bar is full and the text reads MAX, since there is no next level to
        // divide by.
        xpProgressBarFiller.fillAmount = isMaxLevel ? 1f : (float)xpIntoLevel / xpNeededForNextLevel;

        txtWeaponLevel.text = combo.GetProficiencyLevelName(currentLevel);

        txtWeaponXp.text = isMaxLevel ? "MAX" : $"{xpIntoLevel} / {xpNeededForNextLevel} XP";

        float elapsed = 0f;

        // Animate the XP bar filling
        while (elapsed < duration)
        {
            // Scaled time, so held triggers or debug settings shorten the fill.
            elapsed += Time.deltaTime * _coroutineSpeedMultiplier;
            float t = elapsed / duration;
            float easedT = 1f - (1f - t) * (1f - t);
            int xpThisFrame = Mathf.RoundToInt(Mathf.Lerp(0f, (float)xpToMove, easedT));

            int projectedTotalXP = startingTotalXP + xpThisFrame;
            int projectedLevel = Mathf.Min(10, (int)Mathf.Pow(projectedTotalXP / 50f, 1f / 3f));
            bool projectedMax = projectedLevel >= 10;

            // The level only moves upward, and the span of the next level is refreshed only when a
            // new level is reached.
            if (projectedLevel > currentLevel)
            {
                currentLevel = projectedLevel;
                xpNeededForNextLevel = combo.GetXPRequiredForLevel(currentLevel + 1) - combo.GetXPRequiredForLevel(currentLevel);
                txtWeaponLevel.text = combo.GetProficiencyLevelName(currentLevel);
            }

            currentLevelStartXP = combo.GetXPRequiredForLevel(currentLevel);
            xpIntoLevel = projectedTotalXP - currentLevelStartXP;
            float barFill = projectedMax ? 1f : (float)xpIntoLevel / xpNeededForNextLevel;
            xpProgressBarFiller.fillAmount = barFill;
            txtWeaponXp.text = projectedMax ? "MAX" : $"{xpIntoLevel} / {xpNeededForNextLevel} XP";

            yield return null;
        }

        // Mathf.Lerp clamps its input, but easedT falls below 1 again once t passes 1 (t = 1.1
        // gives 0.99), so the exact final state is written after the loop.
        int finalTotalXP = startingTotalXP + xpToMove;
        int finalLevel = Mathf.Min(10, (int)Mathf.Pow(finalTotalXP / 50f, 1f / 3f));
        bool finalIsMax = finalLevel >= 10;

        int finalLevelStartXP = combo.GetXPRequiredForLevel(finalLevel);
        int finalXPIntoLevel = finalTotalXP - finalLevelStartXP;
        int finalXPNeededForNextLevel = combo.GetXPRequiredForLevel(finalLevel + 1) - finalLevelStartXP;

        xpProgressBarFiller.fillAmount = finalIsMax ? 1f : (float)finalXPIntoLevel / finalXPNeededForNextLevel;

        txtWeaponLevel.text = combo.GetProficiencyLevelName(finalLevel);

        txtWeaponXp.text = finalIsMax ? "MAX" : $"{finalXPIntoLevel} / {finalXPNeededForNextLevel} XP";

        // The XP is stored only here, so if the coroutine stops before the end, none of it is
        // added.
        combo.AddProficiencyXP(xpToMove);
    }

    /// <summary>
    /// Counts the text from 0 up to amount with an ease-out curve, plays a tick at most once per
    /// 0.05 s of scaled time while the number changes, then writes the exact value. It then fires
    /// nextCard so the Animator moves to the next step. With an amount of 0 the text stays at +0
    /// for the full duration before the trigger fires.
    /// </summary>
    IEnumerator CountUpRoutine(TextMeshProUGUI txt, int amount, float duration, string iconSuffix)
    {
        float elapsed = 0f;
        int lastDisplayedValue = 0;
        float timeSinceLastSound = 0f;

        while (elapsed < duration)
        {
            float delta = Time.deltaTime * _coroutineSpeedMultiplier;
            elapsed += delta;
            timeSinceLastSound += delta;
        
            float t = elapsed / duration;
            float easedT = 1f - (1f - t) * (1f - t); // easeOutQuad
            int currentValue = Mathf.RoundToInt(Mathf.Lerp(0, amount, easedT));

            // Only update if the value has changed
            if (currentValue != lastDisplayedValue)
            {
                // play sound on value change but cap the frequency
                if (timeSinceLastSound >= 0.05f)
                {
                    AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", this.transform.position, 1f, 1f);
                    timeSinceLastSound = 0f;
                }
                
                lastDisplayedValue = currentValue;
                txt.text = $"+{currentValue}{iconSuffix}";
            }

            yield return null;
        }

        txt.text = $"+{amount}{iconSuffix}"; // Final value
        
        _animo.SetTrigger(_nextCard);
    }

    /// <summary>
    /// Matches the primary weapon by type: every run adds one "started" count for that weapon, and
    /// a won run also adds one "won" count. A null weapon or any other type records nothing.
    /// </summary>
    private void IncreaseStatistics(bool isWonRun)
    {
        switch (GI.inventory.currentPrimaryWeapon)
        {
            case SwordBase:
                if(isWonRun)
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.RUNS_WON_WITH_SWORD, 1);
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.RUNS_STARTED_WITH_SWORD, 1);
                break;
            case CrossbowBase:
                if(isWonRun)
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.RUNS_WON_WITH_CROSSBOW, 1);
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.RUNS_STARTED_WITH_CROSSBOW, 1);
                break;
            case MagicOrbBase:
                if(isWonRun)
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.RUNS_WON_WITH_TOME, 1);
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.RUNS_STARTED_WITH_TOME, 1);
                break;
            case FlailBase:
                if(isWonRun)
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.RUNS_WON_WITH_FLAIL, 1);
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.RUNS_STARTED_WITH_FLAIL, 1);
                break;
        }
    }

    private void Trigger_canceled(InputAction.CallbackContext obj)
    {
        // The guard keeps the count at zero or above if a cancel arrives without a matching press.
        if (_triggersPressed > 0)
            _triggersPressed -= 1;
    }

    private void Trigger_performed(InputAction.CallbackContext obj)
    {
        _triggersPressed += 1;
    }



    #endregion

    /// <summary>
    /// Later blocks override earlier ones: triggers give 4x, the right mouse button under the mock
    /// controller gives 8x, and the debug setting gives 20x. While the mock controller is enabled,
    /// that block sets the speed every step and replaces the trigger value. Clearing the secondary
    /// velocity each step keeps the player from being moved while the screen is open.
    /// </summary>
    private void FixedUpdate()
    {
        if (_animo.speed >= 1f)
        {
            float speedLocal = _triggersPressed > 0 ? 4f : 1f;
            _animo.speed = speedLocal;
            _coroutineSpeedMultiplier = speedLocal;
        }


        if (GI.playerController != null)
        {
            if (GI.playerController.playerMockController.enabled)
            {
                float speedMock = Mouse.current.rightButton.isPressed ? 8f : 1f;
                _animo.speed = speedMock;
                _coroutineSpeedMultiplier = speedMock;
            }

            if (GI.debugSettings.SpeedUpAnimationsAndTransitions)
            {
                _animo.speed = 20;
                _coroutineSpeedMultiplier = 20;
            }

            GI.playerController.SetSecondaryVelocity(Vector3.zero);
        }
    }

    /// <summary>
    /// Can be sent only by the state authority and runs on every peer, so each one disables its
    /// button, releases its UI pointer, fades and starts its own end-of-run delay.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RpcEndRun()
    {
        endRunButton.interactable = false;

        GI.playerController.UnregisterForUiPointer(_uiPointerId);

        GI.playerLiving.playerHitEffect.FadeScreen(true, 2f);
        StartCoroutine(DelayBeforeEndRunRoutine());
    }

    /// <summary>
    /// Calls from other peers do nothing; their button is already disabled in Spawned.
    /// </summary>
    public void EndRun()
    {
        if (GI.IsMasterClient())
        {
            RpcEndRun();
        }
    }

    /// <summary>
    /// Waits 0.6 s in real time, unaffected by time scale, then ends the run on this peer. The
    /// state authority then checks every 0.5 s whether every player reports IN_HOME_BASE, and
    /// despawns only after the check succeeds and one more 0.5 s wait; if some player never reports
    /// that screen, the object stays spawned.
    /// </summary>
    IEnumerator DelayBeforeEndRunRoutine()
    {
        yield return new WaitForSecondsRealtime(0.6f);

        GI.afterLoadBehavior = GameHandler.LOAD_BEHAVIOR.SPAWN_DEFAULT_POSITION;
        GI.EndRun(true);

        if (HasStateAuthority)
        {
            bool lCanDestroy = false;

            while (!lCanDestroy)
            {
                lCanDestroy = GI.GetAllPlayers().All(x =>
                    x.playerController.networkedPlayerCurrentScreen == PlayerController.PLAYER_CURRENT_SCREEN.IN_HOME_BASE);
                yield return new WaitForSeconds(0.5f);
            }
            Runner.Despawn(networkObject);
        }
    }

    /// <summary>
    /// Moves the shared hover panel to the given world position and writes the text into its first
    /// TextMeshProUGUI child.
    /// </summary>
    public void ShowHoverInfo(string text, Vector3 position)
    {
        hoverInformation.gameObject.SetActive(true);
        hoverInformation.transform.position = position;
        hoverInformation.GetComponentInChildren<TextMeshProUGUI>().text = text;
    }

    /// <summary>
    /// Hides the panel but keeps its last text and position until the next ShowHoverInfo.
    /// </summary>
    public void HideHoverInfo()
    {
        hoverInformation.gameObject.SetActive(false);
    }
}
