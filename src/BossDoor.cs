/*
 * Opens the door through a networked animator bool while players stand in its trigger, and shuts
 * it quickly once the boss fight starts. Only the state authority counts entries and exits, and
 * the colliders it counted are kept in a set so that exits only undo counted entries. The door
 * stays open while that count is above zero. The first counted entry finds the boss activator and
 * subscribes FightStarted to its start event, after which further entries are ignored. PlaySound
 * plays the open sound and haptics on every call, but plays the tension cue only once.
 */
using System.Collections.Generic;
using UnityEngine;

public class BossDoor : ADVRNetworkBehaviour
{
	[System.NonSerialized]
	public GameObject bossRoom;
	[Sound] public string soundOpen;

	private ADVRNetworkAnimator _networkAnimator;
	/// <summary>
	/// Set by FightStarted and never cleared here, so once the fight starts OnTriggerEnter admits
	/// nobody and the door stays shut.
	/// </summary>
	private bool _closed;
	private bool _playedTension;
	/// <summary>
	/// Goes up on each counted entry and down on each counted exit; the open bool is cleared when
	/// it drops to zero or below.
	/// </summary>
	private int _playersInside;
	private readonly HashSet<Collider> _countedColliders = new HashSet<Collider>();

	private void Start()
	{
		_networkAnimator = GetComponent<ADVRNetworkAnimator>();
		_closed = false;
	}

	private void FightStarted()
	{
		_closed = true;
		// Forces the door closed even if players are still counted inside, and triples animator
		// speed so the closing plays three times as fast.
		_networkAnimator.SetBool("playerInside", false);
		GetComponent<Animator>().speed = 3.0f;
	}

	void OnTriggerEnter(Collider pOther)
	{
		if(!HasStateAuthority)
		{
			return;
		}

		if(!pOther.gameObject.IsPlayerOrMPPlayerTag() || _closed)
		{
			return;
		}

		PlayerLiving playerLiving = pOther.GetComponentInChildren<PlayerLiving>();
		if(playerLiving != null && playerLiving.SealedRoomStarted)
		{
			return;
		}

        // Check if the player is in the sealed room (if we are multiplayer).
        if (GI.IsMultiPlayer())
        {
            // Samples the room four units along the door's forward axis; entry is refused while
            // that room is sealed and not yet marked complete.
            var roomAtPos = GI.currentWorldGenerator.GetRoomAtRealPos((transform.position + transform.forward * 4));
            if(roomAtPos != null && roomAtPos.type == "sealed" && roomAtPos.customData != "sealed_room_complete")
            {
                // Don't allow leaving the sealed room in multiplayer.
                return;
            }
        }

		if (bossRoom == null)
		{
			bossRoom = GameObject.FindGameObjectWithTag("BossActivator");
			// Runs only while bossRoom is null, so the handler is subscribed once per door.
			bossRoom.GetComponent<BossRoom>().OnBossStart += FightStarted;
		}

		_countedColliders.Add(pOther);
		_playersInside++;
		_networkAnimator.SetBool("playerInside", true);
	}

	public void PlaySound()
	{
		AudioManager.INSTANCE.PlaySoundLocal(soundOpen, transform.position);
		Bhaptics.SDK2.BhapticsLibrary.Play("ridingvehicle");

		// The tension cue plays once per door instance, at the headset position, and follows the
		// headset.
		if (!_playedTension)
		{
			_playedTension = true;
			AudioManager.INSTANCE.PlaySoundLocal("boss_tension", GameHandler.INSTANCE.playerHeadset.position, 1.5f, 1.0f, GameHandler.INSTANCE.playerHeadset);
		}
	}

	void OnTriggerExit(Collider other)
	{
		if(!HasStateAuthority)
		{
			return;
		}

		if (!other.gameObject.IsPlayerOrMPPlayerTag())
		{
			return;
		}

		// Exits are not gated by _closed or the sealed-room checks, so only exits that follow
		// a counted entry are counted.
		if (!_countedColliders.Remove(other))
		{
			return;
		}
		_playersInside--;
		if (_playersInside <= 0)
		{
			_networkAnimator.SetBool("playerInside", false);
		}
	}
}
