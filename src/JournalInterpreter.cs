using System.Collections;
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class JournalInterpreter : MonoBehaviour
{
    public JournalPage[] journalPagesOnDisk;

    /// <summary>
    /// Returns the journal page with the specified id.
    /// </summary>
    public JournalPage GetJournalPageById(int id)
    {
        return journalPagesOnDisk.FirstOrDefault(x => x.journalId == id);
    }

    /// <summary>
    /// Returns all journal pages from a specified npc.
    /// </summary>
    public JournalPage[] GetPagesFrom(string belongsTo)
    {
        return journalPagesOnDisk.Where(x => x.belongsTo == belongsTo).OrderBy(x => x.journalId).ToArray();
    }

    /// <summary>
    /// Returns all collected Journal pages from a specified npc.
    /// </summary>
    public JournalPage[] GetUnlockedPagesFrom(string belongsTo)
    {
        return GetPagesFrom(belongsTo).Where(x => x.Unlocked).ToArray();
    }

    #region READ FROM DISK
    ///<summary>
    /// Searches all journal pages in the gamedata/journalpages/ folder, reads their content and executes their onLoad function.
    /// </summary>
    public IEnumerator ReadJournalsFromDisk()
    {
        // The EXTREME load mode skips journal loading and leaves an empty page list.
        if (GameHandler.INSTANCE.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME)
        {
            journalPagesOnDisk = Array.Empty<JournalPage>();
            yield break;
        }

        DataCoroutine<Dictionary<string, (string content, ModLoader.Mod parentMod)>> luaFilesRoutine = new(this, ModLoader.LoadAndReadStreamingAssetAndModFiles(this, "gamedata/journalpages/", null, "*.lua", FileReadReturnType.String, System.IO.SearchOption.AllDirectories));
        yield return luaFilesRoutine.coroutine;

        List<JournalPage> journal = new List<JournalPage>();
        // Paths are normalised to forward slashes and sorted ordinally, so pages load in a stable
        // order whatever order the files came in.
        foreach (string key in luaFilesRoutine.result.Keys.OrderBy(p => p.Replace("\\", "/"), StringComparer.Ordinal).ToList())
        {
            (string content, ModLoader.Mod parentMod) element = luaFilesRoutine.result[key];
            // The file name without extension becomes fileID, and the parent folder becomes
            // belongsTo, for example ".../journalpages/npcname/page1.lua" gives "page1" and
            // "npcname".
            string path = key.Replace("\\", "/");
            string[] splitPath = path.Split('/');
            JournalPage journalPage = new JournalPage()
            {
                fileID = splitPath[splitPath.Length - 1].Split('.')[0],
                journalPageRepresentation = new GenericRepresentation(element.content, path, element.parentMod),
                belongsTo = splitPath[splitPath.Length - 2],
            };
            journalPage.journalPageRepresentation.modFileReference = element.parentMod;
            // The script can reach this page as the global "journal" inside onLoad, which is
            // expected to fill in journalId, title and text.
            journalPage.journalPageRepresentation.script.Globals["journal"] = journalPage;
            journalPage.journalPageRepresentation.Execute("onLoad");
            journal.Add(journalPage);
        }

        journalPagesOnDisk = journal.ToArray();
    }
    #endregion

    [Serializable]
    public class JournalPage
    {
        #region INTERNAL STUFF
        public string fileID;
        public GenericRepresentation journalPageRepresentation;
        public string journalText;
        public string journalTitle;
        public string belongsTo;
        public int journalId;

        /// <summary>
        /// Returns the translated title of the page.
        /// </summary>
        public string GetLocalizedJournalTitle()
        {
            return LocalizationInterpreter.GetTranslation(fileID + "_title", journalTitle);
        }

        /// <summary>
        /// Returns the translated text of the page.
        /// </summary>
        public string GetLocalizedJournalText()
        {
            return LocalizationInterpreter.GetTranslation(fileID + "_text", journalText);
        }

        /// <summary>
        /// Returns the translated name of this pages owner.
        /// </summary>
        public string GetLocalizedBelongsTo()
        {
            return LocalizationInterpreter.GetTranslation(belongsTo, belongsTo);
        }

        /// <summary>
        /// Returns true if the special event of this journal page has been found.
        /// </summary>
        public bool Unlocked => GameHandler.INSTANCE.specialEventsGraph.HasFoundSpecialEvent(journalId);

        /// <summary>
        /// Used internally to set state as collected. Should not be called by modders.
        /// </summary>
        public void CollectPage(DUNGEON_FLOOR foundFloor)
        {
            journalPageRepresentation.Execute("onPageCollected");
            GameHandler gameHandler = GameHandler.INSTANCE;
            gameHandler.specialEventsGraph.GetEntryById(journalId).Complete(foundFloor);
            gameHandler.playerLiving.statsJournalPagesCollectedThisRun.Add(this);
            gameHandler.playerController.RefreshNetworkHelperVariables();
        }
        #endregion
    }
}
