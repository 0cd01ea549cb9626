// The scene table: for each scene the code names, its root objects. Unity builds these from scene files;
// here each scene is its GameController (tagged "GameController") with the state controllers that scene
// holds, and the stand-in's scene wiring fills the rest of the serialized fields.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Peltetix.SRRW.UI;
using UnityEngine;

namespace Host
{
    public static class Scenes
    {
        const string UI = "Peltetix.SRRW.UI.";

        /// <summary>The GameController's state controllers that each scene holds (from the code's null guards).</summary>
        public static readonly Dictionary<string, string[]> Controllers = new Dictionary<string, string[]>
        {
            ["Title"] = new[] { "TitleController", "GameMenuController" },
            ["Game"] = new[] { "WorldController", "MapController", "CombatController", "EventController", "MissionController",
                "MissionCompleteController", "CamaraderieController", "TutorialTakeoverController", "GameMenuController" },
            ["MissionSelection"] = new[] { "MissionSelectionController", "CamaraderieController", "CamaraderieMissionSelectController", "GameMenuController" },
            ["LevelTester"] = new[] { "LevelTester" },
        };

        /// <summary>Dev scenes: a root object carrying the named component, as their scenes hold.</summary>
        public static readonly string[] DevRoots =
        {
            "DebugMelsatixTestScene", "LevelEditorController", "LevelEditor2DXController", "MapEditorController",
            "CombatAnimationEditorController", "PaletteSwapViewerController", "AnimatingPanelTester", "AtlasLoadingTest", "CombatComboAnnouncementTest",
        };

        static readonly Assembly Game = Assembly.Load("SRRW");

        static Type Find(string name) =>
            Game.GetType(UI + name) ?? Game.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));

        public static IEnumerable<string> MissingRoots() =>
            new[] { "GameController" }.Concat(Controllers.Values.SelectMany(v => v)).Concat(DevRoots).Distinct().Where(n => Find(n) == null);

        public static IEnumerable<GameObject> Build(string scene)
        {
            if (DevRoots.Contains(scene))
                return Root(scene, Find(scene), Array.Empty<string>());
            if (!Controllers.TryGetValue(scene, out var held)) throw new ArgumentException("no scene named " + scene);
            var gc = Find("GameController");
            if (gc == null)
            {
                Debug.LogWarning("GameController is not in the build yet: scene " + scene + " is empty");
                return Array.Empty<GameObject>();
            }
            return Root("GameController", gc, held);
        }

        // What the scene files hold beyond the wiring's parts: a button's content sits in its visibility panel and takes mouse
        // clicks (a PC build); every other panel is saved hidden, shown by its controller's SetVisible(true).
        static void Layout(GameObject root)
        {
            var shown = new HashSet<GameObject>();
            foreach (var button in root.GetComponentsInChildren<NavigableButton>(true))
            {
                button.acceptStandardMouseEvents = true;
                var panel = button.VisibilityControlPanel;
                if (panel == null || panel.transform.parent != button.transform) continue;
                shown.Add(panel.gameObject);
                foreach (var child in button.transform.Cast<Transform>().Where(t => t != panel.transform).ToList()) child.SetParent(panel.transform, false);
            }
            foreach (var panel in root.GetComponentsInChildren<AnimatingPanel>(true))
                if (panel.transform.parent != root.transform && !shown.Contains(panel.gameObject)) panel.gameObject.SetActive(false);
        }

        static IEnumerable<GameObject> Root(string name, Type type, string[] held)
        {
            if (type == null) { Debug.LogWarning(name + " is not in the build yet"); return Array.Empty<GameObject>(); }
            var root = new GameObject(name);
            root.SetActive(false);
            if (name == "GameController") root.tag = "GameController";
            root.AddComponent(type);
            // The scene holds the root's controllers, bar the state controllers of other scenes (those fields stay null).
            var absent = Controllers.Values.SelectMany(v => v).Distinct().Except(held).ToHashSet();
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (typeof(MonoBehaviour).IsAssignableFrom(f.FieldType) && f.FieldType.Assembly == Game && !absent.Contains(f.FieldType.Name)
                    && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && root.GetComponentsInChildren(f.FieldType, true).Length == 0)
                    new GameObject(f.FieldType.Name).AddComponent(f.FieldType).transform.SetParent(root.transform, false);
            var roots = new List<GameObject> { root };
            // Every UI scene holds an EventSystem (the input listeners read EventSystem.current).
            if (name == "GameController") roots.Add(new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem)));
            var console = Find("SRConsole");
            if (name == "GameController" && console != null && UnityEngine.Object.FindObjectOfType(console) == null)
            {
                var c = new GameObject("SRConsole");
                c.SetActive(false);
                c.AddComponent(console);
                roots.Add(c);
            }
            StandIn.Wire(roots);
            Layout(root);
            foreach (var r in roots) r.SetActive(true);
            return roots;
        }
    }
}
