/*
 * Switches a flying axe from idle to attacking. When AIFlyToPlayer sees a target and the local
 * headset is within 6 units, the networked attack flag is set. The change callback then triggers
 * the attack animation and swaps the idle sound for the spinning sound. Dying disables the
 * component.
 */
using Fusion;
using UnityEngine;

public class AIPossessedAxe : ADVRNetworkBehaviourSimple
{
    public GameObject idleSoundObject;
    public GameObject spinningSoundObject;
    public float homingFactor = 25;
    public float maxAttackSpeed = 4;

    [Networked, OnChangedRender(nameof(NetworkStartedAttackChanged))]
    private NetworkBool NetworkStartedAttack { get; set; }

    public override void Spawned()
    {
        base.Spawned();

        GetComponent<AIFlyToPlayer>().OnSeesTarget += AIPossessedAxe_OnSeesTarget;
        GetComponent<LivingBase>().DeathEventNetwork += (l) => { this.enabled = false; };

        spinningSoundObject.SetActive(false);
        idleSoundObject.SetActive(true);
    }


    private void AIPossessedAxe_OnSeesTarget()
    {
        // Distance is measured to the local player's headset, not to the AI's target.
        if(Vector3.Distance(transform.position, GameHandler.INSTANCE.playerHeadset.transform.position) < 6)
        {
            NetworkStartedAttack = true;
        }
    }

    private void NetworkStartedAttackChanged()
    {
        GetComponent<Animator>().SetTrigger("attack1");
        spinningSoundObject.SetActive(true);
        idleSoundObject.SetActive(false);
    }

}
