using UnityEngine;

/// <summary>
/// Panel shown in front of the player on the first floor with a combo not played before: it shows
/// the page named after the combo id and stays until its close button destroys it.
/// </summary>
public class WeaponTutorialsUI : MonoBehaviour
{
    [Tooltip("One page per weapon combo, each named after the combo id")]
    public GameObject[] tutorialPages = new GameObject[0];

    public void InitWeaponTutorial()
    {
        var combo = GameHandler.INSTANCE.GetPlayerWeaponCombo();
        bool found = false;
        foreach (var page in tutorialPages)
        {
            page.SetActive(combo != null && page.name == combo.id);
            found |= page.activeSelf;
        }

        if (combo != null)
            ES3.Save("has_seen_weapon_tutorial_" + combo.id, true, GameHandler.INSTANCE.e3Settings);

        // Nothing to show: the caller waits for this panel to go.
        if (!found)
            CloseTutorial();
    }

    public void CloseTutorial()
    {
        Destroy(gameObject);
    }
}
