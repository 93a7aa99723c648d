/*
 * Aims a head at a random living player and fires an arc projectile when asked. ShootBeam sends an
 * RPC so proxies play the eye glow, and plays the same glow locally. When the glow ends it fires,
 * and half a second later it picks a new random target.
 */
using UnityEngine;
using Fusion;
using System.Linq;
using System.Collections;

public class BossBeastArmHead : ADVRNetworkBehaviour
{
    public MeshRenderer eyeQuad;
    public GameObject arcAttack;
    public LookAtTarget lookAtTarget;

    static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");

    public override void Spawned()
    {
        base.Spawned();

        // Ordering by Random.value and taking the first element picks one alive player at random.
        lookAtTarget.networkedTarget = GI.GetAllAlivePlayers().OrderBy(x => Random.value).ElementAt(0).playerHead;
    }

    IEnumerator DoAnimation()
    {
        var mat = eyeQuad.material;
        Color emitColor = new Color(3, 1, 0);
        Color origColor = mat.GetColor(_emissionColor);
        
        //Lerp to emission color
        float lerpDur = 0.5f, cuLerpTime = 0;
        while(cuLerpTime < lerpDur)
        {
            cuLerpTime += GameHandler.DELTA_TIME;
            // The eye ramps from half its original emission toward the fixed HDR colour over 0.5
            // seconds; the original colour is restored one frame after the ramp.
            mat.SetColor(_emissionColor, Color.Lerp(origColor*0.5f, emitColor, cuLerpTime / lerpDur));
            yield return null;
        }
        

        yield return null;
        
        mat.SetColor(_emissionColor, origColor);

        AudioManager.INSTANCE.PlaySoundLocal("bc_beast_eye_shoot", transform.position);
    }

    [Rpc(RpcSources.All, RpcTargets.Proxies)]
    void RpcSendShootInfo()
    {
        StartCoroutine(DoAnimation());
    }

    IEnumerator ShootBeamRoutine()
    {
        RpcSendShootInfo();

        //Do it for local
        yield return StartCoroutine(DoAnimation());

        yield return new WaitForEndOfFrame();

        GameHandler.INSTANCE.FireProjectile(this.networkObject, transform.forward, arcAttack, transform.position + (transform.forward * 0.75f), null, 7f, null, -1f);
        yield return new WaitForSeconds(0.5f);
        lookAtTarget.networkedTarget = GI.GetAllAlivePlayers().OrderBy(x => Random.value).ElementAt(0).playerHead;
    }

    public void ShootBeam()
    {
        StartCoroutine(ShootBeamRoutine());
    }
}
