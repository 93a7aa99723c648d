/*
 * Three coroutines build an end-of-run event. Each starts from the shared fields CreateRunEvent
 * reads off GameHandler.INSTANCE, adds its own mode's keys, and hands the dictionary to Send,
 * which logs it as comma-separated key=value pairs. Each does all its work in its first step and
 * yields nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Builds the end-of-run analytics events. The analytics service is not part of this build (the
/// Unity Services stand-in offers none), so each event is written to the log.
/// </summary>
public static class ADVRAnalyticsSender
{
    public static IEnumerator SendNormalAnalytics(string result)
    {
        // Nothing runs until the enumerator is first advanced, so GameHandler.INSTANCE and its
        // playerLiving must be set by then.
        var data = CreateRunEvent(result);
        data["hardMode"] = GameHandler.INSTANCE.playerLiving.inHardMode;
        data["difficulty"] = GameHandler.INSTANCE.playerLiving.GetDifficultyMultiplier();
        data["seededRun"] = GameHandler.INSTANCE.IN_SEEDED_RUN;
        Send("runEnded", data);
        yield break;
    }

    public static IEnumerator SendChallengeAnalytics(string result)
    {
        var data = CreateRunEvent(result);
        // This is null when no challenge is selected, and Send then prints "challenge=" with
        // nothing after it.
        data["challenge"] = GameHandler.INSTANCE.challengeInterpreter.currentSelectedChallenge?.id;
        Send("challengeEnded", data);
        yield break;
    }

    public static IEnumerator SendArenaAnalytics(string result)
    {
        Send("arenaEnded", CreateRunEvent(result));
        yield break;
    }

    private static Dictionary<string, object> CreateRunEvent(string result)
    {
        var gi = GameHandler.INSTANCE;
        // These keys are shared by all three events. Callers add theirs afterwards, so reusing a
        // key here would overwrite it.
        return new Dictionary<string, object>
        {
            ["result"] = result,
            ["gameVersion"] = GameHandler.GetGameVersionString(),
            ["floor"] = gi.currentFloor.ToString(),
            ["weaponCombo"] = gi.weaponComboInterpreter.currentSelectedWeaponCombo?.id,
            ["runPlayTime"] = gi.playerLiving.runPlayTime,
            ["kills"] = gi.playerLiving.currentKills,
            ["newGamePlusLevel"] = gi.playerLiving.newGamePlusLevel,
            ["players"] = gi.GetAllPlayers().Count,
        };
    }

    private static void Send(string eventName, Dictionary<string, object> data)
    {
        // ADVRLogger.Log is conditional: this call exists only where ADVR_LOGGING_DEBUG or
        // UNITY_EDITOR is defined, and otherwise no event is written.
        ADVRLogger.Log("Analytics", eventName + " " + string.Join(", ", data.Select(kv => kv.Key + "=" + kv.Value)));
    }
}
