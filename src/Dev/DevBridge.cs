/*
 * Polls a commands text file in the mod's data directory every half second and passes each line
 * that is not blank and not a # comment to the game console. The file is emptied right after it is
 * read, so each batch runs once. Start has to run first because it sets the path and creates an
 * empty file.
 */
using System;
using System.IO;
using UnityEngine;
using VCC.Core;
using VCC.Data;

namespace VCC.Dev
{
    // Dev-only command injector: runs the console commands written to commands.txt in the data directory

    public class DevBridge : MonoBehaviour
    {
        private const float PollInterval = 0.5f;
        private float _next;
        private string _path;   // set in Start

        private void Start()
        {
            _path = Path.Combine(VccLog.DataDir, "commands.txt");
            if (!File.Exists(_path))
                File.WriteAllText(_path, "");
            VccLog.Info("DevBridge watching " + _path);
        }

        private void Update()
        {
            if (Time.unscaledTime < _next)
                return;
            // Unscaled time keeps polling going while game time is paused or scaled. _next starts
            // at 0, so the first Update checks the file straight away.
            _next = Time.unscaledTime + PollInterval;

            if (Console.instance == null)
                return;

            string[] lines;
            try
            {
                FileInfo fi = new FileInfo(_path);
                if (!fi.Exists || fi.Length == 0)
                    return;
                lines = File.ReadAllLines(_path);
                // Emptying the file straight after reading it stops the same commands from being
                // replayed on the next poll.
                File.WriteAllText(_path, "");
            }
            catch (IOException)
            {
                return;  // game or another writer has it; try next poll
            }

            foreach (string line in lines)
            {
                string cmd = line.Trim();
                if (cmd.Length == 0 || cmd.StartsWith("#"))
                    continue;
                Run(cmd);
            }
        }

        private static void Run(string line)
        {
            VccLog.AppendBridgeLog("> " + line);
            VccLog.Info("Bridge: ran '" + line + "'");
            if (Console.instance == null)
            {
                VccLog.Reply("Bridge: console not available yet (still loading?)");
                return;
            }

            try
            {
                // Exceptions from a command are caught and reported, so one bad line does not stop
                // the rest of the batch.
                Console.instance.TryRunCommand(line, false, false);
            }
            catch (Exception e)
            {
                VccLog.Reply("Bridge: '" + line + "' threw " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
