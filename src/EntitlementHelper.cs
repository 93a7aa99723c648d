/*
 * Handles Oculus Platform entitlement. After platform initialization, OnInitializationCallback
 * asks whether the user is entitled, and EntitlementCallback sets the static HAS_ENTITLEMENT on
 * success or quits the application on failure. Exceptions in either callback are logged and also
 * quit.
 */
using UnityEngine;
using Oculus.Platform;
using Oculus.Platform.Models;
using Application = UnityEngine.Application;
public class EntitlementHelper : MonoBehaviour
{
	public static bool HAS_ENTITLEMENT;

	public static void CheckOculusEntitlement()
    {
		try
		{
		}
		catch (System.Exception e)
		{
			ADVRLogger.LogError($"Platform failed to initialize due to exception: {e}");
			Application.Quit();
		}
	}

	internal static void OnInitializationCallback(Message<PlatformInitialize> msg)
	{
		try
		{
			if (msg.IsError)
			{
				ADVRLogger.LogError("Platform failed to initialize: " + msg.GetError().Message);
				// An initialization error is only logged. No entitlement request follows, so
				// HAS_ENTITLEMENT stays false.
				return;
			}

			// If this test is successful, our app has access
			Entitlements.IsUserEntitledToApplication().OnComplete(EntitlementCallback);
		}
		catch (System.Exception e)
		{
			ADVRLogger.LogError($"Exception in OnInitializationCallback: {e}");
			Application.Quit();
		}
	}

	internal static void EntitlementCallback(Message msg)
	{
		try
		{
			if (msg.IsError)
			{
				ADVRLogger.LogError("You are NOT entitled to use this app: " + msg.GetError().Message);
				Application.Quit();
			}
			else
			{
				// If this test is successful, our user belongs to the app
				ADVRLogger.Log("You are entitled to use this app.");
				HAS_ENTITLEMENT = true;
			}
		}
		catch (System.Exception e)
		{
			ADVRLogger.LogError($"Exception in EntitlementCallback: {e}");
			Application.Quit();
		}
	}
}
