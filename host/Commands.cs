// The host's `screen` and `click` commands: the stand-in renderer prints the texts shown (and the clips playing), and a click
// invokes the object's pointer-click handlers (the game's buttons are such handlers).
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Host
{
    public static class Commands
    {
        /// <summary>Every active text component and playing audio source in hierarchy order, with its object path.</summary>
        public static void Screen(TextWriter output)
        {
            foreach (var root in StandIn.AllRootObjects().Where(r => r.activeInHierarchy).ToList())
                foreach (var c in root.GetComponentsInChildren<Component>(false))
                {
                    string text = c switch
                    {
                        TMPro.TMP_Text t when t.enabled => t.text,
                        AudioSource a when a.isPlaying => "playing " + a.clip.name,   // the stand-in's speakers: music and sounds by clip
                        _ => null
                    };
                    if (!string.IsNullOrWhiteSpace(text)) output.WriteLine(StandIn.PathOf(c.gameObject) + ": " + text.Replace("\n", " | "));
                }
        }

        public static bool Click(string path)
        {
            var go = StandIn.AllRootObjects().Select(r => Find(r, path)).FirstOrDefault(g => g != null);
            if (go == null || !go.activeInHierarchy) return false;
            var handlers = go.GetComponents<IPointerClickHandler>();
            foreach (var h in handlers) h.OnPointerClick(new PointerEventData(EventSystem.current));
            return handlers.Length > 0;
        }

        /// <summary>Puts the mouse over an object in the world, as the scene's nearest camera (one under its closest ancestor that
        /// holds one) shows it.</summary>
        public static bool Point(string path)
        {
            var go = StandIn.AllRootObjects().Select(r => Find(r, path)).FirstOrDefault(g => g != null);
            if (go == null) return false;
            for (var t = go.transform; t != null; t = t.parent)
                if (t.GetComponentInChildren<Camera>() is Camera camera)
                {
                    StandIn.MousePosition = camera.WorldToScreenPoint(go.transform.position);
                    return true;
                }
            return false;
        }

        static GameObject Find(GameObject root, string path) =>
            StandIn.PathOf(root) == path ? root : root.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => StandIn.PathOf(g) == path);
    }
}
