/*
 * Loads achievement definitions that are each backed by a script, and tracks their progress in
 * saved state. ReadAchievementsFromDisk builds every AchievementDiskRepresentation through the mod
 * loader. Each constructor runs Refresh, which executes the script's onLoad and optional
 * CheckForUnlock and registers events only while the achievement is unlocked but not completed.
 * The completion status of all achievements lives in one saved dictionary, which every read and
 * write of CompletionStatus reloads, so no cached copy has to be kept in sync. Unlock marks an
 * achievement completed, mirrors it to Steam and refreshes the achievements that list it as a
 * predecessor, so they can become available.
 */
using Fusion;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using WattleScript.Interpreter;

/// <summary>
/// GetPredecessors and Unlock find other achievements through
/// GI.achievementInterpreter.achievementsOnDisk, so that array acts as the shared registry.
/// </summary>
public class AchievementInterpreter : MonoBehaviour
{
    /// <summary>
    /// Set to an empty array in EXTREME load mode; otherwise it is replaced only once the loading
    /// coroutine finishes.
    /// </summary>
    public AchievementDiskRepresentation[] achievementsOnDisk;

    public AchievementDiskRepresentation GetAchievementById(string id)
    {
        // LINQ First throws InvalidOperationException for an unknown id rather than returning
        // null, and the first match wins if ids repeat.
        return achievementsOnDisk.First(x => x.id == id);
    }

    /// <summary>
    /// One achievement defined by a script file; Refresh hands this object to the script as the
    /// global "achievement".
    /// </summary>
    public class AchievementDiskRepresentation : GenericRepresentation
    {
        public string id;
        public int psvrID;
        public string name;
        public string desc;
        public string unlocksItem;
        public bool isMainQuest;
        public string category;
        public bool isSpecialProgressionOnlyMilestone;
        public bool hideDescription;
        public bool showProgressBar;
        /// <summary>
        /// A value of zero or less turns off the hiding check in IsActiveQuestInUI.
        /// </summary>
        public int hideIfProgressIsBelowNumber;
        /// <summary>
        /// The CompletionStatus getter needs any one of these to be completed, while
        /// IsActiveQuestInUI needs all of them.
        /// </summary>
        public List<string> predecessors = new List<string>();
        public bool worksOnLoadedRun = true;
        /// <summary>
        /// Write-only shortcut: assigning one id replaces the whole list with a one-element list.
        /// </summary>
        public string predecessor { set { predecessors = new List<string>() { value }; } }
        /// <summary>
        /// Stored under its own key, "achievement_" + id, with a default of false, separate from
        /// the completion-status dictionary; each get and set goes to ES3 directly.
        /// </summary>
        public bool Unlocked { get { return ES3.Load<bool>("achievement_" + id, false, GameHandler.INSTANCE.e3Settings); } set { ES3.Save<bool>("achievement_" + id, value, GameHandler.INSTANCE.e3Settings); } }

        /// <summary>
        /// Used as the ES3 default only while no completion dictionary has been saved, so these two
        /// ids start out available; the first save writes them into the stored dictionary along
        /// with the new entry.
        /// </summary>
        private static Dictionary<string, CompletionStatusEnum> GetDefaultCompletionStatuses()
        {
            var d = new Dictionary<string, CompletionStatusEnum>();
            d.Add("good_luck", CompletionStatusEnum.UnlockedNotSeenOnBoard);
            d.Add("mosquito_bite", CompletionStatusEnum.UnlockedNotSeenOnBoard);
            return d;
        }

        public CompletionStatusEnum CompletionStatus
        {
            get
            {
                // A stored entry for this id always wins; the code below derives a status only for
                // ids that were never saved.
                var storedValues = ES3.Load<Dictionary<string, CompletionStatusEnum>>("achievement_completion_status", GetDefaultCompletionStatuses(), GameHandler.INSTANCE.e3Settings);
                if (storedValues.ContainsKey(id))
                {
                    return storedValues[id];
                }
                // Example: with no predecessors and nothing stored, the result is
                // UnlockedNotSeenOnBoard.
                if (predecessors.Count == 0)
                {
                    return CompletionStatusEnum.UnlockedNotSeenOnBoard;
                }
                // Predecessor statuses come only from the stored dictionary, not from their own
                // getters, so a predecessor with no stored entry never counts as done. One
                // completed predecessor is enough: with predecessors [a, b] and a stored as
                // CompletedAndClaimed, the result is UnlockedNotSeenOnBoard even if b is Locked.
                foreach (string pred in predecessors)
                {
                    if (storedValues.TryGetValue(pred, out CompletionStatusEnum predStatus))
                    {
                        if (predStatus == CompletionStatusEnum.CompletedButNotClaimed || predStatus == CompletionStatusEnum.CompletedAndClaimed)
                        {
                            return CompletionStatusEnum.UnlockedNotSeenOnBoard;
                        }
                    }
                }
                return CompletionStatusEnum.Locked;
            }
            set
            {
                // Loads, changes and saves the whole dictionary; because the default is loaded
                // first, the two default ids stay in the first saved copy.
                var storedValues = ES3.Load<Dictionary<string, CompletionStatusEnum>>("achievement_completion_status", GetDefaultCompletionStatuses(), GameHandler.INSTANCE.e3Settings);
                storedValues[id] = value;
                ES3.Save<Dictionary<string, CompletionStatusEnum>>("achievement_completion_status", storedValues, GameHandler.INSTANCE.e3Settings);
            }
        }

        public enum RewardType
        {
            None,
            Relic,
            Coins,
            Insight,
            Cosmetic
        }

        /// <summary>
        /// The type comes from the prefix of unlocksItem: "coins:50" gives Coins, null gives None,
        /// and any other string, including an empty one, counts as Relic.
        /// </summary>
        public RewardType GetRewardType()
        {
            if (unlocksItem == null) return RewardType.None;
            if (unlocksItem.StartsWith("coins:")) return RewardType.Coins;
            if (unlocksItem.StartsWith("insight:")) return RewardType.Insight;
            if (unlocksItem.StartsWith("cosmetic:")) return RewardType.Cosmetic;
            return RewardType.Relic;
        }

        public bool IsCompleted()
        {
            CompletionStatusEnum status = CompletionStatus;
            return status == CompletionStatusEnum.CompletedButNotClaimed || status == CompletionStatusEnum.CompletedAndClaimed;
        }

        public enum CompletionStatusEnum
        {
            Locked,
            UnlockedNotSeenOnBoard,
            UnlockedSeenOnBoard,
            CompletedButNotClaimed,
            CompletedAndClaimed
        }

        /// <summary>
        /// The color follows the passed reward type, not this achievement's own. Coins and Insight
        /// get their own text colors, every other type gets the default, and the result is a hex
        /// string.
        /// </summary>
        public string GetRewardColor(RewardType rewardType)
        {
            Color color;
            switch (rewardType)
            {
                case AchievementDiskRepresentation.RewardType.Coins:
                    color = Colors.TEXT_COINS;
                    break;
                case AchievementDiskRepresentation.RewardType.Insight:
                    color = Colors.TEXT_INSIGHT;
                    break;
                default:
                    color = Colors.TEXT_DEFAULT;
                    break;
            }
            return Colors.ToHex(color);
        }

        /// <summary>
        /// Coins and Insight amounts come from Util.ExtractNumber applied to the whole unlocksItem
        /// string; every other reward type counts as one.
        /// </summary>
        public int GetRewardAmount()
        {
            int amount;
            switch (GetRewardType())
            {
                case AchievementDiskRepresentation.RewardType.Coins:
                    amount = Util.ExtractNumber(unlocksItem);
                    break;
                case AchievementDiskRepresentation.RewardType.Insight:
                    amount = Util.ExtractNumber(unlocksItem);
                    break;
                default:
                    amount = 1;
                    break;
            }
            return amount;
        }

        /// <summary>
        /// id must be set before Refresh, because Refresh reads CompletionStatus keyed by id and
        /// hands this object to the script. psvrID starts at -1.
        /// </summary>
        public AchievementDiskRepresentation(string code, string fileName, string id, ModLoader.Mod modReference) : base(code, fileName, modReference)
        {
            this.id = id;
            this.psvrID = -1;
            Refresh();
        }

        /// <summary>
        /// Only ids that match a loaded achievement are returned, so unknown predecessor ids are
        /// dropped; the order follows achievementsOnDisk.
        /// </summary>
        public List<AchievementInterpreter.AchievementDiskRepresentation> GetPredecessors()
        {
            return GI.achievementInterpreter.achievementsOnDisk.Where(a => predecessors.Contains(a.id)).ToList<AchievementInterpreter.AchievementDiskRepresentation>();
        }

        /// <summary>
        /// Runs the script's GetProgressInfo and reads the first two numbers of the tuple,
        /// truncated to int. The fraction uses float division, so (3, 4) gives 0.75 and a total of
        /// 0 gives infinity or NaN instead of throwing.
        /// </summary>
        public (int, int, float) GetProgressInfo()
        {
            DynValue[] result = Execute("GetProgressInfo").Tuple;
            int progress = (int)result[0].Number;
            int total = (int)result[1].Number;
            float fraction = (float)progress / (float)total;
            return (progress, total, fraction);
        }

        public bool IsActiveQuestInUI()
        {
            // Progression-only milestones never show as quests.
            if (isSpecialProgressionOnlyMilestone)
            {
                return false;
            }
            CompletionStatusEnum currentStatus = this.CompletionStatus;
            // Unfinished quests stay hidden until they reach the threshold: with
            // hideIfProgressIsBelowNumber 5 and progress 3, the quest is hidden. Because of
            // short-circuiting, the script's GetProgressInfo runs only when the quest is
            // unfinished and a threshold is set.
            if (currentStatus != CompletionStatusEnum.CompletedButNotClaimed && currentStatus != CompletionStatusEnum.CompletedAndClaimed && this.hideIfProgressIsBelowNumber > 0 && GetProgressInfo().Item1 < hideIfProgressIsBelowNumber)
            {
                return false;
            }
            // Read again because the getter reloads saved state; Locked and CompletedAndClaimed
            // fall through to false.
            currentStatus = this.CompletionStatus;
            if (currentStatus == CompletionStatusEnum.UnlockedSeenOnBoard || currentStatus == CompletionStatusEnum.UnlockedNotSeenOnBoard || currentStatus == CompletionStatusEnum.CompletedButNotClaimed)
            {
                List<AchievementDiskRepresentation> predecessors = this.GetPredecessors();
                if (predecessors.Count == 0)
                {
                    return true;
                }
                // Unlike the getter, this needs every known predecessor completed, so a quest
                // opened by one of several predecessors stays off the board until all of them
                // finish.
                return predecessors.All(p =>
                {
                    CompletionStatusEnum predecessorStatus = p.CompletionStatus;
                    return predecessorStatus == CompletionStatusEnum.CompletedButNotClaimed || predecessorStatus == CompletionStatusEnum.CompletedAndClaimed;
                });
            }
            return false;
        }

        public void Refresh()
        {
            // Unregistering first keeps repeated refreshes, such as those that Unlock triggers,
            // from stacking event handlers.
            UnregisterEvents();
            script.Globals["achievement"] = this;
            Execute("onLoad");
            // This is a plain substring test on the script text, so any occurrence of the name
            // triggers the call, even outside a function definition.
            if (GetCode().Contains("CheckForUnlock"))
            {
                Execute("CheckForUnlock");
            }
            // Events are registered only while the achievement is unlocked and not completed; if
            // the script steps above completed it, no events are registered.
            CompletionStatusEnum currentStatus = this.CompletionStatus;
            if (currentStatus == CompletionStatusEnum.UnlockedNotSeenOnBoard || currentStatus == CompletionStatusEnum.UnlockedSeenOnBoard)
            {
                RegisterEvents();
            }
        }

        public string GetLocalizedName()
        {
            return LocalizationInterpreter.GetTranslation("achievement_" + id + "_name", name);
        }

        public string GetLocalizedDesc()
        {
            return LocalizationInterpreter.GetTranslation("achievement_" + id + "_desc", desc);
        }

        public void Unlock()
        {
            // When IsVanillaRun is false, nothing changes, neither saved status nor Steam.
            if (!GameHandler.INSTANCE.IsVanillaRun()) return;

            CompletionStatusEnum currentStatus = this.CompletionStatus;
            // Already-completed achievements are skipped, so repeat calls do nothing; Locked is
            // accepted, so an achievement can go straight to completed without passing the
            // unlocked stage.
            if (currentStatus == CompletionStatusEnum.UnlockedNotSeenOnBoard || currentStatus == CompletionStatusEnum.UnlockedSeenOnBoard || currentStatus == CompletionStatusEnum.Locked)
            {
                if (!string.IsNullOrEmpty(unlocksItem))
                {
                    GameHandler.INSTANCE.lockedItems.Remove(unlocksItem);
                }
                GameHandler.INSTANCE.playerLiving.statsMilestonesUnlockedThisRun.Add(this);
                // The status is saved before the successors refresh, so their getter already sees
                // this achievement as completed.
                this.CompletionStatus = CompletionStatusEnum.CompletedButNotClaimed;
                // Steam is left alone for modded achievements and when Steam is not initialized;
                // the current Steam flag is read first, so the achievement is set only when Steam
                // lacks it.
                if (!IsModdedObject && SteamManager.Initialized)
                {
                    SteamUserStats.GetAchievement("ach_" + id, out bool bDone);
                    if (!bDone)
                    {
                        SteamUserStats.SetAchievement("ach_" + id);
                    }
                }
                ADVRLogger.LogEditor("Finishing quest " + id);
                // ToList takes a snapshot of the successors before any Refresh runs their scripts.
                foreach (AchievementDiskRepresentation a in GI.achievementInterpreter.achievementsOnDisk.Where(x => x.predecessors.Contains(id)).ToList())
                {
                    ADVRLogger.LogEditor($"Quest {a.id} possibly unlocked because {id} has been completed, refreshing");
                    a.Refresh();
                }
                return;
            }
        }
    }

    /// <summary>
    /// This is a coroutine, and callers must wait for it, because achievementsOnDisk is assigned
    /// only at the end.
    /// </summary>
    public IEnumerator ReadAchievementsFromDisk()
    {
        if (GameHandler.INSTANCE.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME)
        {
            achievementsOnDisk = Array.Empty<AchievementDiskRepresentation>();
            yield break;
        }
        DataCoroutine<List<AchievementDiskRepresentation>> data = new DataCoroutine<List<AchievementDiskRepresentation>>(this, ModLoader.LoadSimpleGenericRepresentation<AchievementDiskRepresentation>(this, "achievements", delegate (string _code, string _filePath, string _id, ModLoader.Mod _mod)
        {
            AchievementDiskRepresentation achievementDiskRepresentation = new AchievementInterpreter.AchievementDiskRepresentation(_code, _filePath, _id, _mod);
            // Copies saved progress back to Steam: an achievement that is CompletedAndClaimed
            // locally but missing on Steam is set there. CompletedButNotClaimed is not copied at
            // this point.
            if (SteamManager.Initialized)
            {
                SteamUserStats.GetAchievement("ach_" + achievementDiskRepresentation.id, out bool bLocalAchievementIsDone);
                if (!bLocalAchievementIsDone)
                {
                    if (achievementDiskRepresentation.CompletionStatus == AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed)
                    {
                        SteamUserStats.SetAchievement("ach_" + achievementDiskRepresentation.id);
                    }
                }
            }
            return achievementDiskRepresentation;
        }, false));
        // Waits for the loader to finish before copying its list into the array.
        yield return data.coroutine;
        achievementsOnDisk = data.result.ToArray();
    }
}
