// Stand-in for OpenXR Runtime JSONs (OpenXRRuntimeJsons): the table of installed OpenXR runtimes (runtime -> path of
// its manifest JSON, only those whose manifest exists on this machine) and choosing one through XR_RUNTIME_JSON.
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenXRRuntimeJsons
{
    public enum OpenXRRuntimeType { SteamVR }

    public static class OpenXRRuntimeJson
    {
        static readonly (OpenXRRuntimeType type, string path)[] Known =
        {
            (OpenXRRuntimeType.SteamVR, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam/steam/steamapps/common/SteamVR/steamxr_linux64.json")),
            (OpenXRRuntimeType.SteamVR, @"C:\Program Files (x86)\Steam\steamapps\common\SteamVR\steamxr_win64.json"),
        };

        public static Dictionary<OpenXRRuntimeType, string> GetRuntimeJsonPaths()
        {
            var paths = new Dictionary<OpenXRRuntimeType, string>();
            foreach (var (type, path) in Known)
                if (!paths.ContainsKey(type) && File.Exists(path)) paths[type] = path;
            return paths;
        }

        public static bool SetRuntimeJsonPath(OpenXRRuntimeType runtimeType)
        {
            if (!GetRuntimeJsonPaths().TryGetValue(runtimeType, out var path)) return false;
            Environment.SetEnvironmentVariable("XR_RUNTIME_JSON", path);
            return true;
        }
    }
}
