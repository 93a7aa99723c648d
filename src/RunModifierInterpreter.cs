/*
 * Loads run modifier scripts from mods, keeps only those with a nonzero save id that no earlier
 * modifier has taken, and applies levels from a world config to the loaded modifiers.
 * ReadRunModifiersFromDisk is a coroutine that fills runModifiersOnDisk, which the lookups and
 * RegisterRunModifiers read, so it has to finish before they are used. Each representation runs
 * its script's onLoad in its constructor, with itself exposed to the script as "modifier".
 * SavedRunModifier is the compact pair of save id and level that links a save back to a loaded
 * modifier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WattleScript.Interpreter;

public class RunModifierInterpreter : MonoBehaviour
{
    public RunModifierDiskRepresentation[] runModifiersOnDisk;

    public RunModifierDiskRepresentation GetRunModifierById(string id)
    {
        // Returns null when no loaded modifier has this id.
        return runModifiersOnDisk.FirstOrDefault(x => x.id == id);
    }

    public RunModifierDiskRepresentation GetRunModifierByUniqueSaveId(byte id)
    {
        // Linear scan where the first match wins; loading drops later duplicates, so at most one
        // modifier can match.
        foreach (RunModifierDiskRepresentation runModifierDiskRepresentation in runModifiersOnDisk)
        {
            if (runModifierDiskRepresentation.UniqueSaveFileId == id)
                return runModifierDiskRepresentation;
        }

        return null;
    }

    public void RegisterRunModifiers(WorldGenConfig config)
    {
        // A config with no saved modifiers registers nothing.
        if (config.runModifiers == null)
            return;

        foreach (SavedRunModifier savedRunModifier in config.runModifiers)
        {
            RunModifierDiskRepresentation runModifier = GetRunModifierByUniqueSaveId(savedRunModifier.uniqueId);

            if (runModifier == null)
            {
                ADVRLogger.LogWarning($"Unable to find saved run modifier with unique id {savedRunModifier.uniqueId}! Skipping modifier.");
                continue;
            }

            // A saved level of 0 is rejected, so that modifier's events are never registered.
            if (savedRunModifier.level == 0)
            {
                ADVRLogger.LogError("Saved run modifier '" + runModifier.id + "' its level is 0, this shouldn't happen! Skipping modifier.");
                continue;
            }

            // The level is stored on the shared loaded instance, so ToSavedRunModifier() later
            // writes it back out.
            runModifier.CurrentLevel = savedRunModifier.level;
            runModifier.RegisterEvents();
        }
    }

    public IEnumerator ReadRunModifiersFromDisk()
    {
        // EXTREME load mode leaves an empty array, so lookups return null and every saved modifier
        // is skipped with a warning.
        if (GameHandler.INSTANCE.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME)
        {
            this.runModifiersOnDisk = Array.Empty<RunModifierDiskRepresentation>();
            yield break;
        }
        
        DataCoroutine<List<RunModifierDiskRepresentation>> data = new DataCoroutine<List<RunModifierDiskRepresentation>>(this, ModLoader.LoadSimpleGenericRepresentation(this, "run_modifiers", (_code, _fileName, _id, _mod) => new RunModifierDiskRepresentation(_code, _fileName, _id, _mod), false));
        // The loader's list is only available in data.result after this yield.
        yield return data.coroutine;

        List<RunModifierDiskRepresentation> runModifiersOnDisk = new List<RunModifierDiskRepresentation>();

        foreach (RunModifierDiskRepresentation runModifier in data.result)
        {
            // A modifier whose script never set its ID cannot be matched back to a saved run and is
            // dropped.
            if (runModifier.UniqueSaveFileId == RunModifierDiskRepresentation.INVALID_SAVE_FILE_ID)
            {
                ADVRLogger.LogError("RunModifier '" + runModifier.id + "' didn't set a unique save file ID! This is a problem. Skipping modifier.");
                continue;
            }

            // The first modifier to claim an id keeps it. For loaded ids 3, 5, 3, only the first
            // two are kept.
            bool add = true;
            
            foreach (RunModifierDiskRepresentation onDisk in runModifiersOnDisk)
            {
                if (onDisk.UniqueSaveFileId == runModifier.UniqueSaveFileId)
                {
                    add = false;
                    ADVRLogger.LogError("RunModifier '" + runModifier.id + "' has the same unique save file ID as '" + onDisk.id + "'! This is a problem. Skipping modifier.");
                }
            }
            if (add) runModifiersOnDisk.Add(runModifier);
        }

        // The field is replaced once, after the whole list has been filtered.
        this.runModifiersOnDisk = runModifiersOnDisk.ToArray();
    }

    [Serializable]
    public class SavedRunModifier
    {
        /// <summary>
        /// The raw fields are hidden from scripts, which see only the read-only properties below.
        /// </summary>
        [WattleScriptHidden] 
        public byte uniqueId;
        public byte UniqueId => uniqueId;

        [WattleScriptHidden]
        public byte level;
        public byte Level => level;
    }
    
    public class RunModifierDiskRepresentation : GenericRepresentation
    {
        /// <summary>
        /// A byte field defaults to 0, so a script that never assigns UniqueSaveFileId leaves it at
        /// this value.
        /// </summary>
        public const byte INVALID_SAVE_FILE_ID = 0;
        public byte UniqueSaveFileId;
        public string id;
        public string name;
        public string desc;
        public byte CurrentLevel { get; set; }
        public string modifierHint = "+#%";
        public int maxLevel = 3;
        public float difficultyPerLevel = 1f;
        
        public RunModifierDiskRepresentation(string code, string fileName, string id, ModLoader.Mod modReference) : base(code, fileName, modReference)
        {
            this.id = id;
            // The global is set before onLoad runs, so the script can fill in the fields on this
            // object.
            script.Globals["modifier"] = this;
            Execute("onLoad");
        }
        
        public string GetModifierHint()
        {
            DynValue result = Execute("getFinalValue");
            // Every '#' in the hint is replaced by getFinalValue's result. With the default "+#%"
            // and a result of 20, the hint is "+20%".
            return modifierHint.Replace("#", result.ToString());
        }

        public void IncreaseLevel()
        {
            // Increasing stops at maxLevel; at 3 of 3 this does nothing.
            if(CurrentLevel < maxLevel)
                CurrentLevel++;
        }
        
        public void ReduceLevel()
        {
            // Reducing stops at 0.
            if(CurrentLevel > 0)
                CurrentLevel--;
        }

        public SavedRunModifier ToSavedRunModifier()
        {
            return new SavedRunModifier() {uniqueId =  UniqueSaveFileId, level = CurrentLevel};
        }
        
        /// <summary>
        /// Builds a save entry for the given level without changing CurrentLevel.
        /// </summary>
        public SavedRunModifier ToSavedRunModifier(byte currentLevel)
        {
            return new SavedRunModifier() {uniqueId =  UniqueSaveFileId, level = currentLevel};
        }
    }
}
