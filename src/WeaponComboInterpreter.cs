using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using WattleScript.Interpreter;

/// <summary>
/// Holds the weapon combos (a primary and a secondary weapon played together) loaded from
/// gamedata/weapon_combos/ and from mods. Each combo is a folder &lt;id&gt;/ with the script &lt;id&gt;.lua,
/// optional relic overrides override_&lt;relic id&gt;.lua, relic shapes shapes/&lt;relic id&gt;.png and the
/// icons icon.png, icon_primary.png and icon_secondary.png.
/// </summary>
public class WeaponComboInterpreter : MonoBehaviour
{
    private const string DATA_KIND = "weapon_combos";

    public WeaponComboDiskRepresentation[] weaponCombosOnDisk = [];

    /// <summary>
    /// The combo the local player plays (chosen in the run preparation or restored from a save).
    /// </summary>
    public WeaponComboDiskRepresentation currentSelectedWeaponCombo;

    public WeaponComboDiskRepresentation GetWeaponComboById(string id)
    {
        return weaponCombosOnDisk.FirstOrDefault(x => x.id == id);
    }

    public bool TryGetWeaponComboById(string id, out WeaponComboDiskRepresentation combo)
    {
        combo = GetWeaponComboById(id);
        return combo != null;
    }

    public IEnumerator ReadWeaponCombosFromDisk()
    {
        if (GameHandler.INSTANCE.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME)
        {
            weaponCombosOnDisk = [];
            yield break;
        }

        var luaFiles = new DataCoroutine<Dictionary<string, (string, ModLoader.Mod)>>(this,
            ModLoader.LoadAndReadStreamingAssetAndModFiles(this, "gamedata/" + DATA_KIND + "/", null, "*.lua",
                FileReadReturnType.String, SearchOption.AllDirectories));
        yield return luaFiles.coroutine;
        var pngFiles = new DataCoroutine<Dictionary<string, (byte[], ModLoader.Mod)>>(this,
            ModLoader.LoadAndReadStreamingAssetAndModFiles(this, "gamedata/" + DATA_KIND + "/", null, "*.png",
                FileReadReturnType.ByteArray, SearchOption.AllDirectories));
        yield return pngFiles.coroutine;

        // The combo script is the file named like its folder; the deterministic order keeps the
        // combos in the same order on every machine.
        var comboPaths = luaFiles.result.Keys
            .Where(p => Path.GetFileNameWithoutExtension(p) == Path.GetFileName(Path.GetDirectoryName(p)))
            .OrderBy(p => ModLoader.BuildDeterministicSortKey(p, DATA_KIND, luaFiles.result[p].Item2), System.StringComparer.Ordinal);

        var combos = new List<WeaponComboDiskRepresentation>();
        foreach (var path in comboPaths)
        {
            var (code, mod) = luaFiles.result[path];
            var folder = path.Substring(0, path.LastIndexOf('/') + 1);
            var combo = new WeaponComboDiskRepresentation(code, path, Path.GetFileNameWithoutExtension(path), mod);

            foreach (var (file, content) in luaFiles.result.Where(x => x.Key.StartsWith(folder) && Path.GetFileName(x.Key).StartsWith("override_")))
                combo.itemOverrides[file] = content;
            foreach (var (file, content) in pngFiles.result.Where(x => x.Key.StartsWith(folder + "shapes/")))
                combo.shapeOverrides[file] = content;

            combo.uiComboIcon = LoadSprite(pngFiles.result, folder + "icon.png") ?? combo.uiComboIcon;
            combo.uiStatIconPrimary = LoadSprite(pngFiles.result, folder + "icon_primary.png") ?? combo.uiStatIconPrimary;
            combo.uiStatIconSecondary = LoadSprite(pngFiles.result, folder + "icon_secondary.png") ?? combo.uiStatIconSecondary;

            // The relics as this combo changes them; proxies run these for a relic another player
            // picks up.
            GameHandler.INSTANCE.itemInterpreter.weaponOverridePickupsOnDisk[combo.id] = combo.itemOverrides
                .Select(x => new ItemInterpreter.PickupDiskRepresentation(x.Value.Item1, x.Key,
                    Path.GetFileNameWithoutExtension(x.Key).Replace("override_", string.Empty), x.Value.Item2))
                .ToArray();
            combos.Add(combo);
        }

        weaponCombosOnDisk = combos.ToArray();
        currentSelectedWeaponCombo ??= GetWeaponComboById("swordknife") ?? weaponCombosOnDisk.FirstOrDefault();
    }

    private static Sprite LoadSprite(Dictionary<string, (byte[], ModLoader.Mod)> files, string path)
    {
        Texture2D tex = null;
        if (!files.TryGetValue(path, out var file) || !PsdTextureLoader.LoadImageAutoDetect(file.Item1, ref tex))
            return null;
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Clamp;
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), 16);
    }

    /// <summary>
    /// One weapon combo. Its script's onLoad fills the fields through the "combo" global; its
    /// functions (isUnlocked, onWeaponComboSelected, onRunStart, onTriggerPressed, ...) are run by
    /// the game. Proficiency XP and the augment slots are kept in the save.
    /// </summary>
    public class WeaponComboDiskRepresentation : GenericRepresentation
    {
        public const int MAX_PROFICIENCY_LEVEL = 10;

        public string id;
        public string name;
        public string primaryWeaponName;
        public string secondaryWeaponName;
        public GameObject primaryWeapon;
        public GameObject secondaryWeapon;
        public bool showInPreparationScreen = true;
        public int orderInUI;
        public Sprite uiComboIcon;
        public Sprite uiStatIconPrimary;
        public Sprite uiStatIconSecondary;

        /// <summary>
        /// Crystal price of each augment slot, in slot order; set by the script.
        /// </summary>
        public int[] augmentSlotPrices = [];

        /// <summary>
        /// Relic scripts that replace the relic's own script while this combo is played, by path.
        /// </summary>
        public Dictionary<string, (string, ModLoader.Mod)> itemOverrides = new();

        /// <summary>
        /// Images that replace a relic's weapon shape while this combo is played, by path.
        /// </summary>
        public Dictionary<string, (byte[], ModLoader.Mod)> shapeOverrides = new();

        public AugmentSlot[] augmentSlots = [];

        private string ProficiencyKey => "weapon_proficiency_xp_" + id;

        public WeaponComboDiskRepresentation(string code, string fileName, string id, ModLoader.Mod modReference)
            : base(code, fileName, modReference)
        {
            this.id = id;
            script.Globals["combo"] = this;
            Execute("onLoad");
            augmentSlots = augmentSlotPrices.Select((price, i) => new AugmentSlot(this, i, price)).ToArray();
        }

        /// <summary>
        /// The augment shop builds its blueprint through the "augmentShop" global when it runs
        /// CreateAugmentView.
        /// </summary>
        public new DynValue Execute(string methodName, params object[] customData)
        {
            if (methodName == "CreateAugmentView")
                script.Globals["augmentShop"] = FindAnyObjectByType<ProgressShopBeastBlood>();
            return base.Execute(methodName, customData);
        }

        /// <summary>
        /// A combo whose script has no isUnlocked is always unlocked.
        /// </summary>
        public bool IsUnlocked()
        {
            return !HasEventFunction("isUnlocked") || Execute("isUnlocked").CastToBool();
        }

        public string GetLocalizedComboName()
        {
            return LocalizationInterpreter.GetTranslation(id + "_name", name);
        }

        public string GetLocalizedPrimaryWeaponName()
        {
            return LocalizationInterpreter.GetTranslation(id + "_primary_name", primaryWeaponName);
        }

        public string GetLocalizedSecondaryWeaponName()
        {
            return LocalizationInterpreter.GetTranslation(id + "_secondary_name", secondaryWeaponName);
        }

        #region Augments

        public AugmentSlot GetAugmentSlotByIndex(int index)
        {
            return augmentSlots[index];
        }

        /// <summary>
        /// Puts the augment (a progress id; null empties the slot) into the slot.
        /// </summary>
        public void EquipAugment(int slotIndex, string augmentId)
        {
            GetAugmentSlotByIndex(slotIndex).EquippedAugmentId = augmentId;
        }

        public ProgressHandler.ProgressDiskRepresentation GetEquippedAugment(int slotIndex)
        {
            var augmentId = GetAugmentSlotByIndex(slotIndex).EquippedAugmentId;
            return string.IsNullOrEmpty(augmentId) ? null : GI.progressHandler.GetProgressById(augmentId);
        }

        /// <summary>
        /// True when a bought slot holds the augment.
        /// </summary>
        public bool IsAugmentEquipped(string augmentId)
        {
            return augmentSlots.Any(x => x.IsSlotBought && x.EquippedAugmentId == augmentId);
        }

        /// <summary>
        /// One augment slot of a combo. Whether it is bought and what it holds are read and written
        /// straight through the save.
        /// </summary>
        public class AugmentSlot
        {
            public readonly int crystalPrice;
            private readonly string _key;

            public AugmentSlot(WeaponComboDiskRepresentation combo, int index, int crystalPrice)
            {
                this.crystalPrice = crystalPrice;
                _key = combo.id + "_" + index;
            }

            public bool IsSlotBought
            {
                get => ES3.Load("augment_slot_bought_" + _key, false, GameHandler.INSTANCE.e3Settings);
                set => ES3.Save("augment_slot_bought_" + _key, value, GameHandler.INSTANCE.e3Settings);
            }

            public string EquippedAugmentId
            {
                get => ES3.Load("augment_slot_equipped_" + _key, "", GameHandler.INSTANCE.e3Settings);
                set => ES3.Save("augment_slot_equipped_" + _key, value ?? "", GameHandler.INSTANCE.e3Settings);
            }
        }

        #endregion

        #region Proficiency

        // Level L starts at 50 * L^3 XP: 50, 400, 1350, ... 50,000 for the last level.
        public int GetXPRequiredForLevel(int level)
        {
            return 50 * level * level * level;
        }

        public int GetProficiencyLevel()
        {
            // The same formula the game over screen animates with.
            return Mathf.Min(MAX_PROFICIENCY_LEVEL, (int)Mathf.Pow(ES3.Load(ProficiencyKey, 0, GI.e3Settings) / 50f, 1f / 3f));
        }

        public bool IsMaxProficiencyLevel()
        {
            return GetProficiencyLevel() >= MAX_PROFICIENCY_LEVEL;
        }

        public void AddProficiencyXP(int xp)
        {
            ES3.Save(ProficiencyKey, ES3.Load(ProficiencyKey, 0, GI.e3Settings) + xp, GI.e3Settings);
        }

        /// <summary>
        /// Total XP, XP gathered in the current level, XP the current level spans, the level, whether
        /// it is the last one and its name.
        /// </summary>
        public (int totalXP, int xpIntoLevel, int xpNeededForNextLevel, int level, bool isMaxLevel, string levelName) GetProficiencyInfo()
        {
            int xp = ES3.Load(ProficiencyKey, 0, GI.e3Settings);
            int level = GetProficiencyLevel();
            int levelStart = GetXPRequiredForLevel(level);
            return (xp, xp - levelStart, GetXPRequiredForLevel(level + 1) - levelStart, level,
                level >= MAX_PROFICIENCY_LEVEL, GetProficiencyLevelName(level));
        }

        /// <summary>
        /// Share of the current level already gathered, 1 at the last level.
        /// </summary>
        public float GetLevelProgress()
        {
            var info = GetProficiencyInfo();
            return info.isMaxLevel ? 1f : (float)info.xpIntoLevel / info.xpNeededForNextLevel;
        }

        public string GetProficiencyLevelName(int level)
        {
            return LocalizationInterpreter.GetTranslation("weapon_proficiency_level_" + level, "Level " + level);
        }

        #endregion
    }
}
