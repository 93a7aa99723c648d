/*
 * Keeps a drowned enemy hidden and inert until a player comes near, then plays its climb out of
 * the water. Spawned runs on every peer: it hides renderers and colliders, makes the body
 * kinematic, disables walking and dashing and freezes the animator on the first frame of "climb
 * up". Only the state authority runs WaitUntilPlayerIsClose. That coroutine moves all peers
 * through the three Rpc_Step stages in order: show the model, start the animation, then hand
 * control to the AI. Death stops the sequence.
 */
using System.Collections;
using System.Linq;
using System.Collections.Generic;

using Fusion;
using UnityEngine;

public class AIDrownedWightClimbOutOfWater : ADVRNetworkBehaviourSimple
{
    public float distanceTillClimbOut = 7;
    private Rigidbody _rigidbody;
    private AIWalkToEnemyExtended _aiWalkToEnemyExtended;
    private AIDashAttack _aiDashAttack;
    private Animator _animo;
    private MeshRenderer[] _meshRenderers;
    private Collider[] _colliders;
    private EnemyBase _enemeyBase;

    public override void Spawned()
    {
        base.Spawned();
        
        _rigidbody = GetComponent<Rigidbody>();
        _aiWalkToEnemyExtended = GetComponent<AIWalkToEnemyExtended>();
        _aiDashAttack = GetComponent<AIDashAttack>();
        _animo = GetComponent<Animator>();
        _rigidbody.isKinematic = true;
        
        _meshRenderers = GetComponentsInChildren<MeshRenderer>();
        _colliders = GetComponentsInChildren<Collider>();
        SetModel(false);
        _aiWalkToEnemyExtended.enabled = false;
        _aiDashAttack.enabled = false;
        
        _enemeyBase= GetComponent<EnemyBase>();
        _enemeyBase.DeathEventNetwork += _enemeyBase_DeathEventNetwork;
        
        _animo.speed = 0f;
        _animo.Play("climb up", 0, 0f);

        if(HasStateAuthority)
            StartCoroutine(WaitUntilPlayerIsClose());
    }
    

    void _enemeyBase_DeathEventNetwork(LivingBase l)
    {
        StopAllCoroutines();
    }

    void SetModel(bool pEnabled)
    {
        foreach (var rend in _meshRenderers)
        {
            rend.enabled = pEnabled;
        }
        foreach (var rend in _colliders)
        {
            rend.enabled = pEnabled;
        }
    }

    [Rpc(sources: RpcSources.All, targets: RpcTargets.All)]
    void Rpc_Step(int step)
    {
        if (step == 1)
        {
            // While it climbs, a melee hit kills it at once; step 3 turns this off again.
            _enemeyBase.instakillOnMeeleDamage = true;
            SetModel(true);
        }
        if (step == 2)
        {
            _animo.speed = 1f;
        }
        if (step == 3)
        {
            _aiWalkToEnemyExtended.enabled = true;
            _aiDashAttack.enabled = true;
            _enemeyBase.instakillOnMeeleDamage = false;
            _rigidbody.isKinematic = false;
            // Peers without state authority force a position update once the body stops being
            // kinematic.
            if (!HasStateAuthority)
            {
                GetComponent<ADVRNetworkTransformSimpleHumanoid>().ForcePositionUpdate();
            }
        }
    }
    
    IEnumerator WaitUntilPlayerIsClose()
    {
        while (GI.GetClosestPlayerDistanceFrom(transform.position) > distanceTillClimbOut)
        {
            yield return new WaitForSeconds(1);
        }
        
        // Snaps to the nearest collider named pit4_stone within 4 units, one unit above it and
        // turned -90 degrees in yaw. If none is found, the enemy climbs where it stands.
        var colls2 = Physics.OverlapSphere(transform.position, 4).Where(x => x.name.Contains("pit4_stone"))
            .OrderBy(x => Vector3.Distance(x.transform.position, transform.position));
        if (colls2.Count() > 0)
        {
            transform.position = colls2.ElementAt(0).transform.position + Vector3.up * 1f;
            transform.rotation = colls2.ElementAt(0).transform.rotation * Quaternion.Euler(0, -90, 0);
        }

        // Each RPC first checks the network object, which may have despawned during a wait.
        if(networkObject.IsValid)
            Rpc_Step(1);

        float ddecdur = 0.6f;
        float ddecDone = 0f;
        var startPos = transform.position;
        // The offset equals the elapsed time, so the body rises about 0.6 units over 0.6 seconds.
        while (ddecDone < ddecdur)
        {
            transform.position = startPos + new Vector3(0, ddecDone, 0);
            ddecDone += GameHandler.DELTA_TIME;
            yield return null;
        }
        
        if(networkObject.IsValid)
            Rpc_Step(2);
        
        yield return new WaitForSeconds(3.6f);
        if(networkObject.IsValid)
            Rpc_Step(3);
    }

    float dist(Collider x)
    {
        return Vector3.Distance(x.transform.position, transform.position);
    }
}
