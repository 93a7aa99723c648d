/*
 * Signs the player into Unity Authentication with a Steam web API ticket, then passes a second
 * Steam session ticket to a Cloud Code function. SignInWithSteam registers a Steamworks callback
 * and requests the web API ticket. OnAuthCallback hex-encodes that ticket, disposes the callback
 * and starts the Unity sign-in without awaiting it. The session ticket is requested only after
 * that sign-in succeeds, and its handle is canceled once the Cloud Code call ends, whether or not
 * the call failed.
 */
using Steamworks;
using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.CloudCode;
using Unity.Services.CloudCode.GeneratedBindings;
using Unity.Services.Core;
using UnityEngine;

/// <summary>
/// Class to handle support for signing into Unity Services with Steamworks Authentication
/// </summary>
public static class SteamAuthentication
{
    /// <summary>
    /// The same value is passed to GetAuthTicketForWebApi and to the Unity sign-in, so the ticket
    /// is requested for the identity that Unity is told about.
    /// </summary>
    static string _identity = "unityauthenticationservice";
    /// <summary>
    /// Kept in a static field so the callback object stays referenced until Steam delivers the
    /// response.
    /// </summary>
    static Callback<GetTicketForWebApiResponse_t> _mAuthTicketForWebApiResponseCallback;
    static string _mSessionTicket;
    /// <summary>
    /// Invalid means no session ticket is outstanding, which the finally block in
    /// SendSessionTicketToCloudCode relies on.
    /// </summary>
    static HAuthTicket _sessionValidationHandle = HAuthTicket.Invalid;
    static string _sessionValidationTicketHex;

    /// <summary>
    /// Initiates SignInWithSteam flow
    /// </summary>
    /// <returns><see cref="Task"/> representing the asynchronous operation</returns>
    /// <exception cref="AuthenticationException">Authentication Errors.</exception>
    /// <exception cref="RequestFailedException">Potential Errors.</exception>
    public static async Task SignInWithSteam()
    {
        ADVRLogger.Log("Trying to sign in with Steam...");
        // The callback is registered before the request so the response has a handler. The method
        // itself awaits nothing, so it returns before the sign-in has happened.
        _mAuthTicketForWebApiResponseCallback = Callback<GetTicketForWebApiResponse_t>.Create(OnAuthCallback);
        SteamUser.GetAuthTicketForWebApi(_identity);
    }

    static void OnAuthCallback(GetTicketForWebApiResponse_t callback)
    {
        // The whole ticket array is encoded. BitConverter yields "0A-1B" for the bytes 0x0A and
        // 0x1B, and stripping the dashes gives "0A1B".
        _mSessionTicket = BitConverter.ToString(callback.m_rgubTicket).Replace("-", String.Empty);
        _mAuthTicketForWebApiResponseCallback.Dispose();
        _mAuthTicketForWebApiResponseCallback = null;
        Debug.Log("Steam Login success.");

        //Now that we have our Steam ticket, we can sign-in to Unity services.
        SignInWithSteamAsync(_mSessionTicket, _identity);
    }

    static async Task SignInWithSteamAsync(string ticket, string identity)
    {
        try
        {
            // A failure here goes to the catch blocks below, so no session ticket is requested.
            await AuthenticationService.Instance.SignInWithSteamAsync(ticket, identity);
            ADVRLogger.Log("Successfully signed in with Steam via Unity Authentication.");

            // Acquire the session validation ticket needed for SetSteamNameFromTicket
            if (!AcquireSessionValidationTicket())
            {
                ADVRLogger.Log("Failed to acquire Steam session validation ticket.");
                return;
            }

            // Call the cloud code wrapper so the server can validate this ticket and set a trusted Steam name
            await SendSessionTicketToCloudCode();
        }
        catch (AuthenticationException ex)
        {
            Debug.LogError($"Authentication failed!");
            Debug.LogException(ex);
            AuthenticationHandler.ReportInitializationError("Steam sign-in failed.", ex);
        }
        catch (RequestFailedException ex)
        {
            Debug.LogError($"Request failed!");
            Debug.LogException(ex);
            AuthenticationHandler.ReportInitializationError("Steam sign-in request failed.", ex);
        }
    }

    private static bool AcquireSessionValidationTicket()
    {
        try
        {
            if (!SteamManager.Initialized)
            {
                ADVRLogger.Log("Steam API not initialized when attempting to get session validation ticket.");
                return false;
            }

            // Steam writes at most the buffer length and reports the actual length in size, and a
            // size of 0 is treated as failure.
            byte[] ticketBuf = new byte[4096];
            uint size;
            var identity = new SteamNetworkingIdentity();
            _sessionValidationHandle = SteamUser.GetAuthSessionTicket(ticketBuf, ticketBuf.Length, out size, ref identity);
            if (size == 0)
            {
                ADVRLogger.Log("GetAuthSessionTicket returned size 0.");
                return false;
            }

            // Only the first size bytes are encoded, so a size of 3 gives 6 hex characters.
            _sessionValidationTicketHex = BitConverter.ToString(ticketBuf, 0, (int)size).Replace("-", String.Empty);
            ADVRLogger.Log($"Acquired session validation ticket (length {size}).");
            return true;
        }
        catch (Exception ex)
        {
            ADVRLogger.Log($"Exception while acquiring session validation ticket: {ex.Message}");
            Debug.LogException(ex);
            return false;
        }
    }

    private static async Task SendSessionTicketToCloudCode()
    {
        try
        {
            var cloudCode = new BELLEMEXCloudCodeFunctionsEA01100(CloudCodeService.Instance);
            await cloudCode.SetSteamNameFromTicket(_sessionValidationTicketHex);
            ADVRLogger.Log("SetSteamNameFromTicket Cloud Code call succeeded.");
        }
        catch (Exception ex)
        {
            ADVRLogger.Log($"SetSteamNameFromTicket Cloud Code call failed: {ex.Message}");
            Debug.LogException(ex);
        }
        finally
        {
            // Runs whether or not the Cloud Code call threw. Resetting the handle to Invalid keeps
            // a later pass from canceling the same ticket twice.
            if (_sessionValidationHandle != HAuthTicket.Invalid)
            {
                SteamUser.CancelAuthTicket(_sessionValidationHandle);
                _sessionValidationHandle = HAuthTicket.Invalid;
                ADVRLogger.Log("Canceled session validation ticket.");
            }
        }
    }
}
