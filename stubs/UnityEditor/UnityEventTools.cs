// Stand-in for UnityEditor.Events.UnityEventTools (Unity editor): the inspector's way to wire an event to a method of
// a scene or prefab object (a persistent call), as the host's scenes wire their buttons and sliders.
using UnityEngine.Events;

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) => unityEvent.AddPersistentListener(call, null);
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) => unityEvent.AddPersistentListener(call, null);
        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument) => unityEvent.AddPersistentListener(call, new object[] { argument });
        public static void AddStringPersistentListener(UnityEventBase unityEvent, UnityAction<string> call, string argument) => unityEvent.AddPersistentListener(call, new object[] { argument });
        public static void AddBoolPersistentListener(UnityEventBase unityEvent, UnityAction<bool> call, bool argument) => unityEvent.AddPersistentListener(call, new object[] { argument });
    }
}
