/*
 * Draws one progress-tree node for either the insight shop or the beast-blood shop, and passes
 * clicks and hover to whichever shop set it up. A shop calls UpdateInfosInsight or
 * UpdateInfosBeastBlood with the node's data. That call stores the shop reference, which later
 * decides where pointer events go, and colours the icon, background and optional predecessor line
 * from the unlocked and bought states. In multiplayer the insight variant also shows one lock icon
 * per player, each wired to a ProgressItemUI_LockedIcon that carries its own hover text.
 * predecessorLine is not serialized, so it stays null unless other code assigns it, and every
 * colouring step checks for that.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ProgressHandler;
using Color = UnityEngine.Color;

public class ProgressItemUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Configuration")]
    public ProgressDiskRepresentation progressRepresentation;

    public Image bgImg;
    public Image spriteImg;
    public Sprite bgImgBought;
    public Sprite bgImgNotBought;
    public Sprite lockedSprite;

    public TextMeshProUGUI txtPrice;
    public TextMeshProUGUI txtName;

    [Header("Multiplayer")]
    public GameObject multiplayerUnlockProgress;
    public Sprite lockOpen;
    public Sprite lockClosed;
    public Image[] playerLockImages;

    [System.NonSerialized] 
    public ProgressShopInsight insightShop;
    [System.NonSerialized]
    public ProgressShopBeastBlood beastBloodShop;
    [System.NonSerialized] 
    public bool isBought;

    [System.NonSerialized]
    public Image predecessorLine;


    [ContextMenu("SET INFOS")]
    public void UpdateInfosInsight(ProgressShopInsight shop, ProgressDiskRepresentation repre)
    {
        insightShop = shop;
        progressRepresentation = repre;

        // Starts from the not-bought background; the bought block below is the only place that
        // switches to bgImgBought.
        bgImg.sprite = bgImgNotBought;

        // Unlocked nodes show their own sprite in black on light grey; locked nodes show
        // lockedSprite on a darker grey.
        if (repre.IsUnlocked())
        {
            spriteImg.sprite = repre.sprite;
            spriteImg.color = new Color(0f, 0f, 0f);
            bgImg.color = new Color(0.66f, 0.66f, 0.66f);
            if (predecessorLine != null)
                predecessorLine.color = Color.black;
        }
        else
        {
            spriteImg.color = Color.black;
            spriteImg.sprite = lockedSprite;
            bgImg.color = new Color(0.36f, 0.36f, 0.36f, 1f);

            if (predecessorLine != null)
                predecessorLine.color = Color.black;
        }

        // This runs after the unlock branch, so a bought node overrides those colours with a cyan
        // icon, a white background, the bought sprite and a teal predecessor line.
        if (repre.IsBought())
        {
            isBought = true;

            spriteImg.color = new Color(0f, 1f, 1f, 1f);
            bgImg.color = Color.white;
            bgImg.sprite = bgImgBought;

            if (predecessorLine != null)
                predecessorLine.color = new Color(0.04f, 0.682f, 0.682f, 1f);
        }

        if (GameHandler.INSTANCE.IsSinglePlayer())
        {
            multiplayerUnlockProgress.SetActive(false);
        }
        else
        {
            // The lock row moves to the item's parent and sits 3.4 units below the item's anchored
            // position. For example, an item at (10, 5) puts the row at (10, 1.6).
            multiplayerUnlockProgress.transform.SetParent(transform.parent);
            multiplayerUnlockProgress.GetComponent<RectTransform>().anchoredPosition = GetComponent<RectTransform>().anchoredPosition + new Vector2(0f, -3.4f);
            multiplayerUnlockProgress.SetActive(true);

            var players = GameHandler.INSTANCE.GetAllPlayers();
            // The loop counter is 1-based. With four lock images and two players, images 0 and 1
            // show those players and images 2 and 3 are hidden.
            for (int i = 1; i <= playerLockImages.Length; i++)
            {
                if (players.Count >= i)
                {
                    playerLockImages[i - 1].gameObject.SetActive(true);

                    // A player counts as having this upgrade when their networked bought set
                    // contains this node's hash.
                    var hasUnlockForPlayer = players[i - 1].playerController.networkedBoughtInsightUpgrades.Contains(progressRepresentation.idAsHash);

                    playerLockImages[i - 1].sprite = hasUnlockForPlayer ? lockOpen : lockClosed;

                    // A rich-text colour tag goes before the player's name: green when the upgrade
                    // is unlocked for them, red otherwise. The result becomes that icon's hover
                    // text.
                    var color = hasUnlockForPlayer ? "<color=green>" : "<color=red>";
                    playerLockImages[i - 1].GetComponent<ProgressItemUI_LockedIcon>().Init(color + players[i - 1].playerController.GetPlayerDisplayName(), this);
                }
                else
                {
                    playerLockImages[i - 1].gameObject.SetActive(false);
                }
            }
        }

        // Locked nodes can't be pressed, but hover still reaches OnPointerEnter.
        GetComponent<Button>().interactable = repre.IsUnlocked();
    }

    public void UpdateInfosBeastBlood(ProgressShopBeastBlood shop, ProgressDiskRepresentation repre)
    {
        beastBloodShop = shop;
        progressRepresentation = repre;

        // Uses the same colouring as the insight variant, without the multiplayer lock row and
        // with a red scheme for bought nodes.
        GetComponent<Button>().interactable = repre.IsUnlocked();
    
        if (repre.IsUnlocked())
        {
            spriteImg.sprite = repre.sprite;
            spriteImg.color = new Color(0f, 0f, 0f);
            bgImg.color = new Color(0.66f, 0.66f, 0.66f);

            if (predecessorLine != null)
                predecessorLine.color = Color.black;
        }
        else
        {
            spriteImg.color = Color.black;
            spriteImg.sprite = lockedSprite;
            bgImg.color = new Color(0.36f, 0.36f, 0.36f, 1f);

            if (predecessorLine != null)
                predecessorLine.color = Color.black;
        }

        if (repre.IsBought())
        {
            isBought = true;

            spriteImg.color = new Color(0.9f, 0.1f, 0.1f, 1f);
            bgImg.color = Color.white;
            bgImg.sprite = bgImgBought;

            if (predecessorLine != null)
                predecessorLine.color = new Color(0.682f, 0.08f, 0.08f, 1f);
        }
    }

    public void OnButtonPress()
    {
        // Only the insight shop reacts to presses; for a beast-blood node this does nothing.
        if (insightShop != null)
            insightShop.UpdateShopToItem(this);
    }
    public void OnPointerExit(PointerEventData eventData)
    {
        if (insightShop != null)
            insightShop.hoverInformation.gameObject.SetActive(false);

        if(beastBloodShop != null)
            beastBloodShop.hoverInfo.gameObject.SetActive(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A locked node's name is hidden behind "???".
        if (insightShop != null)
            insightShop.ShowHoverInfo(transform.position,
                progressRepresentation.IsUnlocked() ?
                progressRepresentation.GetLocalizedName() : "???");

        if (beastBloodShop != null)
            beastBloodShop.ShowHoverInfo(transform.position,
                progressRepresentation.IsUnlocked() ?
                progressRepresentation.GetLocalizedName() : "???");
    }
}
