/*
 * These locks die when used, paying a price by kind. A blood lock costs 2 damage, a coin lock
 * costs 20 cash, and any other lock costs one key. When the lock dies, it shows particles and
 * plays a sound, then despawns after 0.25 seconds.
 */
using Fusion;
using UnityEngine;

public class Lock : ItemBase
{

    [Header("Lock Specific")]
    public GameObject destroyParticles;
    public bool isBloodLock;
    public bool isCoinLock;

    private LivingBase _livingBase;

    public override void Start()
    {
        base.Start();

        _livingBase = GetComponent<LivingBase>();
        // The death handler runs on each peer's instance, so every player sees the particles.
        _livingBase.DeathEventNetwork += _livingBase_DeathEventNetwork;
        _livingBase.SetDefaultDespawnAfterTime(0.25f);
    }

    private void _livingBase_DeathEventNetwork(LivingBase l)
    {
        Instantiate(destroyParticles, transform.position, Quaternion.identity);
        AudioManager.INSTANCE.PlaySoundLocal("lock_open", transform.position);
    }

    public override void OnUseStart()
    {
        if (_livingBase.isDead) return;
        // A plain lock needs at least one key in the shared pool.
        if (GI.playerLiving.SharedKeyPool <= 0 && !isBloodLock && !isCoinLock) return;
        // A coin lock needs at least 20 shared cash. A blood lock skips both checks.
        if (GI.playerLiving.SharedCashPool < 20 && !isBloodLock && isCoinLock) return;

        // The payment, the statistic and the death all run inside this action, so they stay
        // together.
        RunActionAsAuthorityOrRequestSwitch(() =>
        {
            if (isBloodLock)
            {
                GI.playerLiving.DoHit(networkObject, 2);
            }
            else if (isCoinLock)
            {
                GI.playerLiving.CurrentCash -= 20;
            }
            else
            {
                GI.playerLiving.CurrentKeys--;
            }

            GameHandler.INSTANCE.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.LOCKS_OPENED, 1);

            _livingBase.OnDeath();
        }, true, false);
    }

    public override void OnGripStart(bool left)
    {
        // Grabbing a lock works the same as using it.
        OnUseStart();
    }

}
