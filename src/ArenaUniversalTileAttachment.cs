/*
 * Drives the raise-and-lower sequence for a tile's attachment. EnableTrap starts a coroutine that
 * first plays the hide animation for whatever attachment is currently shown, then shows or spawns
 * the requested one. Animator triggers are addressed by cached hashes, and fixed waits separate
 * each animation from the steps that depend on it. _currentAttachment carries state between calls
 * and is written only after the show steps finish. A fire trap then stays lit until the networked
 * arena wave changes.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

public class ArenaUniversalTileAttachment: MonoBehaviour
{
    /// <summary>
    /// Hashed once per class so each SetTrigger call skips the string lookup.
    /// </summary>
    private static readonly int _triggerShowArrowTrap = Animator.StringToHash("trigger_show_arrow_trap");
    private static readonly int _triggerShowFireTrap = Animator.StringToHash("trigger_show_fire_trap");
    private static readonly int _triggerHideArrowTrap = Animator.StringToHash("trigger_hide_arrow_trap");
    private static readonly int _triggerHideFireTrap = Animator.StringToHash("trigger_hide_fire_trap");

    [Header("Traps")]
    public GameObject arrowTrap;
    public GameObject[] arrowTrapShootMechanisms;

    public GameObject fireTrap;
    public ParticleSystem[] fireParticles;
    public AudioSource fireTrapSound;
    
    
    public GameObject prefabMimicPot;
    public GameObject prefabInvincibilityTome;
    

    [Header("Config")] 
    public ParticleSystem stoneRumbleParticles;

    
    private Animator _animator;

    /// <summary>
    /// Attachment shown by the last completed sequence; it starts as the enum default and selects
    /// which hide animation the next call plays.
    /// </summary>
    private TILE_SHAPE_ATTACHMENT _currentAttachment;
    
    

    public GameHandler GI { get { return GameHandler.INSTANCE; } }
    
    public void EnableTrap(TILE_SHAPE_ATTACHMENT attachment, bool stateAuthority)
    {
        ADVRLogger.Log($"Enable trap {attachment}");
        if (attachment != TILE_SHAPE_ATTACHMENT.NONE)
        {
            // Only a real attachment reactivates the tile; NONE leaves the active state as is,
            // because the coroutine deactivates the object itself.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
        }
        // The Animator is fetched on the first call and reused afterwards.
        if(_animator == null)
        {
            _animator = GetComponent<Animator>();
            
        }
        StartCoroutine(CO_ExecuteTrap());
        
        
        IEnumerator CO_ExecuteTrap()
        {
            
            // Hides the previous attachment; any other value, including NONE, goes straight to the
            // show step.
            switch (_currentAttachment)
            {
                case TILE_SHAPE_ATTACHMENT.ARROWTRAP:
                {
                    AudioManager.INSTANCE.PlaySoundLocal("arena_podest_emerge_from_ground", transform.position);
                    /* Hides all mechanisms in series */
                    AudioManager.INSTANCE.PlaySoundLocal("arena_podest_move", transform.position);
                    // Shooting mechanisms are turned off before the podest sinks, so they are
                    // hidden during the hide animation.
                    arrowTrapShootMechanisms.ToList().ForEach(x=>x.SetActive(false));
                    
                    _animator.SetTrigger(_triggerHideArrowTrap);
                    // Delay lets the hide animation play out before the next attachment is
                    // triggered.
                    yield return new WaitForSeconds(1.9f);
                    break;
                }
                case TILE_SHAPE_ATTACHMENT.FIRETRAP:
                {
                    AudioManager.INSTANCE.PlaySoundLocal("arena_podest_emerge_from_ground", transform.position);
                    AudioManager.INSTANCE.PlaySoundLocal("arena_podest_move", transform.position);
                    _animator.SetTrigger(_triggerHideFireTrap);
                    yield return new WaitForSeconds(1.9f);
                    break;
                }
            }
            switch (attachment)
            {
                case TILE_SHAPE_ATTACHMENT.NONE:
                {
                    // Deactivating the object also stops its coroutines, and the sequence returns
                    // before _currentAttachment is updated.
                    gameObject.SetActive(false);
                    yield break;
                }
                case TILE_SHAPE_ATTACHMENT.ARROWTRAP:
                {
                    // Mechanisms stay off while the podest rises and are turned on only after the
                    // show delay.
                    arrowTrapShootMechanisms.ToList().ForEach(x=>x.SetActive(false));
                    _animator.SetTrigger(_triggerShowArrowTrap);
                    stoneRumbleParticles.Play();
                    AudioManager.INSTANCE.PlaySoundLocal("arena_podest_move", transform.position);
                    yield return new WaitForSeconds(2f);
                    break;
                }
                case TILE_SHAPE_ATTACHMENT.FIRETRAP:
                {
                    _animator.SetTrigger(_triggerShowFireTrap);
                    stoneRumbleParticles.Play();
                    AudioManager.INSTANCE.PlaySoundLocal("arena_podest_move", transform.position);
                    yield return new WaitForSeconds(3f);
                    break;
                }
                case TILE_SHAPE_ATTACHMENT.POTMIMIC:
                {
                    // Only the caller with state authority queues the spawn; other callers spawn
                    // nothing.
                    if (stateAuthority)
                    {
                        GI.QueueInstantiate(GI.GetObjectMapping("enemy_pot_mimic"), transform.position, Quaternion.identity, null, true);
                    }
                    break;
                }
                case TILE_SHAPE_ATTACHMENT.INV_TOME:
                {
                    if (stateAuthority)
                    {
                        GI.QueueInstantiate(GI.GetObjectMapping("enemy_invincibility_tome"), transform.position, Quaternion.identity, null, true);
                    }
                    break;
                }
            }
            
            // Runs after the show delays above, so mechanisms and flames appear only once the rise
            // animation has had its time.
            switch (attachment)
            {
                /* Arrow trap show mechanisms after animation */
                case TILE_SHAPE_ATTACHMENT.ARROWTRAP:
                    arrowTrapShootMechanisms.ToList().ForEach(x=>x.SetActive(true));
                    break;
                /* Play Particles after animation */
                case TILE_SHAPE_ATTACHMENT.FIRETRAP:
                {
                    foreach(var p in fireParticles)
                        p.Play();
                    fireTrapSound.FadeIn(0.1f, 1f);
                    break;
                }
            }
            _currentAttachment = attachment;

            if (_currentAttachment == TILE_SHAPE_ATTACHMENT.FIRETRAP)
            {
                // The wave is captured now. For example, if it is 3 here, the wait ends once the
                // networked value is anything other than 3, and then emission stops and the sound
                // fades out.
                var currentWave = ArenaManager.INSTANCE.networkedCurrentWave;
                yield return new WaitUntil(()=>currentWave != ArenaManager.INSTANCE.networkedCurrentWave);
                foreach(var particleSystem in fireParticles)
                    particleSystem.Stop(true,ParticleSystemStopBehavior.StopEmitting);
                fireTrapSound.FadeOut(0.25f);
            }
        }
    }
}
