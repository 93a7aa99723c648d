/*
 * Supplies the small delegates, spawn callbacks and coroutines that the rest of GameHandler hands
 * to Unity, LINQ-style helpers and Fusion. The spawn callbacks capture their arguments and set up
 * a network object just before Fusion spawns it: forced item ids, lift above the ground, coin
 * scatter, bullet heading, speed and ignored collisions. The coroutines spread work over frames or
 * seconds: ending a run after a delay, waiting for state authority before despawning, fading the
 * screen around a rig rotation, wiring a newly spawned player rig to input and menus, and showing
 * first-time control hints after world generation. They share GameHandler fields such as
 * playerController, inventory, mainMenu and networkHandler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Fusion;
using UnityEngine.XR;
using Random = UnityEngine.Random;

public partial class GameHandler : MonoBehaviour
{
    private static float GetDropEntryWeight(DropTable.DropEntry x)
    {
        return x.GetWeight();
    }

    private static int GetCharsetLength(KeyValuePair<int, string> x)
    {
        return x.Value.Length;
    }

    /// <summary>
    /// True only when the name contains both "mp" and REGULAR_SAVE_FILE_NAME, so a name with just
    /// one of the two is not counted.
    /// </summary>
    private static bool IsMultiplayerSaveFile(string x)
    {
        return x.Contains("mp") && x.Contains(REGULAR_SAVE_FILE_NAME);
    }

    /// <summary>
    /// Accumulator step: each broken mod adds one paragraph ending in two newlines, so folding over
    /// several mods gives blank-line-separated messages.
    /// </summary>
    private static string AppendModInitializationError(string current, ModLoader.Mod x)
    {
        return current + x.modName + " could not initialize without errors! Make sure that you are on the latest mod and game version and check if the mod is compatible with the current version of Ancient Dungeon. Leaving broken mods enabled can cause the game to break in unexpected ways. \n\n";
    }

    /// <summary>
    /// Item5 is the time the splash was recorded; an entry expires once it is older than
    /// _hitSplashDedupTime, e.g. with a 0.2 s window an entry stamped at 10.0 s counts as expired
    /// at 10.3 s.
    /// </summary>
    private static bool IsHitSplashExpired((string, Vector3, byte, bool, float) h)
    {
        return Time.time - h.Item5 > _hitSplashDedupTime;
    }

    /// <summary>
    /// Uses Unity's overloaded null check, so a destroyed Transform also counts as not alive.
    /// </summary>
    private static bool IsTransformAlive(Transform x)
    {
        return x != null;
    }

    /// <summary>
    /// The delegate is declared as null first so the lambda can refer to itself and unsubscribe
    /// from GameHandlerInitialized before running the action; once subscribed, the action therefore
    /// runs on the first raise only, and the bool argument is ignored.
    /// </summary>
    private Action<bool> CreateInitializedCallback(Action action)
    {
        Action<bool> callback = null;
        callback = a =>
        {
            GameHandlerInitialized -= callback;
            action.Invoke();
        };
        return callback;
    }

    /// <summary>
    /// Waits one second, then passes all three flags to EndRun unchanged.
    /// </summary>
    System.Collections.IEnumerator ResetGame(bool removeSave = false, bool hostMigration = false, bool reloadingDungeon = false) {
        yield return new WaitForSeconds(1);
        EndRun(removeSave, hostMigration, reloadingDungeon);
    }

    /// <summary>
    /// Asks for state authority, then polls once per frame for up to 10 seconds of frame time; the
    /// object is despawned only if authority arrived, otherwise the failure is logged using g's
    /// name.
    /// </summary>
    private IEnumerator DespawnWithStateAuthority(NetworkObject lNetworkObject, GameObject g)
    {
        lNetworkObject.RequestStateAuthority();
        float failsafeTimer = 10f;
        while (failsafeTimer > 0f && !lNetworkObject.HasStateAuthority)
        {
            failsafeTimer -= Time.deltaTime;
            yield return null;
        }

        if (lNetworkObject.HasStateAuthority)
        {
            networkHandler.GetNetworkRunner().Despawn(lNetworkObject);
        }
        else
        {
            ADVRLogger.LogError("Could not Despawn/Delete object " + g.name + " because we could not get State Authority!", null);
        }
    }

    /// <summary>
    /// Fades out, waits 1/fadeSpeed seconds (fadeSpeed 2 gives 0.5 s) so the rotation happens while
    /// the screen is dark, then fades back in; fadeSpeed must be positive for the wait to make
    /// sense.
    /// </summary>
    private IEnumerator FadeAndFaceInDirCameraRig(float rotation, float fadeSpeed)
    {
        playerLiving.playerHitEffect.FadeScreen(true, fadeSpeed);
        yield return new WaitForSeconds(1f / fadeSpeed);
        FaceInDirCameraRig(rotation);
        playerLiving.playerHitEffect.FadeScreen(false, fadeSpeed);
    }

    /// <summary>
    /// pId is read as "prefix:value" and the part after the first colon becomes the forced id, e.g.
    /// "a:b" yields "b"; an id without a colon makes Split(':')[1] throw. The upgrade flag wins,
    /// because its branch returns before the orb check.
    /// </summary>
    private NetworkRunner.OnBeforeSpawned CreateForcedItemBeforeSpawned(GameObject lToInstantiate, bool lIsUpgradeWithForce, bool lIsOrbWithForce, string pId)
    {
        return (pRunner, pNetworkObject) =>
        {
            DestroyOnHostMigration.OnBeforeSpawned(lToInstantiate, true).Invoke(pRunner, pNetworkObject);
            if (lIsUpgradeWithForce)
            {
                pNetworkObject.GetComponent<ItemUpgrade>().forceSpawn = pId.Split(':')[1];
                return;
            }

            if (lIsOrbWithForce)
            {
                pNetworkObject.GetComponent<ItemPotion>().forcePotion = pId.Split(':')[1];
            }
        };
    }

    /// <summary>
    /// Runs before Fusion spawns a rolled drop: interactables are lifted with
    /// SetDistanceOverGround, a forced upgrade or potion takes the id after the colon in
    /// rolledDrop.objectId, and coins get a random 1 to 3 impulse away from dropPosition.
    /// dropPosition is a field read when the callback runs, not when it is created.
    /// </summary>
    private NetworkRunner.OnBeforeSpawned CreateDropBeforeSpawned(GameObject prefabToInstantiate, bool isItemUpgradeAllForced, bool isItemOrbForced, DropTable.DropEntry rolledDrop)
    {
        return (runner, no) =>
        {
            DestroyOnHostMigration.OnBeforeSpawned(prefabToInstantiate, true).Invoke(runner, no);
            BaseInteract baseInteract = no.gameObject.GetComponent<BaseInteract>();
            if (baseInteract)
            {
                baseInteract.SetDistanceOverGround(1.15f, _statPopupVerticalSpacing);
            }

            if (isItemUpgradeAllForced)
            {
                no.GetComponent<ItemUpgrade>().forceSpawn = rolledDrop.objectId.Split(':')[1];
            }
            else if (isItemOrbForced)
            {
                no.GetComponent<ItemPotion>().forcePotion = rolledDrop.objectId.Split(':')[1];
            }

            if (no.GetComponent<Coin>() != null)
            {
                no.GetComponent<Rigidbody>().AddExplosionForce(Random.Range(1f, 3f), dropPosition, 1f, 0f, ForceMode.Impulse);
            }
        };
    }

    /// <summary>
    /// Reads the forward field at spawn time, so the caller must set it before spawning. A maxDist
    /// of zero or less leaves the prefab's distanceTillDestroy as it is.
    /// </summary>
    private NetworkRunner.OnBeforeSpawned CreateBulletBeforeSpawned(NetworkObject source, float speed, float maxDist, Collider[] collsToIgnore)
    {
        return (runner, netObj) =>
        {
            netObj.transform.forward = forward;
            BulletBase bullet = netObj.GetComponent<BulletBase>();
            if (bullet)
            {
                bullet.Origin = source;
                bullet.maxSpeed = speed;
            }

            if (bullet && maxDist > 0f)
            {
                bullet.distanceTillDestroy = maxDist;
            }

            // Every collider in collsToIgnore is paired with every collider on the bullet and its
            // children; destroyed or null entries on either side are skipped.
            if (collsToIgnore != null)
            {
                Collider[] ownColliders = netObj.GetComponentsInChildren<Collider>();
                foreach (Collider ignored in collsToIgnore)
                {
                    foreach (Collider own in ownColliders)
                    {
                        if (own && ignored)
                        {
                            Physics.IgnoreCollision(ignored, own);
                        }
                    }
                }
            }

            Rigidbody rb = netObj.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.linearVelocity = forward * speed;
            }
        };
    }

    /// <summary>
    /// Forwards the spawn to the representation's method of the given name, with the network object
    /// as its only argument.
    /// </summary>
    private NetworkRunner.OnBeforeSpawned CreateRepresentationBeforeSpawned(GenericRepresentation representation, string onBeforeSpawnedMethodName)
    {
        return (runner, networkObject) =>
        {
            representation.Execute(onBeforeSpawnedMethodName, new object[] { networkObject });
        };
    }

    /// <summary>
    /// Binds GameHandler to the local player's spawned rig in stages, with frame yields between
    /// them; isFinishedInitializing is set and the local-player-spawned event raised only after
    /// every stage has run.
    /// </summary>
    IEnumerator InitializePlayerRigLate(NetworkObject _networkPlayerObject)
    {
        playerController = _networkPlayerObject.GetComponent<PlayerController>();
        playerController.useGravity = false;
        playerLiving = playerController.playerLiving;
        cameraRig = playerController.transform;
        yield return null;

        playerHeadset = playerController.playerHeadset;
        yield return null;

        playerController.RefreshInput();
        ItemHightlightInfo[] highlightInfos = FindObjectsOfType<ItemHightlightInfo>();
        // Highlight panels are assigned only when at least two exist; the first one found becomes
        // the left and is bound to the left hand.
        if (highlightInfos.Length >= 2)
        {
            itemHighlightInfoLeft = highlightInfos[0];
            itemHighlightInfoRight = highlightInfos[1];
            itemHighlightInfoLeft.Initialize(playerController.leftHand);
            itemHighlightInfoRight.Initialize(playerController.rightHand);
        }

        // For each of the primary, secondary, trigger and grip inputs on both hands, performed
        // maps to the Pressed handler and canceled to the Released handler.
        playerController.InputActions.LeftHand.PrimaryButton.performed += ControllerButtonOnePressedLeft;
        playerController.InputActions.RightHand.PrimaryButton.performed += ControllerButtonOnePressedRight;
        playerController.InputActions.LeftHand.PrimaryButton.canceled += ControllerButtonOneReleasedLeft;
        playerController.InputActions.RightHand.PrimaryButton.canceled += ControllerButtonOneReleasedRight;
        playerController.InputActions.LeftHand.SecondaryButton.performed += ControllerButtonTwoPressedLeft;
        playerController.InputActions.RightHand.SecondaryButton.performed += ControllerButtonTwoPressedRight;
        playerController.InputActions.LeftHand.SecondaryButton.canceled += ControllerButtonTwoReleasedLeft;
        playerController.InputActions.RightHand.SecondaryButton.canceled += ControllerButtonTwoReleasedRight;
        playerController.InputActions.LeftHand.Trigger.performed += ControllerTriggerPressedLeft;
        playerController.InputActions.RightHand.Trigger.performed += ControllerTriggerPressedRight;
        playerController.InputActions.LeftHand.Trigger.canceled += ControllerTriggerReleasedLeft;
        playerController.InputActions.RightHand.Trigger.canceled += ControllerTriggerReleasedRight;
        playerController.InputActions.LeftHand.Grip.performed += ControllerGripPressedLeft;
        playerController.InputActions.RightHand.Grip.performed += ControllerGripPressedRight;
        playerController.InputActions.LeftHand.Grip.canceled += ControllerGripReleasedLeft;
        playerController.InputActions.RightHand.Grip.canceled += ControllerGripReleasedRight;

        playerController.OnGameHandlerInitialized(true);
        PlayerRigRespawned?.Invoke();

        // An empty loaded device name means no XR device is active, so the mock controller takes
        // over and every TrackedPoseDriver is disabled so it stops driving the rig.
        if (XRSettings.loadedDeviceName.Length == 0)
        {
            ADVRLogger.Log("Using PlayerMockController instead of VR Headset");
            playerController.playerMockController.enabled = true;
            foreach (UnityEngine.InputSystem.XR.TrackedPoseDriver driver in FindObjectsOfType<UnityEngine.InputSystem.XR.TrackedPoseDriver>())
            {
                driver.enabled = false;
            }
        }

        // Holds until HangTickNumberBugCheck returns true before the stat screen is queued and the
        // networked configuration refreshed.
        yield return new WaitUntil(HangTickNumberBugCheck);

        // The stat screen is placed 500 units along world forward.
        QueueInstantiate(networkHandler.statScreenPrefab, Vector3.forward * 500f, Quaternion.identity, null, true);
        RefreshNetworkedSystemConfiguration();

        if (debugSettings.EquipWeaponsInHomebase)
        {
            inventory.ApplyWeaponCombo(weaponComboInterpreter.currentSelectedWeaponCombo);
            weaponComboInterpreter.currentSelectedWeaponCombo.Execute("onWeaponComboSelected", Array.Empty<object>());
            mainMenu.settingsObject.RefreshWeaponSettings();
        }

        if (mainMenu && mainMenu.settingsObject)
        {
            if (IsSinglePlayer())
            {
                mainMenu.RegisterForUiPointer();
            }

            mainMenu.settingsObject.ToggleSpectatorCam();
            mainMenu.settingsObject.ApplyAllSettings();
            yield return null;

            // Only the SHOW_MAIN_MENU load behavior marks the networked player as being in the
            // main menu.
            if (afterLoadBehavior == LOAD_BEHAVIOR.SHOW_MAIN_MENU)
            {
                playerController.networkedPlayerCurrentScreen = PlayerController.PLAYER_CURRENT_SCREEN.IN_MAIN_MENU;
                mainMenu.RefreshUniquePosition();
            }

            // While in the main menu the player cannot move and is turned to face the menu's yaw.
            if (mainMenu.inMainMenu)
            {
                ChangePlayerMoveSpeed(0);
                FaceInDir(mainMenu.transform.eulerAngles.y);
            }
        }

        RefreshGraphicsSettingsForPlatform();
        RefreshAllInstanceGlobals();

        playerController.isFinishedInitializing = true;

        GameHandler.INSTANCE.InvokeOnLocalPlayerSpawned(playerController);
    }

    /// <summary>
    /// Generates the world one frame after starting, waits a physics step and a frame, then shows
    /// the minimap and updates music. The hints run only while the "done_first_time_control_hints"
    /// flag is unset, and the flag is saved before they appear, so they are shown at most once per
    /// settings file.
    /// </summary>
    public IEnumerator StartFirstTimeHints(WorldGeneratorEvolved worldGenerator, string encodedConfig)
    {
        yield return null;
#pragma warning disable CS0618
        worldGenerator.GenerateWorld(encodedConfig);
#pragma warning restore CS0618
        yield return new WaitForFixedUpdate();
        yield return null;

        playerController.minimap.gameObject.SetActive(true);
        
        AudioManager.INSTANCE.UpdateMusic(currentFloor);
        
        yield return new WaitForSeconds(1.5f);
        
        if (!ES3.Load<bool>("done_first_time_control_hints", false, e3Settings))
        {
            ES3.Save("done_first_time_control_hints", true, e3Settings);
            yield return new WaitForSeconds(4f);
            DoHapticPulse(PlayerHand.HandType.Both, 1f, 0.2f, 0.01f);
            // hint1 sits on slot 0 and is mirrored on x; hint2 sits on slot 1; hint3 goes on slot
            // 1 for a left-dominant player and slot 0 otherwise.
            var hint1 = Instantiate(stringToObjectMapper.GetObject("look_at_hint"), inventory.slots[0].transform,
                false);
            hint1.transform.localScale = new Vector3(hint1.transform.localScale.x * -1, hint1.transform.localScale.y,
                hint1.transform.localScale.z);
            var hint2 = Instantiate(stringToObjectMapper.GetObject("look_at_hint"), inventory.slots[1].transform,
                false);
            var isLeft = mainMenu.settingsObject.GetDominantHand() == "left";
            var hint3 = Instantiate(stringToObjectMapper.GetObject("look_at_hint"),
                inventory.slots[isLeft ? 1 : 0].transform, false);

            var promptPrimaryAttack = LocalizationInterpreter.GetTranslation("first_time_hint_press_trigger_for_knife");
            var promptSecondaryAttack = LocalizationInterpreter.GetTranslation("first_time_hint_sword_prompt_b");
            var promptOpenMenu = LocalizationInterpreter.GetTranslation("first_time_hint_menu_prompt_y");
            // Presets that match no case, including the "none" default, keep the default prompts;
            // "rift" changes them only for left-dominant players, and "wmr" sets the primary
            // prompt to the same key it already holds.
            switch (ES3.Load<string>("settings_controller_preset", "none", e3Settings))
            {
                case "rift":
                {
                    if (!isLeft) break;
                    
                    promptSecondaryAttack = LocalizationInterpreter.GetTranslation("first_time_hint_sword_prompt_y");
                    promptOpenMenu = LocalizationInterpreter.GetTranslation("first_time_hint_menu_prompt_b");
                    break;
                }
                case "vive":
                {
                    promptSecondaryAttack = LocalizationInterpreter.GetTranslation("first_time_hint_sword_prompt_menu");
                    promptOpenMenu = LocalizationInterpreter.GetTranslation("first_time_hint_menu_prompt_menu");
                    break;
                }
                case "index":
                {
                    promptOpenMenu = LocalizationInterpreter.GetTranslation("first_time_hint_menu_prompt_b");
                    break;
                }
                case "wmr":
                {
                    promptSecondaryAttack = LocalizationInterpreter.GetTranslation("first_time_hint_sword_prompt_menu");
                    promptPrimaryAttack = LocalizationInterpreter.GetTranslation("first_time_hint_press_trigger_for_knife");
                    promptOpenMenu = LocalizationInterpreter.GetTranslation("first_time_hint_menu_prompt_menu");
                    break;
                }
            }
            
            // This second negation cancels the first, so hint1 ends with its prefab x scale.
            hint1.transform.localScale = new Vector3(-hint1.transform.localScale.x, hint1.transform.localScale.y,
                hint1.transform.localScale.z);
            // The dominant hand decides which hint shows the sword (secondary attack) prompt and
            // which shows the knife (primary attack) prompt; each hint gets a watcher for its own
            // action.
            if (isLeft)
            {
                hint1.GetComponent<TextMeshPro>().text = promptSecondaryAttack;
                hint2.GetComponent<TextMeshPro>().text = promptPrimaryAttack;
                StartCoroutine(RemoveHints(hint1, "sword"));
                StartCoroutine(RemoveHints(hint2, "knife"));
            }
            else
            {
                hint2.GetComponent<TextMeshPro>().text = promptSecondaryAttack;
                hint1.GetComponent<TextMeshPro>().text = promptPrimaryAttack;
                StartCoroutine(RemoveHints(hint2, "sword"));
                StartCoroutine(RemoveHints(hint1, "knife"));
            }

            hint3.GetComponent<TextMeshPro>().text = promptOpenMenu;
            // The menu hint starts hidden; its watcher reveals it once both weapon hints are gone.
            hint3.GetComponent<TextMeshPro>().enabled = false;

            // Local coroutine that sees hint1, hint2 and hint3. After half a second it polls every
            // frame until its action is done, then destroys the hint after another 0.5 s. Knife:
            // the secondary weapon must have been equipped and then move faster than 3. Sword: the
            // primary weapon must be seen both equipped and not equipped, in either order. Menu:
            // leftSeen is reused to mean the inventory was opened, and the hint goes once it is
            // closed again.
            IEnumerator RemoveHints(GameObject g, string action)
            {
                yield return new WaitForSeconds(0.5f);

                bool leftSeen = false;
                bool rightSeen = false;
                bool bothSeen = false;
                bool promptMenu = false;
                
                while (true) //loop until player removes hint
                {
                    yield return null;

                    if (action == "knife")
                    {
                        if (inventory.currentSecondaryWeapon.IsEquipped)
                            leftSeen = true;
                        if (inventory.currentSecondaryWeapon.rigidb.linearVelocity.magnitude > 3 & leftSeen)
                        {
                            Destroy(g, 0.5f);
                            break;
                        }
                    }
                    else if (action == "sword")
                    {
                        if (inventory.currentPrimaryWeapon.IsEquipped)
                        {
                            rightSeen = true;
                        }
                        else
                        {
                            bothSeen = true;
                        }


                        if (rightSeen && bothSeen)
                        {
                            Destroy(g, 0.5f);
                            break;
                        }
                    }
                    else if (action == "menu")
                    {
                        // hint1 and hint2 read as null only after their delayed Destroy has run;
                        // promptMenu makes the reveal and haptic pulse happen once.
                        if (hint2 == null && hint1 == null && !promptMenu)
                        {
                            yield return new WaitForSeconds(1.0f);
                            hint3.GetComponent<TextMeshPro>().enabled = true;
                            DoHapticPulseWithMainHand(1.0f, 0.2f, 0.01f);
                            promptMenu = true;
                        }

                        if (inventory.IsInventoryOpen())
                            leftSeen = true;

                        if (!inventory.IsInventoryOpen() & leftSeen)
                        {
                            Destroy(g, 0.5f);
                            break;
                        }
                    }
                }
            }

            // The menu watcher is started last and keeps polling until both weapon hints are gone
            // and the inventory has been opened and closed.
            StartCoroutine(RemoveHints(hint3, "menu"));
        }
    }
}
