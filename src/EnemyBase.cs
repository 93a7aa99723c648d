using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
#if UNITY_ANDROID && !UNITY_EDITOR
using FusionQuest.Commons;
#endif

public class EnemyBase : LivingBase
{
    [Header("Enemy Infos")] [Range(0f, 1f)] public float knockbackResistance;

    public bool isAbberrant;

    public short touchDamage = 1;
    public int projectileDamage = 1;

    public bool killOnPlayerTouch;
    public bool damageOtherEnemies;
    public bool instakillOnMeeleDamage;
    public bool destroyPropsOnTouch = true;
    public bool canBeTargetedByWisps = true;
    public Vector3 spawnOffset;
    public static float ENEMY_HP_SCALE = 1f;

    [Header("Basic Animation")]
    public HIT_FLASH_TYPE hitFlashType;

    public string triggerHit;
    public string triggerHitLeft;
    public string triggerHitRight;

    public float movespeedThreshold;
    
    public enum HIT_FLASH_TYPE{
        DEFAULT_RED,
        GHOSTLY,
        NONE,
        EMISSIVE
    }



    public Animator animo;

    protected ADVRNetworkAnimator networkAnimo;

    [System.NonSerialized]
    public bool isInKnockback;

    public const string ANIMATION_PARAMETER_IS_MOVING = "isMoving";

    public EnemyBase()
    {
        spawnOffset = Vector3.up;
    }

    public override void Spawned()
    {
        base.Spawned();
        networkAnimo = GetComponent<ADVRNetworkAnimator>();
        GameHandler.INSTANCE.RegisterEnemy(this);
        if (GameHandler.INSTANCE.playerLiving != null && GameHandler.INSTANCE.playerLiving.newGamePlusLevel > 0)
        {
            var lMultiplierHP = GameHandler.INSTANCE.playerLiving.newGamePlusLevel switch
            {
                1 => 1.75f,
                2 => 2.25f,
                3 => 2.5f,
                4 => 3.0f,
                5 => 4.0f,
                _ => 5.0f
            };
            MaxHealth = Health = (short)Mathf.RoundToInt(MaxHealth * lMultiplierHP);
        }

        RunInSeconds(2f, (() =>
        {
            if (transform.parent == null)
            {
                if (IsValid() && !IsBoss())
                {
                    var lBiome = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
                    if (lBiome != null) transform.parent = lBiome.transform;
                }
            }
        }));


    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        GameHandler.INSTANCE.UnregisterEnemy(this);
    }

    private void OnEnable()
    {
        if (!animo)
        {
            animo = GetComponent<Animator>();
        }
        if (GI.IsSinglePlayer() && animo)
        {
            animo.Play(0, -1, Random.value);
        }
        HitEventNetwork += EnemyBase_HitEventNetwork;


    }

    public override void ShowVisualHitIndicators(Vector3 localHitPos, DamageType damageType, bool isCritical, short damage)
    {
        base.ShowVisualHitIndicators(localHitPos, damageType, isCritical, damage);
        switch (hitFlashType)
        {
            case HIT_FLASH_TYPE.DEFAULT_RED:
                StartCoroutine(HandleHitFlash(Color.red, 0.9f, 2.2f));
                break;
            case HIT_FLASH_TYPE.EMISSIVE:
                StartCoroutine(HandleHitFlashEmissive());
                break;
        }
    }
    public virtual void DoEffectHitVisuals(DamageType damageType){
        if(!damageType.isEffect){
            return;
        }
        if(damageType == DamageType.FIRE){
            StartCoroutine(HandleHitFlash(Color.orange, 0.5f, 4f));
        }
        else if(damageType == DamageType.POISON){
            StartCoroutine(HandleHitFlash(Color.green, 0.5f, 4f));
        }
    }

    public override bool IsAbberrant(){
        return isAbberrant;
    }

    private void EnemyBase_HitEventNetwork(HitEventInfosNetwork infos)
    {

        if (!HasStateAuthority)
        {
            return;
        }
        switch (hitFlashType)
        {
            case HIT_FLASH_TYPE.DEFAULT_RED:
                StartCoroutine(HandleHitFlash(Color.red));
                break;
            case HIT_FLASH_TYPE.EMISSIVE:
                StartCoroutine(HandleHitFlashEmissive());
                break;
        }
    }

    public override void Update()
    {
        base.Update();
        if (networkAnimo && movespeedThreshold > 0 && rigidb && HasStateAuthority)
        {
            networkAnimo.SetBool(ANIMATION_PARAMETER_IS_MOVING, rigidb.linearVelocity.magnitude > movespeedThreshold);
        }

    }

    public void UpdateAnimatorPosition()
    {
        transform.parent.position = transform.position;
    }

    [Rpc(RpcSources.All, RpcTargets.All, TickAligned = false)]
    public void RpcKnockback(float pDistance, Vector3 pOrigin, float pSpeed, KNOCKBACK_TYPE pKnockbackType = KNOCKBACK_TYPE.DEFAULT)
    {
        KnockbackLocal(pDistance, pOrigin, pSpeed, pKnockbackType);
    }

    public void KnockbackLocal(float pDistance, Vector3 pOrigin, float pSpeed, KNOCKBACK_TYPE pKnockbackType = KNOCKBACK_TYPE.DEFAULT)
    {
        if (isInKnockback || Mathf.Approximately(knockbackResistance, 1f))
        {
            return;
        }
        isInKnockback = true;
        StartCoroutine(DoKnockback());

        IEnumerator DoKnockback()
        {
            var lNetAdjust = GetComponent<ADVRNetworkTransformSpecial>();
            if (lNetAdjust)
            {
                lNetAdjust.interruptAdjustmentTimer = Mathf.Abs(pDistance) / pSpeed;
            }


            Vector3 lDirection = pOrigin - (transform.position + objectCenter);
            if (pDistance < 0)
            {
                lDirection *= -1f;
            }
            lDirection.y = 0f;
            lDirection = lDirection.normalized;


            pDistance *= (1 - knockbackResistance);
            //Raycast for blockage
            if (Physics.Raycast(new Ray(transform.position + objectCenter, -lDirection), out var hit, pDistance,
                    LayerMask.GetMask("Static", "Ground"), QueryTriggerInteraction.Ignore))
            {
                pDistance = hit.distance - .33f;
            }


            var lDistanceTraveled = 0f;
            while (lDistanceTraveled < Mathf.Abs(pDistance))
            {
                Vector3 lMovement = lDirection * (pSpeed * GameHandler.DELTA_TIME);

                lDistanceTraveled += lMovement.magnitude;
                if (rigidb)
                {
                    if (pKnockbackType == KNOCKBACK_TYPE.DEFAULT)
                    {
                        if (rigidb.linearVelocity.magnitude < pSpeed)
                        {
                            rigidb.linearVelocity -= lMovement;
                        }

                    }
                    else if (pKnockbackType == KNOCKBACK_TYPE.FORCE_PUSH)
                    {
                        rigidb.MovePosition(transform.position - lMovement);
                    }
                }
                yield return null;
            }
            isInKnockback = false;
        }
    }

    private IEnumerator HandleHitFlash(Color pColor,float pIntensity = 0.9f,float pFlashSpeed = 2f)
    {
        if (GI.debugSettings.ShowAuthorityColorsOnObjects)
        {
            yield break;
        }
        var initialHitFlashType = hitFlashType;
        var lCurrentIntensity = pIntensity;
        foreach (var t in meshRenderers)
        {
            if (t == null) continue;
            t.material.EnableKeyword("_EMISSION");
            t.material.SetColor(_emissionColor, pColor * lCurrentIntensity);
        }

        yield return new WaitForSeconds(0.11f);
        while (lCurrentIntensity > 0f)
        {
            lCurrentIntensity = Mathf.Max(lCurrentIntensity - GameHandler.DELTA_TIME * pFlashSpeed * pIntensity, 0f);
            foreach (var l in meshRenderers)
            {
                if (hitFlashType == HIT_FLASH_TYPE.NONE && hitFlashType != initialHitFlashType)
                {
                    break;
                }

                if (l)
                {
                    l.material.SetColor(_emissionColor, pColor * lCurrentIntensity);
                }
            }
            yield return null;
        }

        foreach (var l in meshRenderers)
        {
            if (l && hitFlashType != HIT_FLASH_TYPE.NONE)
            {
                l.material.SetColor(_emissionColor, pColor * 0f);
            }
        }
    }

    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");
    private Color[] _originalEmissionColors;

    private IEnumerator HandleHitFlashEmissive()
    {
        var col = 1.5f;
        if (_originalEmissionColors == null)
        {
            _originalEmissionColors = meshRenderers.Select((x) => x.material.GetColor(_emissionColor)).ToArray();
        }

        for (int i = 0; i < meshRenderers.Length; i++)
        {
            if(meshRenderers[i] == null) continue;
            meshRenderers[i].material.SetColor(_emissionColor, new Color(col, 0, 0));
        }
        yield return new WaitForSeconds(0.11f);
        while (col > 0.5f)
        {
            col -= GameHandler.DELTA_TIME*2;
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                if (meshRenderers[i])
                {
                    var lerp = 1f - (col - 0.5f);
                    meshRenderers[i].material.SetColor(_emissionColor,
                        new Color(Mathf.Lerp(col, _originalEmissionColors[i].r, lerp),
                            Mathf.Lerp(0, _originalEmissionColors[i].g, lerp),
                            Mathf.Lerp(0, _originalEmissionColors[i].b, lerp)));
                }
            }
            yield return null;
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    private void RpcSendPredictAnimation(byte lAnimationIndex)
    {
        AnimatorControllerParameter parameter = animo.parameters[lAnimationIndex];
        if (parameter.type == AnimatorControllerParameterType.Trigger)
        {
            animo.SetTrigger(parameter.name);
            return;
        }
        ADVRLogger.LogError($"Nothing other than triggers is supported for predicting!");
    }

    private byte GetAnimationParameterIndex(string pName)
    {
        for (int i = 0; i < animo.parameters.Length; i++)
        {
            if (animo.parameters[i].name == pName)
            {
                return (byte) i;
            }
        }
        ADVRLogger.LogError($"Animation {pName} could not be found. Maybe you specified the wrong name?");

        return 0;
    }

    public override void HandleHitAnimation(NetworkObject pSource)
    {
        if (!animo) return;
        if (string.IsNullOrEmpty(triggerHit)) return;

        var lDirection = Vector3.zero;
        if (pSource != null)
        {
            var sword = pSource.GetComponentInChildren<SwordBase>();
            if (sword != null)
            {
                var estimator = sword.tipVelocity.GetComponent<VelocityEstimator>();
                if (estimator != null)
                {
                    Vector3 velocityEstimate = estimator.GetVelocityEstimate();
                    lDirection = velocityEstimate;
                }
            }
        }

        if (lDirection == Vector3.zero)
        {
            networkAnimo.SetTrigger(triggerHit);
            return;
        }

        var rightAnim = AnimExists(triggerHitRight);
        var leftAnim = AnimExists(triggerHitLeft);

        lDirection.y = 0;
        lDirection = lDirection.normalized;
        var angle = Vector3.Angle(lDirection, transform.right);

        if (angle is >= 105f and <= 180f)
        {
            networkAnimo.SetTrigger(rightAnim);
        }
        if (angle is >= 75f and < 105f)
        {
            networkAnimo.SetTrigger(triggerHit);
        }
        if (angle is < 75f and >= 0f)
        {
            networkAnimo.SetTrigger(AnimExists(leftAnim));
        }
    }

    private string AnimExists(string s){
        if(s != null && s.Length > 0){
            return s;
        }
        return triggerHit;
    }

    public override void OnDeath()
    {
        GI.UnregisterEnemy(this);
        base.OnDeath();
    }


    private void TrackKill()
    {
        if(!GI.enemyRegistry.ContainsEntry(livingId)){
            return;
        }
        if (!GI.playerLiving.statsEnemiesKilledThisRun.TryAdd(livingId, 1))
        {
            GI.playerLiving.statsEnemiesKilledThisRun[livingId]++;
        }
    }
    protected override void OnDeathNetwork()
    {
        if (NetworkLivingInfoRef.lastPlayerThatHit == Runner.LocalPlayer)
        {
            GI.playerLiving.currentKills++;
            TrackKill();
            GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_ENEMIES_KILLED, 1);

            if(GI.IsInArenaMode()){
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_ARENA_MODE_ENEMY_KILLS, 1);
            }
            switch (GI.currentFloor) {
                case DUNGEON_FLOOR.OVERGROWN_GATEHOUSE:
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.ENEMIES_OF_OVERGROWN_GATEHOUSE_KILLED, 1);
                    break;
                case DUNGEON_FLOOR.INFESTED_DUNGEON:
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.ENEMIES_OF_INFESTED_DUNGEON_KILLED, 1);
                    break;
                case DUNGEON_FLOOR.NOXIOUS_SEWERS:
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.ENEMIES_OF_NOXIOUS_SEWER_KILLED, 1);
                    break;
                case DUNGEON_FLOOR.SEALED_APOCRYPHA:
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.ENEMIES_OF_SEALED_APOCRYPHA_KILLED, 1);
                    break;
                case DUNGEON_FLOOR.FORGOTTEN_LIBRARY:
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.ENEMIES_OF_FORGOTTEN_LIBRARY_KILLED, 1);
                    break;
                case DUNGEON_FLOOR.WHISPERING_ROOMS:
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.ENEMIES_OF_WHISPERING_ROOMS_KILLED, 1);
                    break;
                case DUNGEON_FLOOR.LUMINOUS_DEPTHS:
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.ENEMIES_OF_LUMINOUS_DEPTHS_KILLED, 1);
                    break;
                case DUNGEON_FLOOR.GLOAMING_MINES:
                    GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.ENEMIES_OF_GLOAMING_MINES_KILLED, 1);
                    break;
            }
            var activePickupSlot = GI.activePickupSlot;
            if (activePickupSlot && activePickupSlot.HasActivePickup &&
                !activePickupSlot.IsAtMaxCharge)
            {
                activePickupSlot.SpawnEnemyCharge(transform.position);
            }

            if(isAbberrant){
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_AMOUNT_OF_ABERRANT_ENEMIES_KILLED, 1);
            }
        }

        GI.UnregisterEnemy(this);
        Bestiary.RecordKill(livingId);
        base.OnDeathNetwork();
    }

    private void OnTriggerStay(Collider other)
    {
        if (isDead || touchDamage <= 0 || networkObject == null || !networkObject.IsValid || Health <= 0)
        {
            return;
        }

        if (damageOtherEnemies && other.gameObject.CompareTag("Enemy"))
        {
            other.GetComponent<EnemyBase>().DoHit(networkObject, touchDamage, DamageType.ENEMY_TOUCH, GetCenterInWorld(), false);
            if (killOnPlayerTouch) OnDeath();
        }

        if (Util.IsPlayerTag(other.gameObject.gameObject))
        {
            var player = other.gameObject.GetComponent<PlayerLiving>();
            if (!player.isDead)
            {
                player.DoHit(networkObject, touchDamage, DamageType.ENEMY_TOUCH, GetCenterInWorld(), false);
                if (killOnPlayerTouch)
                {
                    if (HasStateAuthority)
                    {
                        OnDeath();
                    }
                    else
                    {
                        OnPredictDeathLocal();
                        RpcSendSafetyDeath();
                    }
                }
            }
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (destroyPropsOnTouch)
        {
            var lPropRB = collision.rigidbody;
            if (lPropRB != null && lPropRB.CompareTag("DestroyProp"))
            {
                LivingBase living = collision.rigidbody.GetComponent<LivingBase>();
                if (living != null)
                {
                    living.DoHit(null, 10);
                }
            }
        }
    }
}
