/*
 * Plays a stomp animation on demand and spawns an attack object from the foot during that
 * animation. DoStomp sets the "stomp" trigger only when the cooldown counter, which Update lowers
 * every frame, has dropped below zero. LateUpdate caches the stompPos position, and the
 * animation-driven SpawnStompObject spawns stompObject there, facing the player horizontally, and
 * plays the stomp sound.
 */
using UnityEngine;
 
public partial class EnemyStomp : MonoBehaviour
{
    public GameObject stompObject;
    public Transform stompPos;
    public string stompSoundId;

    Animator _animo;
    float _animCounter;
    Vector3 _currentFootPos;

    void Start()
    {
        _animo = GetComponent<Animator>();
    }

    public void DoStomp()
    {
        // The counter starts at 0 and the test is strictly below zero, so even the first stomp
        // needs one Update tick first. After a stomp, the counter is set to 1.25, so roughly 1.25
        // seconds must pass before the next one.
        if (_animCounter < 0)
        {
            _animo.SetTrigger("stomp");
            _animCounter = 1.25f;
        }
    }

    void Update()
    {
        _animCounter -= GameHandler.DELTA_TIME;
    }

    void LateUpdate()
    {
        if (stompPos != null)
        {
            // This is read after animation has posed the rig, so the cached foot position matches
            // the drawn foot. If stompPos is unset, the last cached value, or zero, is used.
            _currentFootPos = stompPos.position;
        }
    }

    // Animation usage...
    public void SpawnStompObject()
    {
        Vector3 dirToPlayer = GameHandler.INSTANCE.playerLiving.transform.position - _currentFootPos;
        // Dropping the height difference keeps the spawned object's forward axis level.
        dirToPlayer.y = 0;

        GameObject obj = GameHandler.INSTANCE.QueueInstantiate(stompObject, _currentFootPos, Quaternion.identity);
        obj.GetComponent<SpikeAttack>().enemiesImmune = true;
        SpikeAttack sa = stompObject.GetComponent<SpikeAttack>();
        if (sa) { sa.enemiesImmune = true; }
        obj.transform.forward = dirToPlayer.normalized;
        
        AudioManager.INSTANCE.PlaySoundLocal(stompSoundId, _currentFootPos, 1f, 1f);
    }
}
