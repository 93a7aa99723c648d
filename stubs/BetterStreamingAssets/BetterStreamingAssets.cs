// Stand-in for Better Streaming Assets (BetterStreamingAssets): reads files under Application.streamingAssetsPath.
// Paths are relative to the streaming assets folder; GetFiles returns such relative paths with forward slashes.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public static class BetterStreamingAssets
{
    static string _root;

    static string Root => _root ?? Application.streamingAssetsPath;

    static string Full(string path) => Path.Combine(Root, path.Replace('\\', '/').TrimStart('/'));

    public static void Initialize() => _root = Application.streamingAssetsPath;

    public static bool FileExists(string path) => !string.IsNullOrEmpty(path) && File.Exists(Full(path));

    public static bool DirectoryExists(string path) => path != null && Directory.Exists(Full(path));

    public static string[] GetFiles(string path, string searchPattern) => GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);

    public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
    {
        string dir = Full(path ?? "");
        if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Directory not found: " + path);
        string root = Path.GetFullPath(Root);
        return Directory.GetFiles(dir, searchPattern ?? "*", searchOption)
            .Select(f => Path.GetRelativePath(root, Path.GetFullPath(f)).Replace('\\', '/')).ToArray();
    }

    public static string ReadAllText(string path) => File.ReadAllText(Exists(path));

    public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(Exists(path));

    /// <summary>Throws FileNotFoundException for a file outside streaming assets, as the library does; asset bundles
    /// are not built for this host, so an existing file loads as none (null).</summary>
    public static AssetBundle LoadAssetBundle(string path)
    {
        Exists(path);
        return null;
    }

    static string Exists(string path)
    {
        string full = Full(path ?? "");
        if (!File.Exists(full)) throw new FileNotFoundException("File not found: " + path, path);
        return full;
    }
}
