// Stand-in for Unity's display and platform settings (Screen, Resolution, FullScreenMode, Cursor, QualitySettings,
// TouchScreenKeyboard): they keep the values set on them (an open keyboard takes what is typed); the screen is a 1920x1080 window by default.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        static Resolution current = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        public static int width => current.width;
        public static int height => current.height;
        public static Resolution currentResolution => current;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        /// <summary>
        /// This stub returns a fixed list of three 60 Hz resolutions. Unity lists the modes the
        /// display supports.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1600, height = 900, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 },
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            current = new Resolution { width = width, height = height, refreshRate = preferredRefreshRate };
            fullScreenMode = fullscreenMode;
        }
    }

    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        /// <summary>
        /// This stub ignores all its arguments and does nothing. Unity replaces the cursor image
        /// with the texture, using the hotspot as its click point.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int asyncUploadTimeSlice { get; set; } = 2;
        public static int asyncUploadBufferSize { get; set; } = 16;
    }

    // There is no on-screen keyboard: an opened one stays visible until it is closed, taking the characters the host types;
    // Return is its Done key, Escape cancels it.
    public sealed class TouchScreenKeyboard
    {
        public enum Status { Visible = 0, Done = 1, Canceled = 2, LostFocus = 3 }

        static readonly System.Collections.Generic.List<TouchScreenKeyboard> shown = new System.Collections.Generic.List<TouchScreenKeyboard>();
        bool open = true, done;

        public static TouchScreenKeyboard Open(string text)
        {
            var keyboard = new TouchScreenKeyboard { text = text };
            shown.Add(keyboard);
            return keyboard;
        }

        internal static void Type(string typed, bool returnDown)
        {
            shown.RemoveAll(k => !k.open);
            foreach (var k in shown) { k.text += typed; if (returnDown) { k.done = true; k.open = false; } }
        }

        public string text { get; set; }
        public bool active { get => open; set => open = value; }
        public Status status => done ? Status.Done : open && !Input.GetKeyDown(KeyCode.Escape) ? Status.Visible : Status.Canceled;
    }
}
