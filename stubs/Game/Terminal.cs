// Stand-in for the game's command terminal and console, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Runs console commands: each ConsoleCommand registers itself by its word; cheat commands run
/// only after the built-in devcommands. Everything it prints goes to standard output.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>One run of a command: the words (Args[0] is the command), the terminal, the whole line.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public string FullLine;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    /// <summary>A console command; it registers itself in commands by its word.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            this.action = action;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => !IsCheat || m_cheat || skipAllowedCheck;

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Whether cheat commands are allowed (devcommands).</summary>
    public static bool m_cheat;
    static bool s_builtIns;

    public List<string> m_chatBuffer = new List<string>();

    public static void InitTerminal()
    {
        if (s_builtIns) return;
        s_builtIns = true;
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            // Flips the cheat switch for whoever runs it, with no admin or server check, whereas
            // the game lets only admins turn devcommands on in a multiplayer world.
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("spawn", "spawn [name] [amount] [level]: puts things on the ground in front of you", args =>
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (p == null || prefab == null)
            {
                args.Context?.AddString("Missing object " + (args.Length > 1 ? args[1] : ""));
                return;
            }
            int left = args.Length > 2 && int.TryParse(args[2], out int a) ? Mathf.Max(1, a) : 1;
            Vector3 at = p.transform.position + p.transform.forward * 2f;
            at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            while (left > 0)
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                int n = drop != null ? Mathf.Min(left, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize)) : 1;
                drop?.SetStack(n);
                if (args.Length > 3 && int.TryParse(args[3], out int level)) go.GetComponent<Character>()?.SetLevel(level);
                left -= n;
            }
            args.Context?.AddString("Spawning object " + args[1]);
        }, true);
        new ConsoleCommand("help", "shows the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.OrderBy(c => c.Command))
                if (c.IsValid(args.Context)) args.Context?.AddString(c.Command + " - " + c.Description);
        });
    }

    public virtual void Awake()
    {
        m_chatBuffer = new List<string>();
        InitTerminal();
    }

    /// <summary>Runs the command the line starts with; false when there is none or it may not run.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        InitTerminal();
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        var args = new ConsoleEventArgs(text, this);
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command: " + args.Args[0]);
            return false;
        }
        if (!cmd.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + args.Args[0] + "' is a cheat command: run devcommands first");
            return false;
        }
        try
        {
            cmd.RunAction(args);
        }
        catch (Exception e)
        {
            AddString("Command failed: " + e);
        }
        return true;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        System.Console.WriteLine(text);
    }
}

/// <summary>The game's console window.</summary>
public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // F5 shows and hides the console window.
    void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5, false)) m_visible = !m_visible;
    }

    public void Print(string text) => AddString(text);
}
