using System.Collections;
using Fusion;
using UnityEngine;

public class PropShootTrapContinuous : ADVRNetworkBehaviour {

	/// <summary>
	/// The position of the shootPosition object that should be attached to the trap
	/// </summary>
	public Transform shootPos;

	/// <summary>
	/// The object to be shot at the position
	/// </summary>
	public GameObject objToShoot;

	/// <summary>
	/// Speed at which the object will be shot at the shootPos position
	/// </summary>
	public float shootSpeed;

	/// <summary>
	/// How often the trap shoots, in seconds
	/// </summary>
	public float shootInterval = 1.5f;

	public string shootSound = "boss_fg_book_shoot";

	private Collider[] _collsToIgnore;
	public override void Spawned()
	{
		base.Spawned();
		_collsToIgnore = GetComponentsInChildren<Collider>();

		if (HasStateAuthority)
		{
			StartCoroutine(ShootRoutine());
		}
    }

    IEnumerator ShootRoutine()
    {
	    while (true)
	    {
		    NetworkHandler.SpawnedPlayerInfo closestPlayer = GameHandler.INSTANCE.GetClosestPlayerFrom(transform.position);
		    // When there are no players, the routine polls every 2 s instead of shooting.
		    if (closestPlayer == null)
		    {
			    yield return new WaitForSeconds(2f);
			    continue;
		    }

		    // Waits until the player picked above comes within 15 m. If someone else comes closer
		    // first, they are not noticed until that player does.
		    while (Vector3.Distance(closestPlayer.playerHead.transform.position, transform.position) > 15f)
		    {
			    yield return new WaitForSeconds(2f);
		    }

		    yield return new WaitForSeconds(shootInterval);

			// Speed varies by plus or minus 5% per shot. The trap's colliders are passed so the
			// projectile ignores them.
			GameHandler.INSTANCE.FireProjectile(networkObject, transform.forward, objToShoot, shootPos.position, _collsToIgnore, UnityEngine.Random.Range(shootSpeed * 0.95f, shootSpeed * 1.05f));
			// shoot a projectile towards where the trap is facing
			
            AudioManager.INSTANCE.PlaySoundNetwork(shootSound, transform.position, 0.25f, 1f);
            // make shooting noise
	    }
    }
}
