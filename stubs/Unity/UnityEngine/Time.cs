// Stand-in for the Unity engine (UnityEngine.Time): not the engine; time advances by a fixed step each frame of
// the stand-in player loop (UnityEngine.StandIn.Engine.FrameStep), scaled by timeScale.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_Time, s_UnscaledTime, s_DeltaTime, s_UnscaledDeltaTime;
        internal static double s_TimeAsDouble, s_UnscaledTimeAsDouble;
        internal static float s_FixedTime, s_FixedUnscaledTime;
        internal static double s_FixedTimeAsDouble;
        internal static int s_FrameCount;
        internal static bool s_InFixedTimeStep;
        internal static float s_TimeSinceLevelLoad0;
        static float s_TimeScale = 1f;
        internal static float s_LastRealtime;
        static readonly Stopwatch s_FrameWatch = Stopwatch.StartNew();

        internal static void BeginFrame(float step)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = step;
            s_DeltaTime = Math.Min(step * s_TimeScale, maximumDeltaTime);
            s_UnscaledTime += step;
            s_UnscaledTimeAsDouble += step;
            s_Time += s_DeltaTime;
            s_TimeAsDouble += s_DeltaTime;
            s_FrameWatch.Restart();
        }

        public static float time => s_InFixedTimeStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedTimeStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_InFixedTimeStep ? s_FixedUnscaledTime : s_UnscaledTime;
        public static float unscaledDeltaTime => s_InFixedTimeStep ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        public static float fixedTime => s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => s_TimeScale > 0f ? fixedDeltaTime / s_TimeScale : fixedDeltaTime;
        /// <summary>
        /// Returns the frame's scaled step unchanged, unlike Unity, where smoothDeltaTime is a
        /// smoothed average of recent deltaTime values.
        /// </summary>
        public static float smoothDeltaTime => s_DeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale
        {
            get => s_TimeScale;
            set
            {
                if (value < 0f) throw new ArgumentException("Time.timeScale can't be negative");
                s_TimeScale = value;
            }
        }
        public static int frameCount => s_FrameCount;
        public static int renderedFrameCount => s_FrameCount;

        /// <summary>The simulated unscaled time plus the real time spent in the current frame (never going back).</summary>
        public static float realtimeSinceStartup
        {
            get
            {
                float t = s_UnscaledTime + (float)s_FrameWatch.Elapsed.TotalSeconds;
                if (t < s_LastRealtime) t = s_LastRealtime;
                s_LastRealtime = t;
                return t;
            }
        }
        /// <summary>
        /// Widened from the float property, so it carries only float precision, unlike Unity, where
        /// this value is kept as a double.
        /// </summary>
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
    }
}
