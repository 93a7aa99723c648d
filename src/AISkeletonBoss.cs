/*
 * Controls a boss that, while it sees a target, picks a random attack (summoning stones, shooting
 * a projectile or teleporting) and sends it as an animator trigger. It then waits for
 * ResetAttackState before choosing again. The public attack methods carry out each attack and are
 * not called inside this class. Hit counting, the spawn position search, death handling and the
 * hard-mode buff are set up only on the state authority in Spawned. Every eighth hit forces a
 * teleport, which lifts the boss away for 1.2 seconds and then drops it at a valid room position.
 */
using System.Collections;
using Fusion;
using UnityEngine;
using WattleScript.Interpreter;

[NetworkBehaviourWeaved(3)]
public class AISkeletonBoss : AI
{
    [Header("Attack Configuration")]
    public GameObject stoneAttack;
    public Transform shootPos;
    public GameObject projectileToShoot;
    public ParticleSystem shootParticles;
    public ParticleSystem teleportParticles;
    public GameObject spawnOnTeleport;
    public GameObject teleportImplode;

    public float timeBetweenAttacks = 0.25f;
    public float minTeleportDistance = 2f;

    /// <summary>
    /// OnSeeTarget sets this to false when it starts an attack, and only ResetAttackState sets it
    /// back to true.
    /// </summary>
    private bool _attackFinished = true;
    /// <summary>
    /// The empty start value lets any attack be chosen first.
    /// </summary>
    private string _lastAttack = "";

    private Collider[] _collsToIgnore;
    private System.Collections.Generic.List<Vector3> _possiblePositions;

    private float _lastAttackTime;

    private int _timesHit;

    private LivingBase _lb;

    public override void Spawned()
    {
        base.Spawned();
        _lb = GetComponent<LivingBase>();
        if (HasStateAuthority)
        {
            _collsToIgnore = GetComponentsInChildren<Collider>();

            _lb.HitEventNetwork += _lb_HitEventNetwork;

            // The candidate positions are computed once from the spawn point and reused by every
            // teleport.
            _possiblePositions = FindPossibleSpawnPositions(transform.position);

            _lb.DeathEventNetwork += _lb_DeathEvent;
            
            Script s = GameHandler.INSTANCE.runModifierInterpreter.GetRunModifierById("modifier_clumsy").script;
            // The buff applies only when the modifier script's getFinalValue result contains "On"
            // and the player is in hard mode. It adds 30 to maximum and current health and
            // shortens the attack gap, for example from 0.25 to 0.2 seconds.
            if (s.Call(s.Globals["getFinalValue"]).ToString().Contains("On") && GameHandler.INSTANCE.playerLiving.inHardMode)
            {
                _lb.MaxHealth += 30;
                _lb.Health += 30;
                timeBetweenAttacks *= 0.8f;
            }
        }
    }

    private void _lb_HitEventNetwork(HitEventInfosNetwork infos)
    {
        if (!HasStateAuthority)
            return;
        
        _timesHit++;
        // The counter resets at 8, so the forced teleport fires on every eighth hit, independent
        // of chosen teleport attacks.
        if (_timesHit >= 8)
        {
            _timesHit = 0;
            networkAnimator.SetTrigger("teleport");
        }
    }

    private void _lb_DeathEvent(LivingBase l)
    {
        foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>())
        {
            if (p == null)
                continue;
            
            p.Stop();
        }
    }

    IEnumerator ShootRoutine()
    {
        yield return new WaitForEndOfFrame();
        Vector3 directionPlayer = (networkedCustomTarget.transform.position - shootPos.transform.position).normalized;
        // Zeroing y and renormalising keeps the shot horizontal. For example, (0.6, 0.8, 0)
        // becomes (0.6, 0, 0), then (1, 0, 0).
        directionPlayer.y = 0;
        GameHandler.INSTANCE.FireProjectile(networkObject, directionPlayer.normalized,
            projectileToShoot, shootPos.position, _collsToIgnore, 6f, null);
    }

    IEnumerator TeleportRoutine()
    {
        teleportParticles.Stop();
        
        if (HasStateAuthority)
            Runner.Spawn(spawnOnTeleport, transform.position, Quaternion.identity);
        // The implode effect is created locally on every peer and destroyed after 3 seconds. The
        // spawnOnTeleport object is networked and spawned only by the authority.
        Destroy(Instantiate(teleportImplode, _lb.GetCenterInWorld(), Quaternion.identity), 3f);

        yield return null;

        if (HasStateAuthority)
        {
            // Raising the boss 500 units with gravity off and velocity cleared keeps it hovering
            // out of the arena for the 1.2-second wait.
            transform.position += Vector3.up * 500f;
            rigidb.useGravity = false;
            rigidb.linearVelocity = Vector3.zero;
        }
        
        yield return new WaitForSeconds(1.2f);

        if (HasStateAuthority)
        {
            Vector3 pos = GetValidSpawnPositionInRoom(transform.position, _possiblePositions, false);
            transform.position = pos;
            // Turning gravity back on lets the boss fall from the new position.
            rigidb.useGravity = true;

            AudioManager.INSTANCE.PlaySoundNetwork("boss_rabid_bestiary_teleport", _lb.GetCenterInWorld());
        }

        yield break;
    }

    public void ResetAttackState()
    {
        _attackFinished = true;
    }
    
    public void SummonStones()
    {
        if (!HasStateAuthority)
            return;

        NetworkObject inst = Runner.Spawn(stoneAttack, transform.position, Quaternion.identity);

        NetworkHandler.SpawnedPlayerInfo pInfo = GI.GetClosestPlayerFrom(transform.position);
        if (pInfo != null)
        {
            Vector3 direction = (pInfo.playerHead.transform.position - shootPos.transform.position).normalized;
            direction.y = 0;
            inst.transform.forward = direction.normalized;
        }
        else
        {
            inst.transform.forward = transform.forward;
        }
    }

    public void ShootProjectile()
    {
        // The sound plays locally wherever this runs, but only the authority spawns the
        // projectile.
        AudioManager.INSTANCE.PlaySoundLocal(_lb.livingSoundId + "_shoot_projectile",  transform.position);
        if (HasStateAuthority)
            StartCoroutine(ShootRoutine());
    }

    public void SetShootParticles(int i)
    {
        // 0 stops the particles, and any other value plays them.
        if (i == 0)
        {
            shootParticles.Stop();
        }
        else
        {
            shootParticles.Play();
        }
    }

    public void Teleport()
    {
        StartCoroutine(TeleportRoutine());
    }

    private string GetNextAttack()
    {
        // The nested chances pick summonStones first, then shootBullet, otherwise teleport. The
        // result doubles as the animator trigger name.
        string attack = Util.IsValid(0.25f) ? "summonStones" : Util.IsValid(0.9f) ? "shootBullet" : "teleport";
        
        // A repeat of the previous attack recurses until a different one comes up, so no attack
        // runs twice in a row.
        if (attack == _lastAttack)
        {
            return GetNextAttack();
        }
        else
        {
            _lastAttack = attack;
            return attack;
        }
    }

    public override void OnSeeTarget()
    {
        // An attack starts only after timeBetweenAttacks has passed since the last one and the
        // previous attack has been reset.
        if (Time.time - _lastAttackTime > timeBetweenAttacks && _attackFinished)
        {
            _attackFinished = false;
            _lastAttackTime = Time.time;
            string attack = GetNextAttack();
            networkAnimator.SetTrigger(attack);

            if (attack == "teleport")
            {
                // Teleport particles start here as a wind-up, and TeleportRoutine stops them.
                teleportParticles.Play();
            }
            
        }
    }

    public override void OnLooseTarget()
    {
        
    }
}
