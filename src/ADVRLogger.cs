using System;
using System.Diagnostics;

/// <summary>
/// The game's logging facade, written through UnityEngine.Debug. Not static: Lua mods get it as the "logging" global.
/// Log is compiled in where ADVR_LOGGING_DEBUG (a file's #define) or UNITY_EDITOR is set, LogEditor only in the editor;
/// warnings, errors and exceptions are always written.
/// </summary>
public class ADVRLogger
{
    private static string Format(string category, object message) =>
        message == null ? category : "[" + category + "] " + message;

    [Conditional("ADVR_LOGGING_DEBUG"), Conditional("UNITY_EDITOR")]
    public static void Log(object message) => UnityEngine.Debug.Log(message);

    [Conditional("ADVR_LOGGING_DEBUG"), Conditional("UNITY_EDITOR")]
    public static void Log(string category, object message) => UnityEngine.Debug.Log(Format(category, message));

    public static void LogWarning(object message) => UnityEngine.Debug.LogWarning(message);

    public static void LogWarning(string category, object message) => UnityEngine.Debug.LogWarning(Format(category, message));

    public static void LogError(object message) => UnityEngine.Debug.LogError(message);

    public static void LogError(string category, object message) => UnityEngine.Debug.LogError(Format(category, message));

    public static void LogException(Exception exception) => UnityEngine.Debug.LogException(exception);

    [Conditional("UNITY_EDITOR")]
    public static void LogEditor(object message) => UnityEngine.Debug.Log(message);

    [Conditional("UNITY_EDITOR")]
    public static void LogEditor(string category, object message) => UnityEngine.Debug.Log(Format(category, message));

    [Conditional("UNITY_EDITOR")]
    public static void LogEditorError(object message) => UnityEngine.Debug.LogError(message);
}
