using System;
using System.Threading.Tasks;
using Steamworks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Core.Environments;
using Unity.Services.CloudCode;
using Unity.Services.CloudCode.GeneratedBindings;
using UnityEngine;
/// <summary>
/// All state is static, so it is shared by every caller in the process.
/// </summary>
public static class AuthenticationHandler
{
    private static Task _initializationTask;

    /// <summary>
    /// Checks whether the player is authenticated and initialized with Unity Services.
    /// </summary>
    public static bool IsInitialized => AuthenticationService.Instance.IsSignedIn && _isBaseUserDataSetUp;

    private static bool _isBaseUserDataSetUp;


    /// <summary>
    /// Indicates whether authentication initialization has failed.    
    /// </summary>
    public static bool HasInitializationFailed => _hasInitializationFailed;
    private static bool _hasInitializationFailed;

    /// <summary>
    /// Provides the error message if initialization has failed.
    /// </summary>    
    public static string InitializationErrorMessage => _initializationErrorMessage;
    private static string _initializationErrorMessage;

    /// <summary>
    /// Checks whether initialization is currently in progress.
    /// </summary>
    public static bool IsInitializing => _isInitializing;
    private static bool _isInitializing;

    /// <summary>
    /// The milliseconds to wait for connection.
    /// </summary>
    public const int CONNECTION_TIMEOUT = 12500;

    /// <summary>
    /// Method to report initialization errors to UI.
    /// </summary>
    /// <param name="message">More detailed error message.</param>
    /// <param name="exception">Exception that occurred. If none, just <code>null</code>.</param>
    public static void ReportInitializationError(string message, Exception exception = null)
    {
        ADVRLogger.LogError("Reporting Initialization Error", message);
        _hasInitializationFailed = true;
        // For example, "Failed" with an exception message "Timeout" becomes "Failed (Timeout)".
        _initializationErrorMessage = exception == null ? message : $"{message} ({exception.Message})";
        ADVRLogger.LogError(nameof(AuthenticationHandler),_initializationErrorMessage);
        if (exception != null)
        {
            global::UnityEngine.Debug.LogException(exception);
        }
    }

    /// <summary>
    /// Initializes authentication using Steam and Unity Services. Handles all internal states and error reporting.
    /// </summary>
    /// <returns>An awaitable task.</returns>
    public static async Task InitializeAuthentication()
    {
        // Clear the state from an earlier attempt so a retry starts fresh. The wait loop below
        // reads the failure flag.
        _hasInitializationFailed = false;
        _initializationErrorMessage = null;
        _isInitializing = true;

        try
        {
            // Start the initialization task but don't await directly
            Task initTask = InitializeUnityServicesAsync();

            // Create our own timeout with delays
            int waitedMs = 0;
            // Polling instead of awaiting lets the wait end at CONNECTION_TIMEOUT: at 100 ms per
            // step that is 125 checks (12500 ms). On timeout the init task is left running and is
            // not awaited here.
            while (!initTask.IsCompleted)
            {
                await Task.Delay(100);
                waitedMs += 100;

                if (waitedMs >= CONNECTION_TIMEOUT)
                {
                    ReportInitializationError(
                        "Authentication timed out. Please check your internet connection and try again.");
                    return;
                }
            }

            // Exit early if Unity services are not initialized
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                ReportInitializationError($"Unity Services are not initialized. State: {UnityServices.State}");
                return;
            }

            // Steam login (only for non-Fusion debug builds)
            if (GameHandler.INSTANCE.GetConnectTypeForPlatform() != CONNECT_TYPE.FUSION_DEBUG)
            {
                SteamAuthentication.SignInWithSteam();
            }

            // Wait until both Unity services and authentication are ready
            waitedMs = 0;
            // This loop also ends as soon as a failure is reported, so a sign-in error does not
            // sit out the full timeout.
            while ((UnityServices.State != ServicesInitializationState.Initialized || !AuthenticationService.Instance.IsSignedIn) && !_hasInitializationFailed)
            {
                await Task.Delay(100);
                waitedMs += 100;

                if (waitedMs >= CONNECTION_TIMEOUT)
                {
                    ReportInitializationError("Authentication timed out. Please check your internet connection and try again.");
                    return;
                }
            }

            if (_hasInitializationFailed)
            {
                // The methods used above to sign in the player can report initialization errors.
                return;
            }

            await SetUpBaseUserData();
        }
        catch (Exception ex)
        {
            ReportInitializationError("Unexpected error during authentication initialization.", ex);
        }
        finally
        {
            // Runs on every early return and on timeouts, so IsInitializing never stays true.
            _isInitializing = false;
        }
    }
    
    private static async Task SetUpBaseUserData()
    {
        ADVRLogger.Log("Setting up base user data...");
        try
        {
            var client = new ADVRCloudCodeFunctionsEA01100(CloudCodeService.Instance);
            await client.SetUpBaseUserData();
            ADVRLogger.Log("Base user data setup complete.");
            // Set only after the cloud call succeeds. IsInitialized needs this and a signed-in
            // player.
            _isBaseUserDataSetUp = true;
        }
        catch (Exception ex)
        {
            ADVRLogger.LogException(ex);
            // Rethrown so that InitializeAuthentication's catch reports it to the UI.
            throw;
        }
    }
    /// <summary>
    /// Initializes Unity Services asynchronously.
    /// </summary>
    /// <returns>A task indicating completion.</returns>
    private static async Task InitializeUnityServicesAsync()
    {
        if (UnityServices.State == ServicesInitializationState.Initialized)
        {
            return;
        }

        // Callers that arrive while InitializeAsync is still running share that task instead of
        // starting a second one.
        if (_initializationTask != null && !_initializationTask.IsCompleted)
        {
            await _initializationTask;
            return;
        }

        try
        {
            ADVRLogger.Log("Initializing Unity Services...");
            var options = new InitializationOptions();

            var debugVersionCode = GameHandler.INSTANCE != null && GameHandler.INSTANCE.debugSettings != null
                ? GameHandler.INSTANCE.debugSettings.debugVersionCode
                : null;
            // A non-empty debugVersionCode selects "develop"; null or empty selects "test". The
            // null checks allow this to run without a GameHandler.
            if (!string.IsNullOrEmpty(debugVersionCode))
            {
                ADVRLogger.LogEditor($"Setting environment to 'develop' (debugVersionCode='{debugVersionCode}').");
                options.SetEnvironmentName("develop");
            }
            else
            {
                ADVRLogger.LogEditor("Setting environment to 'test' for production environment.");
                options.SetEnvironmentName("test");
            }
            
            // Stored before awaiting so that a concurrent call can find the in-flight task.
            _initializationTask = UnityServices.InitializeAsync(options);
            await _initializationTask;

            if (UnityServices.State == ServicesInitializationState.Initialized)
            {
                ADVRLogger.Log("Unity Services Initialized Successfully.");
            }
            else
            {
                var message = $"Failed to initialize Unity Services. State: {UnityServices.State}";
                ADVRLogger.Log(message);
                ReportInitializationError(message);
            }
        }
        catch (Exception ex)
        {
            ReportInitializationError("Exception while initializing Unity Services.", ex);
        }
    }

    public static string GetAuthenticationProvider()
    {
        return "Steam";
    }
}
