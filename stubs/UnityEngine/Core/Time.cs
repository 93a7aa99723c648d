// Stand-in for UnityEngine (Unity engine): Time. Frames advance by PlayerLoopRunner.frameDeltaTime; real time is simulated too.
namespace UnityEngine
{
    /// <summary>
    /// Clocks move only when BeginFrame is called. NextFixedStep then lets fixed steps catch up to
    /// scaled time.
    /// </summary>
    public class Time
    {
        static double s_Time, s_UnscaledTime, s_FixedTime, s_FixedUnscaledTime, s_Realtime, s_LevelLoadTime;
        static float s_DeltaTime, s_UnscaledDeltaTime;
        static int s_FrameCount;
        static bool s_InFixed;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledDeltaTime => s_InFixed ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        /// <summary>
        /// Gives the raw scaled frame delta, unlike Unity, which smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => s_DeltaTime;
        public static float fixedUnscaledDeltaTime => timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float unscaledTime => (float)(s_InFixed ? s_FixedUnscaledTime : s_UnscaledTime);
        public static double unscaledTimeAsDouble => s_InFixed ? s_FixedUnscaledTime : s_UnscaledTime;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => (float)s_FixedUnscaledTime;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);
        public static int frameCount => s_FrameCount;
        public static bool inFixedTimeStep => s_InFixed;
        /// <summary>
        /// Stored but never read here, unlike Unity, where a nonzero value fixes each frame's delta
        /// to its reciprocal.
        /// </summary>
        public static int captureFramerate { get; set; }

        internal static void BeginFrame(float frameDelta)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = frameDelta;
            s_DeltaTime = System.Math.Min(frameDelta, maximumDeltaTime) * timeScale;
            s_Time += s_DeltaTime;
            s_UnscaledTime += frameDelta;
            s_Realtime += frameDelta;
        }
        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || s_FixedTime + fixedDeltaTime > s_Time + 1e-7) return false;
            s_FixedTime += fixedDeltaTime;
            s_FixedUnscaledTime += fixedUnscaledDeltaTime;
            s_InFixed = true;
            return true;
        }
        internal static void EndFixedStep() { s_InFixed = false; }
        internal static void LevelLoaded() { s_LevelLoadTime = s_Time; }
        internal static void ResetState()
        {
            s_Time = s_UnscaledTime = s_FixedTime = s_FixedUnscaledTime = s_Realtime = s_LevelLoadTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_FrameCount = 0;
            s_InFixed = false;
            timeScale = 1f; fixedDeltaTime = 0.02f; maximumDeltaTime = 1f / 3f; captureFramerate = 0;
        }
    }
}
