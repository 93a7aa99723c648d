/*
 * Paired teleporter. One frame after Start, it builds its own id and a goal id from generator
 * data, both suffixed with its room's hash. When a player enters and no goal is known yet, it
 * finds the teleporter whose id equals its goal id. While the local player stays inside, it moves
 * them to that goal and adds them to the goal's objectsInside, so the goal does not send them
 * straight back. Exits clear those entries after 0.5 s.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Teleporter : MonoBehaviour
{
	/// <summary>
	/// Seconds left before another teleport; Update lowers it every frame, and it blocks teleports
	/// only while above zero.
	/// </summary>
	private float _teleportCooldown;

	public string finalId;

	public string finalGoalId;

	[HideInInspector]
	public Animator animo;

	private float _lastAnimationTime;

	private Teleporter _goalTeleporter;

	public HashSet<GameObject> objectsInside = new HashSet<GameObject>();

	private void Start()
	{
		animo = GetComponent<Animator>();
		StartCoroutine(LoadCustomData());
	}

	private IEnumerator LoadCustomData()
	{
		yield return null;
		string data = (string)GameHandler.INSTANCE.helperMethods.GetCustomData(base.gameObject, "__generator__");
		if (data != null)
		{
			TeleportInfos teleportInfos = JsonUtility.FromJson<TeleportInfos>(data);
			RoomCreator.RoomFile room = WorldGeneratorEvolved.GetGeneratorAtRealPos(base.transform.position).GetRoomAtRealPos(base.transform.position, true);
			if (room != null)
			{
				// The room-hash suffix turns an id such as 3 into 3_<hash>, so equal ids in rooms
				// with different hashes do not pair up.
				string hashId = room.GetHashCode().ToString();
				finalId = teleportInfos.id + "_" + hashId;
				finalGoalId = teleportInfos.goalId + "_" + hashId;
			}
		}
		else
		{
			ADVRLogger.LogError("Could not find any custom data on object " + base.name);
		}
	}

	private void OnTriggerEnter(Collider other)
	{
		// Goal lookup runs only when no goal is known and a player or multiplayer player enters;
		// otherwise only multiplayer players trigger animations.
		if (!(_goalTeleporter == null) || !Util.IsPlayerOrMPPlayerTag(other.gameObject))
		{
			if (Util.IsMPPlayerTag(other.gameObject))
			{
				DoAnimation();
				if (_goalTeleporter != null)
				{
					_goalTeleporter.DoAnimation();
				}
			}
			return;
		}
		
		// Drops every teleporter sharing this one's id, including itself.
		List<Teleporter> otherTeleporters = Object.FindObjectsByType<Teleporter>(FindObjectsSortMode.None).Where((Teleporter x) => x.finalId != finalId).ToList();
		int goalIndex = otherTeleporters.FindIndex((Teleporter x) => x.finalId == finalGoalId);
		if (goalIndex >= 0)
		{
			_goalTeleporter = otherTeleporters[goalIndex];
		}
		else
		{
			_goalTeleporter = null;
		}
		if (Util.IsMPPlayerTag(other.gameObject))
		{
			DoAnimation();
			if (_goalTeleporter != null)
			{
				_goalTeleporter.DoAnimation();
			}
		}
	}

	public void DoAnimation()
	{
		// Ignores requests made within 0.5 s of the last trigger.
		if (!(Time.time - _lastAnimationTime <= 0.5f))
		{
			animo.SetTrigger("teleport");
			_lastAnimationTime = Time.time;
		}
	}

	private void OnTriggerStay(Collider other)
	{
		if (_goalTeleporter == null || objectsInside.Contains(other.gameObject) || _teleportCooldown > 0f)
		{
			return;
		}

		bool wasPlayerOrMP = false;
		if (Util.IsPlayerTag(other.gameObject))
		{
			GameHandler.INSTANCE.TeleportTo(_goalTeleporter.transform.position, true);
			wasPlayerOrMP = true;
		}

		if (wasPlayerOrMP)
		{
			// Marking the player inside the goal blocks the goal's OnTriggerStay for them until
			// they leave and 0.5 s pass.
			_goalTeleporter.objectsInside.Add(other.gameObject);
			DoAnimation();
			_goalTeleporter.DoAnimation();
			_teleportCooldown = 0.5f;
			AudioManager.INSTANCE.PlaySoundNetwork("teleporter_teleport", _goalTeleporter.transform.position);
		}
	}

	private void Update()
	{
		_teleportCooldown -= GameHandler.DELTA_TIME;
		if (GameHandler.INSTANCE.playerHeadset != null)
		{
			// Y is zeroed so the teleporter turns only around the vertical axis.
			Vector3 dirToMe = (GameHandler.INSTANCE.playerHeadset.position - base.transform.position);
			dirToMe.y = 0f;
			base.transform.forward = dirToMe.normalized;
		}
	}

	private void OnTriggerExit(Collider other)
	{
		StartCoroutine(RemoveFromInsideObjects(0.5f, other.gameObject));
	}

	private IEnumerator RemoveFromInsideObjects(float delay, GameObject other)
	{
		yield return new WaitForSeconds(delay);
		if (objectsInside.Contains(other))
		{
			objectsInside.Remove(other);
		}
	}

	[System.Serializable]
	public class TeleportInfos
	{
		public int id;
		public int goalId;
	}
}
