/*
 * Lets a fast flail head pass through props tagged DestroyProp while a slow head still bumps into
 * them, on the flail's state authority only. Trigger entry records every collider under the prop's
 * rigidbody, except on chests. Trigger exit restores collision for that collider and forgets it.
 * Each frame Update compares head speed with minHeadVelocity and turns collision between the
 * head's sphere collider and the recorded set on or off.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class FlailBase_Head_PropDestroyer : MonoBehaviour {
	public FlailBase_Head flailHead;
	
	public GameHandler GI {
		get => GameHandler.INSTANCE;
	}
	
	private HashSet<Collider> _ignoredColliders = new HashSet<Collider>();

	void Start() {
		if (!flailHead.flail.HasStateAuthority) {
			enabled = false;
			return;
		}
	}

	/// <summary>
	/// Cached state, so IgnoreCollision is reapplied only when the speed side flips or the set size
	/// changes, for example from 3 to 4 after a new prop enters.
	/// </summary>
	bool _lastSetIgnoreCollisionState;
	int _lastAmountInSet;
	void Update() {
		bool velocityLowEnough = flailHead.velocityEstimator.GetVelocityEstimate().magnitude < flailHead.flail.minHeadVelocity;
		if (velocityLowEnough) {
			if (!_lastSetIgnoreCollisionState || _ignoredColliders.Count != _lastAmountInSet) {
				// Destroyed props leave null colliders in the set; they are dropped before the set
				// is counted and applied.
				_ignoredColliders =
					_ignoredColliders.Where(x => { return x != null; }).ToHashSet();
				_lastSetIgnoreCollisionState = true;
				_lastAmountInSet = _ignoredColliders.Count;
				foreach (var collider in _ignoredColliders) Physics.IgnoreCollision(flailHead.sphereCollider, collider, false);
			}
		} else {
			if (_lastSetIgnoreCollisionState || _ignoredColliders.Count != _lastAmountInSet) {
				_ignoredColliders =
					_ignoredColliders.Where(x => { return x != null; }).ToHashSet();
				_lastAmountInSet = _ignoredColliders.Count;
				_lastSetIgnoreCollisionState = false;
				foreach (var collider in _ignoredColliders) Physics.IgnoreCollision(flailHead.sphereCollider, collider);
			}
		}
	}
	
    void OnTriggerEnter(Collider collision) {
        if (collision.transform.CompareTag("DestroyProp")) {
            if (collision.attachedRigidbody.GetComponent<Chest>() != null) return;
            foreach (var collider in collision.attachedRigidbody.GetComponentsInChildren<Collider>()) _ignoredColliders.Add(collider);
        }
    }

    private void OnTriggerExit(Collider other) {
        if (_ignoredColliders.Contains(other)) {
            Physics.IgnoreCollision(flailHead.sphereCollider, other, false);
            _ignoredColliders.Remove(other);
        }
    }

    
}
