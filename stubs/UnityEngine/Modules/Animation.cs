// Stand-in for UnityEngine (Unity engine): the animation module. No animation is evaluated; an Animator keeps its
// parameters (the controller's parameter list is the set of parameters given a value so far), its speed and the
// state last passed to Play.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public class AnimationCurve { }

    public class Animator : Behaviour
    {
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        readonly Dictionary<int, float> values = new Dictionary<int, float>();
        readonly List<AnimatorControllerParameter> order = new List<AnimatorControllerParameter>();
        AnimatorStateInfo state;

        // Unity's hash of a name: its CRC-32.
        public static int StringToHash(string name)
        {
            int h = (int)Crc32.Compute(Encoding.UTF8.GetBytes(name ?? ""));
            lock (names) names[h] = name;
            return h;
        }

        public float speed { get; set; } = 1f;
        public float playbackTime { get; set; }
        public AnimatorControllerParameter[] parameters => order.ToArray();

        void Set(int id, AnimatorControllerParameterType type, float value)
        {
            if (!values.ContainsKey(id))
            {
                string n; lock (names) names.TryGetValue(id, out n);
                order.Add(new AnimatorControllerParameter { name = n ?? id.ToString(), type = type });
            }
            values[id] = value;
        }
        float Get(int id) => values.TryGetValue(id, out var v) ? v : 0f;

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => Set(id, AnimatorControllerParameterType.Int, value);
        public int GetInteger(string name) => (int)Get(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public bool GetBool(int id) => Get(id) != 0f;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// Nothing clears the trigger, so it stays at 1 until ResetTrigger. Unity consumes a
        /// trigger when a transition uses it.
        /// </summary>
        public void SetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 1f);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 0f);

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>
        /// The layer argument is ignored, and one state is kept for all layers. Unity tracks the
        /// playing state of each layer separately.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            state = new AnimatorStateInfo { shortNameHash = stateNameHash, normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime };
        /// <summary>
        /// layerIndex is ignored and the state last passed to Play is returned. Unity returns the
        /// state of the given layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => state;
        public void Update(float deltaTime) { }
    }
}
