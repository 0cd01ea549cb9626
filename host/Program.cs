// The start: does Unity's part and no more — the scene table, the frame loop (1/60 s a frame) and
// the command reader (one command a line, from a script file or standard input).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = "Title", script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--scene" && i + 1 < args.Length) scene = args[++i];
                else if (args[i] == "--data" && i + 1 < args.Length) StandIn.DataPath = args[++i];
                else script = args[i];
            }
            Directory.CreateDirectory(StandIn.DataPath);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", StandIn.DataPath); // the platform's Documents folder: where the game saves
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", StandIn.DataPath); // and its Desktop folder: where a bug report (Ctrl+F12) goes
            StandIn.SceneBuilder = Scenes.Build;
            var missing = Scenes.MissingRoots().ToList();
            if (missing.Count > 0) Console.WriteLine("Scene roots not in the build yet: " + string.Join(", ", missing));
            UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
            var input = script != null ? new StreamReader(script) : Console.In;
            var code = Run(input, Console.Out);
            StandIn.Quit();   // as the player quits: the game's pending save is written and its save thread ends
            Console.Out.Flush();
            return code;
        }

        /// <summary>Reads commands until `quit`, the end of the input or Application.Quit.</summary>
        public static int Run(TextReader input, TextWriter output)
        {
            StandIn.Frame();
            string line;
            while (!StandIn.QuitRequested && (line = input.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#")) continue;
                var arg = parts.Length > 1 ? parts[1].Trim() : "";
                switch (parts[0])
                {
                    case "frames": Frames(int.Parse(arg)); break;
                    case "wait": Frames(Seconds(arg)); break;
                    case "key": Press(arg, k => StandIn.PressKey(Key(k)), k => StandIn.HoldKey(Key(k)), k => StandIn.ReleaseKey(Key(k))); break;
                    case "button": Press(arg, StandIn.PressAction, StandIn.HoldAction, StandIn.ReleaseAction); break;
                    case "gamepad": StandIn.ConnectGamepad(); Frames(1); break;
                    case "type": StandIn.TypeText(arg); Frames(1); break;
                    case "click": if (!Commands.Click(arg)) output.WriteLine("no clickable object at " + arg); Frames(1); break;
                    case "mouse": var xy = arg.Split(' ').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); StandIn.MousePosition = new Vector3(xy[0], xy[1], 0f); Frames(1); break;
                    case "point": if (!Commands.Point(arg)) output.WriteLine("nothing to point at at " + arg); Frames(1); break;
                    case "screen": Commands.Screen(output); break;
                    case "set": EditorCommands.Set(arg, output); break;
                    case "call": EditorCommands.Call(arg, output); break;
                    case "quit": return 0;
                    default: output.WriteLine("unknown command: " + parts[0]); break;
                }
            }
            return 0;
        }

        static int Seconds(string s) => (int)Math.Ceiling(float.Parse(s, System.Globalization.CultureInfo.InvariantCulture) * 60f);
        static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>`NAME[+NAME...] [SECONDS]`: the keys or actions pressed together for one frame, or held for that long and then let go.</summary>
        static void Press(string arg, Action<string> press, Action<string> hold, Action<string> release)
        {
            var parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var names = parts[0].Split('+');
            if (parts.Length == 1) { foreach (var n in names) press(n); Frames(1); return; }
            foreach (var n in names) hold(n);
            Frames(Math.Max(1, Seconds(parts[1])));
            foreach (var n in names) release(n);
            Frames(1);
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n && !StandIn.QuitRequested; i++) StandIn.Frame();
        }
    }
}
