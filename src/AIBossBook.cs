/*
 * Runs a boss on the state authority that alternates two phases: attack cycles until it has taken
 * 30 damage, then an invincible summoning phase that spawns a random wave and waits for all of it
 * to die. Any hit while not teleporting starts Tele, which hides the boss 500 units up and moves
 * it to a new room position. Tele ends the current charge wait through _tmpHit and releases the
 * summoning phase through _inTeleport. _enemiesAlive is raised per queued spawn and lowered by
 * death handlers that follow enemies through transformations.
 */
using Fusion;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class AIBossBook : ADVRNetworkBehaviour
{
    /// <summary>
    /// Key used to pair RegisterInvincibility with UnregisterInvincibility for the summoning phase.
    /// </summary>
    private const string _invincibilityId = "AIBossBook";

    public GameObject bulletToShoot;
    public Transform shootPos;

    public TextMeshPro txtWaveIndicator;

    public GameObject enemySpawnPosition;

    [Header("Wave Information")] public GameObject[] enemiesWave1;
    public GameObject[] enemiesWave2;
    public GameObject[] enemiesWave3;
    public GameObject[] enemiesWave4;
    public GameObject[] enemiesWave5;

    public ParticleSystem circleParticles;
    public ParticleSystem shootParticles;

    public GameObject teleportParticles;

    Collider[] _colls;
    EnemyBase _enemyBase;

    int _damageDealt;
    ADVRNetworkAnimator _networkAnimator;
    int _enemiesAlive;

    /// <summary>
    /// Cleared during the summoning phase so the boss stops turning toward players.
    /// </summary>
    bool _canSmoothLook = true;

    /// <summary>
    /// Set by Tele to cut short the current charge wait in BossRoutine.
    /// </summary>
    bool _tmpHit;
    bool _inTeleport;
    List<Vector3> _possiblePositions;
    /// <summary>
    /// Positions taken during the current wave; they are added back to _possiblePositions once the
    /// wave has spawned.
    /// </summary>
    List<Vector3> _occupiedPositions = new List<Vector3>();

    bool _hardMode;

    public override void Spawned()
    {
        base.Spawned();
        _colls = GetComponentsInChildren<Collider>();
        _enemyBase = GetComponent<EnemyBase>();
        _networkAnimator = GetComponent<ADVRNetworkAnimator>();

        // Hard mode needs both the modifier script's final value to contain "On" and the local
        // player to be in hard mode; it shortens the charge wait from 7 to 4 seconds.
        var clumsyModifier = GameHandler.INSTANCE.runModifierInterpreter.GetRunModifierById("modifier_clumsy");
        if (clumsyModifier != null)
        {
            var finalValueResult = clumsyModifier.script.Call(clumsyModifier.script.Globals["getFinalValue"])
                .ToString();
            if (finalValueResult.Contains("On"))
            {
                if (GameHandler.INSTANCE.playerLiving.inHardMode == true)
                    _hardMode = true;
            }
        }

        GI.killAfterFloorComplete[GI.currentFloor].Add(gameObject);
        // Only the authority runs the routine and reacts to hits and death.
        if (HasStateAuthority == true)
        {
            StartCoroutine(BossRoutine());
            _enemyBase.HitEventNetwork += _eb_HitEventNetwork;
            _enemyBase.DeathEventNetwork += _eb_DeathEvent;
        }
    }

    private void _eb_HitEventNetwork(HitEventInfosNetwork infos)
    {
        if (HasStateAuthority == false)
            return;

        // Damage is counted before the teleport check, so hits taken during a teleport still count
        // toward the 30 that ends the attack phase.
        _damageDealt += infos.damage;

        // Allows only one teleport at a time; later hits just add damage.
        if (_inTeleport == true)
            return;

        _inTeleport = true;
        
        //progress from hit anim
        _networkAnimator.Play(Animator.StringToHash("BossBookIdle"));
        StartCoroutine(Tele());
    }

    private void _eb_DeathEvent(LivingBase l)
    {
        // Stops both BossRoutine and any running Tele.
        StopAllCoroutines();
    }

    void Update()
    {
        if (HasStateAuthority == false)
            return;

        if (_canSmoothLook == true)
        {
            var closestPlayer = GI.GetClosestPlayerFrom(transform.position);
            if (closestPlayer != null)
            {
                // Points from the boss to the closest player, flattened to y = 0, so the smooth
                // look turns only around Y.
                var lookPos = -(transform.position - closestPlayer.playerLiving.transform.position);
                lookPos.y = 0;
                lookPos = lookPos.normalized;
                transform.rotation = Util.SmoothLookY(transform, lookPos);
            }
        }
    }

    IEnumerator BossRoutine()
    {
        _possiblePositions = AI.FindPossibleSpawnPositions(transform.position);
        yield return new WaitForSeconds(2f);
        while (!_enemyBase.isDead)
        {
            // Each attack cycle waits 0.6 s and triggers "attack", then waits up to maxCharge
            // seconds or until a teleport finishes.
            while (_damageDealt < 30)
            {
                yield return new WaitForSeconds(0.6f);
                _networkAnimator.SetTrigger("attack");
                float t = 0;
                float maxCharge = _hardMode ? 4 : 7;
                while (t < maxCharge && _tmpHit == false)
                {
                    yield return null;
                    t += GameHandler.DELTA_TIME;
                }

                // Reset so the next cycle waits the full charge again.
                _tmpHit = false;
                yield return null;
            }

            _damageDealt = 0;
            _canSmoothLook = false;
            _enemyBase.RegisterInvincibility(_invincibilityId);
            //wait for Tele
            while (_inTeleport == true)
            {
                yield return null;
            }

            yield return null;

            // The integer overload excludes the upper bound, so wave is 1 to 5, matching the
            // dictionary keys below.
            int wave = Random.Range(1, 6);

            _networkAnimator.SetTrigger("open");
            AudioManager.INSTANCE.PlaySoundNetwork("boss_rabid_bestiary_open", _enemyBase.GetCenterInWorld());
            // Touch damage is off while summoning and is set back to 1 at the end of the phase.
            RpcSetTouchDamage(0);
            circleParticles.Stop();
            yield return new WaitForSeconds(1.5f);

            // The RPC reaches only proxies, so the authority sets its own text on the next line.
            RpcSendWaveInformation((byte)wave);
            txtWaveIndicator.text = ConvertToRoman(wave);

            var waveToEnemy = new Dictionary<int, GameObject[]>
            {
                { 1, enemiesWave1 },
                { 2, enemiesWave2 },
                { 3, enemiesWave3 },
                { 4, enemiesWave4 },
                { 5, enemiesWave5 },
            };

            foreach (var e in waveToEnemy[wave])
            {
                TrySpawnEnemy(e);
                // Spawns extra copies for additional players. With 3 players the value is 1.2,
                // then 0.2 across the two iterations, and each iteration adds a copy when
                // Util.IsValid accepts the current value.
                float towardPlayerAmount = (GI.GetAllPlayers().Count - 1) * 0.6f;

                for (int i = 0; i < 2; i++)
                {
                    if (Util.IsValid(towardPlayerAmount))
                        TrySpawnEnemy(e);
                    towardPlayerAmount -= 1;
                }
            }

            // Returns this wave's spawn positions so later waves and teleports can use them again.
            foreach (var oc in _occupiedPositions)
                _possiblePositions.Add(oc);
            _occupiedPositions.Clear();

            yield return null;

            // Polls every 0.2 s until the death handlers have counted every spawned enemy down.
            while (_enemiesAlive > 0)
            {
                yield return new WaitForSeconds(0.2f);
            }

            _networkAnimator.SetTrigger("open");
            yield return new WaitForSeconds(1.5f);

            _enemyBase.UnregisterInvincibility(_invincibilityId);
            _canSmoothLook = true;
            circleParticles.Play();
            RpcSetTouchDamage(1);
        }
    }

    IEnumerator Tele()
    {
        yield return new WaitForSeconds(0.3f);
        // The particle instance is destroyed after 5 seconds.
        Destroy(Instantiate(teleportParticles, _enemyBase.GetCenterInWorld(), Quaternion.identity), 5);
        AudioManager.INSTANCE.PlaySoundNetwork("boss_rabid_bestiary_teleport", _enemyBase.GetCenterInWorld());

        yield return null;
        // Moves the boss far out of the room while it is "teleporting".
        transform.position += Vector3.up * 500;
        yield return new WaitForSeconds(1.2f);
        var targetPos = AI.GetValidSpawnPositionInRoom(transform.position, _possiblePositions, false);
        transform.position = targetPos;
        AudioManager.INSTANCE.PlaySoundNetwork("boss_rabid_bestiary_teleport", _enemyBase.GetCenterInWorld());
        // _tmpHit ends the current charge wait, and clearing _inTeleport lets new hits teleport
        // again and lets a waiting summoning phase continue.
        _tmpHit = true;
        _inTeleport = false;
        _networkAnimator.Play(Animator.StringToHash("BossBookIdle"));

    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    void RpcSetTouchDamage(short dmg)
    {
        _enemyBase.touchDamage = dmg;
    }

    /// <summary>
    /// Particles and sound play on every peer; only the authority fires the projectile, at speed 7,
    /// passing the boss's colliders.
    /// </summary>
    public void Shoot()
    {
        shootParticles.Emit(60);
        AudioManager.INSTANCE.PlaySoundLocal("boss_rabid_bestiary_shoot", _enemyBase.GetCenterInWorld());
        if (HasStateAuthority)
            GameHandler.INSTANCE.FireProjectile(networkObject, shootPos.forward, bulletToShoot, shootPos.position,
                _colls, 7);
    }


    void TrySpawnEnemy(GameObject enemy)
    {
        var targetPos =
            AI.GetValidSpawnPositionInRoom(transform.position, _possiblePositions, true);
        // Recorded so the position can go back into _possiblePositions after the wave.
        _occupiedPositions.Add(targetPos);
        var enemyInstance =
            GameHandler.INSTANCE.QueueInstantiate(enemySpawnPosition, targetPos, Quaternion.identity);
        enemyInstance.transform.parent = GI.currentWorldGenerator.transform;
        // The callback runs once the enemy actually appears and hooks its death and transform
        // events.
        enemyInstance.GetComponent<EnemySpawnPosition>().SpawnEnemyWithAnimation(enemy, pEnemey =>
        {
            //Owner may change over time
            EnemyBase eb = pEnemey.GetComponentInChildren<EnemyBase>();
            AddSpawnedEnemy(eb);
        });
        // Counted at queue time, so the wait loop cannot finish before a delayed spawn arrives.
        _enemiesAlive = _enemiesAlive + 1;
    }

    private void AddSpawnedEnemy(LivingBase livingBase)
    {
        livingBase.DeathEventNetwork += SpawnedEnemyDeathEvent;
        livingBase.LivingBaseTransformed += OnSpawnedEnemyTransformed;
    }

    /// <summary>
    /// When a spawned enemy becomes a different LivingBase, the handlers move to the new one, so
    /// its death still lowers the count.
    /// </summary>
    private void OnSpawnedEnemyTransformed(LivingBase old, LivingBase newLiving)
    {
        ClearSpawnedEnemyEvents(old);
        AddSpawnedEnemy(newLiving);
    }
    private void ClearSpawnedEnemyEvents(LivingBase livingBase)
    {
        livingBase.DeathEventNetwork -= SpawnedEnemyDeathEvent;
        livingBase.LivingBaseTransformed -= OnSpawnedEnemyTransformed;
    }

    private void SpawnedEnemyDeathEvent(LivingBase livingBase)
    {
        // Unsubscribing first means each enemy lowers _enemiesAlive only once.
        ClearSpawnedEnemyEvents(livingBase);
        _enemiesAlive = _enemiesAlive - 1;
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.Proxies)]
    void RpcSendWaveInformation(byte pWave)
    {
        txtWaveIndicator.text = ConvertToRoman(pWave);
    }

    /// <summary>
    /// Maps 1 to 6 to Roman numerals; any other value yields an empty string.
    /// </summary>
    static string ConvertToRoman(int v)
    {
        switch (v)
        {
            case 1:
                return "I";
            case 2:
                return "II";
            case 3:
                return "III";
            case 4:
                return "IV";
            case 5:
                return "V";
            case 6:
                return "VI";
            default:
                return "";
        }
    }
}
