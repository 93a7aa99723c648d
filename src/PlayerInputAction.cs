/*
 * Builds an Input System asset at runtime from JSON, with two hand maps that share one list of
 * actions and a spectator map with a single button. It then wraps each map so callers reach its
 * actions as properties. The asset must exist before the wrappers look up their actions. Enable
 * and Disable switch every map at once, and Dispose destroys the asset.
 */
using System;
using System.Linq;
using UnityEngine.InputSystem;

/// <summary>
/// Wrapper over the player's input actions (the shape the Input System generates from an .inputactions asset):
/// one action map per hand (driven by that hand's XR controller) and one for the spectator camera.
/// </summary>
public class PlayerInputAction : IDisposable
{
    public InputActionAsset asset { get; }
    public HandActions LeftHand { get; }
    public HandActions RightHand { get; }
    public SpectatorCameraActions SpectatorCamera { get; }

    public PlayerInputAction()
    {
        // The map names here must match the FindActionMap strings below, because passing true
        // makes a missing name throw.
        asset = InputActionAsset.FromJson("{\"name\":\"PlayerInputAction\",\"maps\":[" + HandMapJson("LeftHand") + "," + HandMapJson("RightHand") +
            ",{\"name\":\"SpectatorCamera\",\"actions\":[{\"name\":\"ToggleHUD\",\"type\":\"Button\"}]}]}");
        LeftHand = new HandActions(asset.FindActionMap("LeftHand", true));
        RightHand = new HandActions(asset.FindActionMap("RightHand", true));
        SpectatorCamera = new SpectatorCameraActions(asset.FindActionMap("SpectatorCamera", true));
    }

    static string HandMapJson(string hand)
    {
        // Each pair is an action name and its action type; the names must match the lookups in
        // HandActions.
        var actions = new[] { ("Trigger", "Button"), ("Grip", "Button"), ("PrimaryButton", "Button"), ("SecondaryButton", "Button"),
            ("Joystick", "Value"), ("Haptic", "PassThrough") };
        // The doubled braces give literal braces, so "LeftHand" yields
        // {"name":"LeftHand","actions":[{"name":"Trigger","type":"Button"},…]}.
        return $"{{\"name\":\"{hand}\",\"actions\":[" + string.Join(",", actions.Select(a => $"{{\"name\":\"{a.Item1}\",\"type\":\"{a.Item2}\"}}")) + "]}";
    }

    public void Enable() => asset.Enable();
    public void Disable() => asset.Disable();
    public void Dispose() => UnityEngine.Object.Destroy(asset);

    public class HandActions
    {
        public InputAction Trigger { get; }
        public InputAction Grip { get; }
        public InputAction PrimaryButton { get; }
        public InputAction SecondaryButton { get; }
        public InputAction Joystick { get; }
        public InputAction Haptic { get; }

        /// <summary>
        /// Each lookup throws when the name is missing, so a map lacking any of the six actions
        /// fails construction.
        /// </summary>
        public HandActions(InputActionMap map)
        {
            Trigger = map.FindAction("Trigger", true);
            Grip = map.FindAction("Grip", true);
            PrimaryButton = map.FindAction("PrimaryButton", true);
            SecondaryButton = map.FindAction("SecondaryButton", true);
            Joystick = map.FindAction("Joystick", true);
            Haptic = map.FindAction("Haptic", true);
        }
    }

    public class SpectatorCameraActions
    {
        public InputAction ToggleHUD { get; }
        public SpectatorCameraActions(InputActionMap map) { ToggleHUD = map.FindAction("ToggleHUD", true); }
    }
}
