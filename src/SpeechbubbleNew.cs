/*
 * Drives a scripted NPC conversation bubble whose pages come from a Lua file in streaming assets;
 * the script receives this component as the global "bubble" and fills pages through AddDialog and
 * AddChoice during onLoad. Entering the trigger collider pops the bubble open and hooks trigger
 * input, and OnPressTalk moves the player in front of the NPC when needed, suspends gravity,
 * movement and damage, and shows firstDialog. Dialog pages type out letter by letter, and a
 * trigger press then follows nextId, while choice pages spawn one button per option. An empty or
 * unknown id, or walking beyond distUntilClose, closes the bubble, restores the player's state and
 * shrinks the bubble away; a game reload clears the pages and re-runs onLoad.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public partial class SpeechbubbleNew : MonoBehaviour
{
    /// <summary>
    /// Distance in world units between this object and the player beyond which Update closes an
    /// open bubble; OnGameReloaded resets it to 3.
    /// </summary>
    public float distUntilClose = 3f;

    [Header("Config")]
    [SerializeField] public GameObject mainBubblePart;

    public GameObject buttonTalk;
    public Transform bubble;
    public TextMeshProUGUI txtNPCName;
    public TextMeshProUGUI txtText;
    public Transform buttonChoices;
    public GameObject speechbubbleButtonPrefab;
    public string fileName;

    public LookAtPlayer lookAtPlayer;

    [Header("Runtime Variables")]
    public float timeBetweenLetters = 0.01275f;

    public string firstDialog = "";
    public bool canContinue = false;
    public bool IsLoaded { get; private set; } = false;
    private GenericRepresentation _bubbleRepresentation;
    /// <summary>
    /// Created in ReadSpeechbubbleFromDisk, so it stays null if the Lua file is missing.
    /// </summary>
    private List<Page> _speechbubblePages;
    private Page _currentPage;
    /// <summary>
    /// Set only by OnPressTalk, so it marks that a conversation really started; it blocks
    /// re-opening on a later trigger entry and decides whether CloseSpeechbubble restores gravity
    /// and invincibility.
    /// </summary>
    private bool _hasBeenOpenedThisRun = false;
    public bool IsOpen { get; private set; } = false;
    private bool _triggerPressed = false;
    private bool _hasDialogueForPlayer = true;

    public GameObject exclamationMark;

    private PlayerController.PLAYER_CURRENT_SCREEN _lastCurrentScreen;
    /// <summary>
    /// Yaw and position saved just before the teleport in TeleportToDesiredPosition; null means no
    /// teleport happened, so closing has no place to send the player back to.
    /// </summary>
    private float? _lastYaw;
    private Vector3? _lastLocation;

    // At first, set the bubble scale to zero and make sure the text is cleared, as well as change the text that is to be displayed.
    private void Start()
    {
        // Defers loading the Lua file until the game handler is initialized, which means IsLoaded
        // stays false until that callback has run.
        GameHandler.INSTANCE.EnsureGameHandlerInitialized(ReadSpeechbubbleFromDisk, 500);
        txtText.text = "";
        bubble.localScale = Vector3.zero;
        mainBubblePart.SetActive(false);
        buttonTalk.SetActive(true);

        GameHandler.INSTANCE.GameReloaded += OnGameReloaded;
    }

    private void OnDestroy()
    {
        GameHandler.INSTANCE.GameReloaded -= OnGameReloaded;
    }

    private void OnGameReloaded()
    {
        // Closes without teleporting back; the state reset below then runs regardless of whether
        // the bubble was open.
        if (IsOpen) CloseSpeechbubble(false);
        _hasDialogueForPlayer = true;
        _hasBeenOpenedThisRun = false;
        IsOpen = false;
        // Clearing must happen before onLoad re-runs, because AddDialog ignores ids that already
        // exist, so stale pages would otherwise survive the reload.
        _speechbubblePages.Clear();
        distUntilClose = 3f;

        _bubbleRepresentation.Execute("onLoad");
        txtNPCName.text = LocalizationInterpreter.GetTranslation(_bubbleRepresentation.GetFileName() + "_npc_name", "");
        mainBubblePart.SetActive(false);
        buttonTalk.SetActive(true);
        txtText.text = "";
        _triggerPressed = false;
        canContinue = false;
        _lastLocation = null;
        _lastYaw = null;
    }

    private bool _wasUsingGravity;
    /// <summary>
    /// Moves the player to the talk spot behind a screen fade; it records the return point only
    /// after the fade wait, so closing during that wait finds no saved location.
    /// </summary>
    IEnumerator TeleportToDesiredPosition(Vector3 pos)
    {
        GameHandler gameHandler = GameHandler.INSTANCE;
        
        gameHandler.playerLiving.playerHitEffect.FadeScreen(true, 4);

        // Evaluates to a quarter of a second before the actual move.
        yield return new WaitForSeconds(4 * 0.25f / 4);
        
        _lastLocation = gameHandler.playerController.transform.position;
        _lastYaw = gameHandler.playerHeadset.eulerAngles.y;
        gameHandler.TeleportTo(pos);
        
        RaycastHit hit;
        // Casts down up to 3 units from the headset on the Ground layer and, on a hit, drops the
        // player to 0.05 above the surface so they stand on the floor at the target spot.
        if (Physics.Raycast(gameHandler.playerHeadset.position, Vector3.down, out hit, 3, LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore))
        {
            gameHandler.TeleportTo(new Vector3(pos.x, hit.point.y + 0.05f, pos.z));
        }
        
        // Faces the player opposite to this object's yaw, e.g. an NPC at yaw 90 leaves the player
        // at yaw 270.
        gameHandler.FaceInDir(transform.eulerAngles.y + 180f);
        
        gameHandler.playerLiving.playerHitEffect.FadeScreen(false, 4);
    }

    public void ClearBubble()
    {
        _speechbubblePages.Clear();
    }
    /// <summary>
    /// The same string keys both registrations, so each Unregister call removes exactly what
    /// OpenBubble or OnPressTalk registered.
    /// </summary>
    private const string _uiPointerId = nameof(SpeechbubbleNew);
    private const string _speechBubbleInvincibilityId = nameof(SpeechbubbleNew);
    public void OnPressTalk()
    {
        // The talk spot is 1.5 units along the first child's forward axis; its height is replaced
        // by the player's so that the 0.4 threshold measures horizontal distance only.
        Vector3 pos = transform.GetChild(0).position + transform.GetChild(0).forward * 1.5f;
        PlayerLiving playerLiving = GameHandler.INSTANCE.playerLiving;
        pos.y = playerLiving.transform.position.y;
        if (Vector3.Distance(pos, playerLiving.transform.position) > 0.4f)
        {
            StartCoroutine(TeleportToDesiredPosition(new Vector3(pos.x, GameHandler.INSTANCE.cameraRig.position.y, pos.z)));
        }
        
        
        PlayerController playerController = GameHandler.INSTANCE.playerController;
        // Gravity and the previous screen are saved here and given back in
        // ResetPreConversationState and CloseSpeechbubble.
        _wasUsingGravity = playerController.useGravity;
        playerController.useGravity = false;
        playerLiving.RegisterInvincibility(_speechBubbleInvincibilityId);
        _lastCurrentScreen = playerController.networkedPlayerCurrentScreen;
        playerController.networkedPlayerCurrentScreen = PlayerController.PLAYER_CURRENT_SCREEN.IN_SPEECHBUBBLE;
        mainBubblePart.SetActive(true);
        buttonTalk.SetActive(false);
        _hasBeenOpenedThisRun = true;

        GameHandler.INSTANCE.ChangePlayerMoveSpeed(0);
        if (exclamationMark != null) exclamationMark.SetActive(false);
        // Starts the conversation at the page whose id is firstDialog; an empty firstDialog closes
        // the bubble immediately through DisplayText.
        DisplayText(firstDialog);

        if (lookAtPlayer != null)
            lookAtPlayer.distanceToBeginLooking = 3f;
    }

    public void AddDialog(string _id, string _text, string _nextId)
    {
        // The first page added under an id wins; a later dialog, or a dialog reusing a choice
        // page's id, is silently dropped.
        if (_speechbubblePages.Any(x => x.id == _id))
            return;

        PageDialog _d = new PageDialog()
        {
            id = _id,
            nextId = _nextId,
            text = _text,
            fileId = fileName
        };

        _speechbubblePages.Add(_d);
    }

    public Page GetFirstPage()
    {
        if(_speechbubblePages.Count > 0)
            return _speechbubblePages[0];

        return null;
    }
    public void ReinitializeBubble()
    {
        OnGameReloaded();
    }
    
    public void AddChoice(string _id, string _text, string _nextID)
    {
        // A dialog id blocks a choice, whereas an existing choice page with this id collects the
        // new option, so several calls build one multi-option page.
        if (_speechbubblePages.Any(x => x.id == _id && x is PageDialog))
        {
            Debug.LogError("Cannot add choice page '" + _id + "' because a dialog page with the same id already exists.");
            return;
        }

        PageChoice _pc = _speechbubblePages.OfType<PageChoice>().FirstOrDefault(x => x.id == _id);
        // choiceIndex is 1-based in call order: the third AddChoice for page "q" gets 3 and thus
        // the localization key fileId_q_option3.
        PageChoice.Choice _c = new PageChoice.Choice()
        {
            nextID = _nextID,
            text = _text,
            choiceIndex = _pc == null ? 1 : _pc.choices.Count + 1
        };
        if (_pc != null)
            _pc.choices.Add(_c);
        else
        {
            _pc = new PageChoice()
            {
                id = _id,
                fileId = fileName
            };
            _pc.choices.Add(_c);
            _speechbubblePages.Add(_pc);
        }
        // The back reference supplies fileId and id for the choice's localization key.
        _c.pageReference = _pc;
    }

    public void OpenBubble()
    {
        // Small hack to automatically fire an onSpeechbubbleOpen event if the lua file has it.
        // Otherwise, if no event is present, we won't grab the global bubble reference which will cause it to break at runtime.
        string code = _bubbleRepresentation.GetCode();
        if(code.Contains("onSpeechbubbleOpen")) _bubbleRepresentation.Execute("onSpeechbubbleOpen");
        
        // OpenBubble only shows the bubble and input hooks; the player state changes happen later
        // in OnPressTalk.
        IsOpen = true;
        GameHandler.INSTANCE.playerLiving.inMenu = true;
        PlayerController playerController = GameHandler.INSTANCE.playerController;
        GameHandler.INSTANCE.playerController.SetUIPointerLength(3f);
        playerController.RegisterForUiPointer(_uiPointerId);
        // InputActions currently do not support modifiers for different control schemes.
        // So listening to Mouse Buttons is currently done manually in Update():
        playerController.InputActions.RightHand.Trigger.performed += OnPlayerTrigger;
        playerController.InputActions.RightHand.Trigger.canceled += OnPlayerTrigger;
        playerController.InputActions.LeftHand.Trigger.performed += OnPlayerTrigger;
        playerController.InputActions.LeftHand.Trigger.canceled += OnPlayerTrigger;
        
        // Stops a still-running shrink or text coroutine so PopOutText is the only one writing the
        // bubble scale.
        StopAllCoroutines();
        StartCoroutine(PopOutText());
    }

    private void OnPlayerTrigger(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        // performed sets the held flag used by PrintText to fast-forward, and canceled clears it.
        if (context.performed)
        {
            _triggerPressed = true;
            TriggerPressed();
        }
        else if (context.canceled)
        {
            _triggerPressed = false;
        }
    }
    
    // If the player enters the speechbubble, make the speechbubble popout the text.
    private void OnTriggerEnter(Collider other)
    {
        // Until the Lua file has loaded there are no pages, so entering the trigger does nothing.
        if(!IsLoaded) return;
        if (!Util.IsPlayerTag(other.gameObject) || _hasBeenOpenedThisRun || IsOpen)
            return;

        if (!_hasDialogueForPlayer)
            return;

        OpenBubble();
    }

    // Checks if a speechbubble is a multiple choice option and hands it further through the handler.
    private void TriggerPressed()
    {
        // canContinue is false while text is typing and on choice pages, so a press cannot skip
        // ahead.
        if (!canContinue) return;

        PageDialog _p = _currentPage as PageDialog;
        if (_p != null)
        {
            // The next page is shown before onDialogFinished runs, so the script callback sees the
            // next page already current.
            DisplayText(_p.nextId);
            _bubbleRepresentation.Execute("onDialogFinished", _p.id);
        }
    }

    // Returns a given speechbubble page with a random weight.
    // Used to decide which speechbubble to take at random when multiple speechbubbles of the same ID are present.
    private Page GetPageById(string _id)
    {

        // Shuffles the pages with this id by a random key each and takes the first; null when none
        // match.
        var array = _speechbubblePages.Where(x => x.id == _id).OrderBy(_ => Random.value).ToArray();
        if (array.Length == 0)
            return null;

        return array[0];
    }

    // Displays the text and decides if it's a multiple choice speechbubble or normal one.
    public void DisplayText(string _id)
    {
        // An empty id marks the end of the conversation, so the view snaps to the nearest turn
        // angle and the player is sent back.
        if (string.IsNullOrEmpty(_id))
        {
            GameHandler.INSTANCE.RotateTowardsClosestSnapTurnAngle(4f);
            CloseSpeechbubble(true);
            return;
        }
        _currentPage = GetPageById(_id);
        if (_currentPage == null)
        {
            GameHandler.INSTANCE.RotateTowardsClosestSnapTurnAngle(4f);
            CloseSpeechbubble(true);
            return;
        }

        PageChoice _choice = _currentPage as PageChoice;
        if (_choice != null)
        {
            // Choice pages advance only through their buttons, so trigger presses are disabled and
            // the text area is emptied.
            canContinue = false;
            txtText.text = "";
            // Each button receives its choice and this bubble, which it needs in order to continue
            // the conversation.
            foreach (var _cho in _choice.choices)
            {
                GameObject _b = Instantiate(speechbubbleButtonPrefab, buttonChoices, false);
                _b.GetComponent<SpeechbubbleButton>().SetChoice(_cho, this);
            }
        }
        else
            StartCoroutine(PrintText(((PageDialog)_currentPage).GetLocalizedText()));
    }

    // Hides the speechbubble and teleports the player back to where they were.
    public void CloseSpeechbubble(bool teleportToPreviousPositon)
    {
        // Returns early when not open, so repeated closes from Update, reload and DisplayText do
        // nothing the second time.
        if (!IsOpen) return;
        IsOpen = false;
        PlayerLiving pl = GameHandler.INSTANCE.playerLiving;
        pl.inMenu = false;
        PlayerController playerController = GameHandler.INSTANCE.playerController;
        // When a return teleport happens, gravity and invincibility are restored in its completion
        // callback; otherwise they are restored right away, but only if OnPressTalk had changed
        // them.
        playerController.networkedPlayerCurrentScreen = _lastCurrentScreen;
        
        
        // Guard against closing the bubble before a teleport order was completed.
        if (teleportToPreviousPositon && _lastLocation.HasValue && _lastYaw.HasValue)
            playerController.TeleportPlayerWithCameraFade(_lastLocation.Value, _lastYaw.Value, false, ResetPreConversationState);
        else if (_hasBeenOpenedThisRun)
            ResetPreConversationState();
        // Clearing the return point keeps a later close without a teleport from reusing it.
        _lastLocation = null;
        _lastYaw = null;
        
        // Unsubscribe from InputActions Events
        playerController.InputActions.RightHand.Trigger.performed -= OnPlayerTrigger;
        playerController.InputActions.RightHand.Trigger.canceled -= OnPlayerTrigger;
        playerController.InputActions.LeftHand.Trigger.performed -= OnPlayerTrigger;
        playerController.InputActions.LeftHand.Trigger.canceled -= OnPlayerTrigger;
        
        // Movement speed comes from the player's MoveSpeed stat rather than a stored value,
        // reversing the zero speed set in OnPressTalk.
        GameHandler.INSTANCE.ChangePlayerMoveSpeed(pl.MoveSpeed.GetValueFloat());

        if (lookAtPlayer != null) lookAtPlayer.StopLooking();

        // Stops typing and pop-out coroutines so they cannot overwrite the text or scale while the
        // bubble shrinks.
        StopAllCoroutines();
        StartCoroutine(RemoveSpeechbubble());
        
        playerController.UnregisterForUiPointer(_uiPointerId);

    }
    
    private void ResetPreConversationState()
    {
        PlayerLiving pl = GameHandler.INSTANCE.playerLiving;
        
        PlayerController playerController = GameHandler.INSTANCE.playerController;
        pl.UnregisterInvincibility(_speechBubbleInvincibilityId);
        playerController.useGravity = _wasUsingGravity;
    }

    // Removes the speechbubble by reducing the scale by 4 per second until the bubble isn't visible anymore.
    // Destroy the closing buttons if they still exist.
    private IEnumerator RemoveSpeechbubble()
    {
        // Shrinks at 4 units per second, so a full-size bubble disappears in about a quarter of a
        // second.
        float _s = 1f;
        AudioManager.INSTANCE.PlaySoundLocal("speechbubble_close", transform.position);

        while (_s > 0f)
        {
            bubble.localScale = Vector3.one * _s;
            _s -= GameHandler.DELTA_TIME * 4f;
            yield return null;
        }
        bubble.localScale = Vector3.zero;
        yield return null;

        if (buttonChoices != null)
        {
            // Destroy buttons AKA choices.
            // DestroyImmediate is recommended, otherwise the Debug.LogError "Relative path can not be used in DestroyImmediate" appears.
            // https://forum.unity.com/threads/reative-path-can-not-be-used-in-destroyimmediate-but-transform-root-not-passed.495493/
            for (int i = 0; i < 10; i++)
            {
                // Each pass removes one child immediately, so the loop clears at most ten choice
                // buttons.
                if(buttonChoices.childCount > 0)
                    DestroyImmediate(buttonChoices.GetChild(0).gameObject);
            }
        }
    }

    // Prints the speechbubble text no matter how many letters the string has.
    // Lets the speechbubble wait `timeBetweenLetters` after each letter has been printed, except it's one of the stop characters.
    // In that case, we stop for a 12-times longer.
    private static readonly char[] _stopChars = new[] { '.', '!', '?', ';', '*' };
    
    /// <summary>
    /// Sets the full string at once and reveals it through maxVisibleCharacters, so TMP layout
    /// stays fixed while letters appear.
    /// </summary>
    private IEnumerator PrintText(string text)
    {
        canContinue = false;
        txtText.text = text;
        TMP_TextInfo _textInfo = txtText.textInfo;
        txtText.maxVisibleCharacters = 0;

        // Short pause before the first letter.
        yield return new WaitForSeconds(0.15f);
        for (int i = 0; i < _textInfo.characterCount; i++)
        {
            // While the trigger is held, letters are revealed every frame without the per-letter
            // delay.
            float t = _triggerPressed ? 0.0f : timeBetweenLetters;

            // If trigger is still pressed while the bubble is printing, it will increase the amount of visible characters by a large amount!
            if (_triggerPressed && i < _textInfo.characterCount - 3)
            {
                // Example with 10 characters and the trigger held: i jumps 0→3, 4→7, then 8 and 9
                // are shown one by one, so 4 frames reveal everything.
                i += 3;
            }

            // Pauses twelve times the letter delay before revealing punctuation; with the default
            // 0.01275 that is about 0.153 seconds, and zero while the trigger is held.
            if (_stopChars.Contains(_textInfo.characterInfo[i].character))
            {
                yield return new WaitForSeconds(t * 12f);
            }
            txtText.maxVisibleCharacters = i + 1;

            if (t == 0f)
            {
                yield return null;
            }
            else
            {
                yield return new WaitForSeconds(t);
            }
            
            // A clack plays on every second character index.
            if (i % 2 == 0) AudioManager.INSTANCE.PlaySoundLocal("speechbubble_clack", transform.position);
        }
        // Only after the last letter may TriggerPressed advance the dialog.
        canContinue = true;
    }

    // Pops out the text by increasing the scale by 4 per second (4 * deltaTime)
    private IEnumerator PopOutText()
    {
        // Grows at 4 units per second and then snaps to exactly 1, since the last step can
        // overshoot.
        float s = 0f;
        AudioManager.INSTANCE.PlaySoundLocal("speechbubble_open", transform.position);
        while (s < 1f)
        {
            bubble.localScale = Vector3.one * s;
            s += GameHandler.DELTA_TIME * 4f;
            yield return null;
        }
        bubble.localScale = Vector3.one;
    }

    private void Update()
    {
        // Input polling and the distance check run only while the bubble is open.
        if (!IsOpen) return;
        
        // Fetch Mouse Input while mockcontroller is active
        // this needs to be here because no current actions support modifiers
        if (GameHandler.INSTANCE.playerController.playerMockController.enabled)
        {
            // With the mock controller, the right mouse button acts as the trigger, including the
            // held flag for fast-forward.
            if (UnityEngine.InputSystem.Mouse.current.rightButton.wasPressedThisFrame)
            {
                _triggerPressed = true;
                TriggerPressed();
            }

            if (UnityEngine.InputSystem.Mouse.current.rightButton.wasReleasedThisFrame)
            {
                _triggerPressed = false;
            }
        }
        
        // Walking away closes without a return teleport.
        if (Vector3.Distance(transform.position, GameHandler.INSTANCE.playerLiving.transform.position) > distUntilClose)
        {
            CloseSpeechbubble(false);
            return;
        }
    }
    
    /// <summary>
    /// Builds the page list by running the Lua file's onLoad; on a missing file it logs and leaves
    /// IsLoaded false.
    /// </summary>
    private void ReadSpeechbubbleFromDisk()
    {
        string path = $"gamedata/speechbubbles/{fileName}.lua";
        if (!BetterStreamingAssets.FileExists(path))
        {
            Debug.LogError($"Speechbubble file not found: {path}");
            return;
        }
        var _fileString = BetterStreamingAssets.ReadAllText(path);
            
        _speechbubblePages = new List<Page>();

        _bubbleRepresentation = new GenericRepresentation(_fileString, fileName, null);
        // The script must see this component as "bubble" before onLoad runs, because onLoad
        // registers pages through it.
        _bubbleRepresentation.script.Globals["bubble"] = this;
        _bubbleRepresentation.Execute("onLoad");
        // The NPC name is looked up under the key fileName_npc_name, with an empty string as
        // fallback.
        txtNPCName.text = LocalizationInterpreter.GetTranslation(_bubbleRepresentation.GetFileName() + "_npc_name", "");
        IsLoaded = true;
    }
    
        // Pages Logic

    #region Pages

    public class Page
    {
        /// <summary>
        /// Shared key shared by all page kinds; DisplayText and GetPageById look pages up by it.
        /// </summary>
        public string id;
        public string fileId;
    }

    public class PageDialog : Page
    {
        public string text;
        public string nextId;

        /// <summary>
        /// Looked up under fileId_id, falling back to the raw text given to AddDialog.
        /// </summary>
        public string GetLocalizedText()
        {
            return LocalizationInterpreter.GetTranslation(fileId + "_" + id, text);
        }
    }

    public class PageChoice : Page
    {
        public List<Choice> choices = new List<Choice>();

        public class Choice
        {
            public string text;
            public string nextID;
            public int choiceIndex;

            public Page pageReference;

            public string GetLocalizedText()
            {
                // Looked up under fileId_pageId_optionN, falling back to the raw option text.
                return LocalizationInterpreter.GetTranslation($"{pageReference.fileId}_{pageReference.id}_option{choiceIndex}", text);
            }
        }
    }

    #endregion
}
