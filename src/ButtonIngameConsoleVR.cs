/*
 * Stores a command for a VR console button, labels the button, and on click hands the command to
 * the scene's in-game console.
 */
using TMPro;
using UnityEngine;

public class ButtonIngameConsoleVR : MonoBehaviour
{
    public string command;

    public bool isPreviousCommand;

    public TextMeshProUGUI _text;

    public void Setup(string _command, bool _isPreviousCommand = false)
    {
        command = _command;
        isPreviousCommand = _isPreviousCommand;
        _text.text = _command;
    }

    public void Setup(string _command, string txt, bool _isPreviousCommand = false)
    {
        command = _command;
        isPreviousCommand = _isPreviousCommand;
        _text.text = txt;
    }

    public void OnClick()
    {
        IngameConsoleVR ingameConsoleVR = Object.FindAnyObjectByType<IngameConsoleVR>();
        ingameConsoleVR.AddToCommand(command);
        if (isPreviousCommand)
        {
            // Previous-command buttons also pass "enter" right after the command text, in that
            // order, so the console gets both from one click.
            ingameConsoleVR.AddToCommand("enter");
        }
    }
}
