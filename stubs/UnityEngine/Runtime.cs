// Stand-in for the Unity engine's Debug, Time and Application. Logs go to standard output; the
// times are the values the frame loop (FrameLoop) advances.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public sealed class Debug
    {
        static readonly object logLock = new object();

        static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (logLock) Console.Out.WriteLine(prefix + text);
        }

        public static void Log(object message) { Write("", message); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogError(object message) { Write("Error: ", message); }
        public static void LogException(Exception exception) { Write("Exception: ", exception); }

        // Drawing in the scene view: inert.
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
    }

    public sealed class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float s_FixedDeltaTime = 0.02f;

        /// <summary>The fixed step the frame loop takes each frame; scripts may set it.</summary>
        public static float fixedDeltaTime { get { return s_FixedDeltaTime; } set { s_FixedDeltaTime = value; } }
        public static float deltaTime { get { return s_FixedDeltaTime; } }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>Simulated time since the scene started.</summary>
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public sealed partial class Application
    {
        /// <summary>True: the scripts read their data files relative to the working directory, as in the editor.</summary>
        public static bool isEditor { get { return true; } }
        public static string dataPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "Assets"); } }
    }
}
