// Stand-in for UnityEngine.InputSystem (Unity Input System package): actions, action maps and action assets
// (InputActionAsset.FromJson reads the maps and actions of an .inputactions JSON).
// No input device is connected, so no action is pressed or performed by itself.
//
// Test/driver hook (not Unity API): InputAction.Simulate(phase, value) does what a device would: it sets the
// action's phase and value and raises started / performed / canceled for that phase, only while the action is
// enabled (as Unity does). Performed on a button action with no value gives 1f (pressed); canceled clears the
// value (released) and leaves the action waiting. WasPressedThisFrame/WasReleasedThisFrame compare with
// Time.frameCount.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public enum InputActionType { Value, Button, PassThrough }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            internal InputAction m_Action;
            internal InputActionPhase m_Phase;
            internal object m_Value;
            public InputAction action => m_Action;
            public InputActionPhase phase => m_Phase;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(m_Value);
            public bool ReadValueAsButton() => IsActuated(m_Value);
        }

        private object m_Value;
        private int m_PressedFrame = -1, m_ReleasedFrame = -1;

        public InputAction(string name = null, InputActionType type = default) { this.name = name; this.type = type; }
        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable() { if (enabled) return; enabled = true; phase = InputActionPhase.Waiting; }
        public void Disable()
        {
            if (!enabled) return;
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed) Simulate(InputActionPhase.Canceled);
            enabled = false; phase = InputActionPhase.Disabled; m_Value = null;
        }

        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(m_Value);
        public bool IsPressed() => IsActuated(m_Value);
        public bool WasPressedThisFrame() => m_PressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => m_ReleasedFrame == Time.frameCount;

        /// <summary>Test/driver hook (see the top of this file): acts as a device driving this action.</summary>
        public void Simulate(InputActionPhase newPhase, object value = null)
        {
            if (!enabled) return;
            bool wasPressed = IsActuated(m_Value);
            if (newPhase == InputActionPhase.Canceled) m_Value = null;
            else if (value != null || newPhase == InputActionPhase.Performed) m_Value = value ?? (type == InputActionType.Button ? 1f : m_Value);
            bool isPressed = IsActuated(m_Value);
            if (!wasPressed && isPressed) m_PressedFrame = Time.frameCount;
            if (wasPressed && !isPressed) m_ReleasedFrame = Time.frameCount;
            phase = newPhase;
            var ctx = new CallbackContext { m_Action = this, m_Phase = newPhase, m_Value = m_Value };
            if (newPhase == InputActionPhase.Started) started?.Invoke(ctx);
            else if (newPhase == InputActionPhase.Performed) performed?.Invoke(ctx);
            else if (newPhase == InputActionPhase.Canceled) { canceled?.Invoke(ctx); phase = InputActionPhase.Waiting; }
        }

        /// <summary>
        /// On a type mismatch this returns a converted or default value. The Input System instead
        /// throws InvalidOperationException when TValue does not match the control's value type.
        /// </summary>
        internal static TValue Convert<TValue>(object value) where TValue : struct
        {
            if (value is TValue v) return v;
            if (value == null) return default;
            if (typeof(TValue) == typeof(float) && value is bool b) return (TValue)(object)(b ? 1f : 0f);
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)IsActuated(value);
            return default;
        }

        internal static bool IsActuated(object value) => value switch
        {
            bool b => b,
            float f => f >= 0.5f,
            Vector2 v => v.magnitude >= 0.5f,
            _ => false,
        };
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public bool enabled => m_Actions.Any(a => a.enabled);

        internal InputAction AddAction(string name, InputActionType type)
        {
            var a = new InputAction(name, type) { actionMap = this };
            m_Actions.Add(a);
            return a;
        }

        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            // Matches the action's name only. The Input System also accepts an action's ID here.
            var a = m_Actions.FirstOrDefault(x => string.Equals(x.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionName}' in map '{name}'");
            return a;
        }

        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> m_Maps = new List<InputActionMap>();

        // Reads the maps and their actions (name, type) from the JSON of an .inputactions file; bindings need devices.
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            var root = JObject.Parse(json);
            asset.name = (string)root["name"];
            foreach (var jm in root["maps"] ?? new JArray())
            {
                var map = new InputActionMap((string)jm["name"]) { asset = asset };
                foreach (var ja in jm["actions"] ?? new JArray())
                {
                    // An unknown or missing type leaves Value. Interactions, processors and
                    // control schemes in the JSON are skipped along with bindings.
                    Enum.TryParse((string)ja["type"], out InputActionType type);
                    map.AddAction((string)ja["name"], type);
                }
                asset.m_Maps.Add(map);
            }
            return asset;
        }

        public InputActionMap FindActionMap(string name, bool throwIfNotFound = false)
        {
            // Matches the map's name only. The Input System also accepts a map's ID here.
            var m = m_Maps.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            if (m == null && throwIfNotFound) throw new ArgumentException($"No action map '{name}' in asset '{this.name}'");
            return m;
        }

        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
        public void Disable() { foreach (var m in m_Maps) m.Disable(); }
    }
}
