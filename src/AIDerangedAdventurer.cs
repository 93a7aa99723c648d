/*
 * Turns accumulated damage into a boss jump attack. On the state authority, damage from network
 * hit events adds up until it reaches amountDmgForJumpAttackTrigger times the player count. It
 * then resets to zero, fires the networked "jumpAttack" trigger and plays the attack sound one
 * second later. The landing animation event spawns spikeAttack one unit ahead, facing the boss's
 * forward direction.
 */
using System.Collections;
using WattleScript.Interpreter;

using UnityEngine;
using Fusion;

public class AIDerangedAdventurer : ADVRNetworkBehaviourSimple
{
    public int amountDmgForJumpAttackTrigger = 18;
    public GameObject spikeAttack;

    private LivingBase _lb;
    private ADVRNetworkAnimator _networkAnimo;
    private int _dmgReceived = 0;
    public override void Spawned()
    {
        base.Spawned();
        
        _networkAnimo = GetComponent<ADVRNetworkAnimator>();
        _lb = GetComponent<LivingBase>();
        _lb.HitEventNetwork += _lb_HitEventNetwork;
        GetComponent<AnimationEventListener>().OnAnimationEvent += AIDerangedAdventurer_OnAnimationEvent;

        var s = GameHandler.INSTANCE.runModifierInterpreter.GetRunModifierById("modifier_clumsy").script;
        // When the clumsy modifier's value contains "On" and the local player is in hard mode,
        // three players lower the trigger from 54 to 45 damage and add 45 to both MaxHealth and
        // Health.
        if (s.Call(s.Globals["getFinalValue"]).ToString().Contains("On") && GameHandler.INSTANCE.playerLiving.inHardMode)
        {
            amountDmgForJumpAttackTrigger = 15;
            _lb.MaxHealth += (short)(15 * GI.GetAllPlayers().Count);
            _lb.Health += (short)(15 * GI.GetAllPlayers().Count);
        }
    }

    private void _lb_HitEventNetwork(HitEventInfosNetwork infos)
    {
        if (!HasStateAuthority)
            return;

        _dmgReceived += infos.damage;
        if (_dmgReceived >= amountDmgForJumpAttackTrigger * GI.GetAllPlayers().Count)
        {
            // Damage past the threshold is dropped, not carried into the next count.
            _dmgReceived = 0;
            _networkAnimo.SetTrigger("jumpAttack");
            StartCoroutine(PlayJumpAttackSoundDelayed());
        }
    }
    
    IEnumerator PlayJumpAttackSoundDelayed()
    {
        yield return new WaitForSeconds(1f);
        AudioManager.INSTANCE.PlaySoundNetwork("boss_deranged_adventurer_jumpattack", transform.position, 1, 1, networkObject);
    }

    void AIDerangedAdventurer_OnAnimationEvent(string type)
    {
        if(type == "meleeJumpAttackLand" && HasStateAuthority)
        {
            var spiki = Runner.Spawn(spikeAttack, transform.position + transform.forward, Quaternion.identity);
            spiki.transform.forward = transform.forward;
        }
    }
}
