// Stand-in for Unity's UnityEngine.Input: keys, mouse buttons and mouse position as the host feeds them (StandIn.PressKey...).
namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKey(KeyCode key) => StandIn.KeyHeld(key);
        public static bool GetKeyDown(KeyCode key) => StandIn.KeyDown(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => StandIn.KeyUp(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => StandIn.MousePosition;
        public static string inputString => StandIn.InputString;
    }
}
