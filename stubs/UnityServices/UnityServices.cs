// Stand-in for Unity Gaming Services (Unity.Services.Core, .Core.Environments, .Authentication, .CloudCode and the
// project's generated Cloud Code bindings): the services are not reachable from this host, so initialization,
// sign-in and every Cloud Code call fail as they do without a network, and no player is signed in.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public class RequestFailedException : Exception
    {
        public int ErrorCode { get; }
        public RequestFailedException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public RequestFailedException(int errorCode, string message, Exception innerException) : base(message, innerException) { ErrorCode = errorCode; }
    }

    public class InitializationOptions
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        internal InitializationOptions SetOption(string key, object value)
        {
            Values[key] = value;
            return this;
        }
    }

    public static class UnityServices
    {
        internal const int TransportError = 2;

        /// <summary>
        /// State never leaves Uninitialized in this stub, because InitializeAsync fails without
        /// touching it; in Unity Services Core, initialization moves it through Initializing to
        /// Initialized.
        /// </summary>
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        public static Task InitializeAsync(InitializationOptions options) =>
            Task.FromException(new RequestFailedException(TransportError, "Unity Services could not be reached (no network)."));
    }
}

namespace Unity.Services.Core.Environments
{
    public static class EnvironmentsOptionsExtensions
    {
        public static Unity.Services.Core.InitializationOptions SetEnvironmentName(this Unity.Services.Core.InitializationOptions self, string environmentName)
            => self.SetOption("com.unity.services.core.environment-name", environmentName);
    }
}

namespace Unity.Services.Authentication
{
    using Unity.Services.Core;

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message) : base(errorCode, message) { }
    }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInWithSteamAsync(string sessionTicket, string identity);
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new Offline();

        sealed class Offline : IAuthenticationService
        {
            public bool IsSignedIn => false;
            public string PlayerId => null;

            public Task SignInWithSteamAsync(string sessionTicket, string identity) =>
                Task.FromException(new AuthenticationException(UnityServices.TransportError, "Sign-in failed: the authentication service could not be reached."));
        }
    }
}

namespace Unity.Services.CloudCode
{
    public interface ICloudCodeService { }

    public static class CloudCodeService
    {
        public static ICloudCodeService Instance { get; } = new Offline();
        sealed class Offline : ICloudCodeService { }
    }
}

namespace Unity.Services.CloudCode.GeneratedBindings
{
    using Unity.Services.Core;

    static class Offline
    {
        public static Task Call(string function) =>
            Task.FromException(new RequestFailedException(UnityServices.TransportError, "Cloud Code function '" + function + "' failed: the service could not be reached."));
    }

    public class ADVRCloudCodeFunctionsEA01100
    {
        readonly ICloudCodeService _service;
        public ADVRCloudCodeFunctionsEA01100(ICloudCodeService service) { _service = service; }
        public Task SetUpBaseUserData() => Offline.Call("SetUpBaseUserData");
    }

    public class BELLEMEXCloudCodeFunctionsEA01100
    {
        readonly ICloudCodeService _service;
        public BELLEMEXCloudCodeFunctionsEA01100(ICloudCodeService service) { _service = service; }
        public Task SetSteamNameFromTicket(string ticket) => Offline.Call("SetSteamNameFromTicket");
    }
}
