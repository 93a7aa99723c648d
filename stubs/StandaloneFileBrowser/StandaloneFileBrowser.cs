// Stand-in for Standalone File Browser (SFB): native file dialogs are desktop UI this host lacks. A dialog answers
// with the path in the environment variable SFB_PATH (open panels: a '|'-separated list when multiselect), or is
// cancelled when it is unset or empty (empty array / empty string).
using System;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        static string Answer => Environment.GetEnvironmentVariable("SFB_PATH") ?? "";

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            var paths = Answer.Split('|', StringSplitOptions.RemoveEmptyEntries);
            return multiselect || paths.Length == 0 ? paths : new[] { paths[0] };
        }

        public static string SaveFilePanel(string title, string directory, string defaultName, string extension) => Answer;
    }
}
