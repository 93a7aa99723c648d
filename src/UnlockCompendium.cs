using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Home base compendium of all relics: found ones show their icon (and details on hover), unfound
/// ones a placeholder, and relics still locked behind an achievement are drawn dark.
/// </summary>
public class UnlockCompendium : MonoBehaviour
{
    public Transform itemLayout;
    [Tooltip("Entry with an Image; a UIPickupImage on it gives the hover details.")]
    public GameObject prefabItemEntry;
    public RectTransform hoverInfos;
    public Sprite spriteUnknown;
    public TextMeshProUGUI txtAmountFound;

    private void Start()
    {
        GameHandler.INSTANCE.EnsureGameHandlerInitialized(RefreshItems);
    }

    public void RefreshItems()
    {
        var pickups = GameHandler.INSTANCE.itemInterpreter.pickupsOnDisk;
        if (pickups == null) return;
        itemLayout.DestroyChildren();
        int found = 0;
        foreach (var pickup in pickups.OrderBy(p => p.tier).ThenBy(p => p.id))
        {
            bool known = pickup.HasFoundItem();
            if (known) found++;
            var entry = Instantiate(prefabItemEntry, itemLayout);
            var image = entry.GetComponent<Image>();
            image.sprite = known ? pickup.sprite : spriteUnknown;
            image.color = pickup.HasUnlockedItem() ? Color.white : Color.black;
            if (known && entry.TryGetComponent(out UIPickupImage details))
            {
                details.correspondingUpgrade = pickup;
                details.hoverInfos = hoverInfos;
            }
        }
        if (txtAmountFound) txtAmountFound.text = found + "/" + pickups.Length;
    }
}
