// Stand-in for the engine's Time, Debug, Application, Screen and scenes, written from this project's callers.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => EngineLoop.s_time;
        public static float deltaTime => EngineLoop.s_inFixed ? fixedDeltaTime * timeScale : EngineLoop.s_deltaTime;
        public static bool inFixedTimeStep => EngineLoop.s_inFixed;
        public static float unscaledTime => EngineLoop.s_unscaledTime;
        public static float unscaledDeltaTime => EngineLoop.s_unscaledDelta;
        public static float smoothDeltaTime => EngineLoop.s_deltaTime;
        public static float fixedTime => EngineLoop.s_fixedTime;
        public static float fixedUnscaledTime => EngineLoop.s_unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float realtimeSinceStartup => EngineLoop.s_realtime;
        public static double realtimeSinceStartupAsDouble => EngineLoop.s_realtime;
        public static double timeAsDouble => EngineLoop.s_time;
        public static double unscaledTimeAsDouble => EngineLoop.s_unscaledTime;
        public static float timeSinceLevelLoad => EngineLoop.s_time;
        public static int frameCount => EngineLoop.s_frame;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        static void Write(string level, object message)
        {
            string text = "[" + level + "] " + (message?.ToString() ?? "Null");
            System.Console.Out.WriteLine(text);
            Application.RaiseLog(message?.ToString() ?? "Null", "", level == "Error" ? LogType.Error : level == "Warning" ? LogType.Warning : LogType.Log);
        }
        public static void Log(object message) => Write("Info", message);
        public static void Log(object message, Object context) => Write("Info", message);
        public static void LogFormat(string format, params object[] args) => Write("Info", string.Format(format, args));
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogWarningFormat(string format, params object[] args) => Write("Warning", string.Format(format, args));
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        public static void LogErrorFormat(string format, params object[] args) => Write("Error", string.Format(format, args));
        public static void LogException(Exception exception)
        {
            System.Console.Out.WriteLine("[Exception] " + exception);
            Application.RaiseLog(exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogError(message); }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1, WindowsEditor = 7 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        public static string version => "1.0.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName => "Game";
        public static string companyName => "Company";
        public static string identifier => "com.company.game";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "game-persistent");
        public static string temporaryCachePath => Path.GetTempPath();
        public static void OpenURL(string url) => System.Console.Out.WriteLine("[OpenURL] " + url);
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            bool go = true;
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) go &= f();
            if (!go) return;
            quitting?.Invoke();
            QuitRequested = true;
        }
        /// <summary>Set when Quit was called; the host stops its loop.</summary>
        public static bool QuitRequested { get; private set; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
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
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "main";
        public bool isLoaded => true;
        public bool IsValid() => true;
        public int buildIndex => 0;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => default;
        internal static void RaiseLoaded(string name) => sceneLoaded?.Invoke(default, LoadSceneMode.Single);
    }
}
