/*
 * Runs a floating scrying glass that turns the player's run cash into Grand Library coins, one per
 * donation, up to a cap set from the floor, the player's luck and the glass's position. Once the
 * glass has been talked to, entering its trigger hooks both hands' trigger actions, and Update
 * also polls a right mouse click; both paths end in TryMakeDonation. An accepted attempt sets
 * _tryingToDonate, so Update retries each frame until a release, leaving the trigger, an open
 * speech bubble, empty cash or the cap stops it. Each donation takes cash at once and launches a
 * coin that is credited when it lands.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

public class PropDonationScryingGlass : MonoBehaviour
{
    public TextMeshPro txtCurrentMoney;
    public Transform model;
    public GameObject txtPressTriggerToDonate, speechbubbleAcolyte, coinVisual;
    public ParticleSystem particlesCollectCoin, particlesJammed;
    public GameObject scryingGlassPlane;
    public float timeBetweenDonations = 0.5f;
    public float heightFromGround = 2f;


    [Header("Wobble Settings")]
    public float upAndDownHeight = 0.04f;
    public float wobbleTiltAmount = 3f;
    public float wobbleTiltSpeed = 1.2f;
    public float wobbleRollAmount = 2f;
    public float wobbleRollSpeed = 0.9f;

    public GameHandler GI => GameHandler.INSTANCE;

    /// <summary>
    /// Cap on coins taken here; Start replaces it with GetMoneyToDonate, so the 5 only applies
    /// before Start runs.
    /// </summary>
    private int _maxMoneyToDonate = 5;
    /// <summary>
    /// Makes sure the jammed speech bubble is reopened at most once per glass instance.
    /// </summary>
    private bool _hasReregisteredSpeechbubble = false;
    private bool _inCollider = false;
    private float _lastDonationTime;
    /// <summary>
    /// Counts coins taken from the player here, incremented when a donation starts rather than when
    /// its coin lands.
    /// </summary>
    private int _moneyDonated = 0;
    private bool _tryingToDonate = false;
    /// <summary>
    /// Hand the coin flies from; set by whichever input began the donation and cleared by
    /// StopDonating.
    /// </summary>
    private Transform _donationOrigin;


    void Start()
    {
        //the scrying glass does not work in challenge runs, it will warp the player off the map and potentially
        //cause items to be placed outside of the challenge dungeon
        if (GI.IN_CHALLENGE_RUN)
        {
            gameObject.SetActive(false);
            return;
        }

        txtCurrentMoney.text = $"{GI.playerLiving.GrandLibraryCoins}<sprite=2>";
        coinVisual.SetActive(false);
        txtPressTriggerToDonate.SetActive(false);
        // The cap is fixed once per glass from the floor it stands on; see GetMoneyToDonate.
        _maxMoneyToDonate = GetMoneyToDonate(WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position).worldGeneratorFloor);

        //this is false by default, but we need to catch it if we've already killed Lich Mota.
        if (ES3.Load("talked_to_scrying_glass", false, GI.e3Settings))
            speechbubbleAcolyte.SetActive(false);

        AdjustSpawnHeight();
    }


    /// <summary>
    /// TryMakeDonation sets _tryingToDonate when it accepts an attempt, so the call below repeats
    /// it every frame while input is held, and its time gate limits the rate.
    /// </summary>
    void Update()
    {
        MoveUpAndDown();
        //if we dont wait a frame or two, the money will always be 0
        if (_tryingToDonate) TryMakeDonation();

        //check for input events
        bool _playerNotInCredits = GI.playerController.playerMockController.enabled;
        // Input is read only while the player's mock controller is enabled, which the code treats
        // as not being in the credits.
        if (_playerNotInCredits)
        {
            // A fresh right click inside the trigger, after the glass has been talked to, donates
            // from the right hand; a default context is never canceled, so it goes straight to
            // TryMakeDonation.
            if (_inCollider && Mouse.current.rightButton.wasPressedThisFrame && ES3.Load("talked_to_scrying_glass", false, GI.e3Settings))
            {
                _donationOrigin = GI.playerController.rightHand.transform;
                TriggerPerformed(new InputAction.CallbackContext());
            }
            else if (!_inCollider || !Mouse.current.rightButton.isPressed)
            {
                // Releasing the right button or stepping out of the trigger ends a held donation.
                StopDonating();
            }
        }

        //Look at player
        Vector3 directionToPlayer = GI.playerController.transform.position - transform.position;
        // Flattening the direction keeps the glass turning only around the vertical axis.
        directionToPlayer.y = 0f;
        // A fixed -90 degree yaw is added after aiming at the player, and Slerp by 5 × deltaTime
        // eases toward it instead of snapping.
        Quaternion targetRotation = Quaternion.LookRotation(directionToPlayer) * Quaternion.Euler(0f, -90f, 0f);
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Time.deltaTime * 5f);
    }

    private void MoveUpAndDown()
    {
        // Three sine waves with different speeds, plus a 0.5 radian phase on roll, keep bob, tilt
        // and roll from peaking together; they move the child model so the root's look-at rotation
        // is untouched.
        float yOffset = Mathf.Sin(Time.time) * upAndDownHeight;
        float tilt = Mathf.Sin(Time.time * wobbleTiltSpeed) * wobbleTiltAmount;
        float roll = Mathf.Sin(Time.time * wobbleRollSpeed + 0.5f) * wobbleRollAmount;

        model.transform.localPosition = Vector3.up * yOffset;
        model.transform.localRotation = Quaternion.Euler(tilt, 0f, roll);
    }
    private void OnTriggerEnter(Collider other)
    {
        if (!other.gameObject.IsPlayerTag() || GI.playerLiving.isDead) return;

        // Presence is recorded even before the glass has been talked to; the hand triggers and the
        // menu flag are enabled only after that and while under the cap.
        _inCollider = true;

        if (!ES3.Load("talked_to_scrying_glass", false, GI.e3Settings)) return;

        if (_moneyDonated < _maxMoneyToDonate)
        {
            GI.playerLiving.inMenu = true;
            RegisterInputEvents();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!other.gameObject.IsPlayerTag()) return;

        // Exit always unhooks the triggers and clears inMenu, whether or not enter hooked them.
        _inCollider = false;
        txtPressTriggerToDonate.SetActive(false);
        UnregisterInputEvents();
        GI.playerLiving.inMenu = false;
    }

    private void AdjustSpawnHeight()
    {
        // Casts up to 20 units down against the Ground layer only; with no hit the glass keeps its
        // placed position.
        if (!Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 20f, LayerMask.GetMask("Ground")))
            return;

        Vector3 groundPos = hit.point;
        Vector3 newPos = groundPos + Vector3.up * heightFromGround;
        transform.position = newPos;
    }

    private int GetMoneyToDonate(DUNGEON_FLOOR floor)
    {
        int gatherableMoney;
        switch (floor)
        {
            case DUNGEON_FLOOR.OVERGROWN_GATEHOUSE:
                gatherableMoney = 7;
                break;
            case DUNGEON_FLOOR.INFESTED_DUNGEON:
                gatherableMoney = 8;
                break;
            case DUNGEON_FLOOR.NOXIOUS_SEWERS:
                gatherableMoney = 8;
                break;
            case DUNGEON_FLOOR.FORGOTTEN_LIBRARY:
                gatherableMoney = 10;
                break;
            case DUNGEON_FLOOR.GLOAMING_MINES:
                gatherableMoney = 12;
                break;
            case DUNGEON_FLOOR.LUMINOUS_DEPTHS:
                gatherableMoney = 12;
                break;
            default:
                gatherableMoney = 0;
                break;
        }

        // The position hash seeds the random multiplier, so a glass at a given spot always gets
        // the same draw.
        int hash = Util.GetHashFromPosition(transform.position);

        // Luck is shifted by 1 and halved so -1..1 maps to 0..1, choosing between 60% and 150% of
        // the floor base; Lerp clamps anything outside. Example: base 10 with luck 0 gives Lerp(6,
        // 15, 0.5) = 10.5, which RoundToInt rounds to the even 10.
        gatherableMoney = Mathf.RoundToInt(Mathf.Lerp(gatherableMoney * 0.6f, gatherableMoney * 1.5f, (GameHandler.INSTANCE.playerLiving.Luck.GetGroupValueFloat()+1) * 0.5f));

        System.Random rngFromHash = new System.Random(hash);
        // Second multiplier in [0.6, 1.5); continuing the example, a draw of 0.4 gives 0.96, and
        // 10 × 0.96 = 9.6 rounds to 10. Floors without a base value get 0, so every attempt there
        // hits the jammed branch.
        double metersMult = 0.6f + rngFromHash.NextDouble() * 0.9f;

        return Mathf.RoundToInt((float)(gatherableMoney * metersMult));
    }

    #region input events
    private void RegisterInputEvents()
    {
        txtPressTriggerToDonate.SetActive(true);
        PlayerInputAction actions = GI.playerController.InputActions;

        // Performed and canceled share one handler so a trigger release reaches TriggerPerformed
        // and stops a held donation.
        actions.LeftHand.Trigger.performed += TriggerPerformedLeft;
        actions.LeftHand.Trigger.canceled += TriggerPerformedLeft;

        actions.RightHand.Trigger.performed += TriggerPerformedRight;
        actions.RightHand.Trigger.canceled += TriggerPerformedRight;
    }
    private void UnregisterInputEvents()
    {
        PlayerInputAction actions = GI.playerController.InputActions;
        actions.LeftHand.Trigger.performed -= TriggerPerformedLeft;
        actions.LeftHand.Trigger.canceled -= TriggerPerformedLeft;
        actions.RightHand.Trigger.performed -= TriggerPerformedRight;
        actions.RightHand.Trigger.canceled -= TriggerPerformedRight;
    }

    /// <summary>
    /// Hand wrappers record which hand the coin flies from before sharing the donation logic.
    /// </summary>
    private void TriggerPerformedRight(InputAction.CallbackContext obj)
    {
        _donationOrigin = GI.playerController.rightHand.transform;
        TriggerPerformed(obj);
    }

    private void TriggerPerformedLeft(InputAction.CallbackContext obj)
    {
        _donationOrigin = GI.playerController.leftHand.transform;
        TriggerPerformed(obj);
    }

    private void TriggerPerformed(InputAction.CallbackContext context)
    {
        if (context.canceled)
        {
            StopDonating();
            return;
        }

        TryMakeDonation();
    }

    private void TryMakeDonation()
    {
        // Checks run in order: leaving the trigger or an open acolyte bubble stops; reaching the
        // cap shows jammed feedback; having no cash stops. Only then is the attempt marked as
        // held.
        if (!_inCollider || (speechbubbleAcolyte.GetComponent<SpeechbubbleNew>().IsOpen))
        {
            StopDonating();
            return;
        }

        //player is not allowed to dump more than the amount of money that they can get from going exploring
        if (_moneyDonated >= _maxMoneyToDonate)
        {
            StopDonating();
            txtPressTriggerToDonate.gameObject.SetActive(false);
            particlesJammed.Play();
            scryingGlassPlane.SetActive(false);
            AudioManager.INSTANCE.PlaySoundLocal("error", transform.position);
            // The jammed dialogue is offered only if it has not been saved as seen, and only once
            // per instance.
            if (!ES3.Load("talked_to_scrying_glass_jammed", false, GI.e3Settings) && !_hasReregisteredSpeechbubble)
            {
                _hasReregisteredSpeechbubble = true;
                speechbubbleAcolyte.SetActive(true);
                StartCoroutine(WaitForOpen());

                IEnumerator WaitForOpen()
                {
                    SpeechbubbleNew bubble = speechbubbleAcolyte.GetComponent<SpeechbubbleNew>();
                    // Waits until the bubble reports it has loaded before reinitializing and
                    // opening it.
                    yield return new WaitUntil(() => bubble.IsLoaded);
                    bubble.ReinitializeBubble();
                    bubble.OpenBubble();
                }
            }

            return;
        }
        if (GI.playerLiving.SharedCashPool <= 0)
        {
            StopDonating();
            return;
        }

        // Set before the time gate so Update keeps retrying through the cooldown.
        _tryingToDonate = true;

        // The gate is timeBetweenDonations plus 0.1 s; with the default 0.5 s, donations come at
        // most about every 0.6 s, longer than the coin's flight.
        if (Time.time - _lastDonationTime <= timeBetweenDonations + 0.1f)
            return;

        // The pre event fires before cash is taken, and the post event fires after the coin is
        // launched.
        GI.InvokeModdingEvent(GI.e_onPreScryingGlassDonation, this);

        // Cash and the donated count change at once; the Grand Library coin is credited only when
        // the animation finishes.
        GI.playerLiving.CurrentCash--;
        _moneyDonated++;
        _lastDonationTime = Time.time;

        StartCoroutine(MoveCoinTowardsTarget(_donationOrigin.position, transform.position));

        GI.InvokeModdingEvent(GI.e_onPostScryingGlassDonation, this);
    }

    private void StopDonating()
    {
        _tryingToDonate = false;
        // Clears the held flag so Update stops retrying, and drops the hand until the next input
        // sets one.
        _donationOrigin = null;
    }

    #endregion
    private IEnumerator MoveCoinTowardsTarget(Vector3 startPos, Vector3 endPos)
    {
        coinVisual.gameObject.SetActive(true);
        float time = 0f;
        // The control point sits 0.5 units above the midpoint; the nested Lerps below trace a
        // quadratic Bezier arc from start to end.
        Vector3 midPoint = (startPos + endPos) / 2f + Vector3.up * 0.5f;

        while (time < timeBetweenDonations)
        {
            time += Time.deltaTime;

            // t can pass 1 on the last frame; Vector3.Lerp clamps it, and the coin is snapped to
            // endPos afterwards.
            float t = time / timeBetweenDonations;
            Vector3 ab = Vector3.Lerp(startPos, midPoint, t);
            Vector3 bc = Vector3.Lerp(midPoint, endPos, t);
            coinVisual.transform.position = Vector3.Lerp(ab, bc, t);

            yield return null;
        }

        coinVisual.transform.position = endPos;
        particlesCollectCoin.Play();

        coinVisual.gameObject.SetActive(false);

        AudioManager.INSTANCE.PlaySoundLocal("pickup_coin", transform.position);
        // The coin credit, the run stat and the displayed count update only here, after the coin
        // lands.
        GI.playerLiving.GrandLibraryCoins++;
        GI.playerLiving.statsNewGrandLibraryCoinsDonatedThisRun++;
        txtCurrentMoney.text = $"{GI.playerLiving.GrandLibraryCoins}<sprite=2>";
    }
}
