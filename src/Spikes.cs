/*
 * Networked spike trap. On the state-authority peer, a coroutine switches the networked
 * SpikeStatus between down and up. Every peer reacts to each change by sliding the spikes, playing
 * a sound and toggling the damage collider. DeactivatePermanently ends the cycle after its current
 * pass, and the spikes are then lowered 0.25 s later.
 */
using System.Collections;
using Fusion;
using UnityEngine;

public class Spikes : ADVRNetworkBehaviour
{
	public Collider dmgCollider;
	public float stayUpTime = 2f;
	public float stayDownTime = 2f;
	/// <summary>
	/// Local Y the spikes sink to when lowered; the raised position is local Y 0.
	/// </summary>
	public float moveDownAmount = -0.4f;

	[Networked]
	[OnChangedRender(nameof(OnSpikeStatusChanged))]
	private NetworkBool SpikeStatus { get; set; }

	[Sound]
	public string soundSpikesUp;

	[Sound]
	public string soundSpikesDown;

	private bool _deactivated = false;

	private DamageArea _dmgArea;

	public const bool SPIKE_UP = true;

	public const bool SPIKE_DOWN = false;

	public override void Spawned()
	{
		base.Spawned();
		this._dmgArea = base.GetComponent<DamageArea>();
		// Only the authority runs the cycle; other peers just follow SpikeStatus changes through
		// OnSpikeStatusChanged.
		if (base.HasStateAuthority)
		{
			base.StartCoroutine(UpdateSpikes());
		}
	}

	public void DeactivatePermanently()
	{
		if (this._deactivated)
		{
			return;
		}
		this._deactivated = true;
	}

	private void OnSpikeStatusChanged()
	{
		if (SpikeStatus)
		{
			// Raising: DoMovement with up false moves upward until local Y reaches 0.
			StartCoroutine(DoMovement(up: false));
			AudioManager.INSTANCE.PlaySoundLocal(soundSpikesUp, base.transform.position);
			if ((bool)dmgCollider)
			{
				dmgCollider.enabled = true;
			}
		}
		else
		{
			StartCoroutine(DoMovement(up: true));
			AudioManager.INSTANCE.PlaySoundLocal(soundSpikesDown, base.transform.position);
			if ((bool)dmgCollider)
			{
				dmgCollider.enabled = false;
				// Lowering also calls ClearArea on the DamageArea fetched in Spawned.
				_dmgArea.ClearArea();
			}
		}
	}

	private IEnumerator UpdateSpikes()
	{
		while (!_deactivated)
		{
			SpikeStatus = false;
			bool foundPlayer = false;
			foreach (NetworkHandler.SpawnedPlayerInfo player in base.GI.GetAllPlayers())
			{
				if (Vector3.Distance(player.playerLiving.transform.position, base.transform.position) < 9f)
				{
					foundPlayer = true;
					break;
				}
			}
			// With the defaults, a cycle lasts 0.75 + 2 = 2.75 s when no player is within 9 units,
			// and 2 + 2 = 4 s otherwise; the spikes rise in both cases.
			if (!foundPlayer)
			{
				yield return new WaitForSeconds(0.75f);
			}
			else
			{
				yield return new WaitForSeconds(stayDownTime);
			}
			SpikeStatus = true;
			yield return new WaitForSeconds(stayUpTime);
		}
		yield return new WaitForSeconds(0.25f);
		SpikeStatus = false;
	}

	private IEnumerator DoMovement(bool up)
	{
		while (true)
		{
			// Moves 3 units per second, so going from -0.4 to 0 takes about 0.13 s; the checks
			// below clamp any overshoot.
			base.transform.Translate(0f, (up ? (-3f) : 3f) * GameHandler.DELTA_TIME, 0f);
			if (up && base.transform.localPosition.y <= moveDownAmount)
			{
				base.transform.localPosition = new Vector3(base.transform.localPosition.x, moveDownAmount, base.transform.localPosition.z);
				break;
			}
			if (!up && base.transform.localPosition.y >= 0f)
			{
				base.transform.localPosition = new Vector3(base.transform.localPosition.x, 0f, base.transform.localPosition.z);
				break;
			}
			yield return null;
		}
	}
}
