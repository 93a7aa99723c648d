/*
 * Scales a bubble up from zero when a player-tagged object enters this trigger, and back down when
 * it leaves or when the watched LivingBase dies. OpenEvent or CloseEvent is raised as each
 * animation starts. Each trigger stops any running animation first. When enablePointers is set, a
 * UI pointer is registered once the bubble is fully open and unregistered once it is fully closed.
 */
using System.Collections;
using UnityEngine;

public class PopUp : MonoBehaviour 
{
	private const string _uiPointerId = "PopUp";
	public delegate void PopupEvent();
	public event PopupEvent OpenEvent;
	public event PopupEvent CloseEvent;

    public Transform bubble;
    public float openSize = 1f;
    public LivingBase livingToWatch;
    public float popupSpeed = 4f;
    public ADSoundEffect openSound;
    public ADSoundEffect closeSound;
    public float closedSize;
    public bool enablePointers = false;

    void Start()
    {
        bubble.localScale = Vector3.zero;
        if (livingToWatch)
        {
            livingToWatch.DeathEventNetwork += LivingToWatch_DeathEvent;
        }
    }

    private void LivingToWatch_DeathEvent(LivingBase l)
    {
        // Removing the collider stops any further trigger enter and exit calls, so the bubble
        // stays shut after the death.
        Destroy(GetComponent<SphereCollider>());
        StartCoroutine(Shrink());
    }

    void OnTriggerEnter(Collider other)
    {
        if (Util.IsPlayerTag(other.gameObject) == false)
            return;

        StopAllCoroutines();
        StartCoroutine(PopOut());
    }

    public void ShowOverlayText(string topbottom)
    {
        // Expects text split by '#'. With no '#', top[1] is out of range, and anything after a
        // second '#' is dropped. For example, "Hi#There" shows "Hi", a blank line, then "There".
        string[] top = topbottom.Split('#');
        GameHandler.INSTANCE.ShowMessageInWorld(top[0] + "\n\n" + top[1], 4f);
    }

    void OnTriggerExit(Collider other)
    {
        if (Util.IsPlayerTag(other.gameObject) == false)
            return;

        StopAllCoroutines();
        StartCoroutine(Shrink());
    }

    private IEnumerator Shrink()
    {
        CloseEvent?.Invoke();
        // Starts from openSize rather than the current scale, so a half-open bubble jumps to full
        // size before shrinking. With openSize 1 and popupSpeed 4, the shrink takes about a
        // quarter second.
        float t = openSize;
        closeSound.PlaySoundAt(transform.position);
        while (t > 0)
        {
            bubble.localScale = Vector3.one * t;
            t -= GameHandler.DELTA_TIME * popupSpeed;
            yield return null;
        }
        bubble.localScale = Vector3.zero;
        yield return null;

        if(enablePointers)
        {
            GameHandler.INSTANCE.playerController.UnregisterForUiPointer(_uiPointerId);
        }
    }

    private IEnumerator PopOut()
    {
	    OpenEvent?.Invoke();
        float t = 0f;
        openSound.PlaySoundAt(transform.position);
        while (t < openSize)
        {
            bubble.localScale = Vector3.one * t;
            t += GameHandler.DELTA_TIME * popupSpeed;
            yield return null;
            
        }
        bubble.localScale = Vector3.one * openSize;

        if (enablePointers)
        {
            GameHandler.INSTANCE.playerController.SetUIPointerLength(3);
            GameHandler.INSTANCE.playerController.RegisterForUiPointer(_uiPointerId);
        }
    }
}
