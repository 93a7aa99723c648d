using System.Threading.Tasks;
using System.IO;
using UnityEngine;

public static class StreamingAssetsHelper
{
    /// <summary>
    /// Reads any streaming asset file to string.
    /// </summary>
    /// <param name="path">Relative to streaming asset folder ex: Levels/Spooky_Basement/Sidebussen_long_v3_minimized.json</param>
    public static Task<string> ReadStreamingAssetsFile(string path)
    {
        // Prefix the path with the StreamingAssets folder path
        string fullPath = Path.Combine(Application.streamingAssetsPath, path);

        // File.ReadAllText runs on a worker thread; Application.streamingAssetsPath is read before
        // that, on the calling thread.
        return Task.Run(() =>
        {
            // Read the entire file content as a string
            return File.ReadAllText(fullPath);
        });
    }

    /// <summary>
    /// Reads any streaming asset file to byte[].
    /// </summary>
    /// <param name="path">Relative to streaming asset folder ex: lib/000545.photonbundle</param>
    public static Task<byte[]> ReadStreamingAssetsBytes(string path)
    {
        // Prefix the path with the StreamingAssets folder path
        string fullPath = Path.Combine(Application.streamingAssetsPath, path);

        // A missing file or failed read faults the returned task instead of throwing here.
        return Task.Run(() =>
        {
            // Read the entire file content as bytes
            return File.ReadAllBytes(fullPath);
        });
    }

    /// <param name="path"> Relative path to StreamingAssets. Ex: "TestContent/Levels/Night_Dark_Basement/" </param>
    /// <param name="pattern">Search pattern for file names. Ex: "*.json".</param>
    /// <param name="searchOption"> Whether to search only the top directory, or all subdirs. Ex: SearchOption.AllDirectories</param>
    public static Task<string[]> ReadStreamingAssetFiles(string path, string pattern, SearchOption searchOption)
    {
        // Slashes are normalized first so the later Substring cuts at the same length on
        // either separator style. Application.streamingAssetsPath is read here, on the calling
        // thread, as the engine allows it only on the main thread.
        string streamingAssetsPath = Application.streamingAssetsPath.Replace("\\", "/");
        return Task.Run(() =>
        {
            string targetDirectory = Path.Combine(streamingAssetsPath, path).Replace("\\", "/");

            // An absent directory yields an empty array rather than an exception, so callers need
            // not check for a missing folder.
            if (!Directory.Exists(targetDirectory))
                return System.Array.Empty<string>();

            // The pattern applies to file names only; with AllDirectories, subfolder files are
            // included with their subfolder in the relative path.
            string[] files = Directory.GetFiles(targetDirectory, pattern, searchOption);

            // Return paths relative to the StreamingAssets folder
            string[] relativePaths = new string[files.Length];
            for (var i = 0; i < files.Length; i++)
            {
                // Use substring to remove the StreamingAssets base path and normalize slashes
                relativePaths[i] = files[i].Substring(streamingAssetsPath.Length + 1).Replace("\\", "/");
            }

            return relativePaths;
        });
    }
}
