/*
 * Sends messages to the BepInEx log source passed to Init, and sends replies to the in-game
 * console and a timestamped bridge.log in the mod's config data folder as well. Before Init the
 * log calls do nothing, because the source is still null. Debug lines appear only when the
 * DebugLogging setting exists and is on.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace VCC.Core
{
    public static class VccLog
    {
        private static ManualLogSource _log;
        public static string DataDir => Path.Combine(Paths.ConfigPath, "ValheimCreatureCollector");

        public static void Init(ManualLogSource log)
        {
            _log = log;
            Directory.CreateDirectory(DataDir);
            try
            {
                var fi = new FileInfo(Path.Combine(DataDir, "bridge.log"));
                // bridge.log is size-checked only here and is emptied once it passes 1 MiB; any
                // failure to trim it is swallowed.
                if (fi.Exists && fi.Length > 1024 * 1024)
                    File.WriteAllText(fi.FullName, "");
            }
            catch (Exception)
            {
            }
        }

        public static void Info(string msg) => _log?.LogInfo(msg);

        public static void Warn(string msg) => _log?.LogWarning(msg);

        public static void Error(string msg) => _log?.LogError(msg);

        public static void Debug(string msg)
        {
            if (VccConfig.DebugLogging != null && VccConfig.DebugLogging.Value)
                _log?.LogInfo("[debug] " + msg);
        }

        /// <summary>Logs and echoes as a private console line.</summary>
        public static void Reply(string msg)
        {
            Info(msg);
            // Any console failure is swallowed, so the bridge.log append below still runs.
            try { Console.instance?.Print(msg); } catch { }
            AppendBridgeLog(msg);
        }

        public static void AppendBridgeLog(string msg)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(DataDir, "bridge.log"),
                    string.Format("[{0:HH:mm:ss}] {1}{2}", DateTime.Now, msg, Environment.NewLine));
            }
            catch (Exception ex)
            {
                Warn("bridge.log write failed: " + ex.Message);
            }
        }
    }
}
