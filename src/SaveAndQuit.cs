/*
 * A networked item that saves the current run and then ends it on every client. On spawn, a copy
 * held by a non-master state authority destroys itself. Outside the arena, the authority polls
 * player positions and sets the networked Disabled flag, which makes each client grey the item
 * out. Use goes through the state authority: it fades every screen by RPC and starts the save. The
 * save callback then sends RpcSaveAndQuit. Each client marks itself as quit and runs
 * EndRunRoutine. That routine waits for non-local players, despawns the item on the authority and
 * ends the run with a mode-dependent load behaviour.
 */
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

public class SaveAndQuit : ItemBase, IAfterSpawned
{
    /// <summary>
    /// Sent by the state authority to all clients, itself included. The fade is skipped once the
    /// item is disabled or has already quit.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void RpcSavingStarted()
    {
        if (!CanSaveAndQuit())
            return;
        GI.playerLiving.playerHitEffect.FadeScreen(true, 2f);
    }
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void RpcSaveAndQuit(SavedGameMode gameMode)
    {
        // Catches a Disabled flag that flipped after saving began, and any repeat call after
        // _hasQuit. Both log and do nothing.
        if (!CanSaveAndQuit())
        {
            ADVRLogger.LogWarning("RpcSaveAndQuit has been invoked but isn't valid", null);
            return;
        }
        // Set before the coroutine starts so that CanSaveAndQuit turns false and any later save
        // RPC on this client is ignored.
        _hasQuit = true;
        StartCoroutine(EndRunRoutine(gameMode));
    }
    [Header("Save and Quit Settings")]
    public ItemCreator meshCreator;
    /// <summary>
    /// Each id becomes displayId when DisableItem picks the matching reason.
    /// </summary>
    public string proxiesHoverTranslationId;
    public string saveAndQuitDisabledTranslationId;
    public string saveAndQuitDisabledEasterEggTranslationId;
    public string onePlayerMultiplayerSavingDisabledTranslationId;
    public string noSaveSlotAvailableTranslationId;
    /// <summary>
    /// OnChangedRender calls OnDisabledStateChanged when the replicated value changes. In this
    /// class, only EnsurePlayersAreAtDungeonStart writes it, and only to true.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnDisabledStateChanged))]
    public bool Disabled { get; set; }
    public override void Spawned()
    {
        base.Spawned();
        // A copy whose state authority is not the master client removes its GameObject and skips
        // the position check.
        if (HasStateAuthority && !GI.IsMasterClient())
        {
            Destroy(gameObject);
            return;
        }
        // On the arena floor the check never runs, so Disabled stays false there.
        if (GI.currentFloor != DUNGEON_FLOOR.ARENA && HasStateAuthority)
        {
            StartCoroutine(EnsurePlayersAreAtDungeonStart());
        }
    }
    public void AfterSpawned()
    {
        // The mesh must exist before DisableItem makes it transparent.
        meshCreator.CreateItemMesh();
        // In one-player multiplayer the item is disabled on every client, whatever its authority.
        if (GI.IsOnePlayerMultiPlayer())
        {
            DisableItem(onePlayerMultiplayerSavingDisabledTranslationId);
        }
        else
        {
            // An authority with no free save slot disables the item and stops here.
            if (HasStateAuthority && !GI.runSaveManager.HasValidSaveSlot())
            {
                DisableItem(noSaveSlotAvailableTranslationId);
                return;
            }
            // An authority with a slot keeps the item usable. Every other copy falls through and
            // shows the proxy text, so only the authority's copy is usable.
            if (HasStateAuthority)
            {
                return;
            }
            DisableItem(proxiesHoverTranslationId);
        }
    }
    /// <summary>
    /// Every 0.5 s, compares each player's generator with the item's generator. The first player in
    /// the same generator who is outside the dungeon start sets Disabled once and ends the loop.
    /// Players whose position maps to no generator are skipped.
    /// </summary>
    private IEnumerator EnsurePlayersAreAtDungeonStart()
    {
        while (true)
        {
            yield return new WaitForSeconds(0.5f);
            var pos = transform.position;
            var generatorAtRealPos = WorldGeneratorEvolved.GetGeneratorAtRealPos(pos);
            var hasDisabled = false;
            foreach (var spawnedPlayerInfo in GI.GetAllPlayers())
            {
                var playerLiving = spawnedPlayerInfo.playerLiving;
                var atPlayerPos = WorldGeneratorEvolved.GetGeneratorAtRealPos(playerLiving.transform.position);
                if (atPlayerPos == null || atPlayerPos != generatorAtRealPos
                                        || !playerLiving.IsOutsideDungeonStart(atPlayerPos)) continue;
                Disabled = true;
                hasDisabled = true;
                break;
            }

            // The inner break only leaves the foreach, so this flag exits the while loop.
            if (hasDisabled)
                break;
        }
    }
    private void OnDisabledStateChanged()
    {
        // Only a change to true is handled. Returning to false does not undo DisableItem.
        if (!Disabled)
            return;
        // Random.value lies in [0, 1], so about 1 roll in 20 picks the easter-egg text. Each
        // client rolls on its own, so players can see different texts.
        string newDisplayId = UnityEngine.Random.value <= 0.05f
                                  ? saveAndQuitDisabledEasterEggTranslationId
                                  : saveAndQuitDisabledTranslationId;
        DisableItem(newDisplayId);
    }
    private void DisableItem(string newDisplayId)
    {
        // Shows the item at 0.3 transparency, blocks use and swaps the hover text.
        meshCreator.SetTransparent(true, 0.3f);
        isUsable = false;
        displayId = newDisplayId;
    }
    public override void OnUseStart()
    {
        // Proxies ignore use, so only the authority starts a save.
        if (!HasStateAuthority) return;
        if (GI.HAS_USED_CHEATS)
        {
            GI.Delete(gameObject, false);
            GI.ShowMessageInWorld(LocalizationInterpreter.GetTranslation("cant_save_console_used"), 4);
        } else if (GI.runSaveManager.IsSaving)
        {
            GI.ShowMessageInWorld(LocalizationInterpreter.GetTranslation("game_already_saving_please_wait"));
        }
        else
        {
            // The fade is sent before storing begins. OnSavingFinished receives the SavedRun and
            // ignores it.
            RpcSavingStarted();
            GI.runSaveManager.StoreSavedRunForCurrentMode(false, OnSavingFinished);
        }
    }
    void OnSavingFinished(RunSaveManager.SavedRun _)
    {
        // The mode is read here and sent in the RPC, so every client derives the same load
        // behaviour.
        RpcSaveAndQuit(RunSaveManager.GetCurrentGameMode());
    }
    private IEnumerator EndRunRoutine(SavedGameMode gameMode)
    {
        // Captured once and used for both the wait and the despawn.
        bool hasStateAuthority = HasStateAuthority;
        if (hasStateAuthority)
        {
            var nonLocalPlayers = new List<NetworkHandler.SpawnedPlayerInfo>();
            // WaitUntil re-runs this predicate each frame. The list is cleared so that players
            // left over from the last check are not tested again. With no non-local players it
            // passes at once.
            yield return new WaitUntil(() =>
            {
                nonLocalPlayers.Clear();
                GI.GetAllNonLocalPlayers(nonLocalPlayers);
                foreach (var playerInfo in nonLocalPlayers)
                {
                    if (playerInfo.playerController.networkedPlayerCurrentScreen != PlayerController.PLAYER_SCREEN.In_Game)
                        return false;
                }

                return true;
            });
        }

        if (hasStateAuthority)
        {
            Runner.Despawn(networkObject);
        }
        // Every client sets this and ends the run, authority or not.
        GI.afterLoadBehavior = DecideLoadBehaviour(gameMode);
        GI.EndRun(false);
    }
    /// <summary>
    /// Challenge always gives SPAWN_CHALLENGE_RUN. Any other mode gives SPAWN_DEFAULT_POSITION in
    /// multiplayer and SHOW_MAIN_MENU otherwise.
    /// </summary>
    private GameHandler.LOAD_BEHAVIOR DecideLoadBehaviour(SavedGameMode gameMode)
    {
        if (gameMode == SavedGameMode.Challenge)
            return GameHandler.LOAD_BEHAVIOR.SPAWN_CHALLENGE_RUN;

        return GI.IsMultiPlayer() ? GameHandler.LOAD_BEHAVIOR.SPAWN_DEFAULT_POSITION : GameHandler.LOAD_BEHAVIOR.SHOW_MAIN_MENU;
    }
    private bool CanSaveAndQuit()
    {
        return !Disabled && !_hasQuit;
    }
    /// <summary>
    /// Local to each client and not networked.
    /// </summary>
    private bool _hasQuit;
}
