// The host's `screen` and `click` commands: the stand-in renderer prints the texts shown (and the clips playing), and a click
// selects the object (EventSystem) and invokes its pointer-click handlers (the game's buttons are such handlers).
using System.Collections.Generic;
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
                        TMPro.TMP_InputField f when f.enabled => f.text,   // the text it shows
                        _ => null
                    };
                    if (!string.IsNullOrWhiteSpace(text)) output.WriteLine(StandIn.PathOf(c.gameObject) + ": " + text.Replace("\n", " | "));
                }
        }

        public static bool Click(string path)
        {
            var go = Find(path);
            if (go == null || !go.activeInHierarchy) return false;
            // the press selects what it presses if that is an interactable selectable (an input field), else nothing
            var selected = EventSystem.current?.currentSelectedGameObject;
            EventSystem.current?.SetSelectedGameObject(go.GetComponent<UnityEngine.UI.Selectable>() is { interactable: true } ? go : null);
            var handlers = go.GetComponents<IPointerClickHandler>();
            Execute(handlers, h => h.OnPointerClick(new PointerEventData(EventSystem.current)));
            return handlers.Length > 0 || selected != EventSystem.current?.currentSelectedGameObject;
        }

        // as Unity's event system (ExecuteEvents) calls a handler: an exception it throws is logged and the game goes on
        static void Execute<T>(IEnumerable<T> handlers, System.Action<T> call)
        {
            foreach (var h in handlers)
                try { call(h); }
                catch (System.Exception e) { Debug.LogException(e); }
        }

        static GameObject pointed;

        /// <summary>Puts the mouse over an object in the world, as the scene's nearest camera (one under its closest ancestor that
        /// holds one) shows it; a UI object under the mouse hears it enter (the one it leaves, that it exits).</summary>
        public static bool Point(string path)
        {
            var go = Find(path);
            if (go == null) return false;
            var data = new PointerEventData(EventSystem.current);
            if (pointed && pointed != go) Execute(pointed.GetComponents<IPointerExitHandler>(), h => h.OnPointerExit(data));
            if (pointed != go) Execute(go.GetComponents<IPointerEnterHandler>(), h => h.OnPointerEnter(data));
            pointed = go;
            for (var t = go.transform; t != null; t = t.parent)
                if (t.GetComponentInChildren<Camera>() is Camera camera)
                {
                    StandIn.MousePosition = camera.WorldToScreenPoint(go.transform.position);
                    return true;
                }
            return false;
        }

        /// <summary>The object at a path of names joined by '/': `name#N` is the Nth active one (from 1) of same-named siblings;
        /// of several objects at the path, an active one comes first.</summary>
        static GameObject Find(string path)
        {
            IEnumerable<GameObject> found = StandIn.AllRootObjects();
            bool root = true;
            foreach (var part in path.Split('/'))
            {
                int hash = part.LastIndexOf('#'), n = 0;
                var name = hash > 0 && int.TryParse(part.Substring(hash + 1), out n) ? part.Substring(0, hash) : part;
                var named = (root ? found : found.SelectMany(g => g.transform.Cast<Transform>().Select(t => t.gameObject))).Where(g => g.name == name);
                found = (name == part ? named : named.Where(g => g.activeSelf).Skip(n - 1).Take(1)).ToList();
                root = false;
            }
            return found.OrderBy(g => !g.activeInHierarchy).FirstOrDefault();
        }
    }
}
