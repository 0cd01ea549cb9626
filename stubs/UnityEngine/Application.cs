// Stand-in for Unity's UnityEngine.Application: a running player (not the editor) on this platform; Quit asks the host to stop.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string persistentDataPath => StandIn.DataPath;
        public static string consoleLogPath => Path.Combine(StandIn.DataPath, "Player.log");

        public static void Quit() { Debug.Log("Application.Quit"); StandIn.QuitRequested = true; }
        public static event Action quitting;   // raised by StandIn.Quit, after the OnApplicationQuit messages
        internal static void RaiseQuitting() => quitting?.Invoke();
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }
}
