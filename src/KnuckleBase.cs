using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class KnuckleBase : WeaponBase
{
    
    #region Attack Information Fields [Public]

    /// <summary>
    /// Reference to the velocity estimator script for calculating the hand's velocity
    /// </summary>
    [Header("Attack Information")]
    public VelocityEstimator velocityEstimator; 
    
    /// <summary>
    /// The acceleration threshold required to detect the start of the punch, this is a bit higher than the punch threshold
    /// </summary>
    public float punchStartAccelerationThreshold = 3;

    /// <summary>
    /// The minimum velocity the weapon must be moving at to trigger a punch
    /// </summary>
    public float punchThresholdMinVelocity = 3f;

    /// <summary>
    /// The velocity at which the punch is considered to be ending
    /// </summary>
    public float punchEndVelocityThreshold = 1.5f;

    /// <summary>
    /// The dot product threshold that determines if the weapon is moving "forward" relative to the player's facing direction
    /// </summary>
    public float forwardDotThreshold = 0.65f;

    /// <summary>
    /// The maximum horizontal distance between the player's head and the weapon position to allow a punch
    /// </summary>
    public float maxDistanceFromHeadHorizontal = 0.25f;

    /// <summary>
    /// The maximum vertical distance between the player's head and the weapon position to allow a punch
    /// </summary>
    public float maxDistanceFromHeadVertical = 0.5f;

    /// <summary>
    /// The minimum distance between the player's head and the weapon position that must be covered during the punch
    /// </summary>
    public float minValidPunchDistance = 0.25f;

    /// <summary>
    /// The cooldown time between punches
    /// </summary>
    public float punchCooldownTime = 0.3f;

    /// <summary>
    /// The threshold for the direction consistency during the punch, determines how straight the punch needs to be
    /// </summary>
    public float directionConsistencyThreshold = 0.7f;

    /// <summary>
    /// The distance the knuckle will travel during a punch
    /// </summary>
    public float knucklePunchFlyDistance = 2.5f;

    /// <summary>
    /// Whether or not to calculate the hit quality of the punch
    /// </summary>
    public bool calculateHitQuality = true;
    
    /// <summary>
    /// A separate rigidbody that moves independently from this rigidbody, used to simulate the "punch" of the knuckle.
    /// </summary>
    public Rigidbody punchExtension;
    
    /// <summary>
    /// The speed at which the punch extension moves during the various stages of the punch
    /// </summary>
    public float punchExtensionSpeed = 16;
    
    #endregion

    #region Sound Settings Fields [Public]

    /// <summary>
    /// The minimum pitch multiplier for random pitch shifting on sound effects
    /// </summary>
    [Header("Sound Settings")]
    public float minPitch = 0.9f;
    
    /// <summary>
    /// The maximum pitch multiplier for random pitch shifting on sound effects
    /// </summary>
    public float maxPitch = 1.1f;

    /// <summary>
    /// The minimum velocity required to play the punch sound effect, useful if you need a certain speed to activate a
    /// swing sound.
    /// </summary>
    public float minVelocityForPunchSound = 5f;
    
    /// <summary>
    /// The sound played when "whooshing" the air / moving the weapon around, this is a looped sound
    /// </summary>
    public string punchWaveSound;
    
    /// <summary>
    /// The volume of the sound effects
    /// </summary>
    [Range(0f, 1f)]
    public float volume = 1.0f;
    
    #endregion
    
    #region Trail/Effect Variables [Public]

    /// <summary>
    /// The particle system used for the weapon trail effect
    /// </summary>
    [Header("Trail/Effect Information")] 
    public ParticleSystem trail; 

    /// <summary>
    /// The material used for the blade, used many times for VFX
    /// </summary>
    public MeshRenderer bladeMaterial;

    /// <summary>
    /// The material used for the trail particle system
    /// </summary>
    private Material _trailMaterial;

    /// <summary>
    /// The minimum velocity required at the tip of the weapon to enable the trail effect
    /// </summary>
    public float trailMinTipVelocity = 4;

    /// <summary>
    /// The minimum velocity required at the handle of the weapon to enable the trail effect
    /// </summary>
    public float trailMinHandleVelocity = 2;
    #endregion

    #region Upgrade Variables [Public]

    /// <summary>
    /// Reference to the blade creators that each create point of the blade
    /// </summary>
    [Header("Upgrade Information")] 
    public BladeCreator[] bladeCreators;
    #endregion
    
    #region Sound and Visual Variables [Private]
    private ParticleSystem.EmissionModule _emissionModule;
    private bool _overMinSoundVelocity = false;
    #endregion

    #region Attack Variables [Private]

    private enum PUNCH_STATE
    {
        IDLE,
        ACCELERATING,
        PUNCHING,
        KNUCKLE_FLYING,
        KNUCKLE_COMING_BACK,
        COOLDOWN
    }
    
    /// <summary>
    /// The current state of the punch
    /// </summary>
    private PUNCH_STATE _punchState = PUNCH_STATE.IDLE;

    /// <summary>
    /// The timer used for the cooldown between punches
    /// </summary>
    private float _punchCooldownTimer = 0;
    private Vector3 _lastFrameVelocity, _playerPositionAtPunchStart, _peakCurrentPunchVelocity;
    private List<Vector3> _punchPositions = new List<Vector3>();

    /// <summary>
    /// A list of debug objects that show the punch path, for visualization purposes
    /// </summary>
    private List<GameObject> _debugHitObs = new List<GameObject>();
    
    #endregion
    
    #region Teleport + Quick-Dash Variables [Private]

    /// <summary>
    /// Tracks the time when the trigger was pressed to track for double * click
    /// </summary>
    private float _lastTimeTriggerPressed;

    /// <summary>
    /// The last time the player did a quick-dash, to limit the use of it
    /// </summary>
    private float _lastQuickDashTime;

    /// <summary>
    /// A reference to if the trigger is currently pressed for more than blink attack dash duration
    /// </summary>
    private bool _triggerPressed;
    #endregion

    #region Debug Variables [Private]

    private bool _enableDebug = false;
    #endregion
    
    #region Unity Messages

    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int _baseColor = Shader.PropertyToID("_BaseColor");

    private float _timeSinceLastSwingSound;

    /// <summary>
    /// Called when this script is enabled, set up all initialized things.
    /// </summary>
    public void OnEnable()
    {
        // handle the trail getting the materials set
        if (trail)
        {
            // Duplicate the shared trail material so colour and emission changes made later touch
            // only this weapon's trail, not every trail that uses the same asset.
            _trailMaterial = Instantiate(trail.GetComponent<ParticleSystemRenderer>().trailMaterial);
            trail.GetComponent<ParticleSystemRenderer>().trailMaterial = _trailMaterial;
        }
        
        // cache emission module:
        if (trail != null)
        {
            // Emission is a struct handle into the particle system, cached once so later code can
            // toggle emission without fetching it each frame.
            _emissionModule = trail.emission;
        }
    }

    /// <summary>
    /// Set up networking values for use in Update, called by fusion after being setup on network
    /// </summary>
    public override void Spawned()
    {
        base.Spawned();
        
        // unparent the punch extension so that it can move independently
        punchExtension.transform.SetParent(null);
        // Once unparented, the extension no longer follows the hand, so Update places it by hand
        // each frame. It stays kinematic until a punch launches it, so physics does not move it
        // while idle.
        punchExtension.isKinematic = true;
    }

    /// <summary>
    /// Called to set the trail emission color (used to show upgrades)
    /// </summary>
    /// <param name="c">The color of the trail emission</param>
    /// <param name="intensity">The intensity of the trail emission</param>
    /// <param name="weight">The weight of the trail emission</param>
    public override void SetTrailEmission(Color c, float intensity, float weight = 0.8f)
    {
        if (_trailMaterial)
        {
            // Intensity scales the colour before blending, so a value above 1 gives an HDR
            // emission brighter than the raw colour.
            c *= intensity;
            Color curColor = _trailMaterial.GetColor(_emissionColor);
            // Blending with the current colour instead of replacing it lets repeated upgrade calls
            // build on each other. With weight 0.8, four fifths of the new colour goes in and one
            // fifth of the old colour stays.
            curColor = Color.Lerp(curColor, c, weight);
            _trailMaterial.SetColor(_emissionColor, curColor);
            // The keyword has to be on for the shader to use the emission colour just written.
            _trailMaterial.EnableKeyword("_EMISSION");
        }
    }

    public override void UpdateWeaponColors(Color region0, Color region1, Color region2, Color region3, Color region4, Color region5,
        Color region6, bool history = true)
    {
        foreach (var p in bladeCreators)
        {
            p.UpdateWeaponColors(0, 1, region0, false, false, history);
            p.UpdateWeaponColors(1, 1, region1, false, false, history);
            p.UpdateWeaponColors(2, 1, region2, false, false, history);
            p.UpdateWeaponColors(3, 1, region3, false, false, history);
            p.UpdateWeaponColors(4, 1, region4, false, false, history);
            p.UpdateWeaponColors(5, 1, region5, false, false, history);
            // Only the last region passes true in the fifth argument, so that work runs once per
            // blade creator, after all seven regions are set.
            p.UpdateWeaponColors(6, 1, region6, false, true, history);
        }
    }

    /// <summary>
    /// Called to set the trail color (used to show upgrades)
    /// </summary>
    /// <param name="c">The color of the trail</param>
    /// <param name="weight">The weight of the trail</param>
    public override void SetTrailColor(Color c, float weight = 0.8f)
    {
        if (_trailMaterial)
        {
            Color curColor = _trailMaterial.GetColor(_baseColor);
            curColor = Color.Lerp(curColor, c, weight);
            _trailMaterial.SetColor(_baseColor, curColor);
        }
    }

    /// <summary>
    /// Called when the weapon is held, switch any base layer values higher up to the onequipwepaon
    /// </summary>
    public void OnGrab()
    {
        this.gameObject.layer = LayerMask.NameToLayer("Item");
    }

    public override void EquipWeapon(PlayerHand _hand)
    {
        if (trail)
        {
            trail.Clear();
        }
        base.EquipWeapon(_hand);
        AudioManager.INSTANCE.PlaySoundLocal(equipSound, transform.position, 1f);
        // Clearing the previous velocity stops the first equipped frame from reading a large false
        // acceleration from stale data, which could start a punch by itself.
        _lastFrameVelocity = Vector3.zero;
    }

    /// <summary>
    /// Creates a debug object at the weapon position with the specified color
    /// </summary>
    /// <param name="c">The color to create the object with</param>
    /// <param name="scale">The scale of the object :p</param>
    private void CreateDebugObj(Color c, float scale = 0.015f)
    {
        if (!_enableDebug)
        {
            return;
        }
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.transform.localScale = new Vector3(scale, scale, scale);
        go.transform.position = transform.position;
        go.GetComponent<Collider>().enabled = false;
        go.GetComponent<MeshRenderer>().material.color = c;
        _debugHitObs.Add(go);
    }
    
    /// <summary>
    /// Called when the trigger button is "pressed", aka the motion tracking is active on this weapon, make sure to call this
    /// </summary>
    public void OnTriggerPressed()
    {
        print("PRESSED!");
        // A second press within 0.4 s of the last counts as a double press and does a quick dash
        // instead of a blink attack.
        if (Time.time - _lastTimeTriggerPressed < 0.4f)
        {
            // The quick dash has a 1 s cooldown. The blink attack also refreshes this time while
            // it aims, so a dash cannot come straight after aiming.
            if (Time.time - _lastQuickDashTime < 1)
            {
                return;
            }
            StartCoroutine(DoQuickDash());
            // Pushing the last press time 0.5 s into the future means the next press cannot count
            // as another double press. For example, a dash at t=10 sets 10.5, and a press at
            // t=10.7 gives a gap of 0.2, which is still under 0.4. So the press right after a dash
            // is handled by the dash cooldown check instead.
            _lastTimeTriggerPressed = Time.time + 0.5f;
            return;
        }
        _lastTimeTriggerPressed = Time.time;
        // This is set before the coroutine starts because the coroutine's hold loop reads it right
        // away.
        _triggerPressed = true;
        StartCoroutine(DoBlinkAttackDash());
    }

    private const string _invincibilityId = "KnuckleBase";

    /// <summary>
    /// Called when the trigger button is "released", aka the motion tracking is losing activation on this weapon, make sure to call this
    /// </summary>
    public void OnTriggerReleased()
    {
        _triggerPressed = false;
    }

    private IEnumerator DoQuickDash()
    {
        _lastQuickDashTime = Time.time;
        float maxDashDist = 3;
        float curDashDist = 0;
        float dashSpeed = 16;
        
        // The dash goes in the horizontal direction from the head to the hand. The y part is
        // cleared after normalising, so an aim that points up or down makes a shorter dash vector.
        Vector3 dashVec = (transform.position - GI.playerHeadset.transform.position).normalized;
        dashVec.y = 0;
        Vector3 boxCastOrigin = (GI.playerController.transform.position + GI.playerHeadset.transform.position) * 0.5f;
        // The box covers 90% of the body height, from the controller origin up to the head, so the
        // cast checks for walls over the player's full height.
        float vertScale = (GI.playerHeadset.transform.position.y - GI.playerController.transform.position.y) * 0.9f;
        float horiScale = 0.2f;
        if (Physics.BoxCast(boxCastOrigin, new Vector3(horiScale, vertScale, horiScale) * 0.5f, dashVec, out var hit, Quaternion.identity, maxDashDist, LayerMask.GetMask("Static")))
        {
            // The dash stops 0.2 m short of static geometry. If the hit is closer than 0.2 m the
            // distance becomes negative and the movement loop does not run.
            maxDashDist = hit.distance - 0.2f;
        }
        
        AudioManager.INSTANCE.PlaySoundNetwork("wight_dash", GI.playerController.transform.position, 1f,  1f, GI.playerController.networkObject);
        GI.playerLiving.RegisterInvincibility(_invincibilityId);
        // The extra 0.25 s caps the time so the loop still ends if the character controller is
        // blocked and the distance never builds up. For example, 3 m at 16 m/s takes 0.1875 s,
        // capped at 0.4375 s.
        float duration = maxDashDist / dashSpeed + 0.25f;
        
        while (curDashDist < maxDashDist && duration > 0) {
            duration -= GameHandler.DELTA_TIME;
            // Distance counts what was asked for, not what the controller really moved.
            curDashDist += GameHandler.DELTA_TIME * dashSpeed;
            GI.playerController.GetCharacterController().Move(dashVec * (GameHandler.DELTA_TIME * dashSpeed));
            yield return null;
        }
        
        // Invincibility is registered under a fixed id, so it must be removed with the same id. If
        // the coroutine is stopped partway through, this line never runs.
        GI.playerLiving.UnregisterInvincibility(_invincibilityId);
    }

    private float DistanceToEnemy(EnemyBase x) {
        return Vector3.Distance(x.transform.position, transform.position);
    }
    
    public IEnumerator DoBlinkAttackDash()
    {
        float pressTime = 0.4f;
        float holdTime = 0;
        // Holding for 0.4 s builds up a haptic pulse from 0 to 1. Letting go sooner skips
        // targeting, and no lunge happens.
        while (_triggerPressed && holdTime < pressTime)
        {
            holdTime += GameHandler.DELTA_TIME;
            GI.DoHapticPulse(_equippedHand.handType, holdTime / pressTime);
            yield return null;
        }
        
        EnemyBase targetEnemy = null;
        while (_triggerPressed)
        {
            // Refreshing the quick-dash time while aiming blocks a quick dash until 1 s after the
            // trigger is let go.
            _lastQuickDashTime = Time.time;
            Vector3 dir = (transform.position - GI.playerHeadset.transform.position).normalized;
            // The aim direction blends the head-to-hand direction with the head's facing, so both
            // where the hand points and where the player looks count.
            dir = dir.normalized + GI.playerHeadset.transform.forward;
            dir = dir.normalized;

            targetEnemy = null;
            // Spheres are stepped outward from 2 m to 14 m in 1.6 m steps and grow with distance.
            // For example, at 2 m the radius is 1.16, and at 13.2 m it is about 4.86. The nearest
            // band that holds a visible enemy wins.
            for (float dist = 2; dist < 14; dist += 1.6f)
            {
                if (targetEnemy)
                {
                    break;
                }
                float radius = 0.5f + 0.33f * dist;
                // The buffer holds only 10 colliders, so in a crowd some enemies in a sphere can
                // be missed. Empty slots are filtered out below.
                Collider[] colliders = new Collider[10];
                Physics.OverlapSphereNonAlloc(transform.position + dir * dist, 
                    radius, 
                    colliders, 
                    LayerMask.GetMask("Enemy", "EnemyNoCollide"), 
                    QueryTriggerInteraction.Ignore);
                // Several colliders can belong to one enemy, so duplicates are removed. Within the
                // sphere, enemies are sorted by distance from the weapon.
                foreach (var x in colliders.Where(x => x).Select(x => x.GetComponentInParent<EnemyBase>())
                             .Distinct().Where(x => x).OrderBy(DistanceToEnemy).ToArray())
                {
                    // An enemy is only picked if nothing in the static, ground or non-static
                    // layers blocks the line from the head.
                    if (!Physics.Linecast(GI.playerHeadset.transform.position, x.transform.position,
                            LayerMask.GetMask("Static", "Ground", "NonStatic")))
                    {
                        targetEnemy = x;
                        break;
                    }
                }
            }
            if (targetEnemy)
            {
                // The marker is shown again every 0.1 s for the current target only. The target is
                // cleared at the start of each pass, so when the trigger is let go the lunge goes
                // to the last enemy found.
                GI.SpawnHit("x", targetEnemy.GetCenterInWorld(), DamageType.BASE_DEFAULT, false, 0.1f, false);
            }
            yield return new WaitForSeconds(0.1f);
        }

        if (targetEnemy)
        {
            float height = GI.playerHeadset.transform.position.y - GI.playerController.transform.position.y;
            Vector3 point = targetEnemy.GetCenterInWorld();

            // If ground lies within 1.8 m under the enemy, the aim point is raised to the player's
            // eye height above that ground, so the lunge is not aimed low at a grounded enemy.
            if (Physics.Raycast(targetEnemy.GetCenterInWorld(), Vector3.down, out RaycastHit hitInfo, 1.8f,
                    LayerMask.GetMask("Static", "Ground")))
            {
                point = hitInfo.point + Vector3.up * height;
            }
            
            var dir = (point - GI.playerHeadset.transform.position).normalized;
            float dist = 1f;
            // The player stops 1 m short of the enemy centre, along the line from the head.
            Vector3 pos = targetEnemy.GetCenterInWorld() - dir * dist;
            // A long hit cooldown covers the lunge. It drops to 0.75 s once the lunge ends.
            GI.playerLiving.SetHitcooldown(2);
            GI.playerController.ResetCurrentGravity();
            GI.playerController.SetSlidingMovementSpeed(0);
            
            float dashSpeed = 20;
            float maxDashDist = Vector3.Distance(GI.playerHeadset.transform.position, pos);
            while (maxDashDist > 0)
            {
                float moveDist = dashSpeed * GameHandler.DELTA_TIME;
                if (moveDist > maxDashDist)
                {
                    moveDist = maxDashDist;
                }
                // The transform is moved directly, not through the character controller, so the
                // lunge ignores collision. The last step is clamped so the total comes out to
                // exactly the planned distance.
                GI.playerController.transform.position += dir * moveDist;
                maxDashDist -= moveDist;
                yield return null;
            }
            
            GI.playerLiving.SetHitcooldown(0.75f);
            GI.playerController.SetSlidingMovementSpeed(GI.playerLiving.MoveSpeed.GetValueFloat());

            if (Physics.Raycast(GI.playerHeadset.transform.position, Vector3.down, out RaycastHit hitInfo2, 2.2f,
                    LayerMask.GetMask("Static", "Ground")))
            {
                // This compares with the ground point hit below the head. It moves the player
                // onto that point if the player ended up below it.
                if (GI.playerController.transform.position.y < hitInfo2.point.y)
                {
                    GI.TeleportTo(hitInfo2.point);
                }
            }
            AudioManager.INSTANCE.PlaySoundNetwork("explosion_small", GI.playerController.transform.position, 1f,  1f, GI.playerController.networkObject);
            foreach (var x in GI.GetEnemiesInRadius(1.5f, transform.position))
            {
                x.RpcKnockback(2, transform.position, 13, KNOCKBACK_TYPE.FORCE_PUSH);
            }
            // Damage and knockback use the weapon's position after the lunge. Nearby enemies,
            // including the target, are pushed before the target takes the hit.
            targetEnemy.DoHit(networkObject, GI.playerLiving.PrimaryDamage.GetValueShort(), DamageType.PLAYER_PRIMARY_KNOCKBACK, transform.position, false);
        }
        yield return null;
    }
    
    #endregion

    private void OnDrawGizmos()
    {
        if (!Application.isPlaying)
        {
            return;
        }
        Vector3 headHit = transform.position - GI.playerHeadset.transform.position;
        if (headHit.sqrMagnitude > 0.001f)
        {
            headHit = headHit.normalized;
            Vector3 dir = (headHit + GI.playerHeadset.forward).normalized;
            float start = 2;
            float end = 14;
            // This mirrors the targeting sweep in DoBlinkAttackDash. Keep the start, end, step and
            // radius formula the same in both places.
            for (float dist = start; dist < end; dist += 1.6f)
            {
                float radius = 0.5f + 0.33f * dist;
                Vector3 hit = transform.position + dir * dist;
                Gizmos.color = new Color(1, 0.5f, 0, 0.3f);
                Gizmos.DrawSphere(hit, radius);
                Gizmos.color = new Color(1, 0.7f, 0, 0.8f);
                Gizmos.DrawWireSphere(hit, radius);
            }
        }
    }

    public override void UpdateWeaponMesh(Sprite shape)
    {
        base.UpdateWeaponMesh(shape);
        foreach (var x in bladeCreators)
        {
            x.shape = shape;
            x.CreateItemMesh();
            x.ReapplyColorHistory();
        }
    }

    public override void OnPlayerRotate()
    {
        base.OnPlayerRotate();
        // Moving the swing-sound timer back by 0.2 s changes when the next swing sound may play
        // after the player turns.
        _timeSinceLastSwingSound = Time.time - 0.2f;
    }

    private void HandleVisualAndSoundsUpdate()
    {
    }
    
    public virtual void Update()
    {
        HandleVisualAndSoundsUpdate();

        if (IsEquipped)
        {
            // The weapon follows the attach point on every client. Only the state authority runs
            // punch detection below.
            transform.position = EquippedHand.weaponAttachPoint.transform.position;
            transform.rotation = EquippedHand.weaponAttachPoint.transform.rotation;
        }
        
        if (!HasStateAuthority)
        {
            return;
        }

        if (IsEquipped)
        {
            // Despite its name, this holds a velocity. Acceleration is worked out below from the
            // change since last frame.
            Vector3 accel = velocityEstimator.GetVelocityEstimate();
            Vector3 mainCameraForward = GI.playerHeadset.transform.forward;

            switch (_punchState)
            {
                case PUNCH_STATE.IDLE:
                    // While idle, the extension is kept on the hand so the next launch starts from
                    // the fist.
                    punchExtension.transform.position = transform.position;
                    punchExtension.transform.rotation = EquippedHand.weaponAttachPoint.rotation;
                    
                    // Check if the weapon is close to the user's head (both horizontally and vertically)
                    float horizontalDistanceFromHead = Vector3.Distance(new Vector3(GI.playerHeadset.position.x, 0, GI.playerHeadset.position.z), new Vector3(transform.position.x, 0, transform.position.z));
                    float verticalDistanceFromHead = Mathf.Abs(GI.playerHeadset.position.y - transform.position.y);
                    // Detect initial forward acceleration movement
                    if (horizontalDistanceFromHead < maxDistanceFromHeadHorizontal && // Ensure it's close to the head horizontally
                        verticalDistanceFromHead < maxDistanceFromHeadVertical && // Ensure it's close to the head vertically
                        ((accel - _lastFrameVelocity) / GameHandler.DELTA_TIME).magnitude >= punchStartAccelerationThreshold &&  // Check acceleration
                        Vector3.Dot(accel.normalized, mainCameraForward) > forwardDotThreshold) // Punch must be forward
                    {
                        _playerPositionAtPunchStart = GI.playerController.transform.position;
                        _punchState = PUNCH_STATE.ACCELERATING;
                        _punchPositions = new List<Vector3>();
                        CreateDebugObj(Color.green);
                    }
                    break;
                case PUNCH_STATE.ACCELERATING:
                {
                    punchExtension.transform.position = transform.position;
                    //update peak if needed
                    if (accel.magnitude > _peakCurrentPunchVelocity.magnitude)
                    {
                        _peakCurrentPunchVelocity = accel;
                    }
                    // Samples are stored in the player's local space, so moving or turning the
                    // player during the punch does not distort the path.
                    _punchPositions.Add(GI.playerController.transform.InverseTransformPoint(transform.position));
                    bool ended = false;
                    
                    // Check if the weapon is still moving forward
                    if (Vector3.Dot(accel.normalized, mainCameraForward) < forwardDotThreshold) {
                        ended = true;
                        CreateDebugObj(Color.cyan, 0.015f); 
                    }

                    if (_punchPositions.Count > 1)
                    {
                        var last = _punchPositions[^1];
                        var secondToLast = _punchPositions[^2];
                        var lastPointDist = Vector3.Distance((GI.playerController.transform.TransformPoint(secondToLast)), GI.playerHeadset.transform.position); 
                        var currentPointDist = Vector3.Distance((GI.playerController.transform.TransformPoint(last)), GI.playerHeadset.transform.position);
                        // The punch ends once the fist starts moving back toward the head.
                        if (currentPointDist < lastPointDist)
                        {
                            ended = true;
                            CreateDebugObj(Color.magenta, 0.015f); 
                        }
                    }
                    // Check if the current velocity direction is too different from the previous velocity direction
                    if (Vector3.Dot(accel.normalized, _peakCurrentPunchVelocity.normalized) <
                        directionConsistencyThreshold && _peakCurrentPunchVelocity.magnitude > punchThresholdMinVelocity) //check if peak is actually worth it to not end on super short punches
                    {
                        ended = true;
                        CreateDebugObj(Color.black, 0.015f);
                    }
                    
                    if (!ended)
                    {
                        CreateDebugObj(Color.blue, 0.015f);
                    }
                    if (ended)
                    {
                        if (_peakCurrentPunchVelocity.magnitude > punchThresholdMinVelocity)
                        {
                            // Check if the punch is long enough
                            Vector3 startPoint = _punchPositions[0];
                            Vector3 endPoint = _punchPositions[^1];
                            
                            float distStart = Vector3.Distance((GI.playerController.transform.TransformPoint(startPoint)), GI.playerHeadset.transform.position);
                            float distEnd = Vector3.Distance((GI.playerController.transform.TransformPoint(endPoint)), GI.playerHeadset.transform.position);
                            // The punch must cover more than minValidPunchDistance in its distance
                            // from the head. A fast but short jab returns to idle.
                            float distDelta = Mathf.Abs(distStart - distEnd);
                            
                            if (distDelta > minValidPunchDistance)
                            {
                                _punchState = PUNCH_STATE.PUNCHING; // Transition to punching
                                CreateDebugObj(Color.white, 0.025f);
                            }
                            else
                            {
                                _punchState = PUNCH_STATE.IDLE;
                                _peakCurrentPunchVelocity = new Vector3(0, 0, 0);
                                CreateDebugObj(Color.red, 0.025f);
                            }
                        }
                        else
                        {
                            _punchState = PUNCH_STATE.IDLE;
                            _peakCurrentPunchVelocity = new Vector3(0, 0, 0);
                            CreateDebugObj(Color.gray, 0.025f);
                        }
                    }

                    break;
                }
                case PUNCH_STATE.PUNCHING:
                {
                    punchExtension.isKinematic = false;
                    //Calculate punch direction based on start and end points
                    Vector3 velocityDirection = (_punchPositions[^1] -_punchPositions[0]).normalized;
                    velocityDirection = Quaternion.Euler(0, GI.playerController.transform.localEulerAngles.y, 0) * velocityDirection;

                    // A 30% pull toward where the head faces corrects punches that land slightly
                    // off target.
                    velocityDirection = Vector3.Lerp(velocityDirection, mainCameraForward, 0.3f);
                    
                    // The extension is placed 0.125 m ahead of the hand before launch.
                    punchExtension.transform.position = transform.position + velocityDirection.normalized * 0.125f;
                    punchExtension.transform.forward = velocityDirection;
                    punchExtension.linearVelocity = velocityDirection.normalized * punchExtensionSpeed;
                    AudioManager.INSTANCE.PlaySoundLocal("critical_hit", transform.position, 1f);
                    _punchState = PUNCH_STATE.KNUCKLE_FLYING;
                    break;
                }
                // waiting for the knuckle to fly the distance
                case PUNCH_STATE.KNUCKLE_FLYING:
                    // The return begins once the knuckle passes the fly distance, or once
                    // something else has made it kinematic.
                    if (Vector3.Distance(transform.position, punchExtension.transform.position) > knucklePunchFlyDistance ||
                        punchExtension.isKinematic)
                    {
                        _punchState = PUNCH_STATE.KNUCKLE_COMING_BACK;
                    }
                    break;
                
                // knuckle comes back to hand, use kinematic and move knuckle back
                case PUNCH_STATE.KNUCKLE_COMING_BACK:
                    punchExtension.isKinematic = true;
                    //knuckle move towards hand
                    Vector3 dir = (transform.position - punchExtension.transform.position).normalized;
                    punchExtension.transform.position += dir * (punchExtensionSpeed * GameHandler.DELTA_TIME);
                    punchExtension.transform.forward = -dir;
                    
                    // The knuckle counts as returned within 0.33 m. At 16 m/s one frame moves it
                    // far less than that, so it does not overshoot and jitter.
                    if (Vector3.Distance(transform.position, punchExtension.transform.position) < 0.33f)
                    {
                        _punchState = PUNCH_STATE.COOLDOWN;
                        _punchCooldownTimer = punchCooldownTime;
                    }
                    break;
                
                case PUNCH_STATE.COOLDOWN:
                    punchExtension.transform.position = transform.position;
                    punchExtension.transform.rotation = EquippedHand.weaponAttachPoint.rotation;
                    
                    _punchCooldownTimer -= GameHandler.DELTA_TIME;
                    if (_punchCooldownTimer <= 0)
                    {
                        _punchState = PUNCH_STATE.IDLE;
                        _peakCurrentPunchVelocity = new Vector3(0, 0, 0);
                    }
                    break;
            }
        }
        // This is updated every frame, even when not equipped or not the authority, so the next
        // acceleration reading uses a fresh previous velocity.
        _lastFrameVelocity = velocityEstimator.GetVelocityEstimate();
    }
}
