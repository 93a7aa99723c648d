// Stand-in for the Oculus Platform SDK (Oculus.Platform, Oculus.Platform.Models): there is no Oculus platform service
// on this host, so an entitlement check completes with an error message (the user is not entitled).
using System;

namespace Oculus.Platform.Models
{
    public class Error
    {
        public readonly int Code;
        public readonly string Message;
        public Error(int code, string message) { Code = code; Message = message; }
    }

    public class PlatformInitialize { }
}

namespace Oculus.Platform
{
    using Oculus.Platform.Models;

    public class Message
    {
        public delegate void Callback(Message message);

        readonly Error _error;
        public Message(Error error) { _error = error; }

        public bool IsError => _error != null;
        public Error GetError() => _error;
    }

    public class Message<T> : Message
    {
        public new delegate void Callback(Message<T> message);
        public Message(Error error) : base(error) { }
        public T Data => default;
    }

    public class Request
    {
        readonly Message _result;
        internal Request(Message result) { _result = result; }

        /// <summary>The request has already finished; the callback gets its message at once.</summary>
        public Request OnComplete(Message.Callback callback)
        {
            callback?.Invoke(_result);
            return this;
        }
    }

    public static class Entitlements
    {
        public static Request IsUserEntitledToApplication() =>
            new Request(new Message(new Error(1, "The Oculus platform is not available, so the entitlement could not be verified.")));
    }
}
