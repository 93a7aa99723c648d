/*
 * Loads progress-shop entries from Lua files in streaming assets and mods, each paired with an
 * optional PNG or PSD icon. It stores them in progressesOnDisk in a sort order that does not
 * depend on load order, and offers lookups by id and by npc. Each entry runs script hooks on load
 * and on purchase. Ownership is persisted through ES3 under a single "achievedProgress" string
 * set, which a debug list can replace.
 */
using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

/**
 * Handles the progress on disk.
 */
public class ProgressHandler : MonoBehaviour
{
    [Serializable]
    public class ProgressDiskRepresentation : GenericRepresentation
    {
        public string id;
        public string npcId;
        public string name;
        public string desc;
        public Sprite sprite;
        public int price;
        public string currency;
        public string predecessor;
        public bool registerEventsWhenNotBought = false;
        public bool registerEventsWhenBought = true;

        /// <summary>
        /// Sets the id and npc fields, then exposes this object to the script as "progress" before
        /// onLoad runs, so that code can read and set its fields.
        /// </summary>
        public ProgressDiskRepresentation(string code, string fileName, string id, string npcId, ModLoader.Mod modReference)
        : base(code, fileName, modReference)
        {
            this.id = id;
            this.npcId = npcId;
            script.Globals["progress"] = this;

            Execute("onLoad");
        }

        public string GetLocalizedName()
        {
            return LocalizationInterpreter.GetTranslation("progress_" + id + "_name", name);
        }

        public string GetLocalizedDesc()
        {
            return LocalizationInterpreter.GetTranslation("progress_" + id + "_desc", desc);
        }

        public bool IsBoughtByAllPlayers()
        {
            // With no players, All returns true, so the upgrade counts as bought by everyone.
            return GameHandler.INSTANCE.GetAllPlayers().All(lPlayer => lPlayer.playerController.networkedBoughtInsightUpgrades.Contains(idAsHash));
        }

        public bool IsBought()
        {
            // A non-null debug list fully replaces saved progress, even when it is empty.
            if (GI.debugSettings.DebugUnlockedInsightUpgrades != null)
            {
                return GI.debugSettings.DebugUnlockedInsightUpgrades.Contains(id);
            }

            // A missing save key yields an empty ordinal set, so nothing counts as bought; the
            // comparison is case-sensitive.
            return ES3.Load<HashSet<string>>("achievedProgress", new HashSet<string>(StringComparer.Ordinal), GameHandler.INSTANCE.e3Settings).Contains(id);
        }

        public void OnBuy()
        {
            Execute("onBuy");
            // Load, add and save keeps existing entries, and adding an id that is already present
            // changes nothing.
            var achievedProgress = ES3.Load<HashSet<string>>("achievedProgress", new HashSet<string>(StringComparer.Ordinal), GameHandler.INSTANCE.e3Settings);
            achievedProgress.Add(id);
            ES3.Save<HashSet<string>>("achievedProgress", achievedProgress, GameHandler.INSTANCE.e3Settings);

            if (GI.debugSettings.DebugUnlockedInsightUpgrades != null)
            {
                // Keeps the debug list consistent with the purchase, because IsBought reads only
                // that list while it exists.
                GI.debugSettings.DebugUnlockedInsightUpgrades = GI.debugSettings.DebugUnlockedInsightUpgrades.Append(id).ToArray();
            }

            if (npcId == "acolyte")
            {
                // Only purchases from the acolyte npc are added to the networked set that
                // IsBoughtByAllPlayers checks.
                GameHandler.INSTANCE.playerController.networkedBoughtInsightUpgrades.Add(idAsHash);
            }
        }

        public bool IsUnlocked()
        {
            // An entry with no predecessor, or whose predecessor id matches no loaded entry, is
            // always unlocked.
            if (predecessor == null)
            {
                return true;
            }

            var predecessorProgress = GI.progressHandler.GetProgressById(predecessor);
            if (predecessorProgress == null)
            {
                return true;
            }

            return predecessorProgress.IsBought();
        }
    }

    public ProgressDiskRepresentation[] progressesOnDisk;

    public int GetAmountOfBoughtProgresses(string npcId)
    {
        return progressesOnDisk.Count(x => x.npcId == npcId && x.IsBought());
    }

    public IEnumerator ReadProgressesFromDisk()
    {
        // In the EXTREME load mode nothing is read, and every lookup works on an empty array.
        if (GameHandler.INSTANCE.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME)
        {
            progressesOnDisk = Array.Empty<ProgressDiskRepresentation>();
            yield break;
        }

        var luaFilesRoutine = new DataCoroutine<Dictionary<string, (string, ModLoader.Mod)>>(this, ModLoader.LoadAndReadStreamingAssetAndModFiles(this,
        "gamedata/progress_shops/",
        $"{ModLoader.MODS_EXTRACTED_FOLDER_PATH}/{{MOD_ID}}/progress_shops/",
        "*.lua",
        FileReadReturnType.String));

        yield return luaFilesRoutine.coroutine;

        var spriteFilesRoutine = new DataCoroutine<Dictionary<string, (byte[], ModLoader.Mod)>>(this, ModLoader.LoadAndReadStreamingAssetAndModFiles(this,
        "gamedata/progress_shops/",
        $"{ModLoader.MODS_EXTRACTED_FOLDER_PATH}/{{MOD_ID}}/progress_shops/",
        "*.png",
        FileReadReturnType.ByteArray));

        yield return spriteFilesRoutine.coroutine;

        var psdFilesRoutine = new DataCoroutine<Dictionary<string, (byte[], ModLoader.Mod)>>(this, ModLoader.LoadAndReadStreamingAssetAndModFiles(this,
        "gamedata/progress_shops/",
        $"{ModLoader.MODS_EXTRACTED_FOLDER_PATH}/{{MOD_ID}}/progress_shops/",
        "*.psd",
        FileReadReturnType.ByteArray));
        yield return psdFilesRoutine.coroutine;

        var sortedLuaKeys = luaFilesRoutine.result.Keys.ToList();
        // Ordinal comparison of the deterministic keys fixes the order regardless of culture or
        // file enumeration, which makes progressesOnDisk indices stable.
        sortedLuaKeys.Sort((a, b) => string.Compare(
            ModLoader.BuildDeterministicSortKey(a, "progress_shops", luaFilesRoutine.result[a].Item2),
            ModLoader.BuildDeterministicSortKey(b, "progress_shops", luaFilesRoutine.result[b].Item2),
            StringComparison.Ordinal));

        var diskReps = new List<ProgressDiskRepresentation>();
        foreach (var key in sortedLuaKeys)
        {
            try
            {
                var tuple = luaFilesRoutine.result[key];

                // Example: the key "gamedata/progress_shops/acolyte/foo.lua" has three slashes, so
                // index 3 gives id "foo" and index 2 gives npcId "acolyte".
                var diskRep = new ProgressDiskRepresentation(tuple.Item1, key, key.Split('/')[key.Count(x => x == '/')].Split('.')[0], key.Split('/')[key.Count(x => x == '/') - 1].Split('.')[0], tuple.Item2);

                // Check for sprite
                var spritePath = key.Substring(0, key.Length - 4); // Skip .lua
                byte[] data = null;

                if (spriteFilesRoutine.result.TryGetValue(spritePath + ".png", out var spriteTuple))
                {
                    data = spriteTuple.Item1;
                }
                else if (psdFilesRoutine.result.TryGetValue(spritePath + ".psd", out var psdTuple))
                {
                    data = psdTuple.Item1;
                }

                if (data != null)
                {
                    Texture2D texture = null;
                    // If decoding fails, the entry is still kept, with no sprite.
                    if (PsdTextureLoader.LoadImageAutoDetect(data, ref texture))
                    {
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.filterMode = FilterMode.Point;
                        diskRep.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
                    }
                }

                diskReps.Add(diskRep);
            }
            catch
            {
                // A broken script or file is logged and skipped; the remaining files still load.
                ADVRLogger.LogError("Broken Progress " + key);
            }
        }

        progressesOnDisk = diskReps.ToArray();
    }

    public ProgressDiskRepresentation GetProgressById(string id)
    {
        // Returns null for an unknown id, which IsUnlocked treats as unlocked.
        return progressesOnDisk.FirstOrDefault(x => x.id == id);
    }

    public ProgressDiskRepresentation[] GetProgressesByNpc(string npcID)
    {
        // Sorted by ascending price; entries with equal prices keep their load order because
        // OrderBy is stable.
        return progressesOnDisk.Where(x => x.npcId == npcID).OrderBy(x => x.price).ToArray();
    }
}
