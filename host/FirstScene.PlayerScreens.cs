// The player rig's screens: the wrist inventory's button back to the main menu, the in-game console with its keys
// (opened from the settings), and the spectator camera's HUD with the team's coins and keys.
using System.Linq;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;

public static partial class FirstScene
{
    const string ConsoleKeys = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 .,:;()[]{}=+-*/_\"'<>~#";

    /// <summary>
    /// Builds the rig's screens under the given controller and inventory; the console, the hint and
    /// the spectator camera start inactive.
    /// </summary>
    static void BuildPlayerScreens(PlayerController controller, Inventory inventory)
    {
        Click(NewButton("ButtonMainMenu", inventory.transform), inventory.OpenMainMenu);

        var console = controller.ingameConsole = New("IngameConsole", controller.transform).AddComponent<IngameConsoleVR>();
        console.txtCommand = New("Command", console.transform).AddComponent<TextMeshProUGUI>();
        // Each character becomes its own key, and the two editing keys "back" and "enter" are
        // appended after them, so every button is named "Key_" plus its text.
        foreach (var key in ConsoleKeys.Select(k => k.ToString()).Append("back").Append("enter"))
        {
            var button = NewButton("Key_" + key, console.transform).gameObject.AddComponent<ButtonIngameConsoleVR>();
            // The label is assigned before Setup receives the key, and the click then calls the
            // button's own handler.
            button._text = New("Label", button.transform).AddComponent<TextMeshProUGUI>();
            button.Setup(key);
            Click(button.GetComponent<Button>(), button.OnClick);
        }
        console.gameObject.SetActive(false);

        controller.spectatorCamera = New("SpectatorCamera", controller.transform);
        var hud = New("HUD", controller.spectatorCamera.transform).AddComponent<UIHud>();
        var panel = New("Panel", hud.transform);
        // Only the panel holding cash and keys is listed, so the hint, a sibling under the HUD,
        // stays outside that list.
        hud.objsToDisable = new[] { panel };
        hud.cash = New("Cash", panel.transform).AddComponent<TextMeshProUGUI>();
        hud.keys = New("Keys", panel.transform).AddComponent<TextMeshProUGUI>();
        hud.hint = Labelled(New("Hint", hud.transform));
        hud.hint.SetActive(false);
        controller.spectatorCamera.SetActive(false);
    }
}
