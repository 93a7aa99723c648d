/*
 * Shows the player's shared cash and key counts and lets the toggle input show or hide a set of
 * HUD objects, saving that choice in a settings file. On enable it restores the saved visibility
 * and, until the HUD has been toggled once, shows a hint for ten seconds.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class UIHud : MonoBehaviour
{
    public GameObject[] objsToDisable;
    public TextMeshProUGUI cash;
    public TextMeshProUGUI keys;
    public GameObject hint;

    void OnEnable()
    {
        // Once the HUD has been toggled, the saved flag suppresses the hint on every later enable.
        if (!ES3.Load("hud_toggled_once", false, GameHandler.INSTANCE.e3Settings))
        {
            hint.SetActive(true);
            SetHint(false, 10f);
        }

        bool hud = ES3.Load("hud_enabled", true, GameHandler.INSTANCE.e3Settings);
        foreach (var _obj in objsToDisable)
            _obj.SetActive(hud);

        
        // Paired with the removal in OnDisable so each enable holds exactly one subscription.
        GameHandler.INSTANCE.playerController.InputActions.SpectatorCamera.ToggleHUD.performed += ToggleHUD;
    }

    void OnDisable()
    {
        GameHandler.INSTANCE.playerController.InputActions.SpectatorCamera.ToggleHUD.performed -= ToggleHUD;
    }

    void SetHint(bool b, float delay)
    {
        // Runs a local coroutine that applies the hint state after the delay.
        StartCoroutine(s());
        IEnumerator s()
        {
            yield return new WaitForSeconds(delay);
            hint.SetActive(b);
        }
    }
    
    void ToggleHUD(UnityEngine.InputSystem.InputAction.CallbackContext context)
    { 
        // Each object flips on its own, and the first object's new state is saved as the HUD
        // setting.
        foreach (var _obj in objsToDisable)
            _obj.SetActive(!_obj.activeSelf);

        ES3.Save("hud_toggled_once", true, GameHandler.INSTANCE.e3Settings);
        ES3.Save("hud_enabled", objsToDisable[0].activeSelf, GameHandler.INSTANCE.e3Settings);
    }

    void Update()
    {
        // Refreshes the counters every 50th frame instead of every frame.
        if (GameHandler.INSTANCE.playerLiving != null && Time.frameCount % 50 == 0)
        {
            cash.text = GameHandler.INSTANCE.playerLiving.SharedCashPool.ToString();
            keys.text = GameHandler.INSTANCE.playerLiving.SharedKeyPool.ToString();
        }
    }
}
