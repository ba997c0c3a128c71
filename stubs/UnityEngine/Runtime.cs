// Stand-in for the engine's Time, Debug, Application, Screen and Cursor, written from this project's callers.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => EngineLoop.s_time;
        public static float deltaTime => EngineLoop.s_inFixed ? fixedDeltaTime * timeScale : EngineLoop.s_deltaTime;
        public static float unscaledTime => EngineLoop.s_unscaledTime;
        public static float unscaledDeltaTime => EngineLoop.s_unscaledDelta;
        /// <summary>
        /// The raw frame delta, where Unity smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => EngineLoop.s_deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => EngineLoop.s_frame;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        static void Write(string level, object message) => System.Console.Out.WriteLine("[" + level + "] " + (message?.ToString() ?? "Null"));
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }

    public static class Application
    {
        public static string unityVersion => "6000.0.0f1";
        /// <summary>
        /// Only prints the address; Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => System.Console.Out.WriteLine("[OpenURL] " + url);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
