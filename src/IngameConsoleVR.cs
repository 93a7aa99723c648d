using TMPro;
using UnityEngine;

/// <summary>
/// The debug console of the VR rig: its keys (ButtonIngameConsoleVR) type a Lua command, "back" removes the last
/// character and "enter" runs the command as the body of a function, as the room editor runs custom code.
/// Using it marks the run as one with cheats.
/// </summary>
public class IngameConsoleVR : MonoBehaviour
{
    public TextMeshProUGUI txtCommand;

    private string _command = "";

    public void AddToCommand(string s)
    {
        if (s == "enter")
            RunCommand();
        else if (s == "back")
            _command = _command.Length > 0 ? _command.Substring(0, _command.Length - 1) : _command;
        else
            _command += s;

        if (txtCommand)
            txtCommand.text = _command;
    }

    private void RunCommand()
    {
        if (string.IsNullOrWhiteSpace(_command))
            return;

        GameHandler gi = GameHandler.INSTANCE;
        gi.HAS_USED_CHEATS = true;
        if (gi.debugSettings.ConsoleUsageDisablesSaving)
            gi.consoleUsageDisabledSaving = true;

        new GenericRepresentation($"function main()\n{_command}\nend", "console", null).Execute("main");
        _command = "";
    }
}
