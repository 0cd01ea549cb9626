// The engine loop the host drives (Unity's player loop): frames, scenes, input, resources folder and save folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class StandIn
    {
        public static string ResourcesRoot = Path.Combine(AppContext.BaseDirectory, "Resources");
        public static string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".srrw");

        // The host's scene table: builds the named scene's root objects (wired with StandIn.Wire) or returns null.
        public static Func<string, IEnumerable<GameObject>> SceneBuilder;
        // Raised each frame after the MonoBehaviour Updates (tween stand-ins run here).
        public static event Action FrameUpdate;

        public static bool QuitRequested { get; internal set; }
        public static Vector3 MousePosition { get; set; }

        internal const string DontDestroyScene = "DontDestroyOnLoad";
        internal static string ActiveSceneName { get; private set; } = "";
        static readonly List<(string name, LoadSceneMode mode, bool unload, AsyncOperation op)> sceneOps = new List<(string, LoadSceneMode, bool, AsyncOperation)>();

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // deltaTime is the host's step times timeScale, with no cap. Unity clamps
            // Time.deltaTime to Time.maximumDeltaTime.
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            BeginInput();

            RunStarts();
            // FixedUpdate runs exactly once per frame, and physics steps by that frame's scaled
            // deltaTime. Unity runs both on a fixed timestep, zero or more times per frame.
            RunMessage("FixedUpdate");
            Physics.Step(Time.deltaTime);
            RunMessage("Update");
            foreach (var handler in FrameUpdate?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { ((Action)handler)(); } catch (Exception e) { Debug.LogException(e); }
            RunCoroutines(false);
            RunMessage("LateUpdate");
            RunCoroutines(true);
            RunDestroys();
            RunSceneOps();
        }

        // The player quits (after Application.Quit's frame, or its window closed): OnApplicationQuit to the behaviours, then Application.quitting.
        public static void Quit()
        {
            QuitRequested = true;
            RunMessage("OnApplicationQuit");
            Application.RaiseQuitting();
        }

        // --- scenes
        public static void LoadScene(string name) => DoLoadScene(name, LoadSceneMode.Single);

        static void DoLoadScene(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var root in roots.ToArray())
                    if (root.sceneName != null && root.sceneName != DontDestroyScene) DestroyNow(root);
            // The active scene takes the new scene's name for Additive loads too. In Unity an
            // additive load leaves the active scene as it was until SceneManager.SetActiveScene is
            // called.
            ActiveSceneName = name;
            List<GameObject> built;
            suspended++;
            try { built = SceneBuilder?.Invoke(name)?.ToList(); }
            finally { suspended--; }
            if (built == null) { Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings."); return; }
            foreach (var root in built) if (root && root.activeInHierarchy) Activate(root);
            SceneManager.RaiseLoaded(name, mode);
        }

        internal static void LoadScene(string name, LoadSceneMode mode) => sceneOps.Add((name, mode, false, null));

        internal static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            // The queued load runs all at once in RunSceneOps at the end of the current Frame, and
            // the operation completes there. In Unity an asynchronous load proceeds over later
            // frames.
            sceneOps.Add((name, mode, false, op));
            return op;
        }

        internal static AsyncOperation UnloadSceneAsync(string name)
        {
            if (!roots.Any(r => r.sceneName != null && r.sceneName != DontDestroyScene && r.sceneName != name))
            {
                // Unity keeps the last loaded scene and gives no operation
                Debug.LogError($"Unloading the last loaded scene {name} is not supported. Please use SceneManager.LoadScene() to switch to another scene.");
                return null;
            }
            var op = new AsyncOperation();
            sceneOps.Add((name, LoadSceneMode.Single, true, op));
            return op;
        }

        static void RunSceneOps()
        {
            var ops = sceneOps.ToArray();
            sceneOps.Clear();
            foreach (var (name, mode, unload, op) in ops)
            {
                if (unload)
                {
                    foreach (var root in roots.ToArray()) if (root.sceneName == name) DestroyNow(root);
                }
                else DoLoadScene(name, mode);
                op?.Complete();
            }
        }

        // --- input fed by the host
        static readonly HashSet<KeyCode> queuedKeys = new HashSet<KeyCode>(), heldKeys = new HashSet<KeyCode>();
        static HashSet<KeyCode> keysNow = new HashSet<KeyCode>(), keysBefore = new HashSet<KeyCode>(), keysDown = new HashSet<KeyCode>();
        static readonly HashSet<string> queuedActions = new HashSet<string>(), heldActions = new HashSet<string>();
        static HashSet<string> actionsNow = new HashSet<string>(), actionsBefore = new HashSet<string>(), actionsDown = new HashSet<string>();

        static string queuedText = "";
        internal static string InputString { get; private set; } = "";

        /// <summary>Characters typed on the next frame (Input.inputString, with those of the letter, digit, space and backspace keys
        /// pressed; an open on-screen keyboard takes them too).</summary>
        public static void TypeText(string text) => queuedText += text;
        public static void PressKey(KeyCode key) => queuedKeys.Add(key);
        public static void HoldKey(KeyCode key) => heldKeys.Add(key);
        public static void ReleaseKey(KeyCode key) => heldKeys.Remove(key);
        public static void PressAction(string action) => queuedActions.Add(action);
        /// <summary>A gamepad plugged in: the active controller from now on (the game's gamepad scheme).</summary>
        public static void ConnectGamepad() => Rewired.ReInput.controllers.Joysticks.Add(new Rewired.Joystick());
        public static void HoldAction(string action) => heldActions.Add(action);
        public static void ReleaseAction(string action) => heldActions.Remove(action);
        public static bool IsActionDown(string action) => actionsDown.Contains(action);
        public static bool IsActionHeld(string action) => actionsNow.Contains(action);
        public static bool IsActionUp(string action) => actionsBefore.Contains(action) && !actionsNow.Contains(action);
        public static bool AnyActionDown() => actionsDown.Count > 0;

        internal static bool KeyHeld(KeyCode key) => keysNow.Contains(key);
        internal static bool KeyDown(KeyCode key) => keysDown.Contains(key);
        internal static bool KeyUp(KeyCode key) => keysBefore.Contains(key) && !keysNow.Contains(key);

        static void BeginInput()
        {
            keysBefore = keysNow;
            keysNow = new HashSet<KeyCode>(queuedKeys.Concat(heldKeys));
            keysDown = new HashSet<KeyCode>(queuedKeys.Concat(heldKeys.Where(k => !keysBefore.Contains(k))));
            InputString = queuedText + string.Concat(queuedKeys.Where(k => k == KeyCode.Space || k == KeyCode.Backspace   // a pressed key's character
                || k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 || k >= KeyCode.A && k <= KeyCode.Z).Select(k => (char)k));
            queuedKeys.Clear();
            queuedText = "";
            TouchScreenKeyboard.Type(InputString, keysDown.Contains(KeyCode.Return));
            actionsBefore = actionsNow;
            actionsNow = new HashSet<string>(queuedActions.Concat(heldActions));
            actionsDown = new HashSet<string>(queuedActions.Concat(heldActions.Where(a => !actionsBefore.Contains(a))));
            queuedActions.Clear();
        }

        // --- host views
        public static IEnumerable<GameObject> AllRootObjects() => roots.Where(g => !g.destroyed && g.sceneName != null).ToArray();

        public static string PathOf(GameObject go)
        {
            var names = new List<string>();
            for (var t = go.transform; t != null; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }

        public static void Reset()
        {
            foreach (var go in objects.ToArray()) go.destroyed = true;
            foreach (var c in behaviours) c.destroyed = true;
            objects.Clear(); roots.Clear(); behaviours.Clear(); toStart.Clear(); coroutines.Clear(); pendingDestroys.Clear();
            assets.Clear(); loadedAssets.Clear(); sceneOps.Clear();
            queuedText = InputString = ""; TouchScreenKeyboard.Type("", false);
            queuedKeys.Clear(); heldKeys.Clear(); keysNow.Clear(); keysBefore.Clear(); keysDown.Clear();
            queuedActions.Clear(); heldActions.Clear(); actionsNow.Clear(); actionsBefore.Clear(); actionsDown.Clear(); Rewired.ReInput.controllers.Joysticks.Clear();
            Physics.Reset();
            ActiveSceneName = ""; QuitRequested = false; suspended = 0; MousePosition = Vector3.zero;
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0; Time.timeScale = 1f;
        }
    }
}
