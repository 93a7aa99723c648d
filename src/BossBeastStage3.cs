/*
 * Runs the final beast fight on the state-authority peer, then plays the end-of-run sequence on
 * each peer once the beast dies. Spawned scales health by player count and starts BossRoutine on
 * authority. BossRoutine waits until every alive player shares the beast's ground level, then
 * loops through charge, vanish and reappear. A non-lethal knockback hit during a charge cuts it
 * short. The death event swaps that loop for DeathRoutine, which fades the glow, shows a story
 * page and moves everyone to a spawned won-run area, with two networked properties letting other
 * peers wait on the master's progress.
 */
using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using static SpecialEventGraph;

public class BossBeastStage3 : ADVRNetworkBehaviour {
	/// <summary>
	/// Key that locks the menu on death; each exit path of DeathRoutine clears it again.
	/// </summary>
	[DisableSaveStateGeneration] const string _disallowMenuIdentifier = "BossBeastStage3";
	/// <summary>
	/// Set by the master once the story page is gone or none exists; other peers block on it in
	/// DeathRoutine.
	/// </summary>
	[Networked(DefaultValueFromProperty = true), DrawIf("IsEditorWritable", true, CompareOperator.Equal, DrawIfMode.ReadOnly)] NetworkBool networkedAllPlayersHaveReadPage { get; set; } = false;
	/// <summary>
	/// Non-authority peers poll this until it is non-null and valid before teleporting into it.
	/// </summary>
	[Networked(DefaultValueFromProperty = true), DrawIf("IsEditorWritable", true, CompareOperator.Equal, DrawIfMode.ReadOnly)] NetworkObject networkedWonRunArea { get; set; } = null;

	/// <summary>
	/// One second after spawn these quads are dropped from the LivingBase renderer list; on death
	/// their shared material's emission fades to black.
	/// </summary>
	public MeshRenderer[] mouthEyeQuads;
	public GameObject wonRunArea;
	public GameObject journalPagePrefab;

	LivingBase _lb;
	ADVRNetworkAnimator _networkAnimator;
	Animator _animo;
	bool _currentlyMoving = false;
	/// <summary>
	/// True while a charge runs; a knockback hit on authority clears it, ending BossRoutine's
	/// charge wait early.
	/// </summary>
	bool _inDash = false;

	public override void Spawned() {
		base.Spawned();
		if (HasStateAuthority) {
			StartCoroutine(BossRoutine());
		}
		_lb = GetComponent<LivingBase>();
		_networkAnimator = GetComponent<ADVRNetworkAnimator>();
		_animo = GetComponent<Animator>();
		_lb.DeathEventNetwork += BossBeastStage3_DeathEvent;
		_lb.HitEventNetwork += _lb_HitEvent;
		_lb.HitEventPredicted += _lb_HitEventPredicted;
		// Each extra player adds 55% of the inspector value, e.g. 1000 with three players gives
		// 1000 + 1000 * 2 * 0.55 = 2100; one player keeps 1000.
		_lb.Health = _lb.MaxHealth = (short)(_lb.GetMaxHealthFromInspector() + (_lb.GetMaxHealthFromInspector() * (GI.GetAllPlayers().Count - 1) * 0.55f));
		RunInSeconds(1f, () => {
			_lb.meshRenderers = _lb.meshRenderers.Where(x => ! mouthEyeQuads.Contains(x)).ToArray();
		});
	}


	/// <summary>
	/// On peers without authority, a knockback hit that will not kill pauses rigidbody sync for a
	/// second and hides the beast locally, matching TeleportAway before authority state arrives.
	/// </summary>
	private void _lb_HitEventPredicted(HitEventInfosNetwork infos) {
		if (!HasStateAuthority) {
			if (infos.damageType.doKnockbackAnimations && infos.damage < _lb.Health) {
				GetComponent<ADVRNetworkRigidbody>().StopSyncingFor(1f);
				transform.position = Vector3.one * 1000f;
			}
		}
	}

	private void _lb_HitEvent(HitEventInfosNetwork infos) {
		if (HasStateAuthority) {
			AudioManager.INSTANCE.PlaySoundNetwork("bc_beast_hit", transform.position);
		}
		if (HasStateAuthority) {
			// Only a non-lethal knockback hit landing mid-dash ends the dash.
			if (infos.damageType.doKnockbackAnimations && _inDash && infos.damage < _lb.Health){
				_inDash = false;
				TeleportAway();
			}
		}
	}

	/// <summary>
	/// Records a win on vanilla runs, locks the menu, fires modding events, sets this run's beast
	/// blood, freezes animation and replaces BossRoutine with DeathRoutine.
	/// </summary>
	void BossBeastStage3_DeathEvent(LivingBase l) {
		if (GI.IsVanillaRun()) {
			ES3.Save("player_amount_wins", GI.playerLiving.TotalWins + 1, GI.e3Settings);
		}
		GI.mainMenu.DisallowOpeningMenu(_disallowMenuIdentifier);
		GI.InvokeModdingEvent(GI.e_onRunComplete);
		GI.InvokeModdingEvent(GI.e_onPlayerDeathOrRunComplete);
		var ngInd = GI.playerLiving.newGamePlusLevel;
		// Scales with new game plus level but caps at 20: level 0 gives 5, level 2 gives 15, level
		// 5 gives 5 * 4 = 20.
		GI.playerLiving.statsBeastBloodCollectedThisRun[ngInd] = 5 * Mathf.Min(4, ngInd + 1);
		_animo.speed = 0f;
		StopAllCoroutines();
		StartCoroutine(DeathRoutine());
	}

	System.Collections.IEnumerator DeathRoutine() {
		// Giving every quad the first quad's material lets one SetColor call fade them all
		// together.
		var lMat = mouthEyeQuads[0].material;
		var lStartColor = lMat.GetColor("_EmissionColor");
		var lEndColor = Color.black;
		foreach (var lQuad in mouthEyeQuads) {
			lQuad.material = lMat;
		}
		// lT grows by frame delta, so the fade takes about one second.
		for (float lT = 0; lT < 1f;) {
			lT += GameHandler.DELTA_TIME;
			lMat.SetColor("_EmissionColor", Color.Lerp(lStartColor, lEndColor, lT));
			yield return null;
		}
		if (GI.mainMenu.settingsObject.settings["speedrun_timer"] == "enabled" && !GI.runSaveManager.wasRunLoaded && !GI.IN_CHALLENGE_RUN) {
			var lRunTime = TimeSpan.FromSeconds(Time.time - GI.playerLiving.timeOfRunStart);
			// Escaped colons produce text like 01:02:03:456.
			var lRunTimeText = lRunTime.ToString("hh\\:mm\\:ss\\:fff");
			GI.ShowMessageInWorld(LocalizationInterpreter.GetTranslation("speedrun_timer_final_time", "") + "\n\n" + lRunTimeText + "\n" + GameHandler.GetGameVersionString(), 8f);
		}
		AudioManager.INSTANCE.CrossFadeMusicTo(null, 1.25f);
		yield return new WaitForSeconds(0.5f);
		AudioManager.INSTANCE.PlaySoundLocal("bc_beast_dream_end", GameHandler.INSTANCE.playerHeadset.position);
		// lT advances ten times frame delta up to 30, so this lasts about three seconds while the
		// authority raises the beast about 30 units.
		for (float lT = 0; lT < 30f;) {
			lT += GameHandler.DELTA_TIME * 10f;
			if (HasStateAuthority) {
				transform.position += Vector3.up * (GameHandler.DELTA_TIME * 10f);
			}
			yield return null;
		}
		// With nobody alive the sequence ends after unlocking the menu.
		if (GI.GetAllAlivePlayers().Count == 0) {
			GI.mainMenu.ClearDisallowOpeningMenu(_disallowMenuIdentifier);
			yield break;
		}
		// A single-player challenge ends here: the challenge is completed, values saved, and the
		// next load set to spawn a challenge run.
		if (GI.IN_CHALLENGE_RUN && GI.IsSinglePlayer()) {
			GI.afterLoadBehavior = GameHandler.LOAD_BEHAVIOR.SPAWN_CHALLENGE_RUN;
			GI.challengeInterpreter.currentSelectedChallenge.CompleteChallenge();
			GI.mainMenu.ClearDisallowOpeningMenu(_disallowMenuIdentifier);
			GameHandler.SaveAllValuesToFile(false, 0);
			yield break;
		}
		// A dead local player is revived and moved to the first alive player's head.
		if (GI.playerLiving.isDead) {
			GI.playerLiving.RpcRevivePlayer(4, GI.playerLiving.MaxHealth, true);
			GI.TeleportTo(GI.GetAllAlivePlayers()[0].playerHead.transform.position);
		}
		yield return new WaitForSeconds(2.75f);
		// The master places the page and waits until its object is gone, then flags the other
		// peers and waits until no alive player is still on the journal page screen.
		if (GI.IsMasterClient()) {
			var events = GI.specialEventsGraph.GetNextMainStoryEvent();
			if (events != null) {
				var lPageObject = PlaceMainStoryPageAroundPlayerInDungeon(events);
				yield return new WaitUntil(() => lPageObject == null);
			}
			networkedAllPlayersHaveReadPage = true;
			yield return new WaitUntil(() => GI.GetAllAlivePlayers().All(x => x.playerController.networkedPlayerCurrentScreen != PlayerController.PLAYER_CURRENT_SCREEN.IN_JOURNAL_PAGE_SCREEN));
		}
		else {
			yield return new WaitUntil(() => networkedAllPlayersHaveReadPage);
		}
		yield return new WaitForSeconds(1f);
		if (GI.inventory.currentPrimaryWeapon != null) GI.inventory.currentPrimaryWeapon.UnequipWeapon();
		GI.currentFloor = DUNGEON_FLOOR.HOME_BASE;
		if (HasStateAuthority) {
			networkedWonRunArea = Runner.Spawn(wonRunArea, Vector3.up * 250f, Quaternion.identity);
		}
		else {
			// Checked every 0.25 seconds until the master's spawn has replicated.
			while (networkedWonRunArea == null || !networkedWonRunArea.IsValid) {
				yield return new WaitForSeconds(0.25f);
			}
		}
		GI.InvokeModdingEvent(GI.e_onAfterBossAreaGenerated, this);
		GI.playerLiving.playerHitEffect.FadeScreen(true, 6f);
		yield return new WaitForSeconds(1f);
		if (GI.GetAllAlivePlayers().Count == 0) {
			GI.mainMenu.ClearDisallowOpeningMenu(_disallowMenuIdentifier);
			yield break;
		}

		GI.playerLiving.playerHitEffect.FadeScreen(false, 0.2f);
		GI.currentFloor = DUNGEON_FLOOR.WON_RUN_AREA;
		GI.mainMenu.ClearDisallowOpeningMenu(_disallowMenuIdentifier);
		GI.TeleportTo(networkedWonRunArea.transform.position + Vector3.up * .81f);
		AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.idleTheme, 1.25f);
		// One frame passes after the teleport before the nav mesh is centred on the player's new
		// position and rebuilt.
		yield return null;
		var lNavMesh = GI.currentWorldGenerator.navMesh;
		lNavMesh.center = GI.playerLiving.transform.position;
		lNavMesh.BuildNavMeshAsync();
		DespawnAfter(20f);
	}

	/// <summary>
	/// Chooses the tile nearest the player within 3 to 20 units horizontally, skipping empty,
	/// blocked, filler, groundless and pit tiles and any whose ground sits more than 0.05 above the
	/// player's tile; with no match the page lands at the beast's position. The journal id is set
	/// in the spawn callback.
	/// </summary>
	public NetworkObject PlaceMainStoryPageAroundPlayerInDungeon(SpecialEventGraph.SpecialEventEntry _event) {
		if (_event == null) {
			return null;
		}
		var lAllTiles = GameHandler.INSTANCE.currentWorldGenerator.GetWorld();
		var lBestTilePosAroundPlayerForJournalPage = new Vector3(transform.position.x, transform.position.y, transform.position.z);
		var lBestTileDistance = Mathf.Infinity;
		var lTileWherePlayerIsYOffset = GameHandler.INSTANCE.currentWorldGenerator.GetTileAtRealPos(GameHandler.INSTANCE.playerLiving.transform.position).GetGroundOffset();
		foreach (var kv in lAllTiles) {
			(Vector2Int l2Pos, (RoomCreator.RoomFile.TileInRoom l2RoomTile, RoomCreator.RoomFile l2Room) lTileInf) = (kv.Key, kv.Value);
			if (lTileInf.l2RoomTile.tileId.Equals("empty")) continue;
			if (lTileInf.l2RoomTile.tileId.Equals("blocked")) continue;
			if (lTileInf.l2RoomTile.isFillerTile) continue;
			if (lTileInf.l2RoomTile.ground.Equals("none")) continue;
			if (lTileInf.l2RoomTile.ground.Contains("pit")) continue;
			// Grid coordinates scale by 4 and height is ignored: tile (2,3) is compared as
			// (8,0,12).
			var lDist = Vector3.Distance(new Vector3(GI.playerLiving.transform.position.x, 0, GI.playerLiving.transform.position.z), new Vector3(l2Pos.x * 4f, 0, l2Pos.y * 4f));
			if (lDist < lBestTileDistance && lDist >= 3f && lDist < 20f && lTileInf.l2RoomTile.GetGroundOffset() <= lTileWherePlayerIsYOffset + 0.05f) {
				lBestTileDistance = lDist;
				// The page floats one unit above the tile's ground.
				lBestTilePosAroundPlayerForJournalPage = new Vector3(l2Pos.x * 4f, 1f + lTileInf.l2RoomTile.GetGroundOffset(), l2Pos.y * 4f);
			}
		}
		var lNObjJournalPage = GI.QueueInstantiate(journalPagePrefab, lBestTilePosAroundPlayerForJournalPage, Quaternion.identity, (runner, no) => {
			no.GetComponent<JournalPageItem>().networkedJournalId = _event.id;
		});
		return lNObjJournalPage.GetComponent<NetworkObject>();
	}

	IEnumerator BossRoutine() {
		if (!GI.debugSettings.SpeedUpBossFights) {
			yield return new WaitForSeconds(5f);
		}
		var lPossiblePositionsTeleportToPlayer = FindObjectsOfType<BossBeastPossiblePhase2Position>();
		var lTileWhereBeastIsYOffset = GI.currentWorldGenerator.GetTileAtRealPos(transform.position).groundOffset;
		// Polls every half second until each alive player's tile ground offset matches the beast's
		// tile.
		while (GI.GetAllAlivePlayers().Any(x => !Mathf.Approximately(GI.currentWorldGenerator.GetTGAtRealPos(x.playerController.transform.position).Item1.groundOffset, lTileWhereBeastIsYOffset))) {
			yield return new WaitForSeconds(0.5f);
		}
		yield return new WaitForSeconds(3.5f);
		// The first appearance uses the marker nearest the beast; later ones pick a random marker.
		var lPositionTeleportTo = lPossiblePositionsTeleportToPlayer.OrderBy(x => Vector3.Distance(x.transform.position, transform.position)).ElementAt(0);
		transform.position = lPositionTeleportTo.transform.position;
		AudioManager.INSTANCE.PlaySoundNetwork("boss_rabid_bestiary_teleport", transform.position);

		var lClosestPlayer = GI.GetClosestPlayerFrom(transform.position);
		if (lClosestPlayer == null) {
			yield break;
		}
		var lDir = lClosestPlayer.playerController.transform.position - transform.position;
		lDir.y = 0;
		lDir = lDir.normalized;
		// The model's right axis is used as its facing; zeroing y keeps it level.
		transform.right = lDir;

		while (true) {
			_inDash = true;
			_networkAnimator.SetTrigger("charge");
			float i = Time.time;
			// A charge lasts up to 2.5 seconds or until a hit clears _inDash.
			while(Time.time - i < 2.5f && _inDash) {
				yield return null;
			}
			// While alive, the beast is hidden for 1.5 seconds before reappearing at a random
			// marker.
			if(_lb.Health > 0) {
				TeleportAway();
				yield return new WaitForSeconds(1.5f);
				transform.position = lPossiblePositionsTeleportToPlayer.OrderBy(x => UnityEngine.Random.value).ElementAt(0).transform.position;
				yield return null;
				AudioManager.INSTANCE.PlaySoundNetwork("boss_rabid_bestiary_teleport", transform.position);
			}
			_inDash = false;
			lDir = GI.GetClosestPlayerFrom(transform.position).playerController.transform.position - transform.position;
			lDir.y = 0;
			lDir = lDir.normalized;
			transform.right = lDir;
		}
	}

	void PlayChargeAttackSound() {
		AudioManager.INSTANCE.PlaySoundNetwork("bc_beast_charge_player", transform.position, 1f, 1f);
	}

	/// <summary>
	/// Resets the animator to Idle and parks the beast at (1000,1000,1000), out of play.
	/// </summary>
	void TeleportAway() {
		_animo.Play("Idle");
		transform.position = Vector3.one * 1000f;
	}
}
