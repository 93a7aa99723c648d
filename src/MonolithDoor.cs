/*
 * Opens the door and moves its direct children, but not deeper descendants, onto the Ground layer.
 */
using UnityEngine;

public class MonolithDoor : MonoBehaviour
{
    Animator _animo;

    void Start()
    {
        _animo = GetComponent<Animator>();
    }

    /// <summary>
    /// Relies on Start having already set _animo.
    /// </summary>
    public void OpenMonolithDoor()
    {
        _animo.SetTrigger("open");
        AudioManager.INSTANCE.PlaySoundLocal("monolith_door_open", transform.position);

        for(int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.layer = LayerMask.NameToLayer("Ground");
        }
    }
}
