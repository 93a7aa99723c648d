/*
 * Lets a hand draw the crossbow's string back. On use start, if the bolt is attached, it records
 * the hand's local z relative to this transform. Each Update turns how far the hand has moved back
 * along local -z into a 0 to 1 fraction that scrubs the crossbow's loading animation. String
 * sounds play as that fraction crosses set points, and reaching 1 calls OnCrossbowLoaded and ends
 * use. Only the state authority can use it.
 */
using Fusion;
using UnityEngine;
using UnityEngine.InputSystem;

public class CrossbowPullbackMechanism : BaseInteract
{
    public CrossbowBase weaponCrossbow;

    /// <summary>
    /// Draw fractions at which a string sound plays; each fires when the fraction crosses it
    /// upward, with pitch 1 + 0.2 × its index.
    /// </summary>
    public float[] pullbackDistSounds;
    // stuff for pulling back
    Transform _controllerInUse;
    float _zOffsetOnStart;
    float _pullbackPerc;
    float _lastPullbackPerc;
    /// <summary>
    /// Local z distance in metres the hand must move back for a full draw.
    /// </summary>
    public float _pullbackDistForMax = 0.25f;

	public override void Spawned()
	{
		base.Spawned();
		if (!HasStateAuthority)
			isUsable = false;
	}
	public override void OnUseStartLeft(InputAction.CallbackContext obj)
	{
		base.OnUseStartLeft(obj);
		Use(true);
	}
	public override void OnUseStartRight(InputAction.CallbackContext obj)
	{
		base.OnUseStartRight(obj);
		Use(false);
	}
	void Use(bool left)
	{
		base.OnUseStart();
		if (weaponCrossbow.networkedBoltAttached)
		{
            _controllerInUse = left ? GameHandler.INSTANCE.playerController.leftHand.transform : GameHandler.INSTANCE.playerController.rightHand.transform;
            // Baseline, so the draw measures movement from where the grab began.
            _zOffsetOnStart = transform.InverseTransformPoint(_controllerInUse.transform.position).z;
		}
	}
	
    public override void OnUseEnd(){
        base.OnUseEnd();
        _controllerInUse = null;
    }
    private void Update()
    {
        // controlling of the actual shooting is handled locally in BaseInteract and CrossbowBase, this is just for pulling it back
        if (!HasStateAuthority)
            return;
        if (GameHandler.INSTANCE.playerController.playerMockController.enabled &&
            Mouse.current.rightButton.wasPressedThisFrame && !weaponCrossbow.networkedCrossbowLoaded &&
            weaponCrossbow.networkedBoltAttached)
        {
            weaponCrossbow.animo.Play("CrossbowLoading", -1, 1f);
            weaponCrossbow.OnCrossbowLoaded();
        }

        if (_controllerInUse != null && !weaponCrossbow.networkedCrossbowLoaded && weaponCrossbow.networkedBoltAttached)
        {
            // Negated so moving toward local -z counts as positive. A hand 0.1 m back with a 0.25
            // maximum gives 0.4; forward movement clamps to 0.
            float dist = (transform.InverseTransformPoint(_controllerInUse.position).z - _zOffsetOnStart) * (-1);
            _lastPullbackPerc = _pullbackPerc;
            _pullbackPerc = Mathf.Min(Mathf.Max(0,dist / _pullbackDistForMax), 1);
            for (int i = 0; i < pullbackDistSounds.Length; i++)
            {
                if (_lastPullbackPerc < pullbackDistSounds[i] && _pullbackPerc >= pullbackDistSounds[i])
                {
                    AudioManager.INSTANCE.PlaySoundLocal("crossbow_string", transform.position, 1, 1+(.2f*i));
                }
            }
            
            // animate the lockback
            weaponCrossbow.animo.Play("CrossbowLoading", -1, _pullbackPerc);
            // Ending use nulls _controllerInUse, and the loaded flag then keeps both branches off.
            if (_pullbackPerc >= 1)
            {
                weaponCrossbow.OnCrossbowLoaded();
                OnUseEnd();
            }
        } else if (_controllerInUse == null && !weaponCrossbow.networkedCrossbowLoaded && weaponCrossbow.networkedBoltAttached) {
            // With no hand drawing and the crossbow unloaded, the pose snaps back to the start, so
            // a released partial draw resets.
            weaponCrossbow.animo.Play("CrossbowLoading", -1,0);
        }
    }
}
