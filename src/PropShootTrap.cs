using Fusion;
using UnityEngine;

public class PropShootTrap : NetworkBehaviour {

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
	/// Time delay between shots, helps with spamming
	/// </summary>
	public float shootDelay = 0.5f;

	/// <summary>
	/// These are the trap's own colliders, which spawned arrows are told to ignore so the trap does
	/// not hit itself.
	/// </summary>
	Collider[] _collsToIgnore;
	private float _lastShootTime = 0;

	private void Start()
	{
		_collsToIgnore = GetComponentsInChildren<Collider>();
	}

	void OnTriggerEnter (Collider other)
	{
		// The trigger is local and not networked. With shootDelay 0.5, entries within 0.5 s of the
		// last shot are dropped.
		if (Util.IsPlayerOrMPPlayerTag(other.gameObject) && Time.time - shootDelay > _lastShootTime)
		{
			// Assumes every player-tagged collider carries a PlayerLiving component. Dead players
			// do not set off the trap.
			if (other.GetComponent<PlayerLiving>().isDead)
			{
				return;
			}
			
			_lastShootTime = Time.time;
            GameObject o = Instantiate(objToShoot, shootPos.transform.position, this.transform.rotation);
            var otherColls = o.GetComponentsInChildren<Collider>();
            foreach (Collider col_1 in _collsToIgnore) {
                foreach (Collider col_2 in otherColls) {
                    Physics.IgnoreCollision(col_2, col_1);
                }
            }
            
            Rigidbody rb = o.GetComponent<Rigidbody>();
            if (rb)
            {
	            // Projectiles without a Rigidbody appear but do not move.
	            rb.linearVelocity = transform.forward * shootSpeed;
            }
            AudioManager.INSTANCE.PlaySoundLocal("Trap_Arrow", transform.position);
		}
	}
}
