using Fusion;
using UnityEngine;

/// <summary>
/// Base script that is attached to the left and right player hand collider, to be able to use them as a useful pool of collisions.
/// Handles the assigning of values like damage etc.
/// Also inherits from SwordBase, which is the base class that also the sword uses, but the sword counts as a weapon while hands data is just collected to use as information.
/// </summary>
public class HandBase : SwordBase
{
    // Initial values for the hand configuration
    [Header("Hand Config")]
    public PlayerHand hand;           // Refers to the player hand 
    public SphereCollider originalHandColl;   // Sphere collider for the player hand


    private Rigidbody _controllerPhysics;   // Rigidbody component to simulate physics for the hand

    /// <summary>
    /// Process that is called when the hand is spawned in the game.
    /// </summary>
    public override void Spawned()
    {
        base.Spawned();

        // Subscribing to the game handler initialized events
        GameHandler.INSTANCE.GameHandlerInitialized += Instance_GameHandlerInitialized;
        // Both subscriptions are removed again in Despawned. Any event added here needs a matching
        // removal there.
        GameHandler.INSTANCE.PlayerRigRespawned += Instance_PlayerRigRespawned;

        // Get the network object to which this hand belongs
        networkObject = GetComponentInParent<NetworkObject>();
    }

    /// <summary>
    /// Event handler that is called when the player rig has respawned.
    /// Re-initializes the game handler.
    /// </summary>
    private void Instance_PlayerRigRespawned()
    {
        // Respawn reuses the initialization path with false, because it is not a first load.
        // Damage and crit stats are read again from the player.
        Instance_GameHandlerInitialized(false);
    }

    /// <summary>
    /// Called when the hand object is despawned, clean up all event subscriptions to prevent memory leaks.
    /// </summary>
    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);

        // Unsubscribe from game handler initialization events
        GameHandler.INSTANCE.GameHandlerInitialized -= Instance_GameHandlerInitialized;
        GameHandler.INSTANCE.PlayerRigRespawned -= Instance_PlayerRigRespawned;
    }

    /// <summary>
    /// Event that is triggered when the game handler initializes. 
    /// Sets up the hand and gets initial damage and critical stats from the player.
    /// </summary>
    /// <param name="pWasFirstLoad">Was first load of the game.</param>
    public void Instance_GameHandlerInitialized(bool pWasFirstLoad)
    {
        // Set equipped hand based on what hand the script is currently attached to
        _equippedHand = hand;

        // Get Rigidbody
        _controllerPhysics = GetComponent<Rigidbody>();

        // Unparenting leaves the hand body free of the rig's transform. From then on it is driven
        // only by the velocity and snap logic in Update, so it can be blocked by colliders instead
        // of moving through them.
        transform.parent = null;

        // Setting damage and critical chance based on the player's stats
        damageStat = GameHandler.INSTANCE.playerLiving.PrimaryDamage;
        criticalChanceStat = GameHandler.INSTANCE.playerLiving.PrimaryCritChance;
    }

    /// <summary>
    /// Get the velocity of the hand handle, which is calculated by combining the handle velocity estimate with the velocity of the player controller.
    /// Used e.g. pointing in a movement direction.
    /// </summary>
    /// <returns>Calculated velocity.</returns>
    public override Vector3 GetHandleVelocityEstimate()
    {
        // Adds the character controller velocity so the estimate is in world terms and includes
        // locomotion, not only hand motion relative to the rig.
        return handleVelocity.GetVelocityEstimate() + GameHandler.INSTANCE.playerController.GetCharacterController().velocity;
    }

    /// <summary>
    /// Get the velocity of the hand tip, which is calculated by combining the tip velocity estimate with the velocity of the player controller.
    /// Used for e.g. gestures.
    /// </summary>
    /// <returns>Calculated velocity.</returns>
    public override Vector3 GetTipVelocityEstimate()
    {
        // Adds the character controller velocity for the same reason as the handle estimate, so
        // gestures made while walking include the body's movement.
        return tipVelocity.GetVelocityEstimate() + GameHandler.INSTANCE.playerController.GetCharacterController().velocity;
    }

    /// <summary>
    /// Method that is called when the collider on the hand collides with another collider.
    /// Triggers haptic feedback proportional to the impact strength.
    /// </summary>
    /// <param name="collision">Collision.</param>
    public override void OnCollisionEnter(Collision collision)
    {
        // Trigger haptic feedback with strength based on collision velocity
        DoHapticPulse(Mathf.Min(collision.relativeVelocity.magnitude * 0.2f, 1.0f));

        base.OnCollisionEnter(collision);
    }

    /// <summary>
    /// Method used to trigger haptic feedback (vibration) when the player's hand collides with objects.
    /// </summary>
    /// <param name="strength">Strength with that the haptic feedback should vibrate.</param>
    public void DoHapticPulse(float strength)
    {
        // Sometimes the handcollider would produce artifiact haptic pulses when menu is closing, so we simply make sure that this code is not executed when the player is going back to main menu
        if (GameHandler.INSTANCE.mainMenu != null) return;

        // The pulse is sent to the controller of this hand's type. The strength is the value
        // passed in, always in the range 0 to 1 when called from collisions.
        GameHandler.INSTANCE.DoHapticPulse(hand.handType, strength, 0.07f, 0.01f);
    }

    /// <summary>
    /// Called every frame.
    /// Updates the volume of the hand's collider based on whether the collider is enabled and adjusts the Rigidbody's position to match the collider's position.
    /// </summary>
    public override void Update()
    {
        base.Update();

        // Check if the original hand collider is set. If not, return early to prevent errors.
        if (!originalHandColl)
            return;

        // Set volume based on hand collider's enabled state (0.7 if enabled, otherwise 0)
        volume = originalHandColl.enabled ? 0.7f : 0;

        // Make sure that GI is initialized and both hand colliders and physics are initialized
        if (GI.initialized && originalHandColl && _controllerPhysics)
        {
            float delta_time = GameHandler.DELTA_TIME;

            // Move the Rigidbody (_controllerPhysics) to match the position of the original hand collider
            if (!_controllerPhysics.isKinematic && delta_time != 0)
            {
                // The velocity is set to close the whole gap in one step. An offset of 0.02 at a
                // delta of 0.01 s gives 2 units/s. A zero delta is skipped to avoid dividing by
                // zero, and a kinematic body ignores velocity anyway.
                _controllerPhysics.linearVelocity = (originalHandColl.transform.position - transform.position) / delta_time;
            }

            // Set the angular velocity to zero, to prevent unwanted rotations
            _controllerPhysics.angularVelocity = Vector3.zero;

            float dist = Vector3.Distance(originalHandColl.transform.position, transform.position);

            // The rotation blend factor is 1 - dist*6. At dist 0 the rotation copies the target
            // fully, at 0.1 it blends 0.4, and from about 0.167 on it is 0. This keeps a blocked
            // hand from spinning toward the controller.
            _controllerPhysics.rotation = Quaternion.Lerp(_controllerPhysics.rotation, originalHandColl.transform.rotation, Mathf.Max(1.0f - (dist * 6.0f), 0.0f));

            // If the Rigidbody is far from the hand collider (over 0.3 units), force it to match the position
            if (dist > 0.3f)
            {
                // Beyond 0.3 units the hand is teleported back onto the controller, so it cannot
                // stay stuck behind geometry.
                transform.position = originalHandColl.transform.position;

                // Stop the Rigidbody's velocity to prevent movement
                if (!_controllerPhysics.isKinematic)
                {
                    // Clearing the velocity stops the leftover catch-up velocity from carrying the
                    // hand past the target after the snap.
                    _controllerPhysics.linearVelocity = Vector3.zero;
                }
            }
        }
    }
}
