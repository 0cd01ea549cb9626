// More of what the scene files hold, after the wiring and the layout and before any Awake: places (lists the code
// indexes), panels saved shown, buttons' visibility panels on the buttons themselves, canvases' cameras.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Peltetix.SRRW.UI;
using UnityEngine;

namespace Host
{
    static class SceneContents
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // the scenes' places: a list or array field (by owner type and field) that the scene fills with that many objects; a stage
        // point (the code indexes these by Combat.Position) is named after its position
        static readonly (string place, int count, bool stage)[] Places =
        {
            // the Game scene's stage, the camp's at mission selection, the editors' (arrays)
            ("WorldController.unitPositions", 12, true), ("WorldController.interstitialPositions", 12, true), ("WorldController.campingPositions", 6, true),
            ("CamaraderieMissionSelectController.campingPositions", 6, true),
            ("LevelEditorController.normalPositions", 12, true), ("LevelEditorController.interstitialPositions", 12, true), ("PaletteSwapViewerController.normalPositions", 12, true),
            ("LevelEditor2DXController.normalPositions", 12, true), ("LevelEditor2DXController.interstitialPositions", 12, true), ("LevelEditor2DXController.campingPositions", 6, true),
            // the MissionSelection scene: the planet sets' places on the planet map
            ("PlanetSelectionPlanetList.planetSetPositions", 4, false),
            // the Game scene's combat targeting: a cell container and a world-space cell a combat position
            ("CombatPositionTargetingController.positionContainers", 12, false),
            ("CombatPositionTargetingController.worldSpacePositionControllers", 12, false),
            // the game menu's unit details: a cell a unit equipment slot (the squad's classes have two); the squad select's three hero slots
            ("GameMenuUnitDetailsPanel.equipmentSlots", 2, false), ("SquadUnitSelectedArea.slotPositions", 3, false),
        };
        static readonly string[] Stage = Enum.GetNames(typeof(Peltetix.SRRW.Engine.Combat.Position));
        // places whose holder is one of their owner's parts (by place: that part's field): the combat targeting's world-space cells sit
        // in its world-space button group, which finds them among its children (the cell the mouse points at is its highlighted one)
        static readonly Dictionary<string, string> Holders = new Dictionary<string, string>
        {
            ["CombatPositionTargetingController.worldSpacePositionControllers"] = "worldSpaceButtonGroup",
        };

        // panels the scenes save shown, that no controller shows, by type or as a type's part (the MissionSelection scene's planet
        // map; a unit's stat bars in its cells and panels, with their health bar: they show the shield and armor bars; the Game
        // scene's squad select, its hero cards)
        static readonly string[] Shown = { "PlanetSelectionPlanetList", "UnitStatBars", "UnitStatBars.healthBar", "SquadSelectView.unitSelector" };

        public static void Fill(IEnumerable<GameObject> roots)
        {
            foreach (var c in roots.SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(true)))
                foreach (var (place, count, stage) in Places.Where(p => p.place.StartsWith(c.GetType().Name + ".")))
                {
                    var f = c.GetType().GetField(place.Split('.')[1], Fields);
                    if (f.GetValue(c) is IList { Count: > 0 }) continue;
                    var type = f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType.GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
                    var holder = Holders.TryGetValue(place, out var part) ? ((Component)c.GetType().GetField(part, Fields).GetValue(c)).transform : new GameObject().transform;
                    holder.name = f.Name;
                    holder.SetParent(c.transform, false);
                    Add(list, holder, type, count, stage);
                    StandIn.Wire(new[] { holder.gameObject });   // a place carrying a part is wired as the scene's parts are; a button takes mouse clicks
                    foreach (var button in holder.GetComponentsInChildren<NavigableButton>(true)) button.acceptStandardMouseEvents = true;
                    if (part != null)   // a group holding the places: a place's own buttons (a cell's cancel button) are none of its positions
                        foreach (var button in holder.GetComponentsInChildren<NavigableButton>(true).Where(b => !list.Contains(b))) button.excludeFromGroups = true;
                    f.SetValue(c, f.FieldType.IsArray ? list.GetType().GetMethod("ToArray").Invoke(list, null) : list);
                }
            foreach (var c in roots.SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(true)))
                foreach (var shown in Shown.Where(s => s == c.GetType().Name || s.StartsWith(c.GetType().Name + ".")))
                    ((shown.Contains('.') ? c.GetType().GetField(shown.Split('.')[1], Fields).GetValue(c) : c) as Component)?.gameObject.SetActive(true);
            // the combat power list: its layout group is on the left column, laying out its cells from the bottom up (the last cell
            // is the top one); its mouse button back to the list is saved hidden (the target selection shows it to a mouse)
            foreach (var list in roots.SelectMany(r => r.GetComponentsInChildren<CombatPowerListPanel>(true)))
            {
                T Part<T>(string field) => (T)typeof(CombatPowerListPanel).GetField(field, Fields).GetValue(list);
                UnityEngine.Object.DestroyImmediate(Part<SimpleLayoutGroup>("layoutGroup").gameObject);
                var layout = Part<Transform>("powersLeftColumnRoot").gameObject.AddComponent<SimpleLayoutGroup>();
                typeof(SimpleLayoutGroup).GetField("orientation", Fields).SetValue(layout, SimpleLayoutGroup.Orientation.Vertical);
                typeof(CombatPowerListPanel).GetField("layoutGroup", Fields).SetValue(list, layout);
                Part<NavigableButton>("returnToListButton").gameObject.SetActive(false);
            }
            // a button's visibility panel is an AnimatingPanel on the button itself: showing the button activates it (a pool's
            // copies of an inactive template, a hand's cards set inactive then shown through their panels)
            foreach (var b in roots.SelectMany(r => r.GetComponentsInChildren<NavigableButton>(true)).Where(b => b.VisibilityControlPanel != null && b.VisibilityControlPanel.gameObject != b.gameObject))
                typeof(NavigableButton).GetField("visibilityControlPanel", Fields).SetValue(b, b.GetComponent<AnimatingPanel>() ?? Panel(b.gameObject));
            // the atlas tester's atlas list and the sprite name last entered (its image is a wired part)
            foreach (var test in roots.SelectMany(r => r.GetComponentsInChildren<AtlasLoadingTest>(true)).Where(t => t.atlases == null || t.atlases.Count == 0))
                (test.atlases, test.spriteName) = (new List<UnityEngine.U2D.SpriteAtlas> { Resources.Load<UnityEngine.U2D.SpriteAtlas>("SpriteAtlases/general") }, "health");
            // a scene's canvas draws through a camera of its own (screen space - camera)
            foreach (var canvas in roots.SelectMany(r => r.GetComponentsInChildren<Canvas>(true)).Where(c => c.worldCamera == null))
            {
                canvas.worldCamera = new GameObject("camera").AddComponent<Camera>();
                canvas.worldCamera.transform.SetParent(canvas.transform, false);
            }
        }

        // a new panel with its serializable settings objects, as a saved one has them
        static AnimatingPanel Panel(GameObject go)
        {
            var panel = go.AddComponent<AnimatingPanel>();
            for (var t = typeof(AnimatingPanel); t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(Fields | BindingFlags.DeclaredOnly))
                    if (f.GetValue(panel) == null && f.FieldType.IsClass && f.FieldType.IsSerializable && !typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) && f.FieldType.GetConstructor(Type.EmptyTypes) != null)
                        f.SetValue(panel, Activator.CreateInstance(f.FieldType));
            return panel;
        }

        // count places in the holder, or count serializable holders of such a list (its one list field): a row of places a
        // holder, the rows one above another (the planet map's sets).
        static void Add(IList list, Transform holder, Type type, int count, bool stage)
        {
            if (!typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                for (int i = 0; i < count; i++)
                {
                    var row = Activator.CreateInstance(type);
                    var f = type.GetFields(Fields).First(x => typeof(IList).IsAssignableFrom(x.FieldType));
                    var places = (IList)Activator.CreateInstance(f.FieldType);
                    Add(places, holder, f.FieldType.GetGenericArguments()[0], count, stage);
                    for (int k = 0; k < places.Count; k++) ((Transform)places[k]).localPosition = new Vector3(k * 100f, i * 100f, 0f);
                    f.SetValue(row, places);
                    list.Add(row);
                }
                return;
            }
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject(stage ? Stage[i] : holder.name + i);
                go.transform.SetParent(holder, false);
                list.Add(type == typeof(GameObject) ? go : typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponent(type));
            }
        }
    }
}
