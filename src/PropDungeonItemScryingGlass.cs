/*
 * Spawns a networked prop that circles a fixed center point, bobs and wobbles its model, faces the
 * local player's headset, and shrinks away once its item count runs out. SpawnScryingGlass queues
 * the instantiation and, before spawn, writes the item count, the orbit center and the players
 * holding items. Spawned then moves the prop out onto the orbit and decides whether the speech
 * bubble shows. Each frame, Update bobs the model and, unless the local player is in a speech
 * bubble, orbits and turns the prop. The orbit radius shrinks near walls found by throttled
 * raycasts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

public class PropDungeonItemScryingGlass : ADVRNetworkBehaviourSimple
{
	/// <summary>
	/// Orbit center, assigned in the before-spawn callback of SpawnScryingGlass and read through
	/// GetTargetPosition.
	/// </summary>
	[Networked]
	private Vector3 SpawnedPosition { get; set; }

	/// <summary>
	/// Filled in item order by SpawnScryingGlass; Spawned checks whether the local player is
	/// listed.
	/// </summary>
	[Networked, Capacity(4)]
	private NetworkArray<PlayerRef> PlayersWithItem { get; }

	[Header("Settings")]
	public float rotateSpeed = 1f;
	public float distanceFromCenter = 0.5f;
	public float heightFromCenter = 0.3f;
	public float upAndDownHeight = 0.2f;
	public float rotationOffset = -90f;
	public float slowdownFactor = 0.3f;
	public float despawnAfterSeconds = 3f;
	public float despawnAnimationTime = 0.1f;
	/// <summary>
	/// Must be a key of _idToSaveKeys: -1 makes Spawned throw, and any other missing key throws
	/// when the dictionary is indexed.
	/// </summary>
	public int saveKeyId = -1;

	[Header("Wobble Settings")]
	public float wobbleTiltAmount = 3f;
	public float wobbleTiltSpeed = 1.2f;
	public float wobbleRollAmount = 2f;
	public float wobbleRollSpeed = 0.9f;

	[Header("Wall Avoidance")]
	public float wallCheckInterval = 0.15f;
	public float wallBuffer = 0.05f;
	public float distanceSmoothSpeed = 5f;
	public float wallLookaheadAngle = 15f;
	public LayerMask staticLayerMask;

	[Header("Debug")]
	public int debugMaxPositionHistory = 100;

	[Header("References")]
	public Transform model;
	public ParticleSystem poofAwayParticles;
	public SpeechbubbleNew speechbubble;
	public MeshRenderer[] models;
	public ParticleSystem[] particles;

	private static readonly Dictionary<int, string> _idToSaveKeys = new Dictionary<int, string>()
	{
		{ 0, "first_weapon_part_story" },
		{ 1, "first_augment_crystal_story" }
	};
	private const int _invalidSaveKeyId = -1;

	/// <summary>
	/// Eases toward _targetDistance every frame; both start at distanceFromCenter.
	/// </summary>
	private float _currentDistance;
	private float _targetDistance;
	/// <summary>
	/// Time of the last wall raycast, used to run UpdateTargetDistance at most once per
	/// wallCheckInterval.
	/// </summary>
	private float _lastWallCheckTime;
	private bool _debugHitWall;
	private Vector3 _debugSafePosition;
	private readonly Queue<Vector3> _debugPositionHistory = new Queue<Vector3>();

	/// <summary>
	/// Not networked, so the count exists only on the instance where the before-spawn callback set
	/// it.
	/// </summary>
	private int SpawnedItems { get; set; }

	public override void Spawned()
	{
		base.Spawned();

		if (saveKeyId == _invalidSaveKeyId)
		{
			throw new ArgumentException($"{nameof(saveKeyId)} with value {saveKeyId} does not map to a valid save key!");
		}

		_currentDistance = distanceFromCenter;
		_targetDistance = distanceFromCenter;

		// The prop spawns at the center, so this places it on the orbit circle before the first
		// RotateAround.
		transform.position += Vector3.forward * distanceFromCenter;

		PlayerRef localPlayer = GI.GetLocalPlayer();
		bool alreadyShown = GameHandler.LoadBool(_idToSaveKeys[saveKeyId]);
		// The bubble stays visible only if the save flag is false and the local player holds an
		// item.
		if (alreadyShown || Enumerable.Contains(PlayersWithItem, localPlayer) == false)
		{
			speechbubble.gameObject.SetActive(false);
		}
	}

	private void Update()
	{
		MoveUpAndDown();

		// While the local player is in a speech bubble, only the bobbing runs; orbit and facing
		// freeze.
		if (GameHandler.INSTANCE.playerController.networkedPlayerCurrentScreen ==
			PlayerController.PLAYER_CURRENT_SCREEN.IN_SPEECHBUBBLE)
		{
			return;
		}

		float slow = 1;

		// Orbit speed drops while the speech bubble is open, for example from rotateSpeed to
		// rotateSpeed times 0.3.
		if (IsNearPlayer())
		{
			slow = slowdownFactor;
		}

		RotateAroundTarget(slow);
		TrackPlayer();
	}

	[Rpc(RpcSources.All, RpcTargets.StateAuthority)]
	public void RpcOnItemCollected()
	{
		// Each collection decrements; at zero or below the state authority broadcasts the despawn
		// to all clients.
		SpawnedItems--;
		if (SpawnedItems <= 0)
		{
			RpcDespawnObject();
		}
	}

	[Rpc(RpcSources.StateAuthority, RpcTargets.All)]
	private void RpcDespawnObject()
	{
		StartCoroutine(DespawnAnimation());
	}

	private IEnumerator DespawnAnimation()
	{
		yield return new WaitForSeconds(despawnAfterSeconds);

		float t = 0f;
		Vector3 startScale = transform.localScale;

		bool animationSoundPlayed = false;

		while (t < 1f)
		{
			// t grows by frame time over despawnAnimationTime, and scale follows t squared, so the
			// shrink starts slowly and then speeds up. The sound fires at t 0.7, when the scale is
			// 49% of the way to near zero.
			t += GameHandler.DELTA_TIME / despawnAnimationTime;
			transform.localScale = Vector3.Lerp(startScale, Vector3.one * 0.0001f, t * t);

			if (!animationSoundPlayed && t >= 0.7f)
			{
				AudioManager.INSTANCE.PlaySoundLocal("enemy_ld_slime_crystal_teleport", transform.position, 0.8f, 1.3f);
				animationSoundPlayed = true;
			}

			yield return null;
		}

		poofAwayParticles.Play();
		HideVisuals();
		// Every client hides the visuals, but only the state authority despawns the network
		// object.
		if (HasStateAuthority)
		{
			DespawnAfter(5f);
		}
	}

	private void HideVisuals()
	{
		foreach (MeshRenderer meshRenderer in models)
		{
			meshRenderer.enabled = false;
		}

		foreach (ParticleSystem particleToStop in particles)
		{
			particleToStop.Stop();
		}
	}

	private bool IsNearPlayer()
	{
		return speechbubble.IsOpen;
	}

	private void TrackPlayer()
	{
		transform.rotation = Quaternion.LookRotation(GameHandler.INSTANCE.playerHeadset.position - transform.position) *
			Quaternion.AngleAxis(rotationOffset, Vector3.up);
	}

	private void MoveUpAndDown()
	{
		// The offset and tilts go on the model child, not this transform, so they never disturb
		// the orbit math. The roll's 0.5 phase and separate speeds keep it out of step with the
		// tilt.
		float verticalOffset = Mathf.Sin(Time.time) * upAndDownHeight;
		
		float tiltX = Mathf.Sin(Time.time * wobbleTiltSpeed) * wobbleTiltAmount;
		float tiltZ = Mathf.Sin(Time.time * wobbleRollSpeed + 0.5f) * wobbleRollAmount;
		
		model.transform.localPosition = Vector3.up * verticalOffset;
		
		model.transform.localRotation = Quaternion.Euler(
			tiltX,
			0f,
			tiltZ
		);
	}

	private void RotateAroundTarget(float slowdown)
	{
		Vector3 target = GetTargetPosition();

		// Degrees per frame. For example, DELTA_TIME 0.02 with rotateSpeed 1 gives 0.02 degrees.
		float rotationAmount = GameHandler.DELTA_TIME * rotateSpeed * slowdown;
		transform.RotateAround(target, Vector3.up, rotationAmount);

		if (Time.time - _lastWallCheckTime >= wallCheckInterval)
		{
			_lastWallCheckTime = Time.time;
			UpdateTargetDistance(target);
		}

		// A smoothing factor of DELTA_TIME times distanceSmoothSpeed, for example 0.02 times 5,
		// closes about 10% of the gap per frame.
		_currentDistance = Mathf.Lerp(_currentDistance, _targetDistance, GameHandler.DELTA_TIME * distanceSmoothSpeed);

		// Flattening the direction keeps the prop at the center's height while setting the radius
		// to _currentDistance.
		Vector3 directionFromCenter = (transform.position - target).normalized;
		directionFromCenter.y = 0;
		transform.position = target + directionFromCenter * _currentDistance;
	}

	private void UpdateTargetDistance(Vector3 targetPos)
	{
		Vector3 directionFromCenter = (transform.position - targetPos).normalized;
		directionFromCenter.y = 0;
		
		// Two rays from the center, at plus and minus wallLookaheadAngle from the current
		// direction, detect walls slightly ahead of and behind the prop.
		Vector3 leftCheckDir = Quaternion.AngleAxis(wallLookaheadAngle, Vector3.up) * directionFromCenter;
		Vector3 rightCheckDir = Quaternion.AngleAxis(-wallLookaheadAngle, Vector3.up) * directionFromCenter;
		
		bool leftHit = Physics.Raycast(
			origin: targetPos,
			direction: leftCheckDir,
			hitInfo: out RaycastHit leftHitInfo,
			maxDistance: distanceFromCenter,
			layerMask: staticLayerMask
		);

		bool rightHit = Physics.Raycast(
			origin: targetPos,
			direction: rightCheckDir,
			hitInfo: out RaycastHit rightHitInfo,
			maxDistance: distanceFromCenter,
			layerMask: staticLayerMask
		);

		if (leftHit || rightHit)
		{
			float leftSafeDistance = leftHit ? CalculateSafeDistance(targetPos, leftHitInfo, directionFromCenter) : distanceFromCenter;
			float rightSafeDistance = rightHit ? CalculateSafeDistance(targetPos, rightHitInfo, directionFromCenter) : distanceFromCenter;

			// The nearer wall wins. A side without a hit counts as distanceFromCenter, so worstHit
			// picks the side that actually hit.
			_targetDistance = Mathf.Min(leftSafeDistance, rightSafeDistance);
			
			RaycastHit worstHit = leftSafeDistance <= rightSafeDistance ? leftHitInfo : rightHitInfo;
			
			Vector3 awayNormal = worstHit.normal;
			// The normal is flipped if needed so the buffer offset always points back toward the
			// center.
			if (Vector3.Dot(awayNormal, directionFromCenter) > 0f)
			{
				awayNormal = -awayNormal;
			}
			
			_debugSafePosition = worstHit.point + awayNormal * wallBuffer;
			_debugHitWall = true;
			
			AddPositionToHistory(_debugSafePosition);
		}
		else
		{
			_targetDistance = distanceFromCenter;
			_debugHitWall = false;
			
			Vector3 circlePosition = (transform.position - targetPos).normalized;
			circlePosition.y = 0;
			AddPositionToHistory(targetPos + circlePosition * _targetDistance);
		}
	}

	/// <summary>
	/// Pulls the hit point back by wallBuffer and returns its horizontal distance from the center,
	/// never below 0.1. For example, a wall 0.4 away with a 0.05 buffer gives 0.35.
	/// </summary>
	private float CalculateSafeDistance(Vector3 targetPos, RaycastHit hit, Vector3 directionFromCenter)
	{
		Vector3 awayNormal = hit.normal;
		if (Vector3.Dot(awayNormal, directionFromCenter) > 0f)
		{
			awayNormal = -awayNormal;
		}
		
		Vector3 safePoint = hit.point + awayNormal * wallBuffer;
		Vector3 safeDirection = safePoint - targetPos;
		safeDirection.y = 0;
		
		return Mathf.Max(0.1f, safeDirection.magnitude);
	}

	/// <summary>
	/// Keeps only the newest debugMaxPositionHistory entries; the loop also trims if the cap is
	/// lowered.
	/// </summary>
	private void AddPositionToHistory(Vector3 position)
	{
		_debugPositionHistory.Enqueue(position);
		
		while (_debugPositionHistory.Count > debugMaxPositionHistory)
		{
			_debugPositionHistory.Dequeue();
		}
	}

	private Vector3 GetTargetPosition()
	{
		return SpawnedPosition;
	}

	/// <summary>
	/// The networked fields are set in the before-spawn callback, so Spawned and every client
	/// already see them.
	/// </summary>
	public static PropDungeonItemScryingGlass SpawnScryingGlass(string objectMapping, Vector3 spawnPosition, Transform parent,
		List<(GameObject, NetworkHandler.SpawnedPlayerInfo)> items)
	{
		GameObject scryingGlassMapping = GameHandler.INSTANCE.GetObjectMapping(objectMapping);

		GameObject scryingGlassGo = GameHandler.INSTANCE.QueueInstantiate(scryingGlassMapping,
			spawnPosition,
			Quaternion.identity, parent,
			(runner, obj) =>
			{
				// Runs the host-migration destroy hook before writing this prop's own state.
				DestroyOnHostMigration.OnBeforeSpawned(scryingGlassMapping)(runner, obj);

				PropDungeonItemScryingGlass scryingGlass = obj.GetComponent<PropDungeonItemScryingGlass>();

				scryingGlass.SpawnedItems = items.Count;
				scryingGlass.SpawnedPosition = spawnPosition;

				for (int i = 0; i < items.Count; i++)
				{
					(GameObject, NetworkHandler.SpawnedPlayerInfo) item = items[i];
					scryingGlass.PlayersWithItem.Set(i, item.Item2.spawnedPlayerId);
				}
			});

		return scryingGlassGo.GetComponent<PropDungeonItemScryingGlass>();
	}
}
