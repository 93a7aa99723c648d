/*
 * A networked scrying-glass item that carries an augment crystal id. Picking it up reports that id
 * to the special events graph. Interaction is blocked until a saved story flag is set.
 * SpawnCrystals collects one entry per player still eligible for the id and passes them to
 * SpawnItems, whose callback stamps the id on each spawned object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

public class AugmentCrystalItem : ScryingGlassItem {
	[Networked] public AugmentCrystalId CrystalId { get; set; }

	public override void Spawned() {
		transparency = 0.4f;
		base.Spawned();
	}

	protected override GameObject GetModel() {
		return models[0];
	}

	protected override void OnPickedUp() {
		base.OnPickedUp();
		GameHandler.INSTANCE.specialEventsGraph.CollectCrystal(CrystalId);
	}
	
	protected override bool MayInteractWithItem() {
		return GameHandler.LoadBool("first_augment_crystal_story");
	}

	public static bool SpawnCrystals(AugmentCrystalId id, Vector3 position, Transform parent, Func<NetworkHandler.SpawnedPlayerInfo, bool> perPlayerCondition) {
		var gh = GameHandler.INSTANCE;
		
		// Check if the crystal has been spawned before already this session
		foreach (var networkedObject in FindObjectsByType<AugmentCrystalItem>(FindObjectsSortMode.None)) {
			// Only one crystal per id may exist at a time; an existing one blocks the spawn.
			if (networkedObject.CrystalId == id) return false;
		}
		
		var crystalPrefab = gh.GetObjectMapping("augment_crystal");

		// Don't report completion if no one needs the crystal.
		var requestedPlayers = new List<(GameObject, NetworkHandler.SpawnedPlayerInfo)>();
		foreach (var playerInfo in gh.GetAllPlayers()) {
			if (playerInfo.playerController.FoundCrystals.Contains(id)) continue;
			// A player is skipped after reaching the per-run crystal cap, unless the id is in the
			// always-spawn set.
			if (!SpecialEventGraph.AlwaysSpawnCrystals.Contains(id) && playerInfo.playerLiving.FoundCrystalsThisRun >= SpecialEventGraph.MAXIMUM_CRYSTALS_PER_RUN) continue;
			if (perPlayerCondition != null && !perPlayerCondition(playerInfo)) continue;
			requestedPlayers.Add((crystalPrefab, playerInfo));
		}
		// False means nothing was spawned, so callers do not treat the crystal as placed.
		if (requestedPlayers.Count == 0) return false;
		
		SpawnItems(requestedPlayers, "prop_scrying_glass_augment_crystals", position, parent,
			(_, networkObject, _) => {
			// The id is set on each spawned object here, so pickup reports the right crystal.
			networkObject.GetComponent<AugmentCrystalItem>().CrystalId = id;
		});
		return true;
	}
}
