/*
 * Hides the wall's renderer and collider at start; EnableCollapsedWall shows both again,
 * optionally playing a collapse sound.
 */
using UnityEngine;

public class CollapsedWallStartOfDungeon : MonoBehaviour
{
    private MeshRenderer _mRend;
    private MeshCollider _mColl;
    // Start is called before the first frame update
    void Start()
    {
        _mRend = GetComponent<MeshRenderer>();
        _mRend.enabled = false;
        _mColl = GetComponent<MeshCollider>();
        _mColl.enabled = false;
    }

    /// <summary>
    /// Start must have run first, since until then the cached fields are null.
    /// </summary>
    public void EnableCollapsedWall(bool playSound = true)
    {
        _mRend.enabled = true;
        _mColl.enabled = true;
        if (playSound)
        {
            AudioManager.INSTANCE.PlaySoundLocal("Collapsing_Bridge",transform.position + Vector3.up,1f,1f);
        }
    }
}
