using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Fusion;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using UnityEngine.XR.OpenXR.Input;

public partial class GameHandler : MonoBehaviour
{
    public event OnEntityDeath EventEntityDeath;

    /// <summary>
    /// Spawn a hit in the world
    /// </summary>
    /// <param name="dmg"></param>
    /// <param name="pos"></param>
    /// <param name="damageType"></param>
    /// <param name="critical"></param>
    /// <param name="timeToStay"></param>
    /// <param name="doAnimation"></param>
    public void SpawnHit(string dmg, Vector3 pos, DamageType damageType, bool critical = false, float timeToStay = 1f, bool doAnimation = true)
    {
        // Purge old entries outside time window
        _recentHitSplashes.RemoveAll(IsHitSplashExpired);

        // Only the byte id is kept for comparison, so two DamageType instances with the same id
        // count as the same type.
        byte dmgType = damageType.id;

        foreach (var hit in _recentHitSplashes)
        {
            // A splash is a duplicate only if text, damage type, critical flag and position all
            // match within the dedup window. The squared distance of 0.25 means closer than 0.5 m,
            // which avoids a square root.
            if (hit.text == dmg &&
                hit.damageTypeId == dmgType &&
                hit.isCritical == critical &&
                Vector3.SqrMagnitude(hit.pos - pos) < 0.25f) // < 0.5m apart
            {
                return; // Skip duplicate
            }
        }

        // Record new hit
        _recentHitSplashes.Add((dmg, pos, dmgType, critical, Time.time));

        GameObject lHitSplash = Instantiate(hitSplash, pos, Quaternion.identity);
        lHitSplash.GetComponent<HitSplash>().SetHitSplash(dmg, damageType, critical, timeToStay, doAnimation);

        // Add to list and clean up empty entries
        _spawnedHits.Add(lHitSplash.transform);
        // Destroyed splashes compare equal to null through Unity's bool conversion and drop out
        // here. This keeps the overlap passes from touching destroyed transforms and stops the
        // list from growing without limit.
        _spawnedHits = _spawnedHits.Where(IsTransformAlive).ToList();

        // Resolve overlaps in multiple non-destructive passes (or skip if not overlapping any sides)
        float overlapThreshold = .5f;

        // At most four passes, so a dense cluster may still overlap when the loop ends. Passes 0
        // and 1 nudge up or down, passes 2 and 3 nudge left or right.
        for (int passes = 0; passes < 4; passes++)
        {
            bool anyOverlap = false;
            // Both a and b walk the whole list, so every overlapping pair is visited twice and
            // each of the two can be pushed. Moves made earlier in a pass are already seen by
            // later checks in that pass.
            foreach (Transform a in _spawnedHits)
            {
                foreach (Transform b in _spawnedHits)
                {
                    if (a == b) continue;

                    float dist = Vector3.Distance(a.position, b.position);
                    if (dist >= overlapThreshold) continue;

                    // Marking an overlap triggers another pass, because pushing one splash by the
                    // threshold can land it on a third one.
                    anyOverlap = true;

                    // Try vertical for the first passes, horizontal otherwise
                    if (passes <= 1)
                        a.position += UnityEngine.Random.value > 0.5f ? a.up * overlapThreshold : -a.up * overlapThreshold;
                    else
                        a.position += UnityEngine.Random.value > 0.5f ? a.right * overlapThreshold : -a.right * overlapThreshold;
                }
            }

            // Stop as soon as a full pass finds no pair closer than the threshold. Otherwise the
            // positions would keep being shuffled at random.
            if (!anyOverlap) break;
        }
    }

    /// <summary>
    /// Each entry holds the spawn time, so entries can be purged once they are older than
    /// _hitSplashDedupTime. This keeps the list bounded by the number of hits inside that window.
    /// </summary>
    private List<(string text, Vector3 pos, byte damageTypeId, bool isCritical, float time)> _recentHitSplashes
    = new List<(string, Vector3, byte, bool, float)>();

    /// <summary>
    /// Does a reflected, haptic pulse, from the controller that is using the UI
    /// </summary>
    /// <param name="strength"></param>
    /// <param name="duration"></param>
    /// <param name="pulseInterval"></param>
    public void DoHapticPulseWithMainUIHand(float strength = 1f, float duration = 0.070f, float pulseInterval = 0.01f)
    {
        // This passes the pointer hand straight through, so a None pointer hand gives no pulse.
        DoHapticPulse(playerController.PointerHand, strength, duration, pulseInterval);
    }

    /// <summary>
    /// Does a haptic pulse with the main hand of the player (the hand that is the dominant hand in the settings)
    /// </summary>
    /// <param name="strength"></param>
    /// <param name="duration"></param>
    /// <param name="pulseInterval"></param>
    public void DoHapticPulseWithMainHand(float strength = 1f, float duration = 0.070f, float pulseInterval = 0.01f)
    {
        // If the main menu is not initialized yet, we can't check the dominant hand
        if (mainMenu == null) return;

        // Check if the dominant hand is left, then do a haptic pulse with the left hand
        bool isLeft = mainMenu.settingsObject.GetDominantHand() == "left";
        // Any dominant hand setting other than "left" goes to the right hand.
        DoHapticPulse(isLeft ? PlayerHand.HandType.Left : PlayerHand.HandType.Right, strength, duration, pulseInterval);
    }

    /// <summary>
    /// Do a haptic pulse for a hand type
    /// </summary>
    /// <param name="handType"></param>
    /// <param name="strength"></param>
    /// <param name="duration"></param>
    /// <param name="pulseInterval"></param>
    public void DoHapticPulse(PlayerHand.HandType handType, float strength = 1f, float duration = 0.070f, float pulseInterval = 0.01f)
    {
        // Don't do it for pointer hand none
        if (handType == PlayerHand.HandType.None) return;

        // Haptic pulses are disabled in the settings
        if (!mainMenu || !mainMenu.settingsObject.VibrationsOn()) return;

        switch (handType)
        {
            default:
                break;
            case PlayerHand.HandType.Left:
                // The argument order is strength, then pulseInterval, then duration, which differs
                // from this method's own parameter order.
                OpenXRInput.SendHapticImpulse(playerController.InputActions.LeftHand.Haptic, strength, pulseInterval, duration, InputSystem.GetDevice<XRController>(CommonUsages.LeftHand));
                break;
            case PlayerHand.HandType.Right:
                OpenXRInput.SendHapticImpulse(playerController.InputActions.RightHand.Haptic, strength, pulseInterval, duration, InputSystem.GetDevice<XRController>(CommonUsages.RightHand));
                break;
            case PlayerHand.HandType.Both:
                // Both resolves into two single-hand calls, so each hand runs its own settings
                // check.
                DoHapticPulse(PlayerHand.HandType.Left, strength, duration, pulseInterval);
                DoHapticPulse(PlayerHand.HandType.Right, strength, duration, pulseInterval);
                break;
        }
    }

    public void RegisterToHighlightInfo(ItemBase item, bool left)
    {
        if (left)
        {
            itemHighlightInfoLeft.RegisterItemName(item);
        }
        else
        {
            itemHighlightInfoRight.RegisterItemName(item);
        }
    }

    public void UnregisterFromHighlightInfo(ItemBase item, bool left)
    {
        if (left)
        {
            itemHighlightInfoLeft.UnregisterItemName(item);
        }
        else
        {
            itemHighlightInfoRight.UnregisterItemName(item);
        }
    }

    public void GenerateNewDungeon(bool reset, WorldGeneratorEvolved worldGenerator, string encodedConfig)
    {
        // Clear items stored for dungeon
        itemInterpreter.spawnedRelicsInDungeon.Clear();

        // Clearing the global tile grid must come before generation starts. Without a reset, new
        // tiles are added to the existing grid.
        if (reset)
        {
            // Clear old tiles to create a new map
            WorldGeneratorEvolved.GLOBAL_TILE_GRID.Clear();

            // The selected combo gets its own onRunStart call only on a reset, in addition to the
            // modding event fired once generation finishes.
            weaponComboInterpreter.currentSelectedWeaponCombo?.Execute("onRunStart");
        }

        worldGenerator.GenerateWorld(encodedConfig);
    }

    /// <summary>
    /// Gets the player's current selected weapon combo that they had on their person when starting the run
    /// </summary>
    /// <returns></returns>
    public WeaponComboInterpreter.WeaponComboDiskRepresentation GetPlayerWeaponCombo()
    {
        return weaponComboInterpreter.currentSelectedWeaponCombo;
    }

#if OTHER_VERSION_GENERATION // another version's generation pipeline (WorldConfig, LevelStreamer): not built, see README
    private IEnumerator GenerationRoutine(WorldGeneratorEvolved worldGenerator, string encodedConfig)
    {
        // Save the config if generated manually
        void saveConfig(WorldConfig config)
        {
            // Save it if its the manual config
            if (worldGenerator.configType == WorldGeneratorEvolved.WorldConfigType.MANUAL) runSaveManager.dungeonConfigData = config;
        }

        WorldConfig config = new WorldConfig();

        // If we are loading a save, continue rather than generating a new dungeon
        if (runSaveManager.isInLoadRoutine)
        {
            // A load restores the saved config instead of generating one, so the same dungeon is
            // rebuilt.
            config = runSaveManager.dungeonConfigData;
        }
        else
        {
            // saveConfig is passed as a callback so that only MANUAL configs are written back to
            // the run save.
            config = worldGenerator.InitProceduralGeneration(worldGenerator.configType, encodedConfig, saveConfig);
        }

        // Initialize the streamers and start the generate function
        // This will turn them inactive, once they are done generating
        runSaveManager.levelStreamerManager.StartGenerating(config);

        // Wait until they are all inactive
        yield return new WaitUntil(() =>
        {
            // Generation counts as done only when every streamer reports it is no longer
            // generating. With an empty streamer list the wait ends at once, since 0 == 0.
            int lStreamerCount = 0;
            foreach (LevelStreamer streamer in runSaveManager.levelStreamerManager.streamers)
            {
                if (!streamer.isGenerating) lStreamerCount++;
            }

            return lStreamerCount == runSaveManager.levelStreamerManager.streamers.Count;
        });

        // Network setup runs only after generation has finished, so the player is marked as
        // playing once the level exists.
        if (networkHandler.IsOnline && networkHandler.IsInActiveRun)
        {
            networkHandler.SetPlayerPlaying();

            // update runseed for other players
            if (worldGenerator.configType == WorldGeneratorEvolved.WorldConfigType.DAILY && networkHandler.IsMasterClient())
            {
                // only really important for daily challenge
                networkHandler.SetRunSeed(WorldConfig.CurrentRandomSeed.Value);
            }

            // update enemy scale
            EnemyBase.ENEMY_HP_SCALE = networkHandler.GetPlayersPlayingEnemyScale();
        }

        // Runs last, so mods receive onRunStart only after the dungeon is generated and network
        // state is set.
        TryInvokeRunStart();
    }
#endif

    public void RegisterEnemy(EnemyBase _e)
    {
        globalEnemyList.Add(_e);
    }

    public void UnregisterEnemy(EnemyBase _e)
    {
        globalEnemyList.Remove(_e);
    }

    public void RegisterLiving(LivingBase _l)
    {
        globalLivingList.Add(_l);
    }

    public void UnregisterLiving(LivingBase _l)
    {
        globalLivingList.Remove(_l);
    }

    /// <summary>
    /// Every registered living within the radius. With useCenter the distance is measured to each
    /// living's centre, otherwise to its transform position.
    /// </summary>
    public LivingBase[] GetLivingInRadius(float radius, Vector3 position, bool useCenter = true)
    {
        return globalLivingList.Where(x => x && Vector3.Distance(useCenter ? x.GetCenterInWorld() : x.transform.position, position) <= radius).ToArray();
    }

    public EnemyBase[] GetEnemiesInRadius(float radius, Vector3 position)
    {
        return globalEnemyList.Where(x => x && Vector3.Distance(x.GetCenterInWorld(), position) <= radius).ToArray();
    }

    /// <summary>
    /// The prefab registered under the id in the string to object mapper, or null.
    /// </summary>
    public GameObject GetObjectMapping(string id) => stringToObjectMapper.GetObject(id);

    /// <summary>
    /// Creates an instance of the prefab right away and returns it (null for a missing prefab).
    /// Prefabs with a NetworkObject are spawned through the runner while a session runs, which
    /// calls onBeforeSpawned before the object's Spawned; other objects are instantiated locally and
    /// a NetworkObject on them still gets the callback. Mods registered for the prefab get
    /// onPreObjectSpawn and onPostObjectSpawn. In shared mode every peer spawns for itself, so
    /// useLocal (spawn from this peer) needs no separate path.
    /// </summary>
    public GameObject QueueInstantiate(GameObject prefab, Vector3 position, Quaternion rotation, NetworkRunner.OnBeforeSpawned onBeforeSpawned = null, bool useLocal = false)
    {
        return InstantiateObject(prefab, position, rotation, null, onBeforeSpawned, true);
    }

    public GameObject QueueInstantiate(GameObject prefab, Vector3 position)
    {
        return InstantiateObject(prefab, position, Quaternion.identity, null, null, true);
    }

    /// <summary>
    /// registerNetwork false keeps a networked prefab a local object, as the world generator does
    /// for pieces every peer builds itself.
    /// </summary>
    public GameObject QueueInstantiate(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent, NetworkRunner.OnBeforeSpawned onBeforeSpawned = null, bool registerNetwork = true)
    {
        return InstantiateObject(prefab, position, rotation, parent, onBeforeSpawned, registerNetwork);
    }

    /// <summary>
    /// Places the instance at the parent's position and rotation, under the parent. Every spawn
    /// here is immediate, so prewarm has nothing left to do.
    /// </summary>
    public GameObject QueueInstantiate(GameObject prefab, Transform parent, bool networked = true, NetworkRunner.OnBeforeSpawned beforeSpawned = null, bool prewarm = false)
    {
        return InstantiateObject(prefab, parent.position, parent.rotation, parent, beforeSpawned, networked);
    }

    private GameObject InstantiateObject(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent, NetworkRunner.OnBeforeSpawned onBeforeSpawned, bool networked)
    {
        if (prefab == null)
        {
            ADVRLogger.LogError("[GameHandler] Tried to instantiate a missing prefab!");
            return null;
        }

        if (e_onPreObjectSpawn.TryGetValue(prefab, out List<GenericRepresentation> preListeners))
        {
            foreach (GenericRepresentation representation in preListeners.ToArray()) representation.Execute("onPreObjectSpawn", prefab);
        }

        NetworkRunner runner = networkHandler ? networkHandler.GetNetworkRunner() : null;
        GameObject instance;
        if (networked && runner && runner.IsRunning && prefab.GetComponent<NetworkObject>())
        {
            instance = runner.Spawn(prefab, position, rotation, null, onBeforeSpawned).gameObject;
            if (parent) instance.transform.SetParent(parent, true);
        }
        else
        {
            instance = Instantiate(prefab, position, rotation, parent);
            if (onBeforeSpawned != null && instance.TryGetComponent(out NetworkObject networkObject)) onBeforeSpawned(runner, networkObject);
        }

        if (e_onPostObjectSpawn.TryGetValue(prefab, out List<GenericRepresentation> postListeners))
        {
            foreach (GenericRepresentation representation in postListeners.ToArray()) representation.Execute("onPostObjectSpawn", prefab, instance);
        }

        ObjectSpawned?.Invoke(instance);
        return instance;
    }

    /// <summary>
    /// Spawns the mapped object for everyone. Mods can pass their representation and the name of a
    /// function that gets the network object before it is spawned.
    /// </summary>
    public GameObject SpawnObjectNetwork(string id, Vector3 position, GenericRepresentation representation = null, string onBeforeSpawnedMethodName = null)
    {
        NetworkRunner.OnBeforeSpawned onBeforeSpawned = representation != null && !string.IsNullOrEmpty(onBeforeSpawnedMethodName) ? CreateRepresentationBeforeSpawned(representation, onBeforeSpawnedMethodName) : null;
        return QueueInstantiate(GetObjectMapping(id), position, Quaternion.identity, onBeforeSpawned);
    }

    public void SpawnObjectsNetwork(string id, int amount, Vector3 position)
    {
        for (int i = 0; i < amount; i++) SpawnObjectNetwork(id, position);
    }

    /// <summary>
    /// An instance of the mapped object on this peer only.
    /// </summary>
    public GameObject SpawnObjectLocal(string id, Vector3 position)
    {
        return InstantiateObject(GetObjectMapping(id), position, Quaternion.identity, null, null, false);
    }

    /// <summary>
    /// Spawns a companion wisp for the local player. A player keeps at most
    /// AICompanionWisp.MAXIMUM_WISPS_PER_PLAYER wisps; beyond that the wisp with the fewest merges
    /// absorbs the new one.
    /// </summary>
    public void SpawnCompanionWisp(Vector3 position)
    {
        _foundCompanionWispsCache.Clear();
        foreach (AICompanionWisp wisp in FindObjectsByType<AICompanionWisp>(FindObjectsSortMode.None))
        {
            if (wisp.HasStateAuthority) _foundCompanionWispsCache.Add(wisp);
        }

        if (_foundCompanionWispsCache.Count < AICompanionWisp.MAXIMUM_WISPS_PER_PLAYER)
        {
            QueueInstantiate(companionWispPrefab, position, Quaternion.identity);
            return;
        }

        _foundCompanionWispsCache.OrderBy(x => x.MergedWispCount).First().MergedWispCount++;
    }

    /// <summary>
    /// Spawns an item by id. "prefix:name" forces the item: "item_upgrade_all:velvet_purse" spawns
    /// that relic, "item_orb:name" that potion.
    /// </summary>
    public GameObject DropItem(string id, Vector3 position)
    {
        string[] idParts = id.Split(':');
        GameObject prefab = GetObjectMapping(idParts[0]);
        if (prefab == null)
        {
            ADVRLogger.LogError($"[GameHandler] Can not drop '{id}', no object is mapped to it!");
            return null;
        }

        bool forced = idParts.Length > 1;
        return QueueInstantiate(prefab, position, Quaternion.identity, CreateForcedItemBeforeSpawned(prefab, forced && prefab.GetComponent<ItemUpgrade>() != null, forced && prefab.GetComponent<ItemPotion>() != null, id));
    }

    /// <summary>
    /// Rolls one entry of the drop table by weight, seeded with the hash so the same source drops
    /// the same thing, and spawns it (between the entry's min and max amount, at least one) at
    /// position + offset. Returns the spawned objects; an unknown table, or an entry without a
    /// mapped object (a "nothing" entry), drops nothing.
    /// </summary>
    public GameObject[] DropItemsFromTable(string dropTableName, Vector3 position, Vector3 offset, int hash)
    {
        DropTable dropTable = dropTableHandler.GetDropTableByName(dropTableName);
        float totalWeight = dropTable == null ? 0 : dropTable.dropEntries.Sum(GetDropEntryWeight);
        if (totalWeight <= 0)
        {
            if (dropTable == null) ADVRLogger.LogError($"[GameHandler] Drop table '{dropTableName}' does not exist!");
            return Array.Empty<GameObject>();
        }

        System.Random random = new System.Random(hash);
        float roll = (float)random.NextDouble() * totalWeight;
        DropTable.DropEntry rolledDrop = dropTable.dropEntries.FirstOrDefault(x => (roll -= GetDropEntryWeight(x)) < 0) ?? dropTable.dropEntries.Last(x => GetDropEntryWeight(x) > 0);

        string[] idParts = rolledDrop.objectId.Split(':');
        GameObject prefab = GetObjectMapping(idParts[0]);
        if (prefab == null) return Array.Empty<GameObject>();

        bool forced = idParts.Length > 1;
        bool isItemUpgradeAllForced = forced && prefab.GetComponent<ItemUpgrade>() != null;
        bool isItemOrbForced = forced && prefab.GetComponent<ItemPotion>() != null;
        int amount = Math.Max(1, random.Next(rolledDrop.minAmount, Math.Max(rolledDrop.minAmount, rolledDrop.maxAmount) + 1));

        dropPosition = position;
        List<GameObject> drops = new List<GameObject>();
        for (int i = 0; i < amount; i++)
        {
            GameObject drop = QueueInstantiate(prefab, position + offset, Quaternion.identity, CreateDropBeforeSpawned(prefab, isItemUpgradeAllForced, isItemOrbForced, rolledDrop));
            if (drop) drops.Add(drop);
        }

        return drops.ToArray();
    }

    /// <summary>
    /// Spawns a projectile at the position flying along the direction at the given speed, ignoring
    /// the colliders in collsToIgnore. A maxDist of zero or less keeps the bullet's own range; the
    /// sound, when given, plays for everyone at the muzzle.
    /// </summary>
    public GameObject FireProjectile(NetworkObject source, Vector3 direction, GameObject projectile, Vector3 position, Collider[] collsToIgnore = null, float speed = 5f, string sound = null, float maxDist = -1f)
    {
        if (!string.IsNullOrEmpty(sound)) audioManager.PlaySoundNetwork(sound, position);

        forward = direction.normalized;
        return QueueInstantiate(projectile, position, Quaternion.LookRotation(forward), CreateBulletBeforeSpawned(source, speed, maxDist, collsToIgnore));
    }

    /// <summary>
    /// Fires amount projectiles fanned out around the direction: degrees apart sideways and
    /// xDegrees apart up and down, centred on the direction. Example: 3 projectiles 10 degrees
    /// apart fly at -10, 0 and +10 degrees. The sound plays once.
    /// </summary>
    public void FireMultiProjectile(int amount, float degrees, NetworkObject source, Vector3 direction, GameObject projectile, Vector3 position, Collider[] collsToIgnore, float speed, string sound, float xDegrees = 0f)
    {
        if (!string.IsNullOrEmpty(sound)) audioManager.PlaySoundNetwork(sound, position);

        Vector3 side = Vector3.Cross(Vector3.up, direction);
        for (int i = 0; i < amount; i++)
        {
            float step = i - (amount - 1) / 2f;
            Vector3 fannedDirection = Quaternion.AngleAxis(step * degrees, Vector3.up) * Quaternion.AngleAxis(step * xDegrees, side) * direction;
            FireProjectile(source, fannedDirection, projectile, position, collsToIgnore, speed);
        }
    }

    public void SetAmbientLight(Color c)
    {
        RenderSettings.ambientLight = c;
    }

    public Color GetAmbientLight()
    {
        return RenderSettings.ambientLight;
    }

    /// <summary>
    /// Lets every renderer in the scene cast shadows or not, following the shadow setting.
    /// Shadow-only renderers (the player's body shadow) are left alone.
    /// </summary>
    public void ToggleShadowsForObjectsInScene(bool includeInactive)
    {
        bool shadowsEnabled = mainMenu && mainMenu.settingsObject.GetShadowsEnabled();
        foreach (Renderer sceneRenderer in FindObjectsByType<Renderer>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (sceneRenderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                sceneRenderer.shadowCastingMode = shadowsEnabled ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    public CONNECT_TYPE GetConnectTypeForPlatform()
    {
        return debugSettings.enabled ? debugSettings._connectType : CONNECT_TYPE.STEAM;
    }
    
    private bool IsRunningOnProton()
    {
        try
        {
            IntPtr versionPtr = wine_get_version();
            // The process counts as Proton only when wine_get_version returns a non-empty string.
            // A missing export means a native platform.
            return !string.IsNullOrEmpty(Marshal.PtrToStringAnsi(versionPtr));
        }
        catch (EntryPointNotFoundException)
        {
            // If the function doesn't exist, the system is not running Proton
            return false;
        }
        catch (Exception ex)
        {
            Debug.LogError("[XRBootstrapper] Error checking Proton: " + ex.Message);
            return false;
        }
    }

    public string GetFormattedTotalGameProgress()
    {
        // The 0 to 1 ratio is scaled to a percentage with two decimals. For example, 0.4237
        // becomes "42.37%".
        return string.Format("{0:F2}%", CalculateTotalGameProgress(false) * 100f);
    }

    public float CalculateTotalGameProgress(bool printDebug = false)
    {
        // === Part 1: Total possible progress ===
        int totalRelics      = itemInterpreter.pickupsOnDisk.Length;                // relics
        int totalSoulRuns    = challengeInterpreter.challengesOnDisk.Length;        // soul runs
        // One quest is left out of the total because the main menu quest always counts as 0.
        // currentQuests still counts every completed quest.
        int totalQuests      = achievementInterpreter.achievementsOnDisk.Length - 1; // main menu quest always counts as 0
        int totalJournal     = journalInterpreter.journalPagesOnDisk.Length;        // journal pages
        // The same three ids are excluded from both the total and the current count. Any change to
        // this filter must be made in both places, or the percentage can exceed 100%.
        int totalWeapons     = weaponComboInterpreter.weaponCombosOnDisk.Count(x => 
                                   x.id != "swordknife" && 
                                   x.id != "unarmed" && 
                                   x.id != "accessories");                           // weapons (except unarmed + swordknife)
        int totalProgresses  = progressHandler.progressesOnDisk.Length;             // progresses
        int totalPois        = poiInterpreter.poisOnDisk.Length;                    // POIs
        int totalBestiary    = Bestiary.GetAllKillCounts().Count;                   // bestiary kills
        
        // weighting
        int wRelic = 1;
        int wSoulRun = 10;
        int wQuest = 2;
        int wJournal = 3;
        // Example: 100 relics × 1 plus 10 weapons × 15 gives 250 points. Finding every relic but
        // no weapon scores 100/250, which is 40%.
        int wWeapon = 15;
        int wProgress = 2;
        int wPoi = 3;
        int wBestiary = 1;
        
        // If every catalogue is empty, totalScore is 0 and the float division returns NaN, or
        // Infinity when the current score is above 0.
        int totalScore =
            totalRelics    * wRelic +
            totalSoulRuns  * wSoulRun +
            totalQuests    * wQuest +
            totalJournal   * wJournal +
            totalWeapons   * wWeapon +
            totalProgresses * wProgress +
            totalPois      * wPoi +
            totalBestiary  * wBestiary;

        // === Part 2: Total progress achieved ===
        int currentRelics     = itemInterpreter.pickupsOnDisk.Count(x => x.HasFoundItem());
        int currentSoulRuns   = challengeInterpreter.challengesOnDisk.Count(x => x.Completed);
        int currentQuests     = achievementInterpreter.achievementsOnDisk.Count(x => x.IsCompleted());
        int currentJournal    = journalInterpreter.journalPagesOnDisk.Count(x => x.Unlocked);
        int currentWeapons    = weaponComboInterpreter.weaponCombosOnDisk.Count(x => 
                                    x.id != "swordknife" && 
                                    x.id != "unarmed" && 
                                    x.id != "accessories" &&
                                    x.IsUnlocked());
        int currentProgresses = progressHandler.progressesOnDisk.Count(x => x.IsBought());
        int currentPois       = poiInterpreter.poisOnDisk.Count(x => x.HasFound);
        // The current count comes from unique enemies killed, while the total is the number of
        // kill count entries, so the two counts come from different sources.
        int currentBestiary   = Bestiary.GetUniqueEnemiesKilledAmount();

        int currentScore =
            currentRelics     * wRelic +
            currentSoulRuns   * wSoulRun +
            currentQuests     * wQuest +
            currentJournal    * wJournal +
            currentWeapons    * wWeapon +
            currentProgresses * wProgress +
            currentPois       * wPoi +
            currentBestiary   * wBestiary;

        if (printDebug)
        {
            string mDebugStr = $"Relics: {currentRelics}/{totalRelics}\n" +
                               $"Soul Runs: {currentSoulRuns}/{totalSoulRuns}\n" +
                               $"Quests: {currentQuests}/{totalQuests}\n" +
                               $"Journal Pages: {currentJournal}/{totalJournal}\n" +
                               $"Weapons: {currentWeapons}/{totalWeapons}\n" +
                               $"Progresses: {currentProgresses}/{totalProgresses}\n" +
                               $"POIs: {currentPois}/{totalPois}\n" +
                               $"Bestiary: {currentBestiary}/{totalBestiary}";

            ADVRLogger.LogEditor("Calculated total game progress: " + (float)currentScore / (float)totalScore + $"({currentScore}/{totalScore})");
            ADVRLogger.LogEditor(mDebugStr);
        }

        // Final progress value
        return currentScore / (float)totalScore;

    }

    /// <summary>
    /// Gives every modding event field (e_...) that is still null an empty list or dictionary, so
    /// listeners can register and InvokeModdingEvent finds them. Runs before CreateEventNameRefs.
    /// </summary>
    private void CreateModdingEventLists()
    {
        foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (field.Name.StartsWith("e_") && field.GetValue(this) == null)
                field.SetValue(this, Activator.CreateInstance(field.FieldType));
        }
    }

    /// <summary>
    /// Scans itself with reflection and creates refs from list to event name
    /// </summary>
    private void CreateEventNameRefs()
    {
        // The lookup is keyed by list reference, so it must be rebuilt whenever the event list
        // fields are given new instances.
        _eventNameLookup = new Dictionary<List<GenericRepresentation>, string>();

        FieldInfo[] fields = GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        foreach (FieldInfo field in fields)
        {
            if (field.FieldType != typeof(List<GenericRepresentation>)) continue; // not a modding event list
            if (field.GetCustomAttribute<ModdingEventAttribute>() is null) continue; // not a modding event

            // A field that is still null when this runs gets no entry, so later invokes on the
            // list it is assigned to will fail the lookup.
            List<GenericRepresentation> reps = (List<GenericRepresentation>)field.GetValue(this);

            if (reps is null) continue;

            // This strips every occurrence of "e_" in the name, not only the prefix. For example,
            // e_onRunStart maps to onRunStart, the name that is passed to Execute.
            _eventNameLookup[reps] = field.Name.Replace("e_", string.Empty);
        }
    }

    /// <summary>
    /// Invokes the onPreRunStart event only for the first call, or the first call after a player dies
    /// </summary>
    public void TryInvokePreRunStart()
    {
        // The flag is never reset in this code, so only the first call in a run reaches the mod
        // event.
        if (_hasPreRunStartInvoked) return;

        _hasPreRunStartInvoked = true;
        InvokeModdingEvent(e_onPreRunStart, runSaveManager.isInLoadRoutine);
    }

    /// <summary>
    /// Invokes the onRunStart event only for the first call, or the first call after a player dies
    /// </summary>
    public void TryInvokeRunStart()
    {
        // Guarded like the pre-run event, so GenerationRoutine calling this on every generation
        // fires onRunStart only once until the flag is cleared.
        if (_hasRunStartInvoked) return;

        _hasRunStartInvoked = true;
        InvokeModdingEvent(e_onRunStart, runSaveManager.isInLoadRoutine);
    }

    /// <summary>
    /// Invokes EventEntityDeath with given parameters
    /// </summary>
    /// <param name="livingBase"></param>
    /// <param name="killer"></param>
    /// <param name="attackType"></param>
    public void InvokeEventEntityDeath(LivingBase livingBase, PlayerRef killer, DamageType attackType)
    {
        EventEntityDeath?.Invoke(livingBase, killer, attackType);
    }

    /// <summary>
    /// Iterates through the info in a list and executes events if present
    /// </summary>
    /// <param name="events">List of events to processs</param>
    /// <param name="parameters">Parameters to pass down for events</param>
    public void InvokeModdingEvent(List<GenericRepresentation> events, params object[] parameters)
    {
        int eventCount = events.Count;

        if (eventCount == 0) return;

        // The list instance itself is the key, so only the exact list objects captured by
        // CreateEventNameRefs are found. A field that was reassigned to a new list after that call
        // will miss the lookup and be logged here.
        if (!_eventNameLookup.TryGetValue(events, out string eventName))
        {
            ADVRLogger.LogError("[GameHandler] Could not find event name for modding event list!");
            return;
        }

        // Both bounds are checked so that a handler which removes entries from the list while it
        // runs cannot push the index past the end. Entries added during the loop are not run,
        // because eventCount was fixed before it.
        for (int i = 0; i < eventCount && i < events.Count; i++)
        {
            events[i].Execute(eventName, parameters);
        }
    }

    // Motion controller buttons, bound in the startup and in InitializePlayerRigLate: each raises
    // onButtonPress with the button id and whether it went down (true) or up (false).
    private void ControllerButtonOnePressedLeft(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "button_one_left", true);
    private void ControllerButtonOnePressedRight(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "button_one_right", true);
    private void ControllerButtonOneReleasedLeft(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "button_one_left", false);
    private void ControllerButtonOneReleasedRight(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "button_one_right", false);
    private void ControllerButtonTwoPressedLeft(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "button_two_left", true);
    private void ControllerButtonTwoPressedRight(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "button_two_right", true);
    private void ControllerButtonTwoReleasedLeft(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "button_two_left", false);
    private void ControllerButtonTwoReleasedRight(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "button_two_right", false);
    private void ControllerTriggerPressedLeft(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "trigger_left", true);
    private void ControllerTriggerPressedRight(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "trigger_right", true);
    private void ControllerTriggerReleasedLeft(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "trigger_left", false);
    private void ControllerTriggerReleasedRight(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "trigger_right", false);
    private void ControllerGripPressedLeft(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "grip_left", true);
    private void ControllerGripPressedRight(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "grip_right", true);
    private void ControllerGripReleasedLeft(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "grip_left", false);
    private void ControllerGripReleasedRight(InputAction.CallbackContext _) => InvokeModdingEvent(e_onButtonPress, "grip_right", false);

    public float InvokeModdingEventFloat(List<GenericRepresentation> events, float defaultValue, Action<float> onValueUpdated, object parameter)
    {
        int eventCount = events.Count;

        // An empty list or an unregistered list returns defaultValue unchanged, and onValueUpdated
        // is never called.
        if (eventCount == 0) return defaultValue;

        if (!_eventNameLookup.TryGetValue(events, out string eventName)) return defaultValue;

        float resultValue = defaultValue;

        for (int i = 0; i < eventCount && i < events.Count; i++)
        {
            // Each handler's numeric result replaces the previous one instead of combining with
            // it, so the last handler in the list decides the return value. onValueUpdated sees
            // every intermediate value.
            resultValue = (float)events[i].Execute(eventName, parameter).CastToNumber().Value;

            onValueUpdated?.Invoke(resultValue);
        }

        return resultValue;
    }

    /// <summary>
    /// Gets all known players in a network session (does not contain yourself)
    /// </summary>
    /// <returns></returns>
    [Obsolete("Please use GetAllPlayers() instead", true)]
    public NetworkHandler.SpawnedPlayerInfo[] GetAllPlayersArray()
    {
        return networkHandler.spawnedPlayers.ToArray();
    }

    public bool saveWasUpgradedThisSession { get; private set; }

    /// <summary>
    /// Creates a world popup mesh in the world
    /// </summary>
    /// <param name="text"></param>
    public void ShowMessageInWorld(string text)
    {
        ShowMessageInWorld(text, 2f, 6f, Colors.TEXT_DEFAULT);
    }
    
    /// <summary>
    /// Same as <see cref="ShowMessageInWorld(string)"/> but with duration override
    /// </summary>
    /// <param name="text"></param>
    /// <param name="duration"></param>
    public void ShowMessageInWorld(string text, float duration)
    {
        ShowMessageInWorld(text, duration, 6f, Colors.TEXT_DEFAULT);
    }

    /// <summary>
    /// Same as <see cref="ShowMessageInWorld(string)"/> but with duration and speed override
    /// </summary>
    /// <param name="text"></param>
    /// <param name="duration"></param>
    /// <param name="popupSpeed"></param>
    public void ShowMessageInWorld(string text, float duration, float popupSpeed)
    {
        ShowMessageInWorld(text, duration, popupSpeed, Colors.TEXT_DEFAULT);
    }
    
    /// <summary>
    /// Same as <see cref="ShowMessageInWorld(string)"/> but with text override color override
    /// </summary>
    /// <param name="text"></param>
    /// <param name="textOverrideColor"></param>
    public void ShowMessageInWorld(string text, Color textOverrideColor)
    {
        ShowMessageInWorld(text, 2f, 6f, textOverrideColor);
    }

    /// <summary>
    /// Creates a world popup mesh in the world
    /// </summary>
    /// <param name="text"></param>
    /// <param name="duration"></param>
    /// <param name="popupSpeed"></param>
    public void ShowMessageInWorld(string text, float duration, float popupSpeed, Color textOverrideColor, float popupScale = 1f, bool allowRichTextTags = true)
    {
        // Falls back to the main camera when no headset transform is set. If that is missing too,
        // Camera.main is null and this throws.
        Transform lTransform = playerHeadset ? playerHeadset : Camera.main.transform;
        Vector3 pos = lTransform.position;

        // QueueInstantiate may return nothing, so the popup is only set up when an object comes
        // back.
        GameObject popup = QueueInstantiate(worldMessagePopup, transform);
        if(popup) popup.GetComponent<WorldMessagePopup>().InitPopup(text, pos, -lTransform.forward, duration, popupSpeed, textOverrideColor, popupScale, 0, allowRichTextTags);
    }

    /// <summary>
    /// Spawns a floating stat popup next to the player for visual feedback
    /// </summary>
    /// <param name="text">The formatted text to display (e.g. "+5%" or "x1.2")</param>
    /// <param name="positive">Whether the stat change was positive or negative (for color)</param>
    /// <param name="statIcon">The sprite icon for the stat</param>
    /// <param name="statName">The display name of the stat</param>
    public void ShowStatPopupInWorld(string text, bool positive, Sprite statIcon, string statName)
    {
        // No popups are shown while a save is loading, so stats applied during restore do not
        // flood the view.
        if (INSTANCE.runSaveManager.isInLoadRoutine) return;

        Transform lTransform = playerHeadset ? playerHeadset : Camera.main.transform;

        // Slots held by destroyed popups must be freed before searching, or they would stay taken
        // forever.
        ClearDestroyedStatPopupSlots();
        int popupIndex = GetFirstAvailableStatPopupSlot();
        GetStatPopupOffsets(popupIndex, out float yOffset, out float horizontalOffset);

        SpawnStatPopup(text, positive, statIcon, statName, lTransform, popupIndex, yOffset, horizontalOffset);
    }

    /// <summary>
    /// Convenience method that extracts stat icon and name from a PlayerStat and formats the amount for display
    /// </summary>
    /// <param name="stat">The player stat that changed</param>
    /// <param name="amount">The raw change amount (additive value for stats, absolute difference for multipliers)</param>
    /// <param name="isMultiplier">Whether this is a multiplier stat (no raw value) or a regular stat</param>
    public void ShowStatPopupForPlayerStat(PlayerLiving.PlayerStat stat, float amount, bool isMultiplier)
    {
        if (stat == null) return;
        if (stat.StatIconProvider == null || stat.StatNameProvider == null) return;

        Sprite icon = stat.StatIconProvider();
        string name = stat.StatNameProvider();

        if (icon == null || string.IsNullOrEmpty(name)) return;

        string formattedText;
        bool isPositive;

        if (isMultiplier)
        {
            // A multiplier of 1 means no change, and ratios shown are trimmed to two decimals. For
            // example, 1.25 shows as "x1.25" and 0.8 shows as "x0.8", which is negative.
            if (Mathf.Approximately(amount, 1f)) return; // no change
            formattedText = "x" + amount.ToString("0.##");
            isPositive = amount >= 1f;
        }
        else
        {
            if (Mathf.Approximately(amount, 0f)) return; // no change
            if (stat.IsPercentageStat)
            {
                // The three-part format forces a sign. For example, 0.05 shows as "+5%" and -0.125
                // shows as "-12.5%".
                formattedText = (amount * 100f).ToString("+0.#;-0.#;0") + "%";
            }
            else
            {
                formattedText = amount.ToString("+0.##;-0.##;0");
            }
            isPositive = amount >= 0f;
        }

        ShowStatPopupInWorld(formattedText, isPositive, icon, name);
    }

    /// <summary>
    /// Internal method to spawn a stat popup in the world at the player's position
    /// </summary>
    private void SpawnStatPopup(string text, bool positive, Sprite statIcon, string statName, Transform lTransform, int slotIndex, float yOffset, float horizontalOffset)
    {
        // Project the headset's right vector onto the horizontal plane so the offset stays level
        Vector3 horizontalRight = lTransform.right;
        horizontalRight.y = 0f;
        // Looking straight up or down makes the projected right vector zero. Normalizing is
        // skipped then, and the popup stacks with no sideways offset.
        if (horizontalRight.sqrMagnitude > 0f)
        {
            horizontalRight.Normalize();
        }

        // Position the text relative to the player's headset (position not set via InitPopup's newOrigin because the stat popup overrides its transform)
        Vector3 spawnPos = lTransform.position + horizontalRight * horizontalOffset + Vector3.up * yOffset;

        GameObject popup = QueueInstantiate(worldMessagePopupStat, transform);
        if (popup)
        {
            WorldMessagePopupStat popupComp = popup.GetComponent<WorldMessagePopupStat>();
            // Each later slot waits longer before it animates, so popups that appear together play
            // out one after another.
            float startDelay = slotIndex * _statPopupStartDelayStep;
            popupComp.InitPopup(text, spawnPos, -lTransform.forward, 3f, statIcon, statName, positive, startDelay, yOffset, horizontalOffset);
            RegisterStatPopupInWorld(popupComp, slotIndex);
        }
    }

    private void RegisterStatPopupInWorld(WorldMessagePopupStat statPopup, int slotIndex)
    {
        if (!statPopup) return;

        // The list is padded with nulls so that any slot index, including one equal to Count, can
        // be written directly.
        while (_activeStatPopups.Count <= slotIndex)
        {
            _activeStatPopups.Add(null);
        }

        _activeStatPopups[slotIndex] = statPopup;
    }

    /// <summary>
    /// Unregisters a stat popup from the world
    /// </summary>
    /// <param name="statPopup"></param>
    public void UnregisterStatPopupInWorld(WorldMessagePopupStat statPopup)
    {
        for (int i = 0; i < _activeStatPopups.Count; i++)
        {
            if (_activeStatPopups[i] != statPopup) continue;

            _activeStatPopups[i] = null;
            // Trimming trailing nulls keeps the count small, so new popups reuse the lowest slots
            // near the headset.
            TrimTrailingEmptyStatPopupSlots();
            break;
        }
    }

    private int GetFirstAvailableStatPopupSlot()
    {
        for (int i = 0; i < _activeStatPopups.Count; i++)
        {
            if (_activeStatPopups[i] == null) return i;
        }

        return _activeStatPopups.Count;
    }

    private void ClearDestroyedStatPopupSlots()
    {
        for (int i = 0; i < _activeStatPopups.Count; i++)
        {
            if (!_activeStatPopups[i]) _activeStatPopups[i] = null;
        }

        TrimTrailingEmptyStatPopupSlots();
    }

    private void TrimTrailingEmptyStatPopupSlots()
    {
        for (int i = _activeStatPopups.Count - 1; i >= 0; i--)
        {
            if (_activeStatPopups[i] != null) break;
            _activeStatPopups.RemoveAt(i);
        }
    }

    private static void GetStatPopupOffsets(int popupIndex, out float yOffset, out float horizontalOffset)
    {
        // Slots fill left to right in rows of three, row 0 at headset height and each later row
        // lower. Example: index 4 is row 1, column 1, so yOffset is -1 × vertical spacing and
        // horizontalOffset is (1 - 1) × 0.5 = 0, directly under the first row's centre popup.
        int row = popupIndex / _statPopupsPerRow;
        int column = popupIndex % _statPopupsPerRow;

        yOffset = -row * _statPopupVerticalSpacing;
        // Subtracting 1 centres the row on the headset: columns 0, 1 and 2 give offsets of -0.5, 0
        // and +0.5 along the level right vector.
        horizontalOffset = (column - 1f) * _statPopupHorizontalSpacing;
    }

    private const int _statPopupsPerRow = 3;
}
