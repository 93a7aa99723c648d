/*
 * Finds every .lua file under the base gamedata folder in streaming assets, reads them all
 * concurrently and wraps each in a GenericRepresentation. It then runs onLoad where the source
 * mentions it and registers each script's events. LoadBaseScripts is a coroutine that yields with
 * WaitUntil while the tasks finish, so it must be started through StartCoroutine.
 * UnloadBaseScripts unregisters events and empties the list that loading fills. Failed reads and
 * failed constructions are logged per file and skipped, so one bad script does not stop the
 * others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

public class BaseScriptInterpreter : MonoBehaviour
{
    public List<GenericRepresentation> baseScriptsOnDisk = new();
    private const string _gamedataBasePath = "gamedata/base/";

    public IEnumerator LoadBaseScripts()
    {
        var filesTask = StreamingAssetsHelper.ReadStreamingAssetFiles(_gamedataBasePath, "*.lua", SearchOption.AllDirectories);
        yield return new WaitUntil(() => filesTask.IsCompleted);
        if (filesTask.IsFaulted || filesTask.IsCanceled)
        {
            ADVRLogger.LogError($"[ADVR] Failed to read base script files from {_gamedataBasePath}: {filesTask.Exception}");
            yield break;
        }

        var fileNames = filesTask.Result;
        if (fileNames.Length == 0)
        {
            yield break;
        }

        // Ordinal sorting fixes the order scripts are added, and so the order their onLoad runs
        // and their events register, whatever order the file listing returned.
        Array.Sort(fileNames, StringComparer.Ordinal);

        var readTasks = new List<(string fileName, Task<string> readTask)>();
        foreach (var fileName in fileNames)
        {
            readTasks.Add((fileName, StreamingAssetsHelper.ReadStreamingAssetsFile(fileName)));
        }

        // All reads are started before this wait so they run concurrently; the coroutine resumes
        // only when every task has finished, whether it succeeded, faulted or was cancelled.
        yield return new WaitUntil(() => readTasks.TrueForAll(t => t.readTask.IsCompleted));

        foreach (var (fileName, readTask) in readTasks)
        {
            if (readTask.IsFaulted || readTask.IsCanceled)
            {
                ADVRLogger.LogError($"[ADVR] Failed to read base script: {fileName}: {readTask.Exception}");
                continue;
            }

            var code = readTask.Result;
            try
            {
                var genericRepresentation = new GenericRepresentation(code, fileName, null);
                baseScriptsOnDisk.Add(genericRepresentation);
            }
            catch (Exception ex)
            {
                ADVRLogger.LogError($"[ADVR] Failed to initialize base script: {fileName}: {ex.Message}");
                continue;
            }
        }
        foreach (var baseScript in baseScriptsOnDisk)
        {
            // This is a plain substring test on the source text, so onLoad is executed only when
            // the exact text "onLoad()" appears somewhere in the script.
            if (baseScript.GetCode().Contains("onLoad()"))
            {
                baseScript.Execute("onLoad");
            }
            baseScript.RegisterEvents();
        }
    }

    public void UnloadBaseScripts()
    {
        foreach (var baseScript in baseScriptsOnDisk)
        {
            baseScript.UnregisterEvents();
        }
        baseScriptsOnDisk.Clear();
    }
}
