// Bug reports are posted as JSON (System.Net.Http) to the URL in the environment variable
// BUG_REPORT_URL. The report service is not part of this build: without the variable no report is
// sent and SendReport returns false, so ReportIssueScreen shows its failure message.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Everything a bug report carries. Byte arrays are written to JSON as base64.
/// </summary>
[Serializable]
public class BugReportPayload
{
    public string GameVersion;
    public string Platform;
    public string CreatedAtUtc;
    public string CurrentFloor;
    public bool IsMultiplayer;
    public string SaveFileName;
    public byte[] SaveFileBytes;
    public string Description;
    public string RecentLogs;
    public byte[] ScreenshotBytes;
    public string ScreenshotFileName;
}

public static class BugReportSender
{
    public const string REPORT_URL_VARIABLE = "BUG_REPORT_URL";
    private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Game state at the moment the report screen opens, with the bytes of the save file.</summary>
    public static BugReportPayload CollectGameData(byte[] saveFileBytes)
    {
        var gi = GameHandler.INSTANCE;
        return new BugReportPayload
        {
            GameVersion = GameHandler.GetGameVersionString(),
            Platform = Application.platform.ToString(),
            CreatedAtUtc = DateTime.UtcNow.ToString("o"),
            CurrentFloor = gi ? gi.currentFloor.ToString() : null,
            IsMultiplayer = gi && gi.initialized && gi.IsMultiPlayer(),
            SaveFileName = gi ? gi.currentlyCachedSaveFileName : null,
            SaveFileBytes = saveFileBytes,
        };
    }

    public static void AddUserData(BugReportPayload payload, string description, string recentLogs)
    {
        payload.Description = description;
        payload.RecentLogs = recentLogs;
    }

    public static string GetPayloadAsJson(BugReportPayload payload) => JsonConvert.SerializeObject(payload, Formatting.Indented);

    /// <summary>True when the report service accepted the report.</summary>
    public static async Task<bool> SendReport(BugReportPayload payload)
    {
        string url = Environment.GetEnvironmentVariable(REPORT_URL_VARIABLE);
        if (string.IsNullOrWhiteSpace(url))
        {
            ADVRLogger.LogWarning("Bug report not sent: no report endpoint is configured (" + REPORT_URL_VARIABLE + ").");
            return false;
        }
        try
        {
            using var content = new StringContent(GetPayloadAsJson(payload), Encoding.UTF8, "application/json");
            using var response = await _client.PostAsync(url, content);
            if (!response.IsSuccessStatusCode)
                ADVRLogger.LogWarning("Bug report rejected: " + (int)response.StatusCode + " " + response.ReasonPhrase);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            ADVRLogger.LogWarning("Bug report could not be sent: " + e.Message);
            return false;
        }
    }
}
