// Stand-in for LIV's LCK camera kit (Liv.Lck, Liv.Lck.DependencyInjection, Liv.Lck.Tablet): game cameras register
// with the mediator; no LCK service runs on this host (nothing records or streams), so service lookups find none.
using System.Collections.Generic;
using UnityEngine;

namespace Liv.Lck
{
    public interface ILckCamera
    {
        string CameraId { get; }
        Camera GetCameraComponent();
    }

    public interface ILckService { }

    public class LckResult<T>
    {
        public T Result { get; }
        public bool Success { get; }
        internal LckResult(T result, bool success) { Result = result; Success = success; }
    }

    public static class LckMediator
    {
        static readonly Dictionary<string, ILckCamera> Cameras = new Dictionary<string, ILckCamera>();

        public static void RegisterCamera(ILckCamera camera) => Cameras[camera.CameraId] = camera;

        public static void UnregisterCamera(ILckCamera camera) => Cameras.Remove(camera.CameraId);
    }

    public class LckService : ILckService
    {
        /// <summary>No service is registered, so the result holds none.</summary>
        public static LckResult<LckService> GetService() => new LckResult<LckService>(null, false);

        public LckResult<ILckCamera> GetActiveCamera() => new LckResult<ILckCamera>(null, false);
    }
}

namespace Liv.Lck.DependencyInjection
{
    using System;

    public class LckDiContainer
    {
        public static LckDiContainer Instance { get; } = new LckDiContainer();

        readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public bool HasService<T>() => _services.ContainsKey(typeof(T));
    }
}

namespace Liv.Lck.Tablet
{
    public class LCKCameraController : MonoBehaviour { }
}
