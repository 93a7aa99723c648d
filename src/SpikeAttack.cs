/*
 * Spawns a row of spikes one after another; each spike rises from below ground, stays up, sinks
 * and is hidden. Spawned waits 0.1 s, then starts one coroutine per spike. The coroutines share a
 * single particle object that moves to each spike as it appears.
 */
using System;
using System.Collections;
using Fusion;
using UnityEngine;

public class SpikeAttack : ADVRNetworkBehaviourSimple
{
    public int attackLength = 6;
    public float spacing = 0.5f;
    public float timeUp = 0.5f;
    public float timeBetweenSpikes = 0.15f;
    public float moveUpSpeed = 4f;
    public float startDepth = -1.25f;
    public int startOffset = 0;
    public short damage = 8;

    public bool generateSound = true;
    public int soundSpacing = 1;
    public int soundSpacingOffset;
    public string soundToPlay = "rock_spike_up";
    public GameObject spikeToSpawn;
    public GameObject particlesToSpawn;
    public bool enemiesImmune = false;
    public bool randomRotations = false;
    
    [Networked]
    public NetworkBool networkedPlayerImmune { get; set; }

    /// <summary>
    /// One particle object for the whole row, created by the first spike that needs it and removed
    /// after 12 s.
    /// </summary>
    private GameObject _stoneParticles;

    public override void Spawned()
    {
        base.Spawned();
        RunInSeconds(() =>
        {
            Attack();
        }, 0.1f);
    }

    [ContextMenu("ATTACK")]
    public void Attack()
    {
        for (int i = 0; i < attackLength; i++)
        {
            StartCoroutine(ieAttack(i));
        }
    }

    IEnumerator ieAttack(int index)
    {
        // With the default 0.15 s gap, spike 5 starts 0.75 s after spike 0.
        yield return new WaitForSeconds(index * timeBetweenSpikes);
        var spike = Instantiate(spikeToSpawn, transform, false);
        spike.transform.localPosition = new Vector3(0, startDepth, (index + startOffset) * spacing);

        if (randomRotations)
        {
            spike.transform.localRotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);
        }

        var dA = spike.GetComponent<DamageArea>();
        // On peers without state authority, spikes spare enemies and deal only 1 damage.
        dA.enemiesImmune = HasStateAuthority ? enemiesImmune : true;
        dA.damage = HasStateAuthority ? damage : (short)1;
        dA.playerImmune = networkedPlayerImmune;

        if (particlesToSpawn != null)
        {
            if (_stoneParticles == null)
            {
                _stoneParticles = Instantiate(particlesToSpawn, transform, false);
                Destroy(_stoneParticles.gameObject, 12f);
            }

            _stoneParticles.transform.localPosition = new Vector3(0, 0, (index + startOffset) * spacing);
            _stoneParticles.GetComponent<ParticleSystem>().Emit(16);

            // Sound only plays when a particle prefab is set. soundSpacing must not be 0, because
            // the modulo would throw. With a spacing of 2 and offset 0, spikes 0, 2 and 4 make a
            // sound.
            if (generateSound && (index + soundSpacingOffset) % soundSpacing == 0)
            {
                AudioManager.INSTANCE.PlaySoundLocal(soundToPlay, _stoneParticles.transform.position, 1f, 1f, null);
            }
        }

        var currentHeight = startDepth;
        // With the default depth of -1.25 and speed of 4, the rise takes about 0.31 s. Height is
        // then snapped to exactly 0.
        while (currentHeight < 0)
        {
            spike.transform.localPosition = new Vector3(0, currentHeight, (index + startOffset) * spacing);
            currentHeight += GameHandler.DELTA_TIME * moveUpSpeed;
            yield return null;
        }
        
        spike.transform.localPosition = new Vector3(0, 0, (index + startOffset) * spacing);

        yield return new WaitForSeconds(timeUp);

        while (currentHeight > startDepth)
        {
            spike.transform.localPosition = new Vector3(0, currentHeight, (index + startOffset) * spacing);
            currentHeight -= GameHandler.DELTA_TIME * moveUpSpeed;
            yield return null;
        }
        
        spike.transform.localPosition = new Vector3(0, startDepth, (index + startOffset) * spacing);

        spike.gameObject.SetActive(false);
        // Each coroutine calls this, so the call is repeated once per spike.
        DespawnAfter(3f);
    }
}
