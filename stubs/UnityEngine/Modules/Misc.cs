// Stand-in for UnityEngine (Unity engine): asset bundles, UnityEngine.Video, Unity.Multiplayer.Playmode,
// and the Unity namespaces the game imports without using a type from them. There are no bundles to load, no video is
// decoded, and the editor's multiplayer play mode is not running.
using System;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public static void UnloadAllAssetBundles(bool unloadAllObjects) { }
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object LoadAsset(string name, Type type) => null;
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public void Stop() { }
    }
}

namespace Unity.Multiplayer.Playmode
{
    public static class CurrentPlayer
    {
        public static string[] ReadOnlyTags() => Array.Empty<string>();
    }
}

// Imported by game files that use nothing from them.
namespace Unity.Collections { internal static class ModulesNamespace { } }
namespace UnityEngine.Experimental.AI { internal static class ModulesNamespace { } }
namespace UnityEngine.Networking { internal static class ModulesNamespace { } }
namespace UnityEngine.Profiling { internal static class ModulesNamespace { } }
namespace UnityEngine.Scripting { internal static class ModulesNamespace { } }
namespace UnityEngine.SocialPlatforms.Impl { internal static class ModulesNamespace { } }
namespace UnityEngine.UIElements { internal static class ModulesNamespace { } }
namespace AOT { internal static class ModulesNamespace { } }
