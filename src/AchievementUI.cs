/*
 * Unity component for an achievement list; it runs its loading step once from Start and holds the
 * hover panel that entries show.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[System.Obsolete]
public class AchievementUI : MonoBehaviour
{
    public GameObject achievementEntry;
    public Transform layoutGroup;
    public GameObject hoverInfos;

    private void Start()
    {
        LoadAchievements();
    }
    
    public void RefreshAchievements()
    {
    }


    private void LoadAchievements() 
    {
    }
}
