// Stand-in for the BepInEx plug-in loader's log source, written from this project's callers.
namespace BepInEx.Logging
{
    /// <summary>How serious a log line is.</summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug,
    }

    /// <summary>A named log source; every line goes to standard output.</summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            lock (Gate)
            {
                System.Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
                System.Console.Out.Flush();
            }
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
