/*
 * Turns opening a chest into a challenge wave and rewards clearing it. When spawned, it subscribes
 * to the Chest's open event. The state authority then spawns enemies chosen for the current floor
 * at shuffled spawn points in the chest's room, one per second. Each enemy's death and
 * transformation events are tracked, and subscriptions move to the replacement when an enemy
 * transforms. When the alive count reaches zero, the chest tries to spawn an augment crystal,
 * falls back to the challenge_chest loot table, and sends an RPC that runs the achievement step on
 * all clients.
 */
using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ChallengeChest : ADVRNetworkBehaviourSimple
{
	[Serializable]
	public class ChallengeSpawn
	{
		public DUNGEON_FLOOR dFloorToSpawn;

		public GameObject[] enemiesToSpawn;
	}

	public ChallengeSpawn[] challengeSpawns;
	/// <summary>
	/// Changed only on the state authority; it is raised by the planned spawn count and lowered
	/// once per tracked death.
	/// </summary>
	int _enemiesAlive;

	public override void Spawned()
	{
		base.Spawned();

		GetComponent<Chest>().ChestOpen += ChallengeChest_ChestOpen;
	}

	private void ChallengeChest_ChestOpen()
	{
		if (!HasStateAuthority)
		{
			return;
		}

		StartCoroutine(SpawnChallengeEnemies());
	}

	private IEnumerator SpawnChallengeEnemies()
	{
		// Requires a challengeSpawns entry for the current floor, because First throws when no
		// entry matches.
		ChallengeSpawn spawnForCurrentFloor = challengeSpawns.First(x => x.dFloorToSpawn == GameHandler.INSTANCE.currentFloor);
		RoomCreator.RoomFile currentRoom = GI.currentWorldGenerator.GetRoomAtRealPos(transform.position);

		var spawnPositionsInRoom = FindObjectsByType<EnemySpawnPosition>(FindObjectsSortMode.None).Where(x => x.correspondingRoom == currentRoom).OrderBy(_ => UnityEngine.Random.value).ToArray();

		// Random.Range with ints returns 2 or 3. For example, 3 + NG+ level 1 + 2 players × 2 = 8,
		// capped to 5 if the room has only five spawn points.
		int enemiesToSpawn = Mathf.Min(UnityEngine.Random.Range(2, 4) + GI.playerLiving.newGamePlusLevel + (GI.GetAllPlayers().Count * 2), spawnPositionsInRoom.Length);

		// Counted up front, before any spawn callback subscribes to an enemy's death.
		_enemiesAlive += enemiesToSpawn;

		for (var i = 0; i < enemiesToSpawn; i++)
		{
			// Positions are shuffled and i stays below their count, so each enemy gets a distinct
			// random point.
			EnemySpawnPosition device = spawnPositionsInRoom[i];

			GameObject enemyToSpawn = spawnForCurrentFloor.enemiesToSpawn[UnityEngine.Random.Range(0, spawnForCurrentFloor.enemiesToSpawn.Length)];
			device.SpawnEnemyWithAnimation(enemyToSpawn, (GameObject pEnemy) =>
			{
				var liv = pEnemy.GetComponent<LivingBase>();
				liv.DeathEventNetwork += ChallengeChest_DeathEvent;
				liv.LivingBaseTransformed += SpawnedEnemyTransformed;
			});
			yield return new WaitForSeconds(1.0f);
		}
	}

	private void SpawnedEnemyTransformed(LivingBase old, LivingBase newLiving)
    {
		// Moves both subscriptions to the new form, so its death still counts toward the wave.
		old.DeathEventNetwork -= ChallengeChest_DeathEvent;
		old.LivingBaseTransformed -= SpawnedEnemyTransformed;

		newLiving.DeathEventNetwork += ChallengeChest_DeathEvent;
		newLiving.LivingBaseTransformed += SpawnedEnemyTransformed;
	}

	private void ChallengeChest_DeathEvent(LivingBase livingBase)
	{
		// Unsubscribing first means a repeated death event from the same LivingBase cannot
		// decrement the count again.
		livingBase.DeathEventNetwork -= ChallengeChest_DeathEvent;
		livingBase.LivingBaseTransformed -= SpawnedEnemyTransformed;
		_enemiesAlive--;
		// The reward runs on the death that brings the count to zero; with five spawned, that is
		// the fifth death.
		if (_enemiesAlive == 0)
		{
			var gh = GameHandler.INSTANCE;
			Vector3 targetPosition = transform.position + Vector3.up;
			bool didSpawnCrystal = gh.specialEventsGraph.TrySpawnCrystal(AugmentCrystalId.ChallengeChestCompleted, targetPosition);

			if(!didSpawnCrystal)
			{
				gh.DropItemsFromTable("challenge_chest", transform.position, new Vector3(0, 0.5f, 0), Util.GetHashFromPosition(transform.position));
			}

			RpcChallengeChestCompleted();
		}
	}

	/// <summary>
	/// Sent by the state authority to all peers, so each client runs the achievement step itself.
	/// </summary>
	[Rpc(RpcSources.StateAuthority, RpcTargets.All)]
	private void RpcChallengeChestCompleted()
	{
		GameHandler.INSTANCE.achievementInterpreter.GetAchievementById("mind_if_we_pop_in").Execute("DoCompletionStep");
	}
}
