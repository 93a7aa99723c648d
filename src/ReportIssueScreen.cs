/*
 * Drives an in-game bug report panel. Opening it resets the description and screenshot, reads the
 * cached save file from persistent storage, and builds a payload. The payload's JSON is shown as
 * metadata. Key presses build the description one character at a time, and an optional screenshot
 * is taken by a coroutine. Sending adds the typed description and the PNG to the same payload. On
 * success the panel closes; on failure the button is turned back on so the user can retry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;


public class ReportIssueScreen : MonoBehaviour
{
    public TextMeshProUGUI bugReportDescription;
    public Button buttonSendReport;
    public Button buttonTakePhoto;
    public TextMeshProUGUI bugReportMetadata;
    public RawImage screenshotPreview;

    private BugReportPayload _payload;
    private Texture2D _screenshot;

    public void OnOpenIssueReporter()
    {
        // This placeholder must match the string checked in CheckClearEnterDescription, or the
        // first key press would append to it instead of clearing it.
        bugReportDescription.text = "Enter description...";
        _screenshot = null;
        screenshotPreview.transform.gameObject.SetActive(false);

        // The save file must exist, because File.ReadAllBytes throws if it is missing and the
        // panel would not finish opening.
        var historyPath = Path.Combine(Application.persistentDataPath, GameHandler.INSTANCE.currentlyCachedSaveFileName);
        var bytes = File.ReadAllBytes(historyPath);
        
        _payload = BugReportSender.CollectGameData(bytes);
        // The placeholder description only fills the preview. SendBugReport adds the real typed
        // text later.
        BugReportSender.AddUserData(_payload, "Description will be set here on send", GameHandler.INSTANCE.GetLogQueue());
        var debugJson = BugReportSender.GetPayloadAsJson(_payload);

        buttonSendReport.interactable = true;
        buttonSendReport.GetComponentInChildren<TextMeshProUGUI>().text = "Send Report";

        bugReportMetadata.text = debugJson;
        // Not awaited. It appends a space after 100 ms so the metadata text redraws.
        ForceMetadataTextRefreshDelayed();
    }

    private async void ForceMetadataTextRefreshDelayed()
    {
        await Task.Delay(100);
        bugReportMetadata.text += " "; // hack to force UI refresh
    }

    /// <summary>
    /// The key "del" removes the last character, and does nothing when the text is empty. Any other
    /// key string is appended as typed.
    /// </summary>
    public void AddKeyToDescription(string key)
    {
        if (key == "del")
        {
            if (bugReportDescription.text.Length > 0)
            {
                bugReportDescription.text = bugReportDescription.text[..^1];
            }
        }
        else
        {
            bugReportDescription.text += key;
        }
    }
    
    public void CheckClearEnterDescription()
    {
        if (bugReportDescription.text == "Enter description...")
        {
            bugReportDescription.text = "";
        }
    }
    
    public void TakePhoto()
    {
        StartCoroutine(TakeScreenshotRoutine());
    }

    /// <summary>
    /// Moves the player's inventory 100 units up so it is out of frame. It waits 0.25 s before
    /// capturing and 0.5 s more before moving it back, then shows the preview and keeps the texture
    /// for sending.
    /// </summary>
    private IEnumerator TakeScreenshotRoutine()
    {
        GameHandler.INSTANCE.playerController.networkedPlayerInventory.transform.position += Vector3.up * 100;
        yield return new WaitForSeconds(0.25f);
        
        Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
        yield return new WaitForSeconds(0.5f);
        GameHandler.INSTANCE.playerController.networkedPlayerInventory.transform.position -= Vector3.up * 100;


        screenshotPreview.transform.gameObject.SetActive(true);
        _screenshot = texture;
        screenshotPreview.texture = texture;
    }
    
    private async void SendBugReport()
    {
        // Adds user data again, this time with what the user typed. It also takes a fresh copy of
        // the log queue.
        BugReportSender.AddUserData(_payload, bugReportDescription.text, GameHandler.INSTANCE.GetLogQueue());
        if (_screenshot != null)
        {
            _payload.ScreenshotBytes = _screenshot.EncodeToPNG();
            _payload.ScreenshotFileName = "screenshot.png";
        }

        // Turning off the button while the await is pending stops a second report from being sent
        // twice.
        buttonSendReport.interactable = false;
        buttonSendReport.GetComponentInChildren<TextMeshProUGUI>().text = "Sending...";
        
        
        if (await BugReportSender.SendReport(_payload))
        {
            gameObject.SetActive(false);
            GameHandler.INSTANCE.ShowMessageInWorld("Bug Report sent! Thank you for helping us improve the game!");
        }
        else
        {
            buttonSendReport.interactable = true;
            buttonSendReport.GetComponentInChildren<TextMeshProUGUI>().text = "Send Report";
            GameHandler.INSTANCE.ShowMessageInWorld("Failed to send Bug Report. Please try again.");
        }
    }
}
