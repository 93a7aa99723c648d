/*
 * Runs the blacksmith's augment shop: it shows beast blood, coin and crystal balances, lists
 * weapon combos and sells augment slots for crystals. The shop stays in its locked broken-anvil
 * state until the anvil achievement is completed. RepairAnvilForCoins buys that completion for 90
 * coins, plays a dialogue and then rebuilds the shop. SetupShop fills one group per unlocked
 * weapon combo plus the accessory slots. SetupLayoutForWeapon clears the blueprint and lets the
 * combo's script rebuild it through the DefineAugmentUI methods, and slot purchases share one
 * detail page.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using WattleScript.Interpreter;
using static AchievementInterpreter;
using static ProgressHandler;
using Color = UnityEngine.Color;

public class ProgressShopBeastBlood : MonoBehaviour
{
    /// <summary>
    /// Shorthand for the game handler singleton that holds player currencies, achievements and
    /// combos.
    /// </summary>
    public GameHandler GI => GameHandler.INSTANCE;

    [Header("Unlock Logic")]
    public GameObject anvilRepaired;
    public GameObject anvilBroken;

    public GameObject unlockedShopParent;
    public GameObject lockedShopParent;

    public SpeechbubbleNew blacksmithSpeechbubble;

    [Header("Weapon Selection")]
    public GameObject prefabWeaponGroup;
    public Transform layoutWeaponGroups;

    [Header("Configuration")]
    public TextMeshProUGUI txtAmountCurrencies;
    public TextMeshProUGUI txtAmountCoinsLocked;
    public Transform hoverInfo;
    public TextMeshProUGUI txtComboName;
    public Transform crystalStashParent;

    public ProgressShopBeastBlood_ButtonAugmentSlot[] accessorySlots;

    [Header("Augmentation Blueprint")]
    public Transform layoutBlueprint;
    public GameObject prefabButtonAugmentSlot;
    public GameObject prefabConduitLine;
    public Transform weaponVisualsParent;

    [Header("Equip Augments Page")]
    public GameObject prefabButtonEquipAugment;
    public GameObject pageSelectAugment;
    public Transform layoutAugmentSelection;

    [Header("Detail Page")]
    public Sprite spriteCrystal;
    int _indexSelectedWeapon;

    public GameObject detailPage;

    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtDesc;
    public Button buyButton;
    public Image imgItemSprite;
    public TextMeshProUGUI buyButtonText;

    private void Awake()
    {
        // The shop is built only when the handler raises its initialised event; OnDestroy detaches
        // that handler again.
        GI.GameHandlerInitialized += Instance_GameHandlerInitialized; ;

        pageSelectAugment.SetActive(false);
    }

    private void OnDestroy()
    {
        GI.GameHandlerInitialized -= Instance_GameHandlerInitialized;
    }

    private void Instance_GameHandlerInitialized(bool wasFirstLoad)
    {
        SetupShop(true);
    }

    public void ShowHoverInfo(Vector3 pos, string text)
    {
        hoverInfo.gameObject.SetActive(true);
        // Places the panel at the hovered position, shifted by a small fixed z offset.
        hoverInfo.position = pos + new Vector3(0f, 0f, 0.0125f);
        hoverInfo.GetComponentInChildren<TextMeshProUGUI>().text = text;
    }

    public void HideHoverInfo()
    {
        hoverInfo.gameObject.SetActive(false);
    }

    public void CleanGroup(Transform group)
    {
        // Destroys children from last to first so every index stays valid as the count drops.
        // DestroyImmediate removes them at once, which SetupShop relies on when it reads the first
        // child right after refilling.
        for (int i = group.childCount - 1; i >= 0; i--)
        {
            DestroyImmediate(group.GetChild(i).gameObject);
        }
    }

    public void RepairAnvilForCoins()
    {
        // For example, with 120 coins the anvil is repaired and 30 coins remain; with 89 coins
        // only the message appears.
        if (GI.playerLiving.GrandLibraryCoins >= 90)
        {
            // The achievement is unlocked before the refresh so the refreshed quest and
            // beast-blood UIs see it as completed; SetupShop checks that same achievement.
            GI.achievementInterpreter.GetAchievementById("the_blacksmiths_anvil").Unlock();
            GI.RefreshHomeBaseUIs(HomeBaseUIFlags.Quests | HomeBaseUIFlags.BeastBlood);
            GI.playerLiving.GrandLibraryCoins -= 90;
            // Saves after the deduction so the spent coins and the unlock are written together.
            GameHandler.SaveAllValuesToFile(false);

            AudioManager.INSTANCE.PlaySoundLocal("achievement_unlock", transform.position);

            // Sets the current blacksmith event before the dialogue routine opens the bubble.
            GI.homeBaseStoryHandler.currentEventBlacksmith = "anvilunlock";

            StartCoroutine(AnvilUnlockDialogueRoutine());
        }
        else
        {
            GI.ShowMessageInWorld("Not enough coins!", 3f);
        }
    }

    /// <summary>
    /// Waits a frame between reinitialising, opening and talking. It raises distUntilClose to 9999
    /// before opening, then rebuilds the shop with the first weapon selected.
    /// </summary>
    IEnumerator AnvilUnlockDialogueRoutine()
    {
        blacksmithSpeechbubble.ReinitializeBubble();
        yield return null;

        blacksmithSpeechbubble.distUntilClose = 9999f;

        blacksmithSpeechbubble.OpenBubble();
        yield return null;

        blacksmithSpeechbubble.OnPressTalk();

        yield return null;

        SetupShop(true);
    }

    public void UpdateCurrencyAmounts()
    {
        // Writes three lines, each with a sprite tag and the currency's colour as hex: beast
        // blood, coins, then crystals.
        txtAmountCurrencies.text = string.Format(
            "<sprite=1> <color=#{0}>{1}\n" +
            "<sprite=2> <color=#{2}>{3}\n" +
            "<sprite=4> <color=#{4}>{5}\n",
            Colors.ToHex(Colors.TEXT_BEAST_BLOOD), GI.playerLiving.BeastBlood,
            Colors.ToHex(Colors.TEXT_COINS), GI.playerLiving.GrandLibraryCoins,
            Colors.ToHex(Colors.TEXT_CRYSTAL), GI.playerLiving.AugmentCrystals);

        txtAmountCoinsLocked.text = GI.playerLiving.GrandLibraryCoins.ToString() + "<sprite=2>";

        RefreshCrystalStash();
    }

    public void SetupShop(bool simulateFirstClick = false)
    {
        UpdateCurrencyAmounts();

        var anvilAchievementCS = GI.achievementInterpreter.GetAchievementById("the_blacksmiths_anvil").CompletionStatus;
        // Both completed states count, so the shop opens even before the anvil reward is claimed.
        bool solved = anvilAchievementCS == AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed ||
                      anvilAchievementCS == AchievementDiskRepresentation.CompletionStatusEnum.CompletedButNotClaimed;

        if (solved)
        {
            CleanGroup(layoutWeaponGroups);

            // Only combos that are flagged for the preparation screen and already unlocked get a
            // group, sorted by orderInUI.
            foreach (var combo in GI.weaponComboInterpreter.weaponCombosOnDisk.Where(x => x.showInPreparationScreen && x.IsUnlocked()).OrderBy(x => x.orderInUI).ToArray())
            {
                var group = Instantiate(prefabWeaponGroup, layoutWeaponGroups);
                var script = group.GetComponent<ProgressShopBeastBlood_WeaponGroup>();
                script.SetupValues(combo);
            }

            var comboAccessories = GI.weaponComboInterpreter.GetWeaponComboById("accessories");

            for (int i = 0; i < accessorySlots.Length; i++)
            {
                // Accessory slots already exist in the scene. Each is set up as a primary slot of
                // the "accessories" combo, using its array index.
                accessorySlots[i].Setup(comboAccessories, i, true);
            }

            anvilRepaired.SetActive(true);
            anvilBroken.SetActive(false);

            unlockedShopParent.SetActive(true);
            lockedShopParent.SetActive(false);

            if (simulateFirstClick)
            {
                // Because CleanGroup destroyed the old groups immediately, child 0 is the first
                // newly created group rather than a stale one.
                layoutWeaponGroups.transform.GetChild(0).GetComponent<ProgressShopBeastBlood_WeaponGroup>().OnClick();
            }
        }
        else
        {
            anvilRepaired.SetActive(false);
            anvilBroken.SetActive(true);

            unlockedShopParent.SetActive(false);
            lockedShopParent.SetActive(true);
        }
    }

    public void SetupLayoutForWeapon(WeaponComboInterpreter.WeaponComboDiskRepresentation combo)
    {
        // Clears both the blueprint and the weapon model before the script runs, so the new layout
        // doesn't stack on the previous combo's.
        CleanGroup(layoutBlueprint);
        CleanGroup(weaponVisualsParent);

        txtComboName.text = combo.GetLocalizedComboName();
        // Runs the combo's CreateAugmentView routine. The lines printed by CreateAugmentViewCode
        // show such a routine calling the DefineAugmentUI methods through augmentShop.
        combo.Execute("CreateAugmentView");
    }

    public void DefineAugmentUIButton(WeaponComboInterpreter.WeaponComboDiskRepresentation combo, bool primary, int index, float px, float py)
    {
        var buttonAugmentSlot = Instantiate(prefabButtonAugmentSlot, layoutBlueprint);
        var script = buttonAugmentSlot.GetComponent<ProgressShopBeastBlood_ButtonAugmentSlot>();
        // px and py are anchored coordinates inside the blueprint layout.
        buttonAugmentSlot.GetComponent<RectTransform>().anchoredPosition = new Vector2(px, py);

        script.Setup(combo, index, primary);
    }

    public void DefineAugmentUIConduit(float px, float py, int length, int rotation)
    {
        var conduitPrefab = Instantiate(prefabConduitLine, layoutBlueprint);
        // A conduit is a thin bar: length becomes its width, its height is fixed at 0.4, and it is
        // turned by rotation degrees about z.
        conduitPrefab.GetComponent<RectTransform>().sizeDelta = new Vector2(length, 0.4f);
        conduitPrefab.GetComponent<RectTransform>().anchoredPosition = new Vector2(px, py);
        conduitPrefab.transform.eulerAngles = new Vector3(0f, 0f, rotation);
    }

    public async Task DefineAugmentUIWeaponModel(string id, Vector3 pos, Vector3 scale, Vector3 rotation)
    {
        // Spawns the full gameplay object, then strips it down to a display-only model.
        GameObject part = GI.SpawnObjectLocal(id, pos);

        foreach (var comp in part.GetComponentsInChildren<Component>(true))
        {
            if (comp == null)
                continue;

            string typeName = comp.GetType().Name;

            // The first pass removes joints and the two named types before the broad pass below.
            // That way dependents go before what they depend on, such as a Joint before its
            // Rigidbody.
            if (comp is Joint ||
                typeName == "SteamAudioSource" ||
                typeName == "UniversalAdditionalLightData")
            {
                DestroyImmediate(comp);
            }
        }

        foreach (var comp in part.GetComponentsInChildren<Component>(true))
        {
            // The second pass keeps only mesh rendering, BladeCreator and Transform, so the copy
            // has no physics or behaviour left.
            if (comp != null &&
               !(comp is MeshRenderer) &&
               !(comp is MeshFilter) &&
               !(comp is BladeCreator) &&
               !(comp is Transform))
            {
                DestroyImmediate(comp);
            }
        }

        // Reparenting waits for the yield. pos is then reapplied as a local position relative to
        // weaponVisualsParent.
        await Task.Yield();

        part.transform.parent = weaponVisualsParent;
        part.transform.localPosition = pos;
        part.transform.localScale = scale;
        part.transform.localRotation = Quaternion.Euler(rotation);
    }
    public void OpenSlotBuyForCrystals(ProgressShopBeastBlood_ButtonAugmentSlot slot, WeaponComboInterpreter.WeaponComboDiskRepresentation combo, int slotIndex)
    {
        ADVRLogger.Log("Opening slot buy for crystals");

        detailPage.SetActive(true);

        txtName.text = "Forge Augment Slot";
        txtDesc.text = "The blacksmith can use your crystals to forge an augment slot into this weapon.";
        imgItemSprite.sprite = spriteCrystal;

        // For example, with 5 crystals and a slot price of 3 the button reads "Forge Slot 3" with
        // the crystal sprite; with 2 crystals it reads "Can't afford!" and stays disabled.
        bool canAfford = GI.playerLiving.AugmentCrystals >= combo.GetAugmentSlotByIndex(slotIndex).crystalPrice;

        buyButton.interactable = canAfford;
        buyButtonText.text = canAfford
            ? $"Forge Slot {combo.GetAugmentSlotByIndex(slotIndex).crystalPrice}<sprite=4>"
            : $"Can't afford! ({combo.GetAugmentSlotByIndex(slotIndex).crystalPrice}<sprite=4>)";
        buyButtonText.color = canAfford ? Color.white : new Color(0.2f, 0f, 0f, 1f);

        // Removes listeners left by a previously opened slot. When the player can't afford the
        // slot, the button is left with no listener.
        buyButton.onClick.RemoveAllListeners();
        if (canAfford)
        {
            buyButton.onClick.AddListener(() =>
            {
                slot.SetSlotUnlocked(true);
                // The price is looked up again when the button is clicked, not captured when the
                // page opened.
                GI.playerLiving.AugmentCrystals -= combo.GetAugmentSlotByIndex(slotIndex).crystalPrice;
                // Rebuilds without a simulated first click, then re-selects the group for the same
                // combo so its blueprint and slot sprites show the new slot.
                SetupShop();
                detailPage.SetActive(false);

                var groups = GetComponentsInChildren<ProgressShopBeastBlood_WeaponGroup>();
                var selected = groups.FirstOrDefault(x => x.weaponComboDiskRepresentation == combo);
                if (selected != null)
                {
                    selected.OnClick();
                    selected.RefreshAugmentSlotSprites();
                }

                AudioManager.INSTANCE.PlaySoundLocal("upgrade_unlock", transform.position);

                RefreshCrystalStash();
            });
        }
    }

    [ContextMenu("Create Augment View Code")]
    public void CreateAugmentViewCode()
    {
        // Rebuilds script lines from the current blueprint in hierarchy order; slot indices follow
        // the button order found here.
        ProgressShopBeastBlood_Conduit[] conduits = layoutBlueprint.GetComponentsInChildren<ProgressShopBeastBlood_Conduit>();
        ProgressShopBeastBlood_ButtonAugmentSlot[] buttons = layoutBlueprint.GetComponentsInChildren<ProgressShopBeastBlood_ButtonAugmentSlot>();
        ProgressShopBeastBlood_WeaponVisual[] visuals = GetComponentsInChildren<ProgressShopBeastBlood_WeaponVisual>();

        string finalBuilderString = "";

        // Conduits
        foreach (var conduit in conduits)
        {
            RectTransform rect = conduit.GetComponent<RectTransform>();
            Vector2 pos = rect.anchoredPosition;
            finalBuilderString += $"augmentShop.DefineAugmentUIConduit({pos.x:0.00}, {pos.y:0.00}, {rect.sizeDelta.x:0.00}, {conduit.transform.eulerAngles.z:0})\n";
        }

        finalBuilderString += "\n";

        // Buttons
        int slotIndex = 0;
        foreach (var buttonSlot in buttons)
        {
            Vector2 pos = buttonSlot.GetComponent<RectTransform>().anchoredPosition;
            // The primary flag and the weapon id can't be read from the scene, so the printed
            // lines name them symbolically for the script author to fill in.
            finalBuilderString += $"augmentShop.DefineAugmentUIButton(combo, TODO_PRIMARY, {slotIndex}, {pos.x:0.00}, {pos.y:0.00})\n";
            slotIndex++;
        }

        finalBuilderString += "\n";

        // Visual parts
        foreach (var visual in visuals)
        {
            finalBuilderString +=
                "augmentShop.DefineAugmentUIWeaponModel(TODO_WEAPON_ID, " +
                VecLua(visual.transform.localPosition) + ", " +
                VecLua(visual.transform.localScale) + ", " +
                VecLua(visual.transform.localEulerAngles) + ")\n";
        }

        print(finalBuilderString);

        // Formats a vector as a script vector3 constructor with two decimals per component.
        static string VecLua(Vector3 v)
        {
            return $"vector3.__new({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";
        }
    }

    public void RefreshCrystalStash()
    {
        // Shows one stash child per crystal owned. For example, with 5 children and 3 crystals,
        // children 0 to 2 are active and 3 and 4 are hidden.
        int p = crystalStashParent.childCount;
        for (int i = 0; i < p; i++)
        {
            crystalStashParent.GetChild(i).gameObject.SetActive(GI.playerLiving.AugmentCrystals > i);
        }
    }
}
