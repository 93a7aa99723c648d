using System;
using System.Collections.Generic;
using Bhaptics;
using Bhaptics.SDK2;
using Fusion;
using UnityEngine;
using UnityEngine.Serialization;

public partial class MagicOrbBase : WeaponBase
{
    /* MagicOrbBase - Base component for the magic wand weapon that handles charging, shooting, and special abilities.
     * This class manages the wand's orb mechanics including:
     * - Orb charging and shooting with different elements (fire, lightning, poison)
     * - Networked state management for multiplayer synchronization
     * - Visual effects and particle systems for different weapon states
     * - Audio feedback for charging and shooting actions
     * - Magic book integration for special abilities
     */

    public const float TIME_BETWEEN_IMPACT_EVENTS = 0.2f;

    // Static hash properties for shader material optimization
    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int _emissionMap = Shader.PropertyToID("_EmissionMap");
    private static readonly int _baseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int _mainTex = Shader.PropertyToID("_MainTex");

    // Audio settings for wand interactions
    [Header("Audio Settings")]
    public float minVelocityForSwingSound = 2.0f; // Minimum velocity to trigger swing sound
    [FormerlySerializedAs("fireShootAudioSource")]
    [FormerlySerializedAs("laserShootAudioSource")]
    public AudioSource lightningShootAudioSource;

    // Magic orb gameplay settings
    [Header("Magic Orb Settings")]
    public float aimAssistFactor = 0.5f; // How much the orb aims toward the player's head
    public int velocityHistoryDelay = 2; // Frame delay for velocity history tracking

    // Prefabs for different magic bullet types
    public GameObject magicBulletPrefab;
    public GameObject magicBulletPrefabSpecialDamage;
    public GameObject magicBulletPrefabSpecialPoison;

    // Velocity tracking for the wand tip
    public VelocityEstimator velocityEstimatorTip;

    // Particle systems for orb and wand effects
    public ParticleSystem orbLoadedParticles;
    public ParticleSystem wandForwardAttackParticles;

    // Minimum handle velocity for melee hits
    public float minHandleVelocityForMelee = 3;

    // Wand visual settings
    [Header("Magic Wand Settings")]
    public MeshRenderer[] wandMeshParts;
    public ParticleSystem meeleHitParticles;

    #region Magic Spellbook

    // Projectile behavior settings
    [NonSerialized] public float orbTravelDistance = 11f;
    [NonSerialized] public float maxOrbTravelSpeed = 24;
    [NonSerialized] public float throwMultiplier = 1;
    [NonSerialized] public bool dealsHitDamage = true;

    // Area of effect damage settings
    [NonSerialized] public float explosionRadius = 1.3f;

    // Cooldown timing for magic mana recharge
    [NonSerialized] public float timeForManaChargeToComeBack = 1.5f;

    #endregion

    private readonly Queue<Vector3> _velocityHistoryTip = new();

    // References to magic book and orb objects
    private MagicBookBase _magicBook;
    private Transform _ball1;
    private Color
        _wandMeshBaseColor; // Cached base color for wand mesh for consistent restoration during state changes

    // Network state constants
    public const byte STATE_IDLE = 0;
    public const byte STATE_CHARGING_BASIC = 1;
    public const byte STATE_CHARGING_SPECIAL_POISON = 2;
    public const byte STATE_CHARGING_SPECIAL_LIGHTNING = 3;
    public const byte STATE_CHARGING_SPECIAL_FIRE = 4;
    [Networked] public byte networkedState { get; set; }
    private Vector3 _ballStartPosition, _orbReturnStartPosition;

    private int _currentChargeLevel = 0;
    private bool _wasSuccessfulSpecialAttack = false;
    private bool _overMinSoundVelocity = false;
    private float _timeSinceLastSwingSound = 0f;

    // Charging timer to track elapsed charging time
    private float _timeChargingBall = 0f;

    // Track whether the basic charge ball has completed its charge animation
    private bool _ballCharged = false;

    // Track whether the player currently wants to shoot the basic charge
    private bool _wantsToShoot = false;

    // Track orb return state
    private bool _isReturningOrb = false;
    private float _timeReturningOrb = 0f;

    // Track wand lightning attack state
    private float _timeShootingLightning = 0f;

    // Charging time tracking
    private float _timeToCharge = 0.25f;



    // Time tracking to prevent impact effect spam when holding weapon against enemies
    private float _lastTimeImpactEffectSent = 0f;

    private void OnNetworkedEncodedImpactChanged()
    {
        GameHandler.INSTANCE.impactHandler.CreateImpactFromNetworked(NetworkImpactInfo);
    }

    #region Unity Callbacks

    public override void Spawned()
    {
        base.Spawned();
        velocityEstimatorTip.BeginEstimatingVelocity();
        RunInSeconds(0.5f, () =>
        {
            // The book is looked up after a delay so the owner's inventory has time to spawn;
            // until then _magicBook is null and Update returns before any charging logic.
            _magicBook = GI.GetPlayerById(networkObject.StateAuthority).playerController.networkedPlayerInventory
                .currentSecondaryWeapon as MagicBookBase;
        });

        // Store original mesh color for consistent base color restoration
        _wandMeshBaseColor = wandMeshParts[0].material.color;
    }

    public override void EquipWeapon(PlayerHand hand)
    {
        if (!hand.IsHandEmpty() || GameHandler.INSTANCE.IsInMenu()) return;
        if (!HasStateAuthority && _ball1 != null) _ball1.gameObject.SetActive(true);
        SetOrbLoadedVisuals(false, null);
        base.EquipWeapon(hand);
    }

    public override void UnequipWeapon()
    {
        if (_ball1) _ball1.gameObject.SetActive(false);
        _wantsToShoot = false;

        SetOrbLoadedVisuals(false, null);
        if (lightningShootAudioSource.isPlaying) lightningShootAudioSource.Stop();
        if (wandForwardAttackParticles.isPlaying) wandForwardAttackParticles.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
        base.UnequipWeapon();
    }

    public void SetWandMeshPartsColor(Color c, float emissionIntensity)
    {
        for (int i = 0; i < wandMeshParts.Length; i++)
        {
            // Parts are tinted along a gradient: with four parts the ratios are 0, 1/3, 2/3 and 1,
            // so the last part gets the full colour and emission.
            var ratio = wandMeshParts.Length == 1 ? 1f : (float)i / (wandMeshParts.Length - 1);
            var colorTarget = Color.Lerp(_wandMeshBaseColor, c, ratio);
            if (i == 0) colorTarget = _wandMeshBaseColor; // Keep first part unchanged

            // Emission uses the main texture as its map so the glow follows the wand's texture
            // pattern.
            wandMeshParts[i].material.SetTexture(_emissionMap, wandMeshParts[i].material.GetTexture(_mainTex));
            wandMeshParts[i].material.SetColor(_baseColor, colorTarget);
            wandMeshParts[i].material.SetColor(_emissionColor, colorTarget * Mathf.Lerp(0f, emissionIntensity, ratio));
            wandMeshParts[i].material.EnableKeyword("_EMISSION");
        }
    }

    public override void UpdateWeaponColors(Color region0, Color region1, Color region2, Color region3, Color region4,
        Color region5, Color region6, bool history = true)
    {
        // no implementation
    }

    public override void SetTrailEmission(Color c, float intensity, float weight = 0.8f)
    {
        // no implementation
    }

    public override void SetTrailColor(Color c, float weight = 0.8f)
    {
        ParticleSystem.MainModule main = wandForwardAttackParticles.main;
        // Each call blends from the current max colour, so repeated calls drift further toward c;
        // the 0.8/1.2 band gives slight per-particle variation.
        var targetColor = Color.Lerp(main.startColor.colorMax, c, weight);
        ParticleSystem.MinMaxGradient newColor = new(targetColor * 0.8f, targetColor * 1.2f);
        main.startColor = newColor;
        ParticleSystem.SubEmittersModule subEmitters = wandForwardAttackParticles.subEmitters;
        if (subEmitters.enabled && subEmitters.subEmittersCount > 0)
        {
            // Only the first sub-emitter is recoloured.
            ParticleSystem subEmitter = subEmitters.GetSubEmitterSystem(0);
            ParticleSystem.MainModule subMain = subEmitter.main;
            subMain.startColor = newColor;
        }
    }

    private void SetOrbLoadedVisuals(bool isLoaded, ParticleSystem particleColorsToCopy)
    {
        if (isLoaded)
        {
            if (!orbLoadedParticles.isPlaying)
            {
                var main = orbLoadedParticles.main;
                // The loaded particles copy the orb's own colour; particleColorsToCopy must be
                // non-null whenever isLoaded is true.
                main.startColor = particleColorsToCopy.main.startColor;
                orbLoadedParticles.Play();
            }
        }
        else
        {
            if (orbLoadedParticles.isPlaying)
                orbLoadedParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    private void Update()
    {
        HandleVisualAndSoundsUpdate();

        // Non-authority clients only mirror the networked state visually; all charging decisions
        // happen on the state authority.
        if (!HasStateAuthority)
        {
            if (IsEquipped)
                HandleWandShootingProxy();
            return;
        }

        if (!_magicBook) return;

        // Handle return animation before any other checks
        if (_isReturningOrb)
        {
            HandleOrbReturn();
            return;
        }

        // Snap the magic ball to the grab point, fixes state desync issues
        if (configurableJoint && configurableJoint.connectedBody)
        {
            Vector3 jointAnchor = configurableJoint.connectedBody.transform.position;
            // A gap over 0.2 from the joint's connected body is treated as a desync and snapped.
            if (Vector3.Distance(jointAnchor, transform.position) > 0.2f)
                transform.position = jointAnchor;
        }


        if (_velocityHistoryTip != null && velocityEstimatorTip)
        {
            _velocityHistoryTip.Enqueue(velocityEstimatorTip.GetVelocityEstimate());
            // The queue keeps at most velocityHistoryDelay entries, so Peek returns the tip
            // velocity from that many frames ago.
            if (_velocityHistoryTip.Count > velocityHistoryDelay)
                _velocityHistoryTip.Dequeue();
        }

        if (IsEquipped)
            HandleWandShootingAuthority();
    }

    private void HandleOrbReturn()
    {
        _timeReturningOrb += GameHandler.DELTA_TIME;
        // Return reuses _timeToCharge as its duration, so a far orb that took 0.5 s to arrive also
        // takes 0.5 s to go back.
        var t = _timeReturningOrb / _timeToCharge;

        if (t < 1f)
        {
            // Move the ball back towards its charge ball position
            Vector3 targetPosition = _magicBook.GetDesiredChargeBallPosition(_ball1);

            // Create curved return path similar to creation but in reverse
            var returnStartPosition = _orbReturnStartPosition;
            // The return arc pivots 0.1 below the midpoint, mirroring the upward arc used while
            // charging.
            var returnPullBackPoint = (returnStartPosition + targetPosition) * 0.5f - Vector3.up * 0.1f; // Pull back behind center point
            _ball1.position = Vector3.Slerp(returnStartPosition - returnPullBackPoint,
                                            targetPosition - returnPullBackPoint, t) + returnPullBackPoint;
        }
        else
        {
            // Return animation complete, reset everything
            _isReturningOrb = false;
            ResetOrb();
        }
    }

    public override void OnPlayerRotate()
    {
        base.OnPlayerRotate();
        // Shifting the timestamp back 0.1 s leaves 0.35 s before the 0.45 s swing-sound gap
        // expires, so turning does not fire an immediate swoosh.
        _timeSinceLastSwingSound = Time.time - 0.1f;
    }

    private void HandleVisualAndSoundsUpdate()
    {
        var velocity = handleVelocity.GetVelocityEstimate();

        // Hysteresis: a sound needs speed above the minimum, then the hand must drop below half of
        // it before another can play, plus 0.45 s between sounds.
        if (velocity.magnitude > minVelocityForSwingSound && !_overMinSoundVelocity &&
            _timeSinceLastSwingSound < Time.time - 0.45f)
        {
            _timeSinceLastSwingSound = Time.time;
            _overMinSoundVelocity = true;
            string sound = _ballCharged ? "wand_swoosh" : "sword_swing";
            const float volume = 1f;
            if (!string.IsNullOrEmpty(sound))
            {
                // Remote wands play at 0.7 so the local player's own swings stand out.
                AudioManager.INSTANCE.PlaySoundLocal(sound, transform.position, volume, HasStateAuthority ? 1f : 0.7f,
                    velocityEstimatorTip.transform);
            }
        }
        else if (velocity.magnitude < minVelocityForSwingSound * 0.5f) _overMinSoundVelocity = false;
    }

    public void TryChargingWand()
    {
        if (!HasStateAuthority) return;
        _wantsToShoot = true;
    }

    public void UnchargeWand()
    {
        if (!HasStateAuthority) return;
        _wantsToShoot = false;
    }

    private void HandleWandShootingProxy()
    {
        // Any non-idle state is a charging state, since the charge states are numbered from 1
        // upward.
        if (networkedState >= STATE_CHARGING_BASIC)
        {
            if (!_ball1)
            {
                // Initialize basic charge ball if needed
                _ball1 = networkedState switch
                {
                    STATE_CHARGING_SPECIAL_POISON => _magicBook.specialChargeBallPoison,
                    STATE_CHARGING_SPECIAL_LIGHTNING => _magicBook.specialChargeBallLightning,
                    STATE_CHARGING_SPECIAL_FIRE => _magicBook.specialChargeBallFire,
                    _ => _magicBook.GetFreeChargeBall(velocityEstimatorTip.transform.position)
                };

                if (_ball1)
                {
                    // Charging time estimation
                    var ballDistance = Vector3.Distance(velocityEstimatorTip.transform.position, _ball1.position);
                    // Charge time scales with orb distance at half a unit per second, clamped to
                    // 0.2–0.5 s: an orb 0.6 away takes 0.3 s, one 2.0 away is capped at 0.5 s.
                    _timeToCharge = Mathf.Clamp(ballDistance / 2f, 0.2f, 0.5f);

                    _magicBook.LockChargeBall(_ball1);
                    _timeChargingBall = 0f;
                    _ballStartPosition = _ball1.position;
                }
                else return;
            }

            #region Charging

            _timeChargingBall += GameHandler.DELTA_TIME;
            if (_timeChargingBall < _timeToCharge)
            {
                // Move basic ball towards wand tip
                float chargeT = _timeChargingBall / _timeToCharge;
                Vector3 targetPosition = velocityEstimatorTip.transform.position;

                // Create a curved path through a point above the midpoint
                var startPosition = _ballStartPosition;
                // The Slerp is done relative to a pivot 0.1 above the midpoint, so the orb swings
                // along an arc instead of a straight line; at chargeT 0.5 it sits roughly over the
                // pivot rather than on the chord.
                var pullBackPoint = (startPosition + targetPosition) * 0.5f + Vector3.up * 0.1f;

                _ball1.position =
                    Vector3.Slerp(startPosition - pullBackPoint, targetPosition - pullBackPoint, chargeT) +
                    pullBackPoint;
            }

            #endregion

            else
            {
                // Basic ball fully charged
                if (!orbLoadedParticles.isPlaying)
                    SetOrbLoadedVisuals(true, _ball1.GetComponent<ParticleSystem>());

                // Keep the ball at the wand tip
                _ball1.transform.position = velocityEstimatorTip.transform.position;
            }
        }
        else if (networkedState == STATE_IDLE && _ball1)
        {
            if (!_isReturningOrb)
            {
                _isReturningOrb = true;
                _timeReturningOrb = 0f;
                _orbReturnStartPosition = _ball1.position;
            }

            _timeReturningOrb += GameHandler.DELTA_TIME;

            // Return progress over a fixed duration
            var returnTravelTime = _timeReturningOrb / 0.2f;

            // Lerp clamps, so overshooting past 1 on the last frame still lands exactly on the
            // start position.
            _ball1.position = Vector3.Lerp(_orbReturnStartPosition, _ballStartPosition, returnTravelTime);

            if (returnTravelTime >= 1f)
            {
                _magicBook.UnlockChargeBall(_ball1);
                if (orbLoadedParticles.isPlaying)
                    SetOrbLoadedVisuals(false, null);

                _ball1 = null;
                _isReturningOrb = false;
            }
        }
    }

    private void HandleWandShootingAuthority()
    {
        #region Canceling

        // Orb shooting cancelation
        if (_wantsToShoot && GI.IsInMenu())
        {
            ResetOrb();
            _wantsToShoot = false;
            networkedState = STATE_IDLE;
            return;
        }

        if (GI.IsInMenu() && wandForwardAttackParticles.isPlaying)
            RpcSetLightningParticles(false);

        // Releasing before the orb arrives cancels the charge; once fully charged, release falls
        // through and fires instead.
        if (!_wantsToShoot && _timeChargingBall < _timeToCharge)
        {
            // Cancel the magic ball return automatically
            if (_ball1)
            {
                StartReturningOrb();
            }
            else
            {
                _ball1 = null;
                _ballCharged = false;
                _timeChargingBall = 0f;
                _currentChargeLevel = 0;
                _timeToCharge = 0.25f;
                networkedState = STATE_IDLE;
                SetOrbLoadedVisuals(false, null);
            }

            return;
        }

        #endregion

        #region Charge Start

        if (!_ball1)
        {
            // A charged, open book turns the pull into a special attack using whichever special
            // orb is nearest the tip.
            if (_magicBook.isBookOpenAndCharged)
            {
                var ball = _magicBook.GetClosestSpecialChargeBall(velocityEstimatorTip.transform.position);
                _ball1 = ball.transform;

                // Set network state based on which ball was selected
                if (_ball1 == _magicBook.specialChargeBallPoison)
                    networkedState = STATE_CHARGING_SPECIAL_POISON;
                else if (_ball1 == _magicBook.specialChargeBallLightning)
                    networkedState = STATE_CHARGING_SPECIAL_LIGHTNING;
                else if (_ball1 == _magicBook.specialChargeBallFire) networkedState = STATE_CHARGING_SPECIAL_FIRE;
            }
            else
            {
                _ball1 = _magicBook.GetFreeChargeBall(velocityEstimatorTip.transform.position);
                networkedState = STATE_CHARGING_BASIC;

                // charging time estimation
                if (_ball1)
                {
                    float distance = Vector3.Distance(velocityEstimatorTip.transform.position, _ball1.position);
                    // Same distance-based charge time as on proxies, so both sides animate the
                    // pull over matching durations; special orbs keep the previous or default 0.25
                    // s.
                    _timeToCharge = Mathf.Clamp(distance / 2f, 0.2f, 0.5f);
                }
            }

            // No free orb means nothing to charge this frame, though networkedState has already
            // been set.
            if (!_ball1)
                return;

            _ballStartPosition = _ball1.transform.position;
            // Locking the orb keeps the book from handing it to another request while this wand
            // holds it.
            _magicBook.LockChargeBall(_ball1);
        }

        #endregion

        #region Charging

        _timeChargingBall += GameHandler.DELTA_TIME;
        // Isn't charged
        if (_timeChargingBall < _timeToCharge)
        {
            GI.DoHapticPulse(_equippedHand.handType, 0.25f, 0.01f, 0.01f);
            var t = _timeChargingBall / _timeToCharge;
            Vector3 targetT = velocityEstimatorTip.transform.position;

            // Create a curved path through a point above the midpoint
            if (!_ball1) return;
            Vector3 startPosition = _ballStartPosition;
            var pullBackPoint = (startPosition + targetT) * 0.5f + Vector3.up * 0.1f;

            _ball1.position = Vector3.Slerp(startPosition - pullBackPoint, targetT - pullBackPoint, t) + pullBackPoint;
        }
        // Is charged
        else
        {
            if (!_ballCharged)
            {
                GI.InvokeModdingEvent(GI.e_onWandCharged, _ball1);
                SetOrbLoadedVisuals(true, _ball1.GetComponent<ParticleSystem>());
                AudioManager.INSTANCE.PlaySoundLocal("wand_charge", _ball1.position, 1f, 1f, _ball1);

                // The basic ball tints the wand blue
                if (networkedState == STATE_CHARGING_BASIC)
                {
                    SetWandMeshPartsColor(Colors.CreateByte(80, 90, 217), 1.2f);
                }
            }

            _currentChargeLevel = 1;
            _ballCharged = true;

            if (_magicBook.isBookOpenAndCharged)
            {
                if (networkedState == STATE_CHARGING_SPECIAL_LIGHTNING)
                {
                    _ball1.transform.position = velocityEstimatorTip.transform.position;

                    // hold trigger to shoot, otherwise nothing happens
                    if (_wantsToShoot && !wandForwardAttackParticles.isPlaying) return;

                    // cancel if the wand is released close to the book's charge position
                    if (!wandForwardAttackParticles.isPlaying && Vector3.Distance(
                            velocityEstimatorTip.transform.position,
                            _magicBook.GetDesiredChargeBallPosition(0, _magicBook.isBookOpenAndCharged, Vector3.forward)) < 0.2f)
                    {
                        StartReturningOrb();
                        return;
                    }

                    // special attack consumed the charges
                    _wasSuccessfulSpecialAttack = true;
                    SetOrbLoadedVisuals(false, null);
                    // Beam time accumulates every frame the beam is active; past 4 s the special
                    // charge is spent and the wand resets.
                    _timeShootingLightning += GameHandler.DELTA_TIME;

                    // shooting has started but particles are not playing yet
                    if (!wandForwardAttackParticles.isPlaying)
                    {
                        RpcSetLightningParticles(true);
                        AudioManager.INSTANCE.PlaySoundLocal("wand_fire_particles",
                            velocityEstimatorTip.transform.position, 1f, 1f, velocityEstimatorTip.transform);

                        // Ensure all other special charge balls are turned off
                        foreach (ParticleSystem ball in _magicBook.chargeBallsSpecial) ball.gameObject.SetActive(false);
                    }

                    // shooting is already running
                    {
                        // Update the position of the ball to follow the wand tip while lightning is active
                        _ball1.transform.position = velocityEstimatorTip.transform.position;

                        // Haptic feedback while lighting long held
                        GI.DoHapticPulse(_equippedHand.handType, 1f, 0.02f, 0.01f);

                        // shoot cooldown
                        if (_timeShootingLightning > 4f)
                        {
                            _timeChargingBall = 0f;
                            _timeShootingLightning = 0f;
                            _magicBook.ResetSpecialCharge();
                            _ball1 = null;
                            RpcSetLightningParticles(false);

                            _magicBook.UnchargeBook(false);
                            _wantsToShoot = false;
                        }
                    }
                }
                else if (networkedState == STATE_CHARGING_SPECIAL_POISON ||
                         networkedState == STATE_CHARGING_SPECIAL_FIRE)
                {
                    // Direction is still aimed toward the orb
                    _ball1.transform.position = velocityEstimatorTip.transform.position;

                    // hold trigger to shoot
                    if (_wantsToShoot) return;

                    // send projectile
                    var bulletSpeed = networkedState == STATE_CHARGING_SPECIAL_POISON ? 7f : maxOrbTravelSpeed;
                    GameObject specialBullet = networkedState == STATE_CHARGING_SPECIAL_POISON
                        ? magicBulletPrefabSpecialPoison
                        : magicBulletPrefabSpecialDamage;
                    OnThrow(EquippedHand, specialBullet, bulletSpeed);

                    // projectile did not splinter off
                    _wasSuccessfulSpecialAttack = false;
                    if (_isReturningOrb) return; // Orb return animation is already running (StartReturningOrb was called)

                    // projectile did splinter off, ball also gets consumed now
                    _wasSuccessfulSpecialAttack = true;
                    ResetOrb();
                }
            }

            // Normal charged ball
            else
            {
                // Direction is still aimed toward the orb
                _ball1.transform.position = velocityEstimatorTip.transform.position;

                // hold trigger to shoot
                if (_wantsToShoot) return;

                // send projectile
                OnThrow(EquippedHand, magicBulletPrefab, maxOrbTravelSpeed);

                if (_isReturningOrb) return; // Orb return animation is already running (StartReturningOrb was called)

                // The orb is not unlocked after a basic shot, since the projectile was given this
                // orb.
                ResetOrb(false);
            }
        }

        #endregion
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void RpcSetLightningParticles(bool play)
    {
        if (play)
        {
            wandForwardAttackParticles.Play();
            AudioManager.INSTANCE.PlaySoundLocal("wand_special_lightning_start",
                velocityEstimatorTip.transform.position, 1f, 1f, velocityEstimatorTip.transform);

            lightningShootAudioSource.Play();
        }
        else
        {
            wandForwardAttackParticles.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
            AudioManager.INSTANCE.PlaySoundLocal("wand_special_lightning_end",
                velocityEstimatorTip.transform.position, 1f, 1f, velocityEstimatorTip.transform);

            lightningShootAudioSource.Stop();
        }
    }

    #endregion

    #region Special Attack

    public void ResetOrb(bool unlock = true)
    {
        // All balls back
        SetWandMeshPartsColor(_wandMeshBaseColor, 0f); // Use cached base color, turn off emission
        if (_ball1 != null)
            _ball1.gameObject.SetActive(true);
        _ballCharged = false;
        _timeChargingBall = 0f;
        _currentChargeLevel = 0;

        SetOrbLoadedVisuals(false, null);

        // Special orbs are consumed only after a real special attack; a cancelled or returned
        // special leaves the book charged.
        if (networkedState != STATE_CHARGING_BASIC && _wasSuccessfulSpecialAttack)
        {
            // Consumes the charge ball if it was special
            _magicBook.ResetSpecialCharge();

            _magicBook.UnchargeBook(false);
            _wantsToShoot = false;

            foreach (ParticleSystem ball in _magicBook.chargeBallsSpecial) ball.gameObject.SetActive(false);
        }

        // Unlocking is skipped when the orb has just been handed to a projectile.
        if (_ball1 != null && unlock) _magicBook.UnlockChargeBall(_ball1);
        _ball1 = null;
    }

    // Apply the wished velocity so the aimbot will work better.
    public void SpoofVelocityHistoryForMockController(Vector3 pVelocity)
    {
        _velocityHistoryTip.Clear();
        for (var i = 0; i < velocityHistoryDelay; i++)
            _velocityHistoryTip.Enqueue(pVelocity);
    }

    public void OnThrow(PlayerHand hand, GameObject bulletPrefab, float maxBulletSpeed = 18f)
    {
        if (!HasStateAuthority) return;
        var isRight = hand.handType == PlayerHand.HandType.Right;

        // Without velocity history there is no direction to aim, so the throw is dropped and the
        // orb stays held.
        if (_velocityHistoryTip.Count <= 0) return;
        Vector3 headsetForward = GameHandler.INSTANCE.playerHeadset.transform.forward;
        Vector3 velocityDirection = _velocityHistoryTip.Peek().normalized;
        Vector3 force = velocityEstimatorTip.GetVelocityEstimate();
        var projectileSpeed = force.magnitude;
        // With aimAssistFactor 0.5 the direction is halfway between the delayed swing direction
        // and the headset forward.
        Vector3 direction = Vector3.Lerp(velocityDirection, headsetForward, aimAssistFactor);

        // Orb doesn't have enough charge or velocity to shoot
        if (_currentChargeLevel == 0)
        {
            ResetOrb();
            return;
        }

        // Make the ball return to wand if they didnt have enough speed
        if (velocityEstimatorTip.GetVelocityEstimate().magnitude < 3f)
        {
            StartReturningOrb();
            return;
        }


        // Deactivate the main magic ball after successful shooting
        _ball1.gameObject.SetActive(false);

        // Spawn the bullet at the tip position
        var bullet = GI.QueueInstantiate(bulletPrefab, velocityEstimatorTip.transform.position);
        var playerMagicOrbProjectile = bullet.GetComponent<PlayerMagicOrbProjectile>();
        playerMagicOrbProjectile.Initialize(_ball1,
            GetComponentsInChildren<BoxCollider>(), this);

        // Apply bullet velocity, capped at the max bullet speed
        var bulletRb = bullet.GetComponent<Rigidbody>();
        // Speed comes from the current tip speed times throwMultiplier, capped at maxBulletSpeed:
        // a 30 units/s swing with cap 24 launches at 24.
        bulletRb.linearVelocity = direction * projectileSpeed * throwMultiplier;
        if (bulletRb.linearVelocity.magnitude > maxBulletSpeed)
            bulletRb.linearVelocity = bulletRb.linearVelocity.normalized * maxBulletSpeed;
        bullet.transform.forward = bulletRb.linearVelocity.normalized;

        AudioManager.INSTANCE.PlaySoundLocal("wand_throw_orb", velocityEstimatorTip.transform.position, 1f, 1f);
        GI.InvokeModdingEvent(GI.e_onWandCast, bullet);
        BhapticsLibrary.Play(!isRight ? "grabobject_left" : "grabobject_right");
        GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_AMOUNT_ORBS_SHOT, 1);
    }

    void StartReturningOrb()
    {
        // Check if there's an orb to return
        if (_ball1 == null)
        {
            // Without an orb there is nothing to animate, so state is reset at once.
            ResetOrb(); // Fallback to immediate reset if no ball exists
            return;
        }

        // Reset flags and start return animation
        _wasSuccessfulSpecialAttack = false;
        SetOrbLoadedVisuals(false, null);
        _isReturningOrb = true;
        _timeReturningOrb = 0f;

        // Store return start position for smooth return animation
        _orbReturnStartPosition = _ball1.position;
    }

    #endregion

    public bool DoesWantToCharge() => _wantsToShoot;

    #region Hit Behaviour - Weapon doesn't have hitbox, dismember is still handled on client with colliders only

    public virtual void OnCollisionEnter(Collision pCollision)
    {
        /* OnCollisionEnter - Handles impact effects when the wand collides with surfaces.
         * Only processes collisions for the local player with state authority.
         * Plays impact sounds and effects based on the physics material of the collided surface.
         * Includes spam prevention to avoid excessive effects when holding weapon against enemies.
         */
        if (!HasStateAuthority || GI.playerLiving.isDead)
            return;

        var velocity = handleVelocity.GetVelocityEstimate();
        
        // Only play impact effects when moving with sufficient velocity and not spamming
        // Prevents constant effects when holding weapon steady against enemy
        bool shouldPlayImpactEffect = velocity.magnitude > 0.5f && 
                                     (Time.time - _lastTimeImpactEffectSent) > TIME_BETWEEN_IMPACT_EVENTS;
        
        if (shouldPlayImpactEffect && EquippedHand != null)
        {
            _lastTimeImpactEffectSent = Time.time; // Update timestamp to prevent spam
            
            if (pCollision.collider.sharedMaterial != null)
            {
                // Create impact sound and visual effects based on collision material
                NetworkImpactInfo.amountParticles = 8;
                NetworkImpactInfo.volume = 0.7f;
                NetworkImpactInfo.impactType = ImpactHandler.IMPACT_TYPE.KNIFE;
                NetworkImpactInfo.position = pCollision.GetContact(0).point;
                NetworkImpactInfo.physicsMaterialId = GI.impactHandler.GetIndexFromPhysicsMaterial(pCollision.collider.sharedMaterial);
                
                GI.impactHandler.CreateImpactAt(pCollision.collider.sharedMaterial, pCollision.GetContact(0).point,
                    8, true, 0.7f, ImpactHandler.IMPACT_TYPE.KNIFE);
            }
            
            GI.DoHapticPulse(EquippedHand.handType, 1f, 0.07f, 0.01f);
        }

        var collidedWith = pCollision.transform;

        // Only these tags can take melee hits or be deflected; anything else only gets the impact
        // effect.
        if (!(collidedWith.CompareTag("Enemy") || collidedWith.CompareTag("DestroyProp") ||
              collidedWith.CompareTag("Bullet") || collidedWith.CompareTag("DungeonTorch"))) return;

        // Early validation to prevent null reference exceptions
        if (pCollision.rigidbody == null) return;

        var entity = pCollision.rigidbody.GetComponent<LivingBase>();
        if (entity == null)
        {
            var enemyBaseReference = pCollision.rigidbody.GetComponent<EnemyBaseReference>();
            if (enemyBaseReference != null) entity = enemyBaseReference.enemy;
        }

        // Hits are skipped on invalid, invincible, cooling-down or already dead targets so one
        // contact cannot apply damage repeatedly.
        if (entity == null || entity.networkObject == null || !entity.networkObject.IsValid ||
            entity.IsInvincible || entity.hitCooldownTimerPrimary > 0 || entity.Health <= 0)
            return;


        var tooSlow = velocity.magnitude < minHandleVelocityForMelee;
        if (collidedWith.CompareTag("Bullet"))
        {
            BulletBase bullet = pCollision.rigidbody.GetComponent<BulletBase>();

            // Deflection needs a melee-speed swing and a known origin; the wand colliders then
            // ignore the bullet so it cannot hit the wand again on the way back.
            if (bullet.invertVelocityOnHit && !tooSlow && bullet.Origin != null)
            {
                // Exception: needed for soul reaper
                Collider[] colliders = GetComponentsInChildren<Collider>();
                Collider bulletCollider = bullet.GetComponent<Collider>();
                bullet.TryInvertVelocity();

                // Avoid collision with the player, it will damage twice otherwise
                foreach (Collider wandcol in colliders)
                    Physics.IgnoreCollision(wandcol, bulletCollider);

                // Do damage information
                ItemInterpreter.HitInfos hitInfo = new()
                {
                    entity = entity,
                    hitPosition = pCollision.GetContact(0).point,
                    damage = damageStat.GetValueFloat(),
                    usedWeapon = this
                };

                return;
            }

            // Cannot control the velocity of this, due to rigidbody prediction
            if (!bullet.HasStateAuthority) bullet.OnPredictDeathLocal();
            bullet.RpcOnDeath();
        }

        if (tooSlow) return;

        HitReactionReference hitReaction =
            entity.GetComponent<HitReactionReference>();
        if (hitReaction != null)
        {
            // Reaction force scales with hand speed up to 1, reached at 20 units/s; a 10 units/s
            // hit gives 0.5.
            var hitForce = Mathf.Min(1f, velocity.magnitude / 20f);
            hitReaction.DoHitReaction(pCollision.collider,
                velocity.normalized * hitForce,
                pCollision.GetContact(0).point);
        }

        // Armor pieces take the hit instead of the entity
        var armorPiece = pCollision.collider.GetComponent<ArmorPiece>();
        if (armorPiece != null)
        {
            // Armour absorbs the hit using the player's primary damage, and the entity takes
            // nothing.
            armorPiece.DoHit(networkObject, GameHandler.INSTANCE.playerLiving.PrimaryDamage.GetValueShort());
            return;
        }

        var armoredPartHit = pCollision.collider.GetComponent<ArmoredPart>();
        if (armoredPartHit != null && !armoredPartHit.CanHitPart()) return;

        DismemberObject dismemberObject = pCollision.collider.GetComponent<DismemberObject>();
        if (dismemberObject) dismemberObject.TryDismember();

        var damage = 2;

        var hitInformation = new ItemInterpreter.HitInfos
        {
            entity = entity,
            hitPosition = pCollision.GetContact(0).point,
            damage = damage,
            usedWeapon = this
        };

        // Predict the death locally when the hit will be lethal
        EnemyBase enemy = entity as EnemyBase;
        var instakill = enemy != null && enemy.instakillOnMeeleDamage;
        byte matIndex = GI.impactHandler.GetIndexFromPhysicsMaterial(pCollision.collider.sharedMaterial);
        // The death animation is started locally when this hit will be lethal, to hide network
        // delay before the authority confirms.
        if (entity.predictDestroyAnimation && (entity.NetworkLivingInfoRef.networkHealth -
                                               hitInformation.damage <= 0 || instakill) &&
            entity.IsDoHitValid(DamageType.PLAYER_PRIMARY_KNOCKBACK))
            entity.OnPredictDeathLocal();
        
        // Element augment Forceful Flourish (only while the orb is charged)
        if (entity is EnemyBase enemyBaseAugment && _ballCharged)
        {
            var thisFlourish =
                GI.weaponComboInterpreter.currentSelectedWeaponCombo.IsAugmentEquipped("forceful_flourish");
            if (!enemyBaseAugment.IsBoss() && thisFlourish)
            {
                enemyBaseAugment.RpcKnockback(6f, GI.playerController.transform.position, 9f, KNOCKBACK_TYPE.FORCE_PUSH);
                AudioManager.INSTANCE.PlaySoundLocal("wand_fire_particles", pCollision.GetContact(0).point, 0.8f, 1f,
                    networkObject.transform);
                meeleHitParticles.transform.forward =
                    (transform.position - GI.playerHeadset.transform.position).normalized;
                meeleHitParticles.Emit(40);
            }
        }

        var damageTaken = hitInformation.damage;
        damageTaken = entity.DoHit(networkObject,
            instakill ? (short)Mathf.Max(entity.Health + 1, damageTaken) : (short)damageTaken,
            DamageType.PLAYER_PRIMARY_KNOCKBACK, hitInformation.hitPosition, false, matIndex, 8, 1f, ImpactHandler.IMPACT_TYPE.KNIFE);

        GameHandler.INSTANCE.DoHapticPulse(EquippedHand.handType, 1f, 0.07f, 0.01f);

        // Hit vest with normal hit, two different vectors depending on hand
        if (EquippedHand != null)
            BhapticsLibrary.Play(EquippedHand.handType == PlayerHand.HandType.Left
                ? "recoilnormal_left"
                : "recoilnormal_right");
    }

    #endregion
}
