/*
 * Shows a journal page as a speech bubble that follows the player's head after the player enters
 * its trigger. OpenBubble stops player movement, subscribes both hand triggers and starts two
 * coroutines. PopOutText unequips the primary weapon, pauses time in single player and grows the
 * bubble, while PrintText reveals the text letter by letter. A trigger press after printing ends
 * undoes the input and movement changes and runs RemoveSpeechbubble. That routine shrinks the
 * bubble, restores time, re-equips a weapon and destroys the object.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
public class JournalPageUI : MonoBehaviour
{
	/// <summary>
	/// The same key is used to register and to unregister the UI pointer, so both calls must match.
	/// </summary>
	private const string _uiPointerId = "JournalPageUI";
	[Header("Config")]
	public Transform bubble;
	public TextMeshProUGUI txtNPCName;
	public TextMeshProUGUI txtText;
	public JournalInterpreter.JournalPage journal;
	[NonSerialized]
	public bool canContinue;
	[NonSerialized]
	public float timeBetweenLetters = 0.01875f;
	/// <summary>
	/// Counts the triggers currently held. While it is above zero, PrintText drops its delays and
	/// reveals text in larger steps.
	/// </summary>
	private int _triggersPressed;
	public GameHandler GI => GameHandler.INSTANCE;
	private void Start()
	{
		txtText.text = "";
		txtNPCName.text = journal.GetLocalizedBelongsTo();
		bubble.localScale = Vector3.zero;
	}
	public void OpenBubble()
	{
		GI.playerController.networkedPlayerCurrentScreen = PlayerController.PLAYER_CURRENT_SCREEN.IN_JOURNAL_PAGE_SCREEN;
		GI.playerLiving.inMenu = true;
		GI.playerController.RegisterForUiPointer("JournalPageUI");
		GI.playerController.SetUIPointerLength(3f);
		GI.ChangePlayerMoveSpeed(0f);
		GI.playerController.InputActions.LeftHand.Trigger.performed += Trigger_performed;
		GI.playerController.InputActions.RightHand.Trigger.performed += Trigger_performed;
		GI.playerController.InputActions.LeftHand.Trigger.canceled += Trigger_canceled;
		GI.playerController.InputActions.RightHand.Trigger.canceled += Trigger_canceled;
		// Stops any earlier routines so that opening again restarts printing instead of running
		// two copies at once.
		StopAllCoroutines();
		StartCoroutine(PopOutText());
		StartCoroutine(PrintText(journal.GetLocalizedJournalText()));
	}
	private void Trigger_canceled(InputAction.CallbackContext obj)
	{
		// The guard keeps a release whose press was never counted from pushing the count below
		// zero.
		if (_triggersPressed > 0)
		{
			_triggersPressed--;
		}
	}
	private void Trigger_performed(InputAction.CallbackContext obj)
	{
		_triggersPressed++;
		// A press during printing only speeds up the text; closing needs the canContinue flag that
		// PrintText sets at its end.
		if (canContinue)
		{
			AudioManager.INSTANCE.PlaySoundLocal("journal_page_unlock", base.transform.position);
			GI.playerLiving.inMenu = false;
			GI.playerController.InputActions.LeftHand.Trigger.performed -= Trigger_performed;
			GI.playerController.InputActions.RightHand.Trigger.performed -= Trigger_performed;
			GI.playerController.InputActions.LeftHand.Trigger.canceled -= Trigger_canceled;
			GI.playerController.InputActions.RightHand.Trigger.canceled -= Trigger_canceled;
			GI.playerController.UnregisterForUiPointer("JournalPageUI");
			GI.ChangePlayerMoveSpeed(GI.playerLiving.MoveSpeed.GetValueFloat());
			StartCoroutine(RemoveSpeechbubble());
		}
	}
	private IEnumerator RemoveSpeechbubble()
	{
		float s = 1f;
		AudioManager.INSTANCE.PlaySoundLocal("speechbubble_close", base.transform.position);
		while (s > 0f)
		{
			bubble.localScale = Vector3.one * s;
			// Uses unscaled time because timeScale may still be 0; at a rate of 4 per second the
			// shrink takes about a quarter second.
			s -= Time.unscaledDeltaTime * 4f;
			yield return null;
		}
		bubble.localScale = Vector3.zero;
		Time.timeScale = 1f;
		yield return new WaitForSecondsRealtime(0.1f);
		GI.playerController.networkedPlayerCurrentScreen = PlayerController.PLAYER_CURRENT_SCREEN.IN_DUNGEON;
		if (GI.inventory.currentPrimaryWeapon != null)
		{
			// When the primary weapon is a magic orb, the secondary weapon is equipped in its hand
			// instead.
			if (GI.inventory.currentPrimaryWeapon is MagicOrbBase)
			{
				GI.inventory.currentSecondaryWeapon.EquipWeapon(GI.inventory.secondaryWeaponHand);
			}
			else
			{
				GI.inventory.currentPrimaryWeapon.EquipWeapon(GI.inventory.primaryWeaponHand);
			}
		}
		UnityEngine.Object.Destroy(base.gameObject);
	}
	private IEnumerator PrintText(string text)
	{
		canContinue = false;
		txtText.text = text;
		txtText.maxVisibleCharacters = 0;
		yield return new WaitForSecondsRealtime(0.15f);
		for (int j = 0; j < text.Length; j++)
		{
			// Holding a trigger makes every wait zero, so a full stop pauses for 12 letter delays
			// (12 × 0.01875 = 0.225 s) only when no trigger is held.
			float actualWaitTime = ((_triggersPressed <= 0) ? timeBetweenLetters : 0f);
			if (text[j] == '.')
			{
				yield return new WaitForSecondsRealtime(actualWaitTime * 12f);
			}
			// Text is revealed every 4th letter normally, or every 12th while a trigger is held,
			// and also at each period, each comma and the last letter. For example, at j = 8 with
			// no trigger held, letters 0 to 8 become visible.
			int showCharactersUpTo = ((_triggersPressed <= 0) ? 4 : 12);
			if (j % showCharactersUpTo == 0 || text[j] == '.' || text[j] == ',' || j == text.Length - 1)
			{
				txtText.maxVisibleCharacters = j + 1;
				if (_triggersPressed > 0)
				{
					// With a trigger held, each reveal step waits only one frame instead of a
					// timed delay.
					yield return null;
				}
			}
			if (_triggersPressed == 0)
			{
				yield return new WaitForSecondsRealtime(actualWaitTime);
			}
			// The clack sound plays on every 2nd letter normally and on every 4th letter while a
			// trigger is held.
			int playSoundOnCharacter = ((_triggersPressed != 0) ? 4 : 2);
			if (j % playSoundOnCharacter == 0)
			{
				AudioManager.INSTANCE.PlaySoundLocal("speechbubble_clack", base.transform.position);
			}
		}
		canContinue = true;
	}
	private IEnumerator PopOutText()
	{
		if (GI.inventory.currentPrimaryWeapon != null)
		{
			GI.inventory.currentPrimaryWeapon.UnequipWeapon();
		}
		yield return null;
		if (GI.IsSinglePlayer())
		{
			// Time is frozen only in single player, and the 0.2 s wait uses scaled time, so it
			// must run before the freeze.
			yield return new WaitForSeconds(0.2f);
			Time.timeScale = 0f;
		}
		float journalScale = 0f;
		AudioManager.INSTANCE.PlaySoundLocal("speechbubble_open", base.transform.position);
		while (journalScale < 1f)
		{
			bubble.localScale = Vector3.one * journalScale;
			// Unscaled time keeps the grow animation running while timeScale is 0.
			journalScale += Time.unscaledDeltaTime * 4f;
			yield return null;
		}
		bubble.localScale = Vector3.one;
	}
	private void Update()
	{
		if (!GI.playerHeadset)
		{
			return;
		}
		// With the mock controller enabled, a right mouse click acts as a trigger press and passes
		// an empty callback context.
		if (GameHandler.INSTANCE.playerController.playerMockController.enabled && Mouse.current.rightButton.wasPressedThisFrame)
		{
			Trigger_performed(default(InputAction.CallbackContext));
		}
		// Moves the bubble a fraction of the remaining gap toward the headset each frame, using
		// unscaled time so it still follows during the pause.
		base.transform.position = Vector3.Lerp(base.transform.position, GI.playerHeadset.position, 1f * Time.unscaledDeltaTime);
		Vector3 forward = GI.playerHeadset.transform.forward;
		forward.y = 0f;
		// The facing is corrected only when it is more than 30 degrees off the flattened view
		// direction, which leaves a dead zone for small head turns.
		if (Vector3.Angle(base.transform.forward, -forward.normalized) > 30f)
		{
			base.transform.forward = Vector3.Lerp(base.transform.forward, -forward.normalized, 0.5f * Time.unscaledDeltaTime);
		}
	}
	private void OnTriggerEnter(Collider other)
	{
		if (Util.IsPlayerTag(other.gameObject))
		{
			OpenBubble();
		}
	}
}
