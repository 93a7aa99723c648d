/*
 * Runs an intro text screen. Start teleports and freezes the player, turns the bubble toward them
 * and types the text out, and held triggers or the right mouse button speed the typing up. Once
 * typing ends, a trigger press unhooks input, fades out, moves the player to the spawn point,
 * restores movement and destroys this object. The input handlers and the typing coroutine share
 * _triggersPressed.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class IntroductionScreenUI : MonoBehaviour
{
    [Header("Config")]
    public Transform bubble;

    public TextMeshProUGUI txtText;

    [HideInInspector]
    public float timeBetweenLetters = 0.00975f;

    public GameObject pressTriggerToContinue;

    private int _triggersPressed;

    private bool _canContinue;

    private bool _backToHomeBase;

    public void Start()
    {
        txtText.maxVisibleCharacters = 0;
        GameHandler.INSTANCE.TeleportTo(transform.position, true);
        GameHandler.INSTANCE.playerLiving.playerHitEffect.FadeScreen(fadeout: false, 0.9f);
        GameHandler.INSTANCE.ChangePlayerMoveSpeed(0f);
        GameHandler.INSTANCE.playerLiving.Noclip = true;
        Vector3 vector = GameHandler.INSTANCE.playerHeadset.forward;
        vector.y = 0f;
        // Headset forward is flattened to horizontal before it is negated, so the screen faces the
        // player without tilting.
        transform.forward = -vector.normalized;
        transform.position = GameHandler.INSTANCE.cameraRig.transform.position;
        GameHandler.INSTANCE.playerLiving.inMenu = true;
        GameHandler.INSTANCE.playerController.InputActions.LeftHand.Trigger.performed += TriggerPressed;
        GameHandler.INSTANCE.playerController.InputActions.RightHand.Trigger.performed += TriggerPressed;
        GameHandler.INSTANCE.playerController.InputActions.LeftHand.Trigger.canceled += TriggerReleased;
        GameHandler.INSTANCE.playerController.InputActions.RightHand.Trigger.canceled += TriggerReleased;
        StopAllCoroutines();
        StartCoroutine(PrintText());
    }

    private void TriggerReleased(InputAction.CallbackContext context)
    {
        // The guard keeps a release with no counted press, such as one begun before the handlers
        // were hooked, from pushing the count below zero.
        if (_triggersPressed > 0)
        {
            _triggersPressed--;
        }
    }

    private void Update()
    {
        if (GameHandler.INSTANCE.playerHeadset == null)
        {
            return;
        }
        if (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
        {
            // Right mouse presses and releases call the same handlers as the controller triggers,
            // with a default context that the handlers ignore.
            TriggerPressed(default(InputAction.CallbackContext));
        }
        if (Mouse.current != null && Mouse.current.rightButton.wasReleasedThisFrame)
        {
            TriggerReleased(default(InputAction.CallbackContext));
        }
        // Position eases toward the headset each frame, but rotation only starts following once
        // the facing is more than 30 degrees off, and then turns gradually.
        transform.position = Vector3.Lerp(transform.position, GameHandler.INSTANCE.playerHeadset.position, 1f * GameHandler.DELTA_TIME);
        Vector3 vector = GameHandler.INSTANCE.playerHeadset.transform.forward;
        vector.y = 0f;
        if (Vector3.Angle(transform.forward, -vector.normalized) > 30f)
        {
            transform.forward = Vector3.Lerp(transform.forward, -vector.normalized, 0.5f * GameHandler.DELTA_TIME);
        }
    }

    private void TriggerPressed(InputAction.CallbackContext context)
    {
        // The press is counted before the continue check, so a press during typing speeds up the
        // text and stays counted until it is released.
        _triggersPressed++;
        if (_canContinue && !_backToHomeBase)
        {
            _backToHomeBase = true;
            AudioManager.INSTANCE.PlaySoundLocal("journal_page_unlock", transform.position, 1f, 1f, null);
            GameHandler.INSTANCE.playerLiving.inMenu = false;
            GameHandler.INSTANCE.playerController.InputActions.LeftHand.Trigger.performed -= TriggerPressed;
            GameHandler.INSTANCE.playerController.InputActions.RightHand.Trigger.performed -= TriggerPressed;
            GameHandler.INSTANCE.playerController.InputActions.LeftHand.Trigger.canceled -= TriggerReleased;
            GameHandler.INSTANCE.playerController.InputActions.RightHand.Trigger.canceled -= TriggerReleased;
            StopAllCoroutines();
            StartCoroutine(BackToHomeBase());
        }
    }

    private IEnumerator BackToHomeBase()
    {
        GameHandler.INSTANCE.playerLiving.playerHitEffect.FadeScreen(fadeout: true, 0.9f);
        // The 3.5 s wait lets the fade-out run before the player is teleported 0.1 units above the
        // SpawnOnStartup object.
        yield return new WaitForSeconds(3.5f);
        GameHandler.INSTANCE.TeleportTo(GameObject.Find("SpawnOnStartup").transform.position + Vector3.up * 0.1f, true);
        GameHandler.INSTANCE.playerLiving.playerHitEffect.FadeScreen(fadeout: false, 0.9f);
        GameHandler.INSTANCE.playerLiving.Noclip = false;
        GameHandler.INSTANCE.playerLiving.MoveSpeed.ChangeAddend("defaultValue", 3.33f);
        Object.Destroy(gameObject);
    }

    private IEnumerator PrintText()
    {
        yield return new WaitForSeconds(2.5f);
        _canContinue = false;
        // The text already in the component is what gets typed; it is hidden and then revealed by
        // raising maxVisibleCharacters.
        string text = txtText.text;
        txtText.maxVisibleCharacters = 0;
        yield return new WaitForSecondsRealtime(0.15f);
        for (int i = 0; i < text.Length; i++)
        {
            // While a trigger is held, the delay is zero and the text is revealed every 6th
            // character, one frame per step; otherwise it is revealed every 2nd character, waiting
            // timeBetweenLetters per character.
            float letterDelay = ((_triggersPressed <= 0) ? timeBetweenLetters : 0f);
            if (text[i] == '.')
            {
                // A period adds a pause of 12 letter delays, which is zero while a trigger is
                // held.
                yield return new WaitForSecondsRealtime(letterDelay * 12f);
            }
            if (i % ((_triggersPressed > 0) ? 6 : 2) == 0 || text[i] == '.')
            {
                txtText.maxVisibleCharacters = i + 1;
                if (_triggersPressed > 0)
                {
                    yield return null;
                }
            }
            if (_triggersPressed == 0)
            {
                yield return new WaitForSecondsRealtime(letterDelay);
            }
            // The clack sound plays every 2nd character normally and every 4th while a trigger is
            // held.
            if (i % ((_triggersPressed != 0) ? 4 : 2) == 0)
            {
                AudioManager.INSTANCE.PlaySoundLocal("speechbubble_clack", transform.position, 1f, 1f, null);
            }
        }
        // Shows the full text even when the stepping skipped the end; with 6 characters, the loop
        // last reveals only 5. Continuing is allowed from here.
        txtText.maxVisibleCharacters = text.Length;
        _canContinue = true;
        pressTriggerToContinue.SetActive(true);
    }
}
