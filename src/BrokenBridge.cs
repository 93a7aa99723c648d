/*
 * Collapses a bridge made of child rigidbodies once the local player reaches a room that succeeds
 * the bridge's room. Start shuffles the pieces and starts a polling coroutine. That coroutine
 * waits a random offset and then checks every 0.9 seconds. Collapsing releases the pieces one by
 * one.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using System.Linq;

public class BrokenBridge : MonoBehaviour
{
	private Rigidbody[] _rbs;

	void Start()
	{
		// Ordering by Random.value shuffles the pieces, so they fall in a different order each
		// time.
		_rbs = GetComponentsInChildren<Rigidbody>().OrderBy(x => Random.value).ToArray();
		StartCoroutine(CheckCollapse());
	}

	public IEnumerator CheckCollapse()
	{
		// The random 0 to 0.25 second offset keeps several bridges from all polling on the same
		// frame.
		yield return new WaitForSeconds(Random.Range(0.0f, 0.25f));
		while (true)
		{
			yield return new WaitForSeconds(0.9f); // yes a magic number, fine me.
			WorldGeneratorEvolved generator = GameHandler.INSTANCE.currentWorldGenerator;
			if (generator)
			{
				RoomCreator.RoomFile currentRoomWeBelongTo = generator.GetRoomAtRealPos(transform.position);
				if (currentRoomWeBelongTo != null)
				{
					RoomCreator.RoomFile currentRoomWePlayerIsIn = generator.GetRoomAtRealPos(GameHandler.INSTANCE.playerLiving.transform.position);
					if (currentRoomWePlayerIsIn != null)
					{
						// A null successors list makes the comparison false, so polling continues.
						if (currentRoomWeBelongTo.successors?.Contains(currentRoomWePlayerIsIn) == true)
						{
							Collapse();
							// Ends polling so this check triggers the collapse only once.
							yield break;
						}
					}
				}
			}
		}
	}

	[ContextMenu("Collapse")]
	public void Collapse()
	{
		AudioManager.INSTANCE.PlaySoundLocal("Collapsing_Bridge", transform.position);
		StartCoroutine(CollapseEnum());
	}

	private IEnumerator CollapseEnum()
	{
		foreach (var rb in _rbs)
		{
			rb.isKinematic = false;
			rb.linearVelocity = Util.RandVector(-0.5f, 0.5f, 0.1f, 0.5f, -0.5f, 0.5f);
			rb.angularVelocity = Util.RandVector(-80f, 80, -80, 80, -80, 80);
			rb.gameObject.transform.localScale *= 0.99f;

			// Each piece gets a small random drift and spin and shrinks by one percent. With 20
			// pieces, the last one is released 19 × 0.075 = 1.425 seconds after the first.
			yield return new WaitForSeconds(0.075f);
		}
	}
}
