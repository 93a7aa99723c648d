/*
 * Tracks health, hits, invincibility and death for a networked living entity under Fusion. A hit
 * enters through DoHit on any peer. DoHit checks the hit, starts a cooldown, raises the predicted
 * hit event and shows effects at once, then sends RpcSendDoHitEvent to the state authority. The
 * state authority writes the damage and hit details into the replicated NetworkLivingInfo struct.
 * Every peer's Update compares the replicated health with _lastNetworkedHealth and raises the
 * health-changed, hit and death callbacks, with death running once. Spawned must run first: it
 * sets the spawn time, caches components and seeds health, and OnPredictDeathLocal sets
 * _wasDestroyedByPrediction so that the later network death skips sounds and disabling already
 * done locally.
 */
using System.Collections;
using System.Linq;
using Fusion;
using UnityEngine;

public partial class LivingBase : ADVRNetworkBehaviour
{
    public delegate void OnHitNetworked(HitEventInfosNetwork infos);

    public delegate void OnDie(LivingBase l);

    public delegate void OnHealthChanged(LivingBase l, string type, int amount);


    /// <summary>
    /// Raised on the peer that calls DoHit right after the hit passes validation, before the state
    /// authority has applied any damage; the details come straight from the call arguments.
    /// </summary>
    public event OnHitNetworked HitEventPredicted;

    /// <summary>
    /// Raised on every peer from Update when replicated health drops, with details read back from
    /// NetworkLivingInfoRef; a drop straight to short.MinValue does not raise it.
    /// </summary>
    public event OnHitNetworked HitEventNetwork;

    /// <summary>
    /// Raised from Update at most once per object, when replicated health first reaches zero or
    /// below; InvokeDeathEventNetwork logs exceptions thrown by handlers.
    /// </summary>
    public event OnDie DeathEventNetwork;

    /// <summary>
    /// Raised only from OnPredictDeathLocal, whose _wasDestroyedByPrediction guard limits it to one
    /// call.
    /// </summary>
    public event OnDie DeathEventPredicted;

    /// <summary>
    /// Raised from Update with the type "health" and the signed change, e.g. health going from 100
    /// to 75 passes -25.
    /// </summary>
    public event OnHealthChanged HealthChangedNetwork;

    /// <summary>
    /// When true, network death hides renderers, colliders and children and despawns the object;
    /// when false the body stays and only its networked rigidbody is switched off.
    /// </summary>
    public bool destroyOnDeath = true;

    [Header("Living Infos")] 
    public string livingId;
    /// <summary>
    /// Set from livingId in Spawned and used as the prefix for the "_idle", "_hit" and "_death"
    /// sound keys.
    /// </summary>
    [System.NonSerialized] public string livingSoundId;
    /// <summary>
    /// Seconds that one hit blocks further hits sharing its cooldown slot; DoHit copies it into the
    /// matching timer.
    /// </summary>
    public float hitCooldown;
    public bool showHitSplashs;
    public bool preventStateAuthoritySwitches;
    /// <summary>
    /// Read only in Spawned, where the state authority registers DEFAULT_INVINCIBLE_ID.
    /// </summary>
    public bool startsAsInvincible;
    /// <summary>
    /// Local-space offset that GetCenterInWorld transforms; sounds and the gizmo are placed there.
    /// </summary>
    public Vector3 objectCenter;
    /// <summary>
    /// Added to the position for damage numbers and used as the local position of the debug health
    /// label.
    /// </summary>
    public Vector3 hitSplashOffset;
    [System.NonSerialized] public bool isDead;
    public const string DEFAULT_INVINCIBLE_ID = "LivingBaseDefaultInvincible";
    /// <summary>
    /// Inspector value; Spawned may scale it for enemies and then copies it into networkedMaxHealth
    /// and Health.
    /// </summary>
    [Header("Health")] [SerializeField] protected short maxHealth;
    /// <summary>
    /// Health as last seen by Update; any difference from the replicated value drives the change,
    /// hit and death callbacks.
    /// </summary>
    protected short _lastNetworkedHealth;
    [Networked] public short networkedMaxHealth { get; set; }

    [Header("Networking")]
    public bool predictDestroyAnimation;
    /// <summary>
    /// Set by OnPredictDeathLocal so that OnDeathNetwork and ShowVisualHitIndicators skip sounds,
    /// dismemberment and disabling that already ran.
    /// </summary>
    private bool _wasDestroyedByPrediction;
    
    /// <summary>
    /// Reads the replicated maximum; setting it writes both fields and clamps current health, e.g.
    /// health 80 with a new maximum of 50 becomes 50, while a new maximum of 200 leaves it at 80.
    /// </summary>
    public virtual short MaxHealth
    {
        get => networkedMaxHealth;
        set
        {
            maxHealth = networkedMaxHealth = value;
            Health = (short)Mathf.Min(Health, value);
        }
    }

    /// <summary>
    /// Stored in the replicated struct, so writes made on the state authority reach every peer.
    /// </summary>
    public virtual short Health
    {
        get => NetworkLivingInfoRef.networkHealth;
        set => NetworkLivingInfoRef.networkHealth = value;
    }
    /// <summary>
    /// Mirrors the networked flag, which ChangeRegisteredInvincibility keeps true while at least
    /// one id is registered.
    /// </summary>
    public bool IsInvincible => NetworkedInvincible;
    [Networked] public NetworkBool NetworkedInvincible { get; set; }
    /// <summary>
    /// Returned by ref, so assignments such as NetworkLivingInfoRef.lastHitDamage = x write into
    /// the networked state instead of into a copy.
    /// </summary>
    [Networked] public ref NetworkLivingInfo NetworkLivingInfoRef => ref MakeRef<NetworkLivingInfo>();
    /// <summary>
    /// The record a hit leaves for other peers: health, damage, crit flag, attacker, damage type
    /// id, position and impact visuals, written together in RpcSendDoHitEvent.
    /// </summary>
    public struct NetworkLivingInfo : INetworkStruct
    {
        public short networkHealth;
        public short lastHitDamage;
        public NetworkBool lastHitCritical;
        public PlayerRef lastPlayerThatHit;
        public byte lastHitDamageType;
        public Vector3 lastHitPosition;
        public byte impactAmountParticles;
        public ImpactHandler.IMPACT_TYPE impactType;
        public byte impactMaterialId;
        public float impactVolume;
    }
    /// <summary>
    /// Ids of the sources that currently want this entity invincible; each id counts once, and only
    /// the resulting flag is networked.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _invincibleRegisteredObjects = new System.Collections.Generic.HashSet<string>();

    [Header("Dismemberment/Ragdoll/Hit Impact")]
    public DismemberObject[] objToDismemberOnDeath;
    public PhysicsMaterial hitImpactType;

    [Header("Sound Settings")] public float idleSoundInterval;
    [System.NonSerialized] public Rigidbody rigidb;
    [Header("Extras")]
    public float isGroundedMinCheckDelay = 0.2f;
    [Range(0f, 0.25f)]
    public float idleIntervalRandomize = 0.25f;
    /// <summary>
    /// Hit cooldown timers count down in Update and may go negative; a slot blocks hits only while
    /// its timer is above zero.
    /// </summary>
    [System.NonSerialized] public float hitCooldownTimerPrimary;
    [System.NonSerialized] public float hitCooldownTimerSecondary;
    [System.NonSerialized] public float hitCooldownTimerTertiary;
    private float _idleSoundCounter;
    /// <summary>
    /// Seconds from network death to despawn; the safety-death RPC is scheduled one second earlier.
    /// </summary>
    protected float _defaultDespawnAfterTime = 3f;
    [System.NonSerialized] public MeshRenderer[] meshRenderers;
    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");

    private EffectHandler _effectHandler;
    private bool _hasIdleSound;
    protected bool _networkedDeathCalled = false;
    private bool _ignoreHighPerformanceMode = false;
    /// <summary>
    /// Set in Spawned; IsDoHitValid rejects hits while it is still zero or less than 0.375s old.
    /// </summary>
    private float _timeSpawned;
    /// <summary>
    /// Broadcasts RpcSendSafetyDeath 0.8s after a predicted death, so the state authority's OnDeath
    /// writes short.MinValue and the replicated drop triggers network death on every peer.
    /// </summary>
    private IEnumerator DestroyObjectInTime()
    {
        yield return new WaitForSeconds(0.8f);
        RpcSendSafetyDeath();
    }
    public virtual void Start()
    {
        
    }

    /// <summary>
    /// Removes this entity from GameHandler's registry when the Unity object is destroyed.
    /// </summary>
    public virtual void OnDestroy()
    {
        GameHandler.INSTANCE.UnregisterLiving(this);
    }
    public bool HasInvincibilityRegistered(string id)
    {
        return _invincibleRegisteredObjects.Contains(id);
    }

    public void RegisterInvincibility(string id)
    {
        ChangeRegisteredInvincibility(id, true);
    }

    public void UnregisterInvincibility(string id)
    {
        ChangeRegisteredInvincibility(id, false);
    }

    public void UnregisterAllInvincibility()
    {
        _invincibleRegisteredObjects.Clear();
    }

    /// <summary>
    /// Throws on a null or empty id. Adding an id already present, or removing one that is absent,
    /// logs an error and returns without touching the flag unless ignoreSameValue is set. Example:
    /// after registering "A" and "B", removing "A" keeps the entity invincible, and removing "B"
    /// clears the flag.
    /// </summary>
    public void ChangeRegisteredInvincibility(string id, bool add, bool ignoreSameValue = false)
    {
        if (string.IsNullOrEmpty(id))
        {
            throw new System.NullReferenceException("Must provide a valid ID");
        }

        if ((add ? _invincibleRegisteredObjects.Add(id) : _invincibleRegisteredObjects.Remove(id)) == false && ignoreSameValue == false)
        {
            string reason = add ? "it's already registered" : "it wasn't registered";
            ADVRLogger.LogError($"Failed to change invincibility with id: {id}, {reason}", null);
            return;
        }
        
        NetworkedInvincible = _invincibleRegisteredObjects.Count > 0;
    }

    public override bool TrySwitchStateAuthority(bool ignoreTime = false)
    {
        // Short-circuits, so the base switch is not attempted while switches are prevented.
        return preventStateAuthoritySwitches == false && base.TrySwitchStateAuthority(ignoreTime);
    }
    public bool IsEnemy()
    {
        return this is EnemyBase;
    }

    public EnemyBase AsEnemy()
    {
        return this as EnemyBase;
    }
    
    public virtual bool IsAbberrant()
    {
        return false;
    }
    
    public Vector3 GetMeshCenterInWorld()
    {
        MeshFilter[] meshFilter = transform.GetComponentsInChildren<MeshFilter>();
        // Sums, for each child MeshFilter, its transform position plus Util.GetMiddleOfMesh of its
        // shared mesh, then divides by the filter count.
        return meshFilter.Aggregate(Vector3.zero, (current, meshFilter1) => current + (meshFilter1.transform.position + Util.GetMiddleOfMesh(meshFilter1.sharedMesh))) / meshFilter.Count();
    }

    public virtual Vector3 GetCenterInWorld() 
    {
        return transform.TransformPoint(objectCenter);
    }
    public void SmoothLook(Vector3 newDirection, float strength = 3f)
    {
        // Moves a fraction strength * DELTA_TIME toward the target each call, e.g. strength 3 at a
        // delta of 0.02 covers 6% of the remaining angle per frame.
        transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(newDirection), strength * GameHandler.DELTA_TIME);
    }

    private bool _isGrounded;
    private float _lastGroundedCheck;

    /// <summary>
    /// Returns the cached result until isGroundedMinCheckDelay has passed since the last cast
    /// (Update advances the timer) or forceRefresh is set, then casts down against the "Ground"
    /// layer.
    /// </summary>
    public bool IsGrounded(bool forceRefresh = false, float checkDistance = 0.05f, bool boxMode = false, float boxExtends = 0.5f,
        QueryTriggerInteraction _triggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        if (_lastGroundedCheck >= isGroundedMinCheckDelay || forceRefresh)
        {
            // Starts the cast 0.025 above the pivot, so ground lying exactly at pivot height is
            // still inside the cast range.
            var input = transform.position + new Vector3(0, 0.025f, 0);
            _lastGroundedCheck = 0;
            
            if (boxMode)
            {
                // The flat box has half extents boxExtends x 0.0125 x boxExtends, covering a
                // footprint instead of a single point.
                _isGrounded = Physics.BoxCast(input, new Vector3(boxExtends, 0.0125f, boxExtends), Vector3.down, Quaternion.identity, checkDistance,
                    LayerMask.GetMask("Ground"), _triggerInteraction);
            }
            else
            {
                _isGrounded = Physics.Raycast(input, Vector3.down, checkDistance, LayerMask.GetMask("Ground"),
                    _triggerInteraction); //Static ground layer
            }
        }
        
        return _isGrounded;
    }

    /// <summary>
    /// Uniformly scales toward goalScale with SmoothDamp, using time as the smoothing time. The
    /// local function captures velocity, so SmoothDamp keeps its speed across frames; it tracks the
    /// x component and snaps to the goal once within 0.075.
    /// </summary>
    public virtual void ScaleTo(float goalScale, float time = 1f)
    {
        float velocity = 0f;
        StartCoroutine(ScalerCorutine());
        return;
        
        IEnumerator ScalerCorutine()
        {
            while (Mathf.Abs(transform.localScale.x - goalScale) > 0.075f)
            {
                transform.localScale = Vector3.one * Mathf.SmoothDamp(transform.localScale.x, goalScale, ref velocity, time);
                yield return null;
            }

            transform.localScale = Vector3.one * goalScale;
        }
    }

    public virtual void Heal(short amount)
    {
        // Adds first and then clamps, e.g. 90 health with a maximum of 100 healed by 25 goes to
        // 115 and then to 100.
        Health += amount;
        Health = (short) Mathf.Min((float) Health, (float) MaxHealth);
    }

    public bool IsPlayer()
    {
        // Relies on Unity's implicit bool conversion, which is true when the component exists.
        return GetComponent<PlayerLiving>();
    }

    public bool IsBoss()
    {
        return GetComponent<BossInfo>();
    }

    //should be only called on the state authority
    //resulting hit dammage is returned
    public virtual float DoHit(NetworkObject source, short damage)
    {
        // Uses BASE_DEFAULT damage and the entity's own position as the hit point.
        return DoHit(source, damage, DamageType.BASE_DEFAULT, transform.position);
    }
    
    public virtual float DoHit(NetworkObject source, short damage, DamageType damageType, Vector3 hitPosition, bool isCritical = false)
    {
        // Sends no impact: NONE_IMPACT_ID makes ShowVisualHitIndicators on other peers skip the
        // impact effect.
        return DoHit(source, damage, damageType, hitPosition, isCritical,  impactMaterialId: ImpactHandler.NONE_IMPACT_ID, impactAmountParticles: 0, impactVolume: 0, impactType: 0);
    }

    /// <summary>
    /// Rejects a hit within 0.375s of spawn or before Spawned ran, when the network object is
    /// missing or invalid, while invincible or dead, and while the cooldown slot named by the
    /// damage type is still running. Example: with hitCooldown 0.5, a primary-slot hit blocks
    /// further primary hits for half a second, but secondary and tertiary hits still pass.
    /// </summary>
    public virtual bool IsDoHitValid(DamageType damageType)
    {
        //Ignore damage if time since spawned is less than 0.375s, if it's a spawned enemy, since there's a bug where they don't react to the "ignore_spawn" attack otherwise
        if (Time.time - _timeSpawned < 0.375f || _timeSpawned == 0)
        {
            return false;
        }
        
        if (!networkObject || !networkObject.IsValid || IsInvincible || isDead || Health < 0)
        {
            return false;
        }

        if (damageType.affectsCooldown == DamageType.AFFECTS_COOLDOWN.PRIMARY_COOLDOWN && hitCooldownTimerPrimary > 0f)
        {
            return false;
        }

        if (damageType.affectsCooldown == DamageType.AFFECTS_COOLDOWN.SECONDARY_COOLDOWN && hitCooldownTimerSecondary > 0f)
        {
            return false;
        }

        if (damageType.affectsCooldown == DamageType.AFFECTS_COOLDOWN.TERTIARY_COOLDOWN && hitCooldownTimerTertiary > 0f)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns 0 when rejected. Otherwise it returns the damage actually sent, which may have been
    /// changed into instant-death damage.
    /// </summary>
    public virtual float DoHit(NetworkObject source, short damage, DamageType damageType, Vector3 hitPosition, bool isCritical, byte impactMaterialId, byte impactAmountParticles, float impactVolume, ImpactHandler.IMPACT_TYPE impactType)
    {
        if (!IsDoHitValid(damageType))
        {
            return 0;
        }

        // Only the slot named by the damage type restarts; other cooldown kinds start no timer.
        switch (damageType.affectsCooldown)
        {
            case DamageType.AFFECTS_COOLDOWN.PRIMARY_COOLDOWN:
                hitCooldownTimerPrimary = hitCooldown;
                break;
            case DamageType.AFFECTS_COOLDOWN.SECONDARY_COOLDOWN:
                hitCooldownTimerSecondary = hitCooldown;
                break;
            case DamageType.AFFECTS_COOLDOWN.TERTIARY_COOLDOWN:
                hitCooldownTimerTertiary = hitCooldown;
                break;
        }

        if (damageType.doKnockbackAnimations)
        {
            HandleHitAnimation(source);
        }

        if (damage < 0)
        {
            // E.g. -1 becomes 32767, enough to bring any short health to zero or below when
            // subtracted on the state authority.
            damage = short.MaxValue; //instant death
        }

        if (DamageType.IsPlayerDamage(damageType))
        {
            GI.playerStatistics.SetHighLowScore(PlayerStatistics.STATISTIC.HIGHTEST_PLAYER_DAMAGE_DEALT, damage, true);
        }
        
        // Fires before the state authority has confirmed anything, so listeners may react to a hit
        // the authority later ignores.
        HitEventPredicted?.Invoke(new HitEventInfosNetwork(damageType, hitPosition, damage, isCritical));
        
        RpcSendDoHitEvent(source, damage, isCritical, damageType.id, hitPosition, impactAmountParticles, impactType, impactMaterialId, impactVolume); //Sent to the state authority
        // Shows effects at once on the caller; Update skips showing them again when the recorded
        // attacker is the local player.
        ShowVisualHitIndicators(hitPosition, damageType, isCritical, damage);
        return damage;
    }
    //Sent from any player to the state authority
    [Rpc(RpcSources.All, RpcTargets.StateAuthority, TickAligned = false)]
    public void RpcSendDoHitEvent(NetworkObject source, short damage, NetworkBool isCritical, byte damageTypeId, Vector3 hitPosition, byte impactAmountParticles, ImpactHandler.IMPACT_TYPE impactType, byte impactMaterialId, float impactVolume)
    {
        // DoHit has already turned negative damage into short.MaxValue, so only a direct caller of
        // this RPC reaches this return.
        if (damage < 0)
        {
            return;
        }

        if (showHitSplashs)
        {
            // Damage numbers are stored only when splashes are enabled; otherwise the previous
            // values remain.
            NetworkLivingInfoRef.lastHitDamage = damage;
            NetworkLivingInfoRef.lastHitCritical = isCritical;
        }

        if (source)
        {
            // In single player the attacker is recorded as the local player instead of the
            // source's state authority.
            NetworkLivingInfoRef.lastPlayerThatHit = GI.IsSinglePlayer() ? Runner.LocalPlayer : source.StateAuthority;
        }
        else
        {
            NetworkLivingInfoRef.lastPlayerThatHit = PlayerRef.None;
        }

        NetworkLivingInfoRef.lastHitDamageType = damageTypeId;
        // Subtracts in int and floors at short.MinValue, e.g. health 10 minus 32767 gives -32757,
        // and health -32760 minus 100 clamps to -32768.
        NetworkLivingInfoRef.networkHealth = (short)System.Math.Max(short.MinValue, NetworkLivingInfoRef.networkHealth - damage);
        
        NetworkLivingInfoRef.lastHitPosition = hitPosition;
        // Impact details are stored so non-authority peers can recreate the impact in
        // ShowVisualHitIndicators.
        NetworkLivingInfoRef.impactAmountParticles = impactAmountParticles;
        NetworkLivingInfoRef.impactType = impactType;
        NetworkLivingInfoRef.impactMaterialId = impactMaterialId;
        NetworkLivingInfoRef.impactVolume = impactVolume;
    }

    /// <summary>
    /// Hook for subclasses; DoHit calls it only when the damage type asks for knockback animations.
    /// </summary>
    public virtual void HandleHitAnimation(NetworkObject source)
    {
    }

    /// <summary>
    /// Forwards to the EffectHandler when one is attached; otherwise it does nothing.
    /// </summary>
    public void ApplyEffect(DamageType damageType, short damage, float duration = -1f, float hitInterval = -1f, bool canEffectSpread = true)
    {
        if (_effectHandler)
        {
            _effectHandler.ApplyEffect(damageType, damage, duration, hitInterval, canEffectSpread);
        }
    }

    /// <summary>
    /// Acts only on the state authority; other peers go through RpcDoEffectHit.
    /// </summary>
    public virtual void DoEffectHit(short damage, DamageType damageType)
    {
        if (_effectHandler && HasStateAuthority)
        {
            _effectHandler.DoEffectHit(damage, damageType);
        }
    }

    //Sent from proxies to the state authority
    [Rpc(RpcSources.Proxies, RpcTargets.StateAuthority)]
    public void RpcDoEffectHit(short damage, byte damageTypeId)
    {
        if (_effectHandler)
        {
            _effectHandler.DoEffectHit(damage, DamageType.GetDamageTypeById(damageTypeId));
        }
    }
    
    private void OnDrawGizmos()
    {
        Gizmos.DrawWireSphere(GetCenterInWorld(), 0.1f);
    }

    /// <summary>
    /// Advances the timers, then turns replicated health changes into callbacks, and finally plays
    /// the staggered idle sound.
    /// </summary>
    public virtual void Update()
    {
        hitCooldownTimerPrimary -= GameHandler.DELTA_TIME;
        hitCooldownTimerSecondary -= GameHandler.DELTA_TIME;
        hitCooldownTimerTertiary -= GameHandler.DELTA_TIME;
        _idleSoundCounter += GameHandler.DELTA_TIME;
        _lastGroundedCheck += GameHandler.DELTA_TIME;

        if (networkObject && networkObject.IsValid)
        {
            if (_lastNetworkedHealth != NetworkLivingInfoRef.networkHealth) //network health changed
            {
                // Computed in int so large drops don't overflow, e.g. 100 to -32768 gives -32868.
                var healthDifference = (int)Health - _lastNetworkedHealth;

                if (healthDifference != 0)
                {
                    OnNetworkHealthChanged(healthDifference);
                    HealthChangedNetwork?.Invoke(this, "health", healthDifference);
                }

                // OnDeath writes exactly short.MinValue, so that drop raises the health-changed
                // callbacks and death but no hit event or splash.
                if (healthDifference < 0 && Health > short.MinValue) //Ignore instant death
                {
                    var nLivingInfo = NetworkLivingInfoRef;
                    var causeDamageType = DamageType.GetDamageTypeById(nLivingInfo.lastHitDamageType);
                    var hitPosition = NetworkLivingInfoRef.lastHitPosition;

                    HitEventInfosNetwork infosNetwork = new HitEventInfosNetwork(causeDamageType,
                        hitPosition,
                        nLivingInfo.lastHitDamage,
                        nLivingInfo.lastHitCritical);

                    OnHitNetwork(infosNetwork);
                    HitEventNetwork?.Invoke(infosNetwork);

                    // Skipped as well when health is zero or below, since OnDeathNetwork shows the
                    // killing splash itself.
                    if (nLivingInfo.lastPlayerThatHit !=
                        Runner.LocalPlayer && Health > 0) //Only spawn hits from other players, because already called locally
                    {
                        ShowVisualHitIndicators(nLivingInfo.lastHitPosition, causeDamageType, nLivingInfo.lastHitCritical,
                            nLivingInfo.lastHitDamage);
                    }
                }
                
                // _networkedDeathCalled makes this run once, even if health keeps changing after
                // death.
                if (Health <= 0 && _networkedDeathCalled == false)
                {
                    LockAuthority(); //So objects being server-side controlled (via physics) aren't affected by this inactive object
                    _networkedDeathCalled = true;
                    InvokeDeathEventNetwork();
                    OnDeathNetwork();
                }

                // Stored on every detected change, so a drop is processed in only one frame.
                _lastNetworkedHealth = NetworkLivingInfoRef.networkHealth;
            }
        }

        // Plays only once Spawned's delayed check finds an "_idle" sound and the interval is
        // positive.
        if (_hasIdleSound && _idleSoundCounter > idleSoundInterval)
        {
            //Check if player isnt too far away to play the idle sound
            if (Vector3.Distance(transform.position, GameHandler.INSTANCE.playerLiving.transform.position) < 18f)
            {
                AudioManager.INSTANCE.PlaySoundLocal(livingSoundId + "_idle", GetCenterInWorld());
            }
            
            // The counter restarts at the remainder of the network id's Util.Hash by the interval,
            // times idleIntervalRandomize, so instances start their wait at different offsets.
            // E.g. an interval of 8, a factor of 0.25 and a remainder of 4 give a counter of 1,
            // and the next sound comes 7 seconds later.
            _idleSoundCounter = (Util.Hash((int)networkObject.Id.Raw) % idleSoundInterval) * idleIntervalRandomize; //Random starting point, use hash code of network id
        }
    }

    public void SetHitcooldown(float time) //Set all cooldown to the specified time
    {
        hitCooldownTimerPrimary = time;
        hitCooldownTimerSecondary = time;
        hitCooldownTimerTertiary = time;
    }

    //Only the state authority is guaranteed to call this function because the object is destroyed when it runs
    public virtual void OnDeath()
    {
        if (!HasStateAuthority)
        {
            return;
        }

        Health = short.MinValue;
    }
    
    //Sent to all players
    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcOnDeath()
    {
        OnDeath();
    }

    /// <summary>
    /// Hook for subclasses, called from Update on every peer before any hit or death handling for
    /// the same change.
    /// </summary>
    protected virtual void OnNetworkHealthChanged(int difference) //Event called on all players when health changes
    {
    }

    protected virtual void OnHitNetwork(HitEventInfosNetwork infos) //Event called on all players when hit. Will always be received AFTER health changes, meaning that OnNetworkHealthChanged is always called on tick 0 or 1 before this one
    {
    }

    /// <summary>
    /// On peers without state authority, the impact comes from the replicated impact fields rather
    /// than the arguments. The hit sound is skipped after a predicted death, because
    /// OnPredictDeathLocal already played it.
    /// </summary>
    public virtual void ShowVisualHitIndicators(Vector3 localHitPos, DamageType damageType, bool isCritical, short damage) //Called both locally when hit on state authority and on other clients
    {
        if (!HasStateAuthority && NetworkLivingInfoRef.impactMaterialId != ImpactHandler.NONE_IMPACT_ID)
        {
            GI.impactHandler.CreateImpactAt(NetworkLivingInfoRef.impactMaterialId, localHitPos, NetworkLivingInfoRef.impactAmountParticles, false, 
                NetworkLivingInfoRef.impactVolume,
                NetworkLivingInfoRef.impactType);
        }

        if (!_wasDestroyedByPrediction)
        {
            AudioManager.INSTANCE.PlaySoundLocal(livingSoundId + "_hit", GetCenterInWorld());
        }

        if (hitImpactType != null)
        {
            GameHandler.INSTANCE.impactHandler.CreateImpactAt(hitImpactType, localHitPos, 25, true, 1, ImpactHandler.IMPACT_TYPE.V_FX);
        }

        if (showHitSplashs)
        {
            // Zero damage shows no number.
            if (damage != 0)
            {
                GameHandler.INSTANCE.SpawnHit(damage.ToString(), transform.position + hitSplashOffset, damageType, isCritical);
            }
        }
    }

    public void PlaySound(string s)
    {
        AudioManager.INSTANCE.PlaySoundLocal(s, transform.position);
    }

    public void PlaySoundWithLivingID(string s)
    {
        AudioManager.INSTANCE.PlaySoundLocal(livingSoundId + s, transform.position);
    }

    /// <summary>
    /// Runs only locally, ahead of the network. It plays the hit and death sounds, dismembers and
    /// hides the body, and 0.8s later broadcasts a safety death so the state authority settles
    /// health.
    /// </summary>
    public virtual void OnPredictDeathLocal()
    {
        if (_wasDestroyedByPrediction)
        {
            return;
        }

        _wasDestroyedByPrediction = true;
        
        AudioManager.INSTANCE.PlaySoundLocal(livingSoundId + "_hit", GetCenterInWorld());
        AudioManager.INSTANCE.PlaySoundLocal(livingSoundId + "_death", GetCenterInWorld());
        
        DeathEventPredicted?.Invoke(this);

        foreach (var d in objToDismemberOnDeath)
        {
            if (d != null) d.Dismember();
        }

        if (destroyOnDeath)
        {
            DisableObjectLocally();
        }
        
        StartCoroutine(DestroyObjectInTime());
    }

    //sent to every player
    [Rpc(RpcSources.All, RpcTargets.All, TickAligned = true)]
    public void RpcSendSafetyDeath()
    {
        OnDeath();
    }

    /// <summary>
    /// Hides the entity without despawning it: networked rigidbody off, renderers and colliders
    /// off, direct children deactivated, particles stopped and the rigidbody frozen.
    /// </summary>
    public void DisableObjectLocally()
    {
        var networkRb = GetComponent<ADVRNetworkRigidbody>();
        if (networkRb != null)
        {
            // Peers without state authority stop syncing before the component is disabled.
            if (HasStateAuthority == false)
            {
                networkRb.StopAllSyncing();
            }
            networkRb.enabled = false;
        }

        // The query is lazy and is re-evaluated for each renderer checked below; renderers on
        // dismembered parts stay visible.
        var notIncludeThese = objToDismemberOnDeath
            .Where(x => x != null).Select(x => x.gameObject);
        
        foreach (var meshRenderer in meshRenderers)
        {
            //Ignore dismemberObjs MeshRenderers
            if (meshRenderer && !notIncludeThese.Contains(meshRenderer.gameObject))
            {
                meshRenderer.enabled = false;
            }
        }

        var col = GetComponentsInChildren<Collider>();
        foreach (var c in col)
        {
            c.enabled = false;
        }

        // Only direct children are checked; those tagged "DontDisableOnDeath" stay active.
        for (var i = 0; i < transform.childCount; i++)
        {
            if (transform.GetChild(i).gameObject.CompareTag("DontDisableOnDeath") == false)
            {
                transform.GetChild(i).gameObject.SetActive(false);
            }
        }

        var ps = GetComponent<ParticleSystem>();
        if (ps != null)
        {
            // StopEmitting lets particles already emitted finish instead of vanishing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        
        if (rigidb != null)
        {
            rigidb.constraints = RigidbodyConstraints.FreezeAll;
        }
    }

    /// <summary>
    /// Runs once per peer from Update. It notifies scripted and delegate death listeners, shows the
    /// final splash, silences the animator, and then either hides and despawns the body or keeps it
    /// as a corpse.
    /// </summary>
    protected virtual void OnDeathNetwork()
    {
        var damageType = DamageType.GetDamageTypeById(NetworkLivingInfoRef.lastHitDamageType);

        // Death listeners run only while the local player is alive.
        if (GI.playerLiving.isDead == false)
        {
            try
            {
                // The "__all__" handlers run before those registered for this livingId; each loop
                // stops at the starting count, so handlers added during the loop wait for the next
                // death.
                var list = GI.e_onEntityDeath["__all__"];
                for (int i = 0, count = list.Count; i < count && i < list.Count; i++)
                {
                    list[i].Execute("onEntityDeath", this, NetworkLivingInfoRef.lastPlayerThatHit, damageType);
                }

                if (GI.e_onEntityDeath.TryGetValue(livingId, out var l))
                {
                    for (int i = 0, count = l.Count; i < count && i < l.Count; i++)
                    {
                        l[i].Execute("onEntityDeath", this, NetworkLivingInfoRef.lastPlayerThatHit, damageType);
                    }
                }
            }
            catch (System.Exception e)
            {
                ADVRLogger.LogError($"Error in OnDeathNetwork: {e}", null);
            }
            
            // A separate try means a failing script handler cannot stop the delegate event.
            try
            {
                GI.InvokeEventEntityDeath(this, NetworkLivingInfoRef.lastPlayerThatHit, damageType); //invoke "traditional" c# delegate
            }
            catch (System.Exception e)
            {
                ADVRLogger.LogError($"Error in InvokeEventEntityDeath: {e}", null);
            }
        }

        if (showHitSplashs && NetworkLivingInfoRef.lastHitDamage > 0 && _wasDestroyedByPrediction == false && NetworkLivingInfoRef.lastPlayerThatHit !=
            Runner.LocalPlayer) //Only spawn hits from other players, because already called locally
        {
            GameHandler.INSTANCE.SpawnHit(NetworkLivingInfoRef.lastHitDamage.ToString(), transform.position + hitSplashOffset,
                damageType, NetworkLivingInfoRef.lastHitCritical);
        }

        var animator = GetComponent<Animator>();
        if (animator)
        {
            animator.enabled = false;
        }

        // Skipped when OnPredictDeathLocal already played the death sound and dismembered the
        // body.
        if (_wasDestroyedByPrediction == false)
        {
            AudioManager.INSTANCE.PlaySoundLocal(livingSoundId + "_death", GetCenterInWorld());
            foreach (var d in objToDismemberOnDeath)
            {
                if (d != null) d.Dismember();
            }
        }

        if (destroyOnDeath)
        {
            if (_wasDestroyedByPrediction == false)
            {
                DisableObjectLocally();
            }
            // Despawn is scheduled even after a predicted death, which only hid the object.
            DespawnAfter(_defaultDespawnAfterTime);
        }
        else //if has gravity but doesnt get destroyed (e.g. corpses)
        {
            // Disable my rigidBody when I'm dead
            var rb = GetComponent<ADVRNetworkRigidbody>();
            // Bosses keep their networked rigidbody running as corpses.
            if (rb && !IsBoss())
            {
                if (HasStateAuthority == false)
                {
                    rb.StopAllSyncing();
                }
                rb.enabled = false;
            }
        }
        
        // With high performance mode on, kept corpses are hidden 12 seconds later unless
        // SetIgnoreHighPerformanceMode opted out.
        if (destroyOnDeath == false && GI.mainMenu != null &&
            GI.mainMenu.settingsObject.IsHighPerformanceModeEnabled() && _ignoreHighPerformanceMode == false) //dont try to destroy self if no long spawned (e.g. if high perf is enabled)
        {
            StartCoroutine(DisableAndDestroySafely());
        }

        // With the default 3 seconds, the safety death fires after 2 seconds; the delay never goes
        // below 0.
        RunInSeconds(Mathf.Max(_defaultDespawnAfterTime - 1f, 0f), () => RpcSendSafetyDeath());

        // Disabling the component stops Update, so no further health changes are processed on this
        // peer.
        enabled = false;
        isDead = true;
    }

    /// <summary>
    /// Bosses and players return at once; anything else is hidden after 12 seconds.
    /// </summary>
    private IEnumerator DisableAndDestroySafely()
    {
        if (IsBoss() || IsPlayer())
        {
            yield break;
        }
        yield return new WaitForSeconds(12f);
        DisableObjectLocally();
    }

    /// <summary>
    /// Seeds all the state the other methods rely on: spawn time, cached components, health and the
    /// last-seen health.
    /// </summary>
    public override void Spawned()
    {
        base.Spawned();

        // Only the state authority registers invincibility; the networked flag carries it to the
        // other peers.
        if (startsAsInvincible && HasStateAuthority)
        {
            RegisterInvincibility(DEFAULT_INVINCIBLE_ID);
        }
        
        _timeSpawned = Time.time;
        rigidb = GetComponent<Rigidbody>();
        // Renderers tagged "IgnoreHitFlash" are left out of the cached list, so later death hiding
        // in DisableObjectLocally skips them.
        meshRenderers = GetComponentsInChildren<MeshRenderer>().Where(x => x.CompareTag("IgnoreHitFlash") == false).ToArray();
        GI.RegisterLiving(this);
        // Presetting the counter makes the first eligible Update play the idle sound at once.
        _idleSoundCounter = idleSoundInterval; //force idle sound, if any defined
        _effectHandler = GetComponent<EffectHandler>();

        //Scale health by user preference
        if (this is EnemyBase && Mathf.Approximately(GI.debugSettings.EnemyHealthMultiplier, 1f) == false)
        {
            // Clamped to 1..32767, e.g. 100 x 2.5 gives 250, 20000 x 2 gives 32767, and 1 x 0.1
            // gives 1.
            maxHealth = (short) Mathf.Clamp(maxHealth * GI.debugSettings.EnemyHealthMultiplier, 1, short.MaxValue);
        }
        
        networkedMaxHealth = maxHealth;
        
        Health = maxHealth;
        // Matching the last-seen value keeps Update from treating the initial health as a change.
        _lastNetworkedHealth = Health;

        livingSoundId = livingId;

        networkObject = GetComponent<NetworkObject>();

        // _hasIdleSound stays false until this check runs 0.5s after spawn, and it is set only if
        // AudioManager exists then.
        RunInSeconds(0.5f, () =>
        {
            if (AudioManager.INSTANCE != null)
            {
                _hasIdleSound = AudioManager.INSTANCE.DoesSoundExist(livingSoundId + "_idle") && idleSoundInterval > 0;
            }
        });

        if (GI.debugSettings.ShowAuthorityColorsOnObjects)
        {
            if (HasStateAuthority)
            {
                StateAuthorityGained();
            }
            else
            {
                StateAuthorityLost();
            }
        }

        // The label coroutine runs for the object's lifetime and ignores any exception, such as
        // reading networked state once it is no longer available.
        if (GI.debugSettings.ShowHealthOfEnemies)
        {
            //Show enemy health above their head
            var canvas = new GameObject("hp");
            canvas.transform.parent = transform;
            canvas.transform.localPosition = hitSplashOffset;
            
            var lText = canvas.AddComponent<TMPro.TextMeshPro>();
            lText.transform.localScale = 0.08f * Vector3.one;
            lText.alignment = TMPro.TextAlignmentOptions.CenterGeoAligned;
            StartCoroutine(update());

            IEnumerator update()
            {
                while (true)
                {
                    try
                    {
                        lText.text = NetworkLivingInfoRef.networkHealth.ToString();
                        lText.transform.forward = -Util.GetDirToPlayer(transform); //Always look at camera
                    }
                    catch
                    {
                        //ignore
                    }

                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Debug tint; accessing .material gives each renderer its own material instance.
    /// </summary>
    public override void StateAuthorityGained()
    {
        if (GI.debugSettings.ShowAuthorityColorsOnObjects)
        {
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>())
            {
                meshRenderer.material.EnableKeyword("_EMISSION");
                meshRenderer.material.SetColor(_emissionColor, Color.green * 0.0625f);
            }
        }
    }
    
    public void SetDefaultDespawnAfterTime(float lTime)
    {
        // Also moves the safety-death RPC, which fires one second before this time.
        _defaultDespawnAfterTime = lTime;
    }

    public void SetIgnoreHighPerformanceMode(bool ignore)
    {
        _ignoreHighPerformanceMode = ignore;
    }

    public override void StateAuthorityLost()
    {
        if (GI.debugSettings.ShowAuthorityColorsOnObjects)
        {
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>())
            {
                meshRenderer.material.EnableKeyword("_EMISSION");
                meshRenderer.material.SetColor(_emissionColor, Color.red * 0.0625f);
            }
        }
    }
    
    public short GetMaxHealthFromInspector()
    {
        // Returns the possibly scaled value Spawned stored, or the last value set through
        // MaxHealth.
        return maxHealth;
    }
    
    /// <summary>
    /// Logs exceptions from death handlers so they cannot interrupt Update, which calls this before
    /// OnDeathNetwork.
    /// </summary>
    protected void InvokeDeathEventNetwork()
    {
        try
        {
            DeathEventNetwork?.Invoke(this);
        }
        catch (System.Exception e)
        {
            ADVRLogger.LogError($"Error in DeathEventNetwork: {e}", null);
        }
    }
    
    protected void InvokeHitEventNetwork(HitEventInfosNetwork lInfos)
    {
        try
        {
            HitEventNetwork?.Invoke(lInfos);
        }
        catch (System.Exception e)
        {
            ADVRLogger.LogError($"Error in HitEventNetwork: {e}", null);
        }
    }
    
    protected void InvokeHealthChangedNetwork(short lHealthDifference)
    {
        try
        {
            HealthChangedNetwork?.Invoke(this, "health", lHealthDifference);
        }
        catch (System.Exception e)
        {
            ADVRLogger.LogError($"Error in HealthChangedNetwork: {e}", null);
        }
    }

    /// <summary>
    /// Arguments are the old entity followed by the one replacing it.
    /// </summary>
    public event System.Action<LivingBase, LivingBase> LivingBaseTransformed;

    public void OnLivingBaseTransformed(LivingBase newLivingBase)
    {
        if (newLivingBase == null)
        {
            // A null replacement throws before any listener is notified.
            throw new System.NullReferenceException();
        }
        
        LivingBaseTransformed?.Invoke(this, newLivingBase);
    }
}
