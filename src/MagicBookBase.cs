/*
 * Drives a networked spell-book weapon that deals melee damage on contact, fires a sweeping arc
 * attack when swung fast, and keeps a ring of mana balls orbiting it. Each arc attack locks and
 * hides the nearest free ball, and a coroutine later flies it back. Killing enemies refills a
 * special charge, whose balls return to the book. While that charge is held, a networked charge
 * request opens the book, pulls the mana balls in and shows the special balls. Ball ownership is
 * shared through the ball GameObject names: "OCCUPIED" marks a ball as taken. The book-open flag
 * and the _isBookInAnimation flag decide who may move the balls each LateUpdate. Spawned detaches
 * the balls from the book and Despawned deletes them, so the two must stay paired.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bhaptics.SDK2;
using Fusion;
using UnityEngine;
using Color = UnityEngine.Color;

public class MagicBookBase : WeaponBase
{
    /// <summary>
    /// Shader and animator IDs are hashed once so the per-frame color and speed calls in
    /// LateUpdate, the trail methods and SetBookVisualOpenState skip string lookups.
    /// </summary>
    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int _baseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int _speedModifier = Animator.StringToHash("SpeedModifier");
    
    [Header("Melee Velocity Information")] 
    public VelocityEstimator tipVelocity;
    /// <summary>
    /// In OnCollisionEnter, if the handle speed or the tip speed is below its minimum, the hit
    /// deals no damage and cannot reflect bullets. Impact effects still play, and non-reflected
    /// bullets are still destroyed.
    /// </summary>
    public float minHandleVelocity = 1f;
    public float minTipVelocity = 1f;
    
    [Header("Sound Settings")]
    public float minPitch = .9f;
    public float maxPitch = 1.1f;
    [Range(0f, 1f)]
    public float volume = 1f;
    
    [Header("Trail/Effect Information")]
    public ParticleSystem trail;
    public ParticleSystem enemyHitParticles;
    public MeshRenderer handleMaterial;
    public MeshRenderer bladeMaterial;
    private Material _trailMaterial;
    /// <summary>
    /// HandleVisualAndSoundsUpdate enables trail emission only while the tip is faster than 4 and
    /// the handle faster than 2, both at once.
    /// </summary>
    public float trailMinTipVelocity = 4;
    public float trailMinHandleVelocity = 2;

    [Header("Magic Related")] 
    public ParticleSystem magicArcAttack;
    /// <summary>
    /// These play when the book finishes opening. While the special charge is held, LateUpdate
    /// recolors their start color every frame.
    /// </summary>
    public ParticleSystem[] bookChargedParticles;
    
    [Header("Other Stuff")]
    public BladeCreator[] bladeCreators;
    /// <summary>
    /// One ball per mana point; only the first maxMana are active. Spawned unparents them, so they
    /// live in world space and are placed by LateUpdate or MoveBall. Their names double as a lock
    /// flag.
    /// </summary>
    public ParticleSystem[] chargeBalls;
    public ParticleSystem[] chargeBallsSpecial;
    public ParticleSystem poisonCircleSpecialAttack;
    public ParticleSystem particleExplosionSpecialReady;
    public Transform chargeParticlesCenter;
    public AudioSource bookChargedAudioSource;
    /// <summary>
    /// Only the first renderer's material instance is kept as _glowMaterial. LateUpdate assigns it
    /// back to every renderer in this array.
    /// </summary>
    public MeshRenderer[] glowRenderers;
    public ParticleSystem bookSpecialReadyParticles;
    
    [Header("Networking Help")]
    public Transform specialChargeBallPoison;
    public Transform specialChargeBallFire;
    public Transform specialChargeBallLightning;

    /// <summary>
    /// The kill counter and its timestamp are local, not networked, and change only through
    /// GIOnEventEntityDeath, which is subscribed on state authority alone.
    /// </summary>
    [NonSerialized] public int currentKills;
    [NonSerialized] public float timeOfLastKill;
    /// <summary>
    /// Set to maxMana by Spawned and SetMaxMana. LateUpdate orbits the regular balls only while it
    /// is positive.
    /// </summary>
    [NonSerialized] public int currentCharge;

    [NonSerialized]
    public int killsUntilSpecialAttack = 5;
    [NonSerialized]
    public float timeForManaChargeToComeBack = 1.5f;

    /// <summary>
    /// Networked so every peer rebuilds ball visibility through OnMaxManaChanged when the authority
    /// changes it.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnMaxManaChanged))]
    public int maxMana { get; set; } = 3;
    
    /// <summary>
    /// Starts true, so the special charge is available right after spawning.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnHasSpecialChargeChanged))]
    public NetworkBool hasSpecialCharge { get; set; } = true;
    
    private ParticleSystem.EmissionModule _emissionModule;
    private ParticleSystem _enemyHitParticlesInstance;
    
    private float _lastSwordClashEventTime;
    private bool _wantsToShoot;
    private bool _isBookInAnimation;
    private Animator _animator;
    private Material _glowMaterial;
    private MagicOrbBase _magicOrbBase;
    [NonSerialized]
    public bool isBookOpenAndCharged;

    /// <summary>
    /// Every change of this networked request starts DoBookCharging or DoBookUncharging on every
    /// peer through OnWantsToChargeChanged.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnWantsToChargeChanged))]
    private NetworkBool _networkedWantsToCharge { get; set; }
    /// <summary>
    /// Grows while the book is open and charged, and resets to zero otherwise. It drives both the
    /// charged orbit angle and how far the special balls spread out from the center.
    /// </summary>
    private float _timeInSpecialCharge;
    /// <summary>
    /// Last impact this peer has reacted to; Render compares against it to notice a new networked
    /// impact.
    /// </summary>
    private NetworkImpactInfo _prevNetworkImpactInfo = new NetworkImpactInfo();

    public override void Render()
    {
        base.Render();
        // Only the position is compared, so a new impact at exactly the previous point does not
        // replay the effect.
        if (_prevNetworkImpactInfo.position != NetworkImpactInfo.position)
        {
            _prevNetworkImpactInfo = NetworkImpactInfo;
            OnNetworkedEncodedImpactChanged();
        }
    }

    private void OnHasSpecialChargeChanged()
    {
        // On the state authority, SetBookVisualOpenState and MoveBackSpecialBalls drive these
        // particles directly. This callback handles only the other peers.
        if (!HasStateAuthority)
        {
            if (hasSpecialCharge)
            {
                bookSpecialReadyParticles.Play();
            }
            else
            {
                bookSpecialReadyParticles.Stop();
            }
        }
    }

    private void OnMaxManaChanged()
    {
        UpdateChargeBallVisibility();
    }

    public void SetMaxMana(int count)
    {
        // Clamped to 1..6: SetMaxMana(9) stores 6 and SetMaxMana(0) stores 1. Charge is refilled
        // to the new maximum.
        count = Mathf.Clamp(count, 1, 6);
        maxMana = count;
        currentCharge = count;
        UpdateChargeBallVisibility();
    }
    
    /// <summary>
    /// Activates the first maxMana balls and deactivates the rest. For example, with 6 balls and
    /// maxMana 3, indices 0–2 are shown and 3–5 hidden.
    /// </summary>
    private void UpdateChargeBallVisibility()
    {
        for (int i = 0; i < chargeBalls.Length; i++)
        {
            bool shouldBeActive = i < maxMana;
            chargeBalls[i].gameObject.SetActive(shouldBeActive);
        }
    }

    public override void Spawned()
    {
        base.Spawned();
        
        // The orb lookup and glow setup run one second after spawn. Until then _glowMaterial is
        // null, LateUpdate skips glow work, and DoBookCharging on the authority exits early.
        RunInSeconds(1, () =>
        {
            if (HasStateAuthority)
            {
                _magicOrbBase = GI.inventory.currentPrimaryWeapon as MagicOrbBase;
            }
            
            // Reading Renderer.material creates a per-renderer copy; only the copy from the first
            // renderer is kept. An empty glowRenderers array throws here.
            _glowMaterial = glowRenderers.Select(meshRenderer => meshRenderer.material).ToArray()[0];
            _glowMaterial.SetColor(_baseColor, Color.white);
            _glowMaterial.SetColor(_emissionColor, Color.white);
            _glowMaterial.EnableKeyword("_EMISSION");
        });
        
        if (trail)
        {
            // The trail material is cloned so that SetTrailColor and SetTrailEmission change only
            // this book's trail, not the shared asset.
            _trailMaterial = Instantiate(trail.GetComponent<ParticleSystemRenderer>().trailMaterial);
            trail.GetComponent<ParticleSystemRenderer>().trailMaterial = _trailMaterial;
        }

        if (enemyHitParticles && _enemyHitParticlesInstance == null)
        {
            // The hit-particle instance is spawned unparented. SpawnHitImpactParticles moves it to
            // each hit point.
            _enemyHitParticlesInstance = Instantiate(enemyHitParticles.gameObject, transform.position, Quaternion.identity).GetComponent<ParticleSystem>();
        }
        
        if (trail != null)
        {
            _emissionModule = trail.emission;
        }

        if (HasStateAuthority)
        {
            // Only the authority counts kills. Despawned unsubscribes under the same
            // HasStateAuthority test.
            GI.EventEntityDeath += GIOnEventEntityDeath;
        }

        _animator = GetComponent<Animator>();

        if (!HasStateAuthority && grassCutVelocityComponent != null)
        {
            grassCutVelocityComponent.gameObject.tag = "OtherPlayerWeapon";
        }
        
        _animator = GetComponent<Animator>();
        // Playing the open clip from time 0 at speed 0 freezes the book in its first, closed pose.
        // SetBookVisualOpenState later runs it forward or backward from wherever it is.
        _animator.Play("MagicBookOpen", 0, 0);
        _animator.SetFloat(_speedModifier, 0);
        
        // Detached balls no longer follow the book's transform. LateUpdate and MoveBall position
        // them in world space, and Despawned must delete them explicitly.
        foreach (var chargeBall in chargeBalls)
        {
            chargeBall.transform.SetParent(null);
        }
        
        foreach (var chargeBall in chargeBallsSpecial)
        {
            chargeBall.transform.SetParent(null);
        }
        
        // Special balls stay silent until DoBookCharging or MoveBackBall plays them.
        foreach (var chargeBall in chargeBallsSpecial)
        {
            chargeBall.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        currentCharge = maxMana;
        UpdateChargeBallVisibility();
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);

        if (HasStateAuthority)
        {
            GI.EventEntityDeath -= GIOnEventEntityDeath;
        }
        // Spawned detaches the balls on every client, so every client deletes them.
        foreach (ParticleSystem t in chargeBalls)
        {
            if (t != null)
            {
                GI.Delete(t.gameObject);
            }
        }
        
        foreach (var ball in chargeBallsSpecial)
        {
            if (ball != null)
            {
                GI.Delete(ball.gameObject);
            }
        }
        // RpcSpawnArcAttackVisuals unparents the arc effect, so it is deleted here along with the
        // balls.
        GI.Delete(magicArcAttack.gameObject);
    }

    public override void SetTrailEmission(Color c, float intensity, float weight = .8f)
    {
        if (_trailMaterial)
        {
            // The target is scaled by intensity, then blended toward with weight. From a black
            // emission, target (1,0,0) and intensity 2 at weight .8 give (1.6,0,0).
            c *= intensity;
            Color trailColor = _trailMaterial.GetColor(_emissionColor);
            trailColor = Color.Lerp(trailColor, c, weight);
            _trailMaterial.SetColor(_emissionColor, trailColor);
            _trailMaterial.EnableKeyword("_EMISSION");
        }
    }

    public int GetAvailableMana()
    {
        // Counts the first maxMana balls that are neither locked nor hidden. With maxMana 3 and
        // one ball out after an arc attack, the result is 2.
        return chargeBalls.Take(maxMana).Count(ball => !ball.gameObject.name.Contains("OCCUPIED") && ball.gameObject.activeSelf);
    }
    
    public Transform GetFreeChargeBall(Vector3 position)
    {
        // Nearest free, active ball among the first maxMana, or null when every one is locked or
        // hidden.
        return chargeBalls.Take(maxMana).Where(ball =>
                !ball.gameObject.name.Contains("OCCUPIED") && ball.gameObject.activeSelf)
            .OrderBy(ball => Vector3.Distance(ball.transform.position, position))
            .Select(ball => ball.transform).FirstOrDefault();
    }

    public ParticleSystem GetClosestSpecialChargeBall(Vector3 position)
    {
        // Ignores activeSelf, unlike the regular lookup. Returns null when every special ball is
        // locked.
        return chargeBallsSpecial.Where(ball => !ball.gameObject.name.Contains("OCCUPIED"))
            .OrderBy(ball => Vector3.Distance(ball.transform.position, position))
            .FirstOrDefault();
    }
    
    public void LockChargeBall(Transform ball)
    {
        if (ball)
        {
            // The GameObject name is the lock. Every check uses Contains("OCCUPIED"), so any other
            // name, including "FREE", counts as unlocked.
            ball.name = "OCCUPIED";
        }
    }

    public void UnlockChargeBall(Transform ball)
    {
        if (ball)
        {
            ball.name = "FREE";
        }
    }
    
    public override void UpdateWeaponColors(
        Color region0, Color region1, Color region2, Color region3, Color region4, Color region5, Color region6, bool history = true)
    {
        // Each blade creator receives the seven region colors in order 0–6. Only the region 6 call
        // passes true as its fifth argument.
        foreach (var bladeLengthMaterial in bladeCreators)
        {
            bladeLengthMaterial.UpdateWeaponColors(0, 1.0f, region0, false, false, history);
            bladeLengthMaterial.UpdateWeaponColors(1, 1.0f, region1, false, false,  history);
            bladeLengthMaterial.UpdateWeaponColors(2, 1.0f, region2, false, false,  history);
            bladeLengthMaterial.UpdateWeaponColors(3, 1.0f, region3, false, false,  history);
            bladeLengthMaterial.UpdateWeaponColors(4, 1.0f, region4, false, false, history);
            bladeLengthMaterial.UpdateWeaponColors(5, 1.0f, region5, false, false, history);
            bladeLengthMaterial.UpdateWeaponColors(6, 1.0f, region6, false, true, history);
        }
    }
    
    public override void SetTrailColor(Color c, float weight = .8f)
    {
        if (_trailMaterial)
        {
            Color trailColor = _trailMaterial.GetColor(_baseColor);
            trailColor = Color.Lerp(trailColor, c, weight);
            _trailMaterial.SetColor(_baseColor, trailColor);
        }

        // The arc attack's start color is blended from its current maximum toward c, then widened
        // to 0.8x–1.2x. From white toward red at .8, the blend is (1,.2,.2) and the range is
        // (.8,.16,.16) to (1.2,.24,.24).
        var comp1 = magicArcAttack.main;
        var lerpedColor = Color.Lerp(comp1.startColor.colorMax, c, weight);
        var gradient = new ParticleSystem.MinMaxGradient(lerpedColor * 0.8f, lerpedColor * 1.2f);
        comp1.startColor = gradient;
        
        // The same gradient goes to every regular ball. Only the arc attack's own color feeds the
        // next blend.
        foreach (var chargeBall in chargeBalls)
        {
            ParticleSystem.MainModule comp = chargeBall.main;
            comp.startColor = gradient;
        }
    }
    
    /// <summary>
    /// Virtual so subclasses can change the speeds that OnCollisionEnter uses for its threshold,
    /// volume and hit-reaction strength.
    /// </summary>
    public virtual Vector3 GetHandleVelocityEstimate()
    {
        return handleVelocity.GetVelocityEstimate();
    }

    public virtual Vector3 GetTipVelocityEstimate()
    {
        return tipVelocity.GetVelocityEstimate();
    }
    
    public override void EquipWeapon(PlayerHand _hand)
    {
        // Equipping is refused if the book is already equipped, the local player is dead while
        // holding authority, or a menu is open.
        if (IsEquipped || (GI.playerLiving.isDead && HasStateAuthority) || GI.IsInMenu())
            return;

        if (HasStateAuthority)
        {
            // Stamped before the empty-hand check, so even a refused equip blocks arc attacks for
            // the next 0.4 s.
            _timeOfLastArcAttack = Time.time;
            if (!GI.inventory.primaryWeaponHand.IsHandEmpty(false))
            {
                return;
            }

            // The primary weapon is equipped into the primary hand before the book itself, and
            // only when that hand is empty.
            GI.inventory.currentPrimaryWeapon.EquipWeapon(GI.inventory.primaryWeaponHand);
        }

        // The right hand gets an x scale of -1, mirroring the book.
        transform.localScale = _hand.handType == PlayerHand.HandType.Right ? new Vector3(-1, 1, 1) : new Vector3(1, 1, 1);
        // The trail is cleared so no streak is drawn from the book's previous location.
        if (trail != null) trail.Clear();
        base.EquipWeapon(_hand);
        AudioManager.INSTANCE.PlaySoundLocal(equipSound, transform.position);
    }

    public override void UnequipWeapon()
    {
        // On the authority, an unequipped book does nothing. Other peers always fall through to
        // the base call.
        if (HasStateAuthority && !IsEquipped)
            return;

        if (HasStateAuthority)
        {
            if (GI.inventory.currentPrimaryWeapon &&
                GI.inventory.currentPrimaryWeapon.IsEquipped)
            {
                GI.inventory.currentPrimaryWeapon.UnequipWeapon();
            }
            // Clearing the request starts DoBookUncharging on every peer through the change
            // callback.
            _networkedWantsToCharge = false;

            if (bookChargedAudioSource.isPlaying)
            {
                bookChargedAudioSource.Stop();
            }
        }
        base.UnequipWeapon();
    }

    private void OnWantsToChargeChanged()
    {
        if (_networkedWantsToCharge)
        {
            // A new coroutine starts on each toggle. On the authority, overlapping runs are
            // serialized by _isBookInAnimation; other peers start the visuals immediately.
            StartCoroutine(DoBookCharging());
        }
        else
        {
            StartCoroutine(DoBookUncharging());
        }
    }

    public void TryChargingBook()
    {
        // Charging needs the special charge and no open menu; otherwise the request is ignored.
        if (!hasSpecialCharge || GI.IsInMenu())
        {
            return;
        }
        _networkedWantsToCharge = true;
    }

    public void UnchargeBook(bool didSuccessfulAttack = false)
    {
        // An uncharge with no charge pending is ignored.
        if (_networkedWantsToCharge == false)
        {
            return;
        }
        _networkedWantsToCharge = false;
    }

    public bool DoesWantToCharge()
    {
        return _networkedWantsToCharge;
    }
    
    private IEnumerator MoveBall(Transform ballTransform, Vector3 startPosition, Vector3 endPosition, bool stopAtEnd, ParticleSystemStopBehavior stopBehavior)
    {
        // The progress counter advances by DELTA_TIME×4 until it reaches .4, so a move lasts about
        // 0.1 s. At a DELTA_TIME of 0.0167 it adds about 0.067 per frame.
        var timeToCharge = .4f;
        var normalizedMoveTime = 0f;
        var moveSpeed = 4;
        Vector3 bookStartPos = transform.position; // Will be warped to other position when old position travels further like magic
        while(normalizedMoveTime < timeToCharge)
        {
            // The book's displacement since the move began is added, so the ball stays attached to
            // a moving book.
            Vector3 diff = transform.position - bookStartPos;
            var lerpTime = normalizedMoveTime / timeToCharge;
            ballTransform.position = Vector3.Lerp(startPosition, endPosition, lerpTime) + diff;

            normalizedMoveTime += GameHandler.DELTA_TIME * moveSpeed;
            yield return null;
        }

        if (stopAtEnd)
        {
            ballTransform.GetComponent<ParticleSystem>().Stop(true, stopBehavior);    
        }
    }

    private IEnumerator DoBookCharging()
    {
        if (HasStateAuthority)
        {
            // Without the orb reference (before the delayed setup or when no MagicOrbBase is the
            // primary weapon), the authority skips the whole sequence.
            if (_magicOrbBase == null)
            {
                yield break;
            }

            while (_isBookInAnimation)
            {
                // If the request is withdrawn while an earlier animation is running, this run is
                // abandoned before it changes anything.
                if(!_networkedWantsToCharge)
                    yield break;
                yield return null;
            }
            _isBookInAnimation = true;
        }

        // The regular balls collapse to 0.1 below the charge center, along its up axis, and are
        // stopped with their particles cleared.
        Vector3 bookCenter = chargeParticlesCenter.transform.position - chargeParticlesCenter.transform.up * 0.1f;
        
        foreach (var chargeBall in chargeBalls)
        {
            StartCoroutine(MoveBall(chargeBall.transform, chargeBall.transform.position, bookCenter, true, ParticleSystemStopBehavior.StopEmittingAndClear));
        }
        
        yield return new WaitForSeconds(.025f);
        
        if (HasStateAuthority)
        {
            // The wand is uncharged 0.025 s after the balls start moving, before the book opens.
            _magicOrbBase.UnchargeWand();
        }
        
        SetBookVisualOpenState(true);
        
        yield return new WaitForSeconds(0.125f);
        
        foreach (var chargeBall in chargeBallsSpecial)
        {
            chargeBall.gameObject.SetActive(true);
            chargeBall.Play(true);
        }

        foreach (var t in bookChargedParticles)
        {
            t.Play();
        }
        
        if (HasStateAuthority)
        {
            // The loop starts at a random offset and fades in over .33 s. Only the authority hears
            // it.
            bookChargedAudioSource.time = UnityEngine.Random.Range(0, bookChargedAudioSource.clip.length);
            bookChargedAudioSource.FadeIn(.33f, 1);
        }
        isBookOpenAndCharged = true;
        _isBookInAnimation = false;
    }

    private IEnumerator DoBookUncharging()
    {
        if (HasStateAuthority)
        {
            // Waits for a running charge animation. If charging is requested again meanwhile, this
            // uncharge is dropped.
            while (_isBookInAnimation)
            {
                if(_networkedWantsToCharge)
                    yield break;
                yield return null;
            }
            
            // Closing is held back while the orb is still charging or its forward attack particles
            // are still playing.
            while(_magicOrbBase.DoesWantToCharge() || _magicOrbBase.wandForwardAttackParticles.isPlaying)
            {
                yield return null;
            }
            
            _isBookInAnimation = true;
            
            bookChargedAudioSource.FadeOut(.33f);
        }

        foreach (var bookChargedParticle in bookChargedParticles)
        {
             bookChargedParticle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        
        foreach (var chargeBall in chargeBallsSpecial)
        {
            // With a zero offset, GetDesiredChargeBallPosition returns just the charged orbit
            // center near the handle. Every special ball converges there and stops emitting.
            StartCoroutine(MoveBall(chargeBall.transform, chargeBall.transform.position, GetDesiredChargeBallPosition(0, true, Vector3.zero), true, ParticleSystemStopBehavior.StopEmitting));
        }
        yield return new WaitForSeconds(0.2f);
        
        
        // Cleared 0.2 s in, just before the closing animation, so LateUpdate starts parking the
        // special balls at the book center.
        isBookOpenAndCharged = false;
        SetBookVisualOpenState(false);
        
        yield return new WaitForSeconds(0.45f);
        
        var bookCenter = chargeParticlesCenter.transform.position - chargeParticlesCenter.transform.up * 0.1f;
        foreach (var chargeBall in chargeBalls)
        {
            chargeBall.Play(true);
            // isBookOpenAndCharged is false here, so the target is the uncharged orbit. The 0.1
            // time offset aims 8° ahead at 80°/s to cover the flight.
            var desiredPos = (GetDesiredChargeBallPosition(chargeBall.transform, isBookOpenAndCharged, Vector3.forward, 0.1f));
            StartCoroutine(MoveBall(chargeBall.transform, bookCenter, desiredPos, false, ParticleSystemStopBehavior.StopEmitting));       
        }
        
        yield return new WaitForSeconds(0.1f);
        _isBookInAnimation = false;
    }
    
    public void SetBookVisualOpenState(bool open)
    {
        // The current normalized time is clamped to 0..1 and replayed, with the speed parameter
        // set to +1 or -1. This way a reversal mid-animation continues from the current pose
        // instead of jumping.
        var currentAnimTime = Mathf.Clamp01(_animator.GetCurrentAnimatorStateInfo(0).normalizedTime);
        _animator.Play("MagicBookOpen", 0, currentAnimTime);
        _animator.SetFloat(_speedModifier, open ? 1 : -1);

        AudioManager.INSTANCE.PlaySoundLocal(open ? "tome_open" : "tome_close", transform.position);
        if (!open)
        {
            AudioManager.INSTANCE.PlaySoundLocal("tome_close_shimmer_end", transform.position);
        }
        
        // Closing shows the special-ready particles only when the charge is still held; opening
        // always hides them.
        if (hasSpecialCharge && !open)
        {
            bookSpecialReadyParticles.Play();
        }

        if (open)
        {
            bookSpecialReadyParticles.Stop();
        }
    }
    
    public virtual void OnCollisionEnter(Collision pCollision)
    {
        // Only the authority resolves hits, and only while the local player is alive.
        if (!HasStateAuthority || GI.playerLiving.isDead) return;

        Vector3 handleVelocity = GetHandleVelocityEstimate();
        Vector3 tipVelocity = GetTipVelocityEstimate();
        
        // True when either speed is below its minimum. The hit then still plays impact feedback
        // but skips damage and bullet reflection.
        bool invalidAttackAngle = handleVelocity.magnitude < minHandleVelocity || tipVelocity.magnitude < minTipVelocity;
        // Volume grows with handle speed and is capped at 1. A speed of 2.5 gives 0.5; any speed
        // of 5 or more gives 1.
        float velocityBasedVolume = Mathf.Min(1, handleVelocity.magnitude / 5f);
        if (handleVelocity.magnitude > 0.5f)
        {
            if (EquippedHand != null)
            {
                if (pCollision.collider.sharedMaterial != null)
                {
                    // Filling NetworkImpactInfo lets other peers replay the impact through Render.
                    // The authority plays it locally on the next line.
                    NetworkImpactInfo.amountParticles = 8;
                    NetworkImpactInfo.volume = velocityBasedVolume;
                    NetworkImpactInfo.impactType = ImpactHandler.IMPACT_TYPE.KNIFE;
                    
                    NetworkImpactInfo.position = pCollision.GetContact(0).point;
                    NetworkImpactInfo.physicsMaterialId = GI.impactHandler.GetIndexFromPhysicsMaterial(pCollision.collider.sharedMaterial);
                    
                    GI.impactHandler.CreateImpactAt(pCollision.collider.sharedMaterial, pCollision.GetContact(0).point, 8, false, velocityBasedVolume, ImpactHandler.IMPACT_TYPE.KNIFE);
                }
                GI.DoHapticPulse(EquippedHand.handType, 1, 0.07f, 0.01f);
            }
        }

        var otherTransform = pCollision.transform;
        if (!otherTransform)
            return;

        // Contact with another weapon pulses haptics at most once per 0.33 s. Any weapon contact
        // ends here or at the tag filter below, so weapons never take damage.
        if (otherTransform.CompareTag("PlayerWeapon") && Time.time - _lastSwordClashEventTime > 0.33)
        {
            _lastSwordClashEventTime = Time.time;
            if (EquippedHand != null)
            {
                GI.DoHapticPulse(EquippedHand.handType, 1, 0.07f, 0.01f);
            }
            
            return;
        }
        if (!otherTransform.CompareTag("Enemy") && !otherTransform.CompareTag("DestroyProp") && !otherTransform.CompareTag("Bullet") && !otherTransform.CompareTag("DungeonTorch"))
        {
            return;
        }

        if (!pCollision.rigidbody)
        {
            return;
        }
        
        // The living target is found either directly on the rigidbody or through its
        // EnemyBaseReference.
        LivingBase livingBase = pCollision.rigidbody.GetComponent<LivingBase>();
        if (livingBase == null && pCollision.rigidbody.GetComponent<EnemyBaseReference>() != null)
        {
            livingBase = pCollision.rigidbody.GetComponent<EnemyBaseReference>().enemy;
        }

        if (!livingBase)
        {
            return;
        }

        if (!livingBase.networkObject || !livingBase.networkObject.IsValid)
        {
            return;
        }

        // Invincible targets, targets still in their primary hit cooldown, and dead targets are
        // skipped entirely.
        if (livingBase.IsInvincible || livingBase.hitCooldownTimerPrimary > 0 || livingBase.Health <= 0)
        {
            return;
        }
        
        if (otherTransform.CompareTag("Bullet"))
        {
            BulletBase bullet = pCollision.rigidbody.GetComponent<BulletBase>();
            // A fast enough swing reflects a bullet that supports inversion and has an origin. The
            // book's colliders then ignore it, so the reflected bullet cannot hit the book again.
            if (bullet.invertVelocityOnHit && !invalidAttackAngle && bullet.Origin != null)
            {
                Collider[] myColliders = GetComponentsInChildren<Collider>();
                Collider bulletCollider = bullet.GetComponent<Collider>();
                    
                bullet.TryInvertVelocity();
                // Ignore Collision Collider with own weapon
                foreach (var myCollider in myColliders)
                {
                    Physics.IgnoreCollision(myCollider, bulletCollider);   
                }
                
                // The hit events are raised for the deflection, then the method returns before any
                // DoHit, so the bullet entity is not damaged here.
                ItemInterpreter.HitInfos hInfos = new ItemInterpreter.HitInfos
                {
                    entity = livingBase,
                    hitPosition = pCollision.GetContact(0).point,
                    damage = damageStat.GetValueFloat(),
                    usedWeapon = this,
                };
                    
                if (weaponTier == WeaponGenerator.WeaponTier.PRIMARY)
                {
                    hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, hInfos.damage, v => hInfos.damage = v, hInfos);
                }
                else
                {
                    hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, hInfos.damage, v => hInfos.damage = v, hInfos);
                }
                    
                hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, hInfos.damage, v => hInfos.damage = v, hInfos);
                hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onMeleeHitEntity, hInfos.damage, v => hInfos.damage = v, hInfos);
                hInfos.damage = Mathf.Clamp(hInfos.damage, 0, short.MaxValue);
                return;
            }
            
            // Otherwise the bullet is destroyed. A peer without the bullet's authority predicts
            // its death locally first.
            if (!bullet.HasStateAuthority)
            {
                bullet.OnPredictDeathLocal();
            }
            bullet.RpcOnDeath();
        }
        
        // Apply hit reactions
        if (!invalidAttackAngle)
        {
            var hitReactionReference = livingBase.GetComponent<HitReactionReference>();
            if (hitReactionReference != null)
            {
                // The reaction push is the tip direction scaled by tip speed ÷ 20, capped at 1. A
                // tip speed of 10 gives half strength.
                float velocityOfSwing = Mathf.Min(1, tipVelocity.magnitude / 20f);
                hitReactionReference.DoHitReaction(pCollision.collider, (tipVelocity.normalized) * velocityOfSwing, pCollision.GetContact(0).point);
            }
            
            ItemInterpreter.HitInfos lHitInfos = new ItemInterpreter.HitInfos
            {
                entity = livingBase,
                hitPosition = pCollision.GetContact(0).point,
                damage = damageStat.GetValueFloat(),
                usedWeapon = this,
            };

            // A DamageMultiplier on the struck collider scales the base damage before any modding
            // event sees it.
            var multiplier = pCollision.collider.GetComponent<DamageMultiplier>();
            if (multiplier)
            {
                lHitInfos.damage *= multiplier.multiplier;
            }
            
            // Modding listeners adjust damage in a fixed order: tier-specific, then weapon, then
            // melee.
            if (weaponTier == WeaponGenerator.WeaponTier.PRIMARY)
            {
                lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, lHitInfos.damage, v => lHitInfos.damage = v, lHitInfos);
            }
            else
            {
                lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, lHitInfos.damage, v => lHitInfos.damage = v, lHitInfos);
            }
            
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, lHitInfos.damage, v => lHitInfos.damage = v, lHitInfos);
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onMeleeHitEntity, lHitInfos.damage, v => lHitInfos.damage = v, lHitInfos);
            // The result is clamped to 0..short.MaxValue, so the short cast in DoHit cannot
            // overflow.
            lHitInfos.damage = Mathf.Clamp(lHitInfos.damage, 0, short.MaxValue);
            
            bool suicideKills = livingBase is EnemyBase enemyBase && enemyBase.instakillOnMeeleDamage;
            
            ArmorPiece armorPiece = pCollision.collider.GetComponent<ArmorPiece>();
            if (armorPiece != null)
            {
                // Armor takes the raw damage stat, not the modified value. The living target,
                // dismemberment and haptics are all skipped.
                armorPiece.DoHit(networkObject, damageStat.GetValueShort(), DamageType.PLAYER_PRIMARY_KNOCKBACK, lHitInfos.hitPosition);
                SpawnHitImpactParticles(pCollision.GetContact(0).point);
            }
            else
            {
                ArmoredPart armoredPart = pCollision.collider.GetComponent<ArmoredPart>();
                // An armored part that cannot be hit only shows sparks.
                if (armoredPart != null && !armoredPart.CanHitPart())
                {
                    SpawnHitImpactParticles(pCollision.GetContact(0).point);
                    return;
                }

                // Death is predicted locally when the expected networked health drops to zero or
                // below, or the enemy dies to any melee hit, provided the hit type is valid for
                // the target.
                if (livingBase.predictDestroyAnimation &&
                    (livingBase.NetworkLivingInfoRef.networkHealth - lHitInfos.damage <= 0 || suicideKills)
                    && livingBase.IsDoHitValid(DamageType.PLAYER_PRIMARY_KNOCKBACK))
                {
                    livingBase.OnPredictDeathLocal();
                }

                byte physicsMaterialIndex = GI.impactHandler.GetIndexFromPhysicsMaterial(pCollision.collider.sharedMaterial);
                
                DismemberObject dismemberObject = pCollision.collider.GetComponent<DismemberObject>();
                if (dismemberObject)
                {
                    dismemberObject.TryDismember();
                }
                
                SpawnHitImpactParticles(pCollision.GetContact(0).point);

                var damage = lHitInfos.damage;
                // An instant-kill target takes at least Health+1. With Health 40 and damage 12, 41
                // is sent.
                damage = livingBase.DoHit(
                        networkObject,
                        suicideKills ? (short)Mathf.Max(livingBase.Health + 1, damage) : (short)damage,
                        DamageType.PLAYER_PRIMARY_KNOCKBACK,
                        lHitInfos.hitPosition,
                        false, physicsMaterialIndex,
                        8, velocityBasedVolume,
                        impactType: ImpactHandler.IMPACT_TYPE.BODY);
                    
                if (EquippedHand != null)
                {
                    GameHandler.INSTANCE.DoHapticPulse(EquippedHand.handType, 1, 0.07f, 0.01f);
                }
                
                // When no hand is equipped, the right-hand haptic effect is played.
                if (EquippedHand != null && EquippedHand.handType == PlayerHand.HandType.Left)
                {
                    BhapticsLibrary.Play("recoilnormal_left");
                }
                else
                {
                    BhapticsLibrary.Play("recoilnormal_right");
                }
            }
        }
    }

    public void SpawnHitImpactParticles(Vector3 pPosition)
    {
        // Moves the shared instance to the hit point and emits as many particles as its first
        // burst's maximum. This requires the system to define at least one burst.
        if (_enemyHitParticlesInstance)
        {
            _enemyHitParticlesInstance.transform.position = pPosition;
            _enemyHitParticlesInstance.Emit((int)_enemyHitParticlesInstance.emission.GetBurst(0).maxCount);
        }
    }

    private void OnNetworkedEncodedImpactChanged()
    {
        // The authority already played this impact in OnCollisionEnter; other peers replay it from
        // the networked data.
        if (!HasStateAuthority)
        {
            GameHandler.INSTANCE.impactHandler.CreateImpactFromNetworked(NetworkImpactInfo);
        }
    }

    public virtual void Update()
    {
        var joint = configurableJoint;
        // If the joint's connected body drifts more than 0.3 away, the book snaps onto it instead
        // of being pulled across by the joint.
        if (joint && joint.connectedBody)
        {
            var pos = joint.connectedBody.transform.position;
            if (Vector3.Distance(pos, transform.position) > 0.3f)
            {
                transform.position = pos;
            }
        }
        
        if (HasStateAuthority)
        {
            HandleVisualAndSoundsUpdate();
        }
    }

    private void LateUpdate()
    {
        // Regular balls orbit only while there is charge, the book is closed and no charge is
        // pending. Locked, hidden or animating balls are left where their coroutines put them.
        if (currentCharge > 0 && !isBookOpenAndCharged && _networkedWantsToCharge == false)
        {
            for (var i = 0; i < chargeBalls.Length; i++)
            {
                var chargeBall = chargeBalls[i];
                if (chargeBall.name.Contains("OCCUPIED"))
                    continue;
                
                if (_isBookInAnimation)
                    continue;

                if (!chargeBall.gameObject.activeSelf)
                    continue;
                
                chargeBall.transform.position = GetDesiredChargeBallPosition(i, isBookOpenAndCharged, Vector3.forward);
            }
        }

        if (hasSpecialCharge)
        {
            if (isBookOpenAndCharged)
            {
                // The timer only runs while the book is open and charged.
                _timeInSpecialCharge += GameHandler.DELTA_TIME;
            }
            else
            {
                _timeInSpecialCharge = 0;
            }
            var bookCenter = chargeParticlesCenter.transform.position;
            for (var index = 0; index < chargeBallsSpecial.Length; index++)
            {
                var chargeBall = chargeBallsSpecial[index];
                if (chargeBall.name.Contains("OCCUPIED"))
                    continue;

                if (_isBookInAnimation)
                    continue;
                
                // Lerp clamps its factor, so the special balls spiral out from the center to the
                // full 0.1 radius over the first second after opening. When closed, they sit at
                // the book center.
                var correctedForward = Vector3.Lerp(Vector3.zero, Vector3.forward, _timeInSpecialCharge * 1f);
                chargeBall.transform.position = isBookOpenAndCharged ? GetDesiredChargeBallPosition(index, isBookOpenAndCharged, correctedForward, 0, chargeBallsSpecial.Length) : bookCenter;
            }
        }

        if (_glowMaterial != null)
        {
            if (hasSpecialCharge)
            {
                if (chargeBallsSpecial.Length > 0)
                {
                    Color[] colors = new Color[chargeBallsSpecial.Length];
                    for (int i = 0; i < chargeBallsSpecial.Length; i++)
                    {
                        colors[i] = chargeBallsSpecial[i].main.startColor.color;
                    }
                    
                    if (colors.Length > 0)
                    {
                        // Cycles through the special balls' colors at two per second. With 3
                        // colors at Time.time 1.7, the index is 3 % 3 = 0, the next index is 1,
                        // and the blend factor is .4.
                        int currentIndex = (int)(Time.time * 2) % colors.Length;
                        int nextIndex = (currentIndex + 1) % colors.Length;
                        float lerpFactor = (Time.time * 2) % 1;
                        
                        Color newColor = Color.Lerp(colors[currentIndex], colors[nextIndex], lerpFactor);
                        // Emission is doubled for the glow. The charged particles get the same
                        // doubled color.
                        _glowMaterial.SetColor(_emissionColor, newColor * 2);

                        foreach (var particleSystem in bookChargedParticles)
                        {
                            ParticleSystem.MainModule module = particleSystem.main;
                            module.startColor = newColor * 2;
                        }
                    }
                }
            }
            else
            {
                // Without the special charge, the glow turns off and the base becomes a muted
                // grey-blue.
                _glowMaterial.SetColor(_emissionColor, Color.black);
                _glowMaterial.SetColor(_baseColor, new Color(0.5f, 0.5f, 0.6f));
            }

            foreach (var meshRenderers in glowRenderers)
            {
                // The single glow material instance is reassigned to every renderer each frame.
                meshRenderers.material = _glowMaterial;
            }
        }
    }
    
    public Vector3 GetDesiredChargeBallPosition(Transform chargeBall)
    {
        return GetDesiredChargeBallPosition(chargeBall, isBookOpenAndCharged, Vector3.forward);
    }
    
    public Vector3 GetDesiredChargeBallPosition(Transform chargeBall, bool bookCharged, Vector3 offset, float timeOffset = 0)
    {
        // A transform that is not one of the regular balls gives index -1, and the overload below
        // then returns Vector3.zero.
        int index = Array.IndexOf(chargeBalls, chargeBall.GetComponent<ParticleSystem>());
        return GetDesiredChargeBallPosition(index, bookCharged, offset, timeOffset);
    }

    public Vector3 GetDesiredChargeBallPosition(int index, bool bookCharged, Vector3 offset, float timeOffset = 0, int totalCount = -1)
    {
        // Regular balls use maxMana as the ring size; callers pass chargeBallsSpecial.Length for
        // the special ring.
        if (totalCount < 0)
        {
            totalCount = maxMana;
        }
        
        // Out-of-range indices return the world origin rather than a point on the ring.
        if (index < 0 || index >= totalCount) return Vector3.zero;
        
        // Balls are spaced evenly around the ring: with 3 balls, the angles are 0°, 120° and 240°.
        float angle = totalCount > 0 ? 360f / totalCount * index : 120f * index;
        
        float rotationSpeedClose = 90f;
        float rotationSpeedFar = 80f;
        // Closed, the ring turns at 80°/s on global time. Charged, it turns at 90°/s from the
        // moment of opening. For example, index 1 of 3 at Time.time 2 sits at 120 + 160 = 280°.
        float currentRotation = ((bookCharged ? _timeInSpecialCharge : Time.time) + timeOffset) * (bookCharged ? rotationSpeedClose : rotationSpeedFar) % 360f;
        
        Quaternion baseRotation = chargeParticlesCenter.rotation;
        // The charged ring is tilted 90° about x and recentered 0.15 up and 0.1 forward from the
        // handle.
        if (bookCharged)
        {
            baseRotation *= Quaternion.Euler(90f, 0f, 0f);
        }
        Quaternion rotation = baseRotation * Quaternion.Euler(0, angle + currentRotation, 0);
        
        Vector3 center = chargeParticlesCenter.position;
        if (bookCharged)
        {
            center = handleVelocity.transform.position + handleVelocity.transform.up * 0.15f + handleVelocity.transform.forward * 0.1f;
        }
        // The offset is scaled by 0.1, so Vector3.forward gives a 0.1-radius ring.
        return center + rotation * offset * 0.1f;
    }

    public override void UpdateWeaponMesh(Sprite shape)
    {
        base.UpdateWeaponMesh(shape);
    }
    
    /// <summary>
    /// A zero vector marks an unset swing start or end.
    /// </summary>
    private Vector3[] _swingPositions = new Vector3[2];
    private float _timeOverSwingLimit;
    private float _timeOfLastArcAttack;
    private Transform _ballToShoot;
    private bool _ballCharged;
    /// <summary>
    /// Set on player rotation; TrySpawnArcAttack refuses to fire within 0.15 s of it.
    /// </summary>
    private float _timeOfLastRotation;
    public override void OnPlayerRotate()
    {
        base.OnPlayerRotate();
        _timeOfLastRotation = Time.time;
    }

    private void HandleVisualAndSoundsUpdate()
    {
        var velocity = handleVelocity.GetVelocityEstimate();
        // A swing counts only while handle speed exceeds 4. The first fast frame records the start
        // point.
        if (velocity.magnitude > 4)
        {
            if (_swingPositions[0] == Vector3.zero)
            {
                _swingPositions[0] = handleVelocity.transform.position;
            }
            
            _timeOverSwingLimit += GameHandler.DELTA_TIME;
            // After 0.125 s above that speed, and at least 0.4 s since the last arc attack, the
            // current point becomes the swing end and is tested every frame.
            if (_timeOverSwingLimit >= 0.125f && Time.time - _timeOfLastArcAttack > 0.4f)
            {
                _swingPositions[1] = handleVelocity.transform.position;
                var headset = GI.playerHeadset.transform;
                // The test axis is horizontal and perpendicular to the view direction.
                var rotationAxis = Vector3.Cross(headset.forward, Vector3.up);
                var right = rotationAxis.normalized;
                var startDir = _swingPositions[0] - headset.position;
                var endDir = _swingPositions[1] - headset.position;
                float dotProd = 0.342f * startDir.magnitude * endDir.magnitude;
                // The test passes when the product of the start and end offsets along that axis is
                // below the threshold. Start 0.3 left and end 0.3 right give -0.09, which always
                // passes, while large offsets on one side fail.
                if (Vector3.Dot(startDir, right) * Vector3.Dot(endDir, right) < dotProd)
                {
                    TrySpawnArcAttack();
                    _timeOverSwingLimit = 0;
                    _swingPositions[0] = _swingPositions[1] = Vector3.zero;
                }
                // A swing still failing the test after 0.6 s is discarded so a new one can start.
                if (_timeOverSwingLimit > 0.6f)
                {
                    _timeOverSwingLimit = 0;
                    _swingPositions[0] = _swingPositions[1] = Vector3.zero;
                }
            }
        }
        else
        {
            _timeOverSwingLimit = 0;
            _swingPositions[0] = _swingPositions[1] = Vector3.zero;
        }

        if (trail)
        {
            _emissionModule.enabled = tipVelocity.GetVelocityEstimate().magnitude > trailMinTipVelocity && velocity.magnitude > trailMinHandleVelocity;
        }
    }
    
    void TrySpawnArcAttack()
    {
        // No arc attack while the book is open or unequipped, or within 0.15 s of a player
        // rotation.
        if(isBookOpenAndCharged || !IsEquipped) return;
        if(Time.time - _timeOfLastRotation < 0.15f) return;
        
        _ballToShoot = GetFreeChargeBall(transform.position);
        if (!_ballToShoot)
            return;

        // Locking and hiding the ball removes it from the mana count, the LateUpdate orbit and
        // GetFreeChargeBall until UnlockChargeBallAfterDelay returns it.
        LockChargeBall(_ballToShoot);
        _ballToShoot.gameObject.SetActive(false);

        var swingStartEndDifference = (_swingPositions[1] - _swingPositions[0]);
        var forwardVector = swingStartEndDifference.normalized;
        // If the swing start and end coincide, the headset's right vector is used, and both points
        // collapse to the book's position so the attack spawns there.
        if (forwardVector == Vector3.zero)
        {
            forwardVector = GI.playerHeadset.transform.right;
            _swingPositions[0] = _swingPositions[1] = transform.position;
        }
        
        var headset = GI.playerHeadset.transform;
        var rotationAxis = Vector3.Cross(headset.forward, forwardVector);
        var rotationAxisNorm = rotationAxis.normalized;
        
        var swingPosition = (_swingPositions[0] + _swingPositions[1]) * 0.5f;
        _timeOfLastArcAttack = Time.time;
        // The effect is centered on the swing midpoint, aimed along the view, and rolled around an
        // axis perpendicular to both the view and the swing direction.
        RpcSpawnArcAttackVisuals((_swingPositions[0] + _swingPositions[1]) * 0.5f, headset.forward, rotationAxisNorm);
        GI.InvokeModdingEvent(GI.e_onTomeSweep, swingPosition, headset.forward);
        // The ball returns after 3 s, approaching from 7 ahead along the view. The index is always
        // 1.
        StartCoroutine(UnlockChargeBallAfterDelay(_ballToShoot, 3, 1, magicArcAttack.transform.position, headset.forward));
    }

    [Rpc(RpcSources.StateAuthority)]
    private void RpcSpawnArcAttackVisuals(Vector3 swingPosition, Vector3 forwardVector, Vector3 rotationAxis)
    {
        // Unparenting keeps the effect where it was spawned even as the book moves; Despawned
        // deletes it separately.
        magicArcAttack.transform.parent = null;
        magicArcAttack.transform.position = swingPosition;
        magicArcAttack.transform.rotation = Quaternion.LookRotation(forwardVector, rotationAxis);
        magicArcAttack.GetComponent<ParticleSystem>().Emit(isBookOpenAndCharged ? 250 : 120);
        
        AudioManager.INSTANCE.PlaySoundLocal("tome_sweep_attack", transform.position);
    }

    private void GIOnEventEntityDeath(LivingBase livingBase, PlayerRef killer, DamageType attackType)
    {
        if (livingBase && Runner)
        {
            // Only enemy deaths credited to the local player count.
            if (livingBase.IsEnemy() && killer == Runner.LocalPlayer)
            {
                if (currentKills == 0)
                {
                    timeOfLastKill = Time.time;
                }
                
                // A kill arriving more than 25 s after the previous one counts twice. Kills at 0
                // s, 10 s and 40 s leave the counter at 1, 2 and 4.
                if(Time.time - timeOfLastKill > 25f)
                {
                    currentKills++;
                }
                currentKills++;
                
                timeOfLastKill = Time.time;
                if (currentKills >= killsUntilSpecialAttack)
                {
                    // Reaching the threshold while the charge is already held changes nothing, and
                    // the counter keeps growing. Otherwise it resets and the special balls fly
                    // back from the killed enemy.
                    if (!hasSpecialCharge)
                    {
                        currentKills = 0;
                        particleExplosionSpecialReady.transform.position = livingBase.GetCenterInWorld();
                        particleExplosionSpecialReady.Play(true);
                        
                        StartCoroutine(MoveBackSpecialBalls(livingBase.GetCenterInWorld()));
                    }
                }
            }
        }
    }

    public void ResetSpecialCharge()
    {
        // Spending the charge is networked, so other peers stop the ready particles through
        // OnHasSpecialChargeChanged.
        hasSpecialCharge = false;
        currentKills = 0;
    }

    private IEnumerator MoveBackSpecialBalls(Vector3 startPosition)
    {
        var moveBackTime = 1f;
        var waitUntilMoveBack = 0.65f;
        var spacing = 0.15f;

        var moveCoroutines = new List<Coroutine>();
        var activeCoroutines = chargeBallsSpecial;
        
        // Balls launch 0.15 s apart. With 3 balls, they launch at 0, 0.15 and 0.3 s, and the loop
        // finishes after 0.45 s.
        for (var i = 0; i < activeCoroutines.Length; i++)
        {
            var ball = activeCoroutines[i];
            moveCoroutines.Add(StartCoroutine(MoveBackBall(ball, startPosition)));
            
            yield return new WaitForSeconds(spacing);
        }

        // A further 1 + 0.65 + 0.3 = 1.95 s gives the last ball time to arrive, so 3 balls restore
        // the charge 2.4 s after the kill.
        yield return new WaitForSeconds(moveBackTime + waitUntilMoveBack + spacing * 2);

        bookSpecialReadyParticles.Play();
        hasSpecialCharge = true;
    }
    
    IEnumerator MoveBackBall(ParticleSystem ball, Vector3 startPos)
    {
        ball.gameObject.SetActive(true);
        ball.Play(true);

        var waitUntilMoveBack = 0.65f;
        var moveBackTime = 1f;
        // The ball appears at the enemy and hovers there for 0.65 s before returning.
        ball.transform.position = startPos;
        
        float moveBackTimer = 0;
        var moveStartPos = ball.transform.position;
        var desiredPos = bookSpecialReadyParticles.transform.position;
        
        yield return new WaitForSeconds(waitUntilMoveBack);
        AudioManager.INSTANCE.PlaySoundLocal("wand_orb_return_travel", transform.position, 1f, 1f, ball.transform);

        // The flight ends after about 1 s of accumulated DELTA_TIME, or once within 0.1 of the
        // target.
        while (moveBackTimer < moveBackTime && Vector3.Distance(ball.transform.position, desiredPos) > 0.1f)
        {
            // The target is re-read each frame so the ball follows a moving book.
            desiredPos = bookSpecialReadyParticles.transform.position;
            var lerpT = moveBackTimer;
            
            // Slerping the offsets around a point 1 below the chord midpoint bends the path into a
            // downward-sagging arc.
            var mid = (moveStartPos + desiredPos) / 2 - Vector3.up * 1;
            
            var firstLerp = (moveStartPos - mid);
            var secondLerp = (desiredPos - mid);
            
            ball.transform.position = Vector3.Slerp(firstLerp, secondLerp, lerpT) + mid;
            
            moveBackTimer += GameHandler.DELTA_TIME;
            yield return null;
        }
        AudioManager.INSTANCE.PlaySoundLocal("wand_orb_return_collect", GI.inventory.currentSecondaryWeapon.transform.position);
        UnlockChargeBall(ball.transform);
        // After stopping, the ball stays pinned to the ready particles until its remaining
        // particles die out.
        ball.Stop();
        
        while(ball.isPlaying)
        {
            ball.transform.position = bookSpecialReadyParticles.transform.position;
            yield return null;
        }
    }

    public IEnumerator UnlockChargeBallAfterDelay(Transform ball, float delay, int index, Vector3 startPos, Vector3 forward)
    {
        yield return new WaitForSeconds(delay);
        // The ball is shown again while still locked, so LateUpdate and GetFreeChargeBall leave it
        // alone during the flight.
        ball.gameObject.SetActive(true);
        
        float spacingAngle = 40f;
        // The launch direction fans across ±20° by index. Index 1 gives 0° with maxMana 3, +20°
        // with maxMana 2, and 0° with maxMana 1.
        float angle = maxMana > 1 ? Mathf.Lerp(-spacingAngle / 2, spacingAngle / 2, (float)index / (maxMana - 1)) : 0;
        Quaternion rotation = Quaternion.Euler(0, angle, 0);
        var preRotation = startPos + rotation * forward * 7;
        ball.transform.position = preRotation;
        AudioManager.INSTANCE.PlaySoundLocal("wand_orb_return_travel", preRotation, 1, 1, ball);
        float moveBackTimer = 0;

        var moveStartPos = ball.transform.position;
        
        while (moveBackTimer < 1)
        {
            // The target is the ball's live orbit slot, recomputed every frame. It follows the
            // current open state, so it moves if the book opens mid-flight.
            var desiredPos = GetDesiredChargeBallPosition(ball);
            if(Vector3.Distance(ball.position, desiredPos) < 0.1f)
                break;
            
            var lerpT = moveBackTimer;
            
            // The arc sags 2 below the chord midpoint, deeper than the special-ball return, and
            // the flight lasts at most about 1 s.
            var mid = (moveStartPos + desiredPos) / 2 - Vector3.up * 2;
            
            var firstLerp = (moveStartPos - mid);
            var secondLerp = (desiredPos - mid);
            
            ball.position = Vector3.Slerp(firstLerp, secondLerp, lerpT) + mid;
            
            moveBackTimer += GameHandler.DELTA_TIME;
            yield return null;
        }
        AudioManager.INSTANCE.PlaySoundLocal("wand_orb_return_collect", transform.position);
        // Unlocking hands the ball back to the LateUpdate orbit and makes it available to
        // GetFreeChargeBall.
        UnlockChargeBall(ball);
    }
}
