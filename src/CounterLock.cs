/*
 * This lock needs ten key uses before it opens. Each use spends a key locally and asks the state
 * authority to drop the networked charge count. Every peer's change handler then refreshes the
 * label, counts a lock statistic and plays a step sound.
 */
using Fusion;
using TMPro;
using UnityEngine;

public class CounterLock : Lock
{
    [Header("Lock Specific")]
    [Networked(OnChanged = nameof(OnNetworkedChargesChanged))]
    public int networkedCharges { get; set; }

    private TextMeshPro _chargeText;

    public override void Spawned()
    {
        base.Spawned();
        _chargeText = GetComponentInChildren<TextMeshPro>();
        if (HasStateAuthority)
        {
            // Only the authority seeds the count. Other peers show whatever networked value they
            // received.
            networkedCharges = 10;
        }
        _chargeText.text = networkedCharges.ToString();
    }

    private void OnNetworkedChargesChanged()
    {
        _chargeText.text = networkedCharges.ToString();
        // This runs on each change, including the initial set to 10, so the statistic rises once
        // per change.
        GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.LOCKS_OPENED, 1);
        AudioManager.INSTANCE.PlaySoundLocal("multi_lock_step", transform.position);
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    void RpcUseACharge()
    {
        networkedCharges--;

        // The tenth use takes 10 down to 0, and the lock dies through LivingBase.
        if (networkedCharges <= 0)
        {
            GetComponent<LivingBase>().OnDeath();
            AudioManager.INSTANCE.PlaySoundNetwork("lock_open", transform.position);
        }
    }

    public override void OnUseStart()
    {
        if (GI.playerLiving.SharedKeyPool > 0)
        {
            GI.playerLiving.CurrentKeys--;
            Instantiate(destroyParticles, transform.position, Quaternion.identity);

            // The key is already spent here, before the authority has processed the charge.
            RpcUseACharge();
        }
    }

}
