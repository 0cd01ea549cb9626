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
            // the map wakes before the world view, whose default state opens the map
            ["Game"] = new[] { "MapController", "WorldController", "CombatController", "EventController", "MissionController",
                "MissionCompleteController", "CamaraderieController", "TutorialTakeoverController", "GameMenuController" },
            ["MissionSelection"] = new[] { "MissionSelectionController", "CamaraderieController", "CamaraderieMissionSelectController", "TutorialTakeoverController", "GameMenuController" },
            ["LevelTester"] = new[] { "LevelTester" },
            // a dev scene that starts a game holds a GameController beside its root
            ["DebugMelsatixTestScene"] = Array.Empty<string>(),
            ["CombatAnimationEditorController"] = new[] { "WorldController", "CombatController" },
        };

        /// <summary>Dev scenes: a root object carrying the named component, as their scenes hold.</summary>
        public static readonly string[] DevRoots =
        {
            "DebugMelsatixTestScene", "LevelEditorController", "LevelEditor2DXController", "MapEditorController",
            "CombatAnimationEditorController", "PaletteSwapViewerController", "AnimatingPanelTester", "AtlasLoadingTest", "CombatComboAnnouncementTest",
        };

        /// <summary>Parts a scene saves inactive until the game shows them (their Update assumes they were shown).</summary>
        static readonly string[] InactiveParts = { "MapWaitActionController" };

        static readonly Assembly Game = Assembly.Load("SRRW");

        static Type Find(string name) =>
            Game.GetType(UI + name) ?? Game.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));

        public static IEnumerable<string> MissingRoots() =>
            new[] { "GameController" }.Concat(Controllers.Values.SelectMany(v => v)).Concat(DevRoots).Distinct().Where(n => Find(n) == null);

        public static IEnumerable<GameObject> Build(string scene)
        {
            StandIn.SuppliedLayout = part =>   // a pooled cell's prefab holds its group's buttons as the scenes do; a group already awake knows a new button
            {
                foreach (var owner in part.GetComponents<MonoBehaviour>()) GroupButtons(owner);
                foreach (var (field, p) in Serialized(part)) Set(part, field, p);   // a supplied prefab's settings (the merchant actor's trigger)
                SceneContents.Fill(new[] { part.gameObject });   // what the scene files hold, a button's visibility panel on itself
                foreach (var button in part.GetComponentsInChildren<NavigableButton>(true)) button.acceptStandardMouseEvents = true;   // a PC build: a pooled button (and the buttons it holds) takes mouse clicks too
                if (part is NavigableButton && part.transform.parent?.GetComponentInParent<NavigableButtonGroup>() is NavigableButtonGroup group && group.isActiveAndEnabled) group.RefreshButtonList();
            };
            var gc = Find("GameController");
            if (DevRoots.Contains(scene))
                return (Controllers.TryGetValue(scene, out var devHeld) ? Root("GameController", gc, devHeld) : Array.Empty<GameObject>())
                    .Concat(Root(scene, Find(scene), devHeld ?? Array.Empty<string>())).ToList();
            if (!Controllers.TryGetValue(scene, out var held)) throw new ArgumentException("no scene named " + scene);
            if (gc == null)
            {
                Debug.LogWarning("GameController is not in the build yet: scene " + scene + " is empty");
                return Array.Empty<GameObject>();
            }
            return Root("GameController", gc, held);
        }

        /// <summary>The scenes' fixed labels (a LocalizeTextMeshProUGUI with its UI string key), by owner type and field.</summary>
        public static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            ["StartGamePromptPanel.startGamePanel"] = "titlePressStart",
            ["CreditsPanel.namesText"] = "titleCreditsNames",
            ["TitleTopMenuButtons.playButton"] = "titleMenuPlay",
            ["TitleTopMenuButtons.optionsButton"] = "titleMenuOptions",
            ["TitleTopMenuButtons.discordButton"] = "titleMenuDiscord",
            ["TitleTopMenuButtons.creditsButton"] = "titleMenuCredits",
            ["TitleTopMenuButtons.exitToDesktopButton"] = "titleMenuExitToDesktop",
            ["OptionsView.audioOptionsButton"] = "optionsTabAudio",
            ["OptionsView.languageOptionsButton"] = "optionsTabLanguage",
            ["OptionsView.graphicsOptionsButton"] = "optionsTabGraphics",
            ["OptionsView.gameplayOptionsButton"] = "optionsTabGameplay",
            ["OptionsView.userSettingsOptionsButton"] = "optionsTabUserSettings",
            ["GameMenuTopMenuButtons.resumeButton"] = "gameMenuResume",
            ["GameMenuTopMenuButtons.squadButton"] = "gameMenuSquad",
            ["GameMenuTopMenuButtons.equipmentButton"] = "gameMenuEquipment",
            ["GameMenuTopMenuButtons.formationButton"] = "gameMenuFormation",
            ["GameMenuTopMenuButtons.imperiumButton"] = "gameMenuImperium",
            ["GameMenuTopMenuButtons.tutorialsButton"] = "gameMenuTutorials",
            ["GameMenuTopMenuButtons.scoreCardsButton"] = "gameMenuScoreCards",
            ["GameMenuTopMenuButtons.optionsButton"] = "gameMenuOptions",
            ["GameMenuTopMenuButtons.rewindRoundButton"] = "gameMenuRewindRound",
            ["GameMenuTopMenuButtons.abandonMissionButton"] = "gameMenuAbandonMission",
            ["GameMenuTopMenuButtons.exitGameButton"] = "gameMenuExitGame",
            ["GameMenuTopMenuButtons.pcExitToDesktopButton"] = "gameMenuPCExitToDesktop",
            ["CombatController.combatRetreatPanel"] = "combatRetreatPanelTitle",
        };

        /// <summary>The scenes' slider ranges (minValue, maxValue), by owner type and field: the volumes are in decibels.</summary>
        public static readonly Dictionary<string, (int min, int max)> SliderRanges = new Dictionary<string, (int, int)>
        {
            ["AudioOptionsController.masterAudioSliderBar"] = (-80, 0),
            ["AudioOptionsController.musicAudioSliderBar"] = (-80, 0),
            ["AudioOptionsController.sfxAudioSliderBar"] = (-80, 0),
            // the steps their controllers map: 30, 60, 120, 144, 165, 200 fps or none; vsync off, every second frame, every frame; 2x or 4x
            ["GraphicsOptionsController.targetFramerateSlider"] = (0, 6),
            ["GraphicsOptionsController.vsyncSlider"] = (0, 2),
            ["GameplayOptionsController.fastForwardSpeedSlider"] = (0, 1),
        };

        /// <summary>The scenes' asset references that the wiring cannot tell by type or field name, by owner type and field.</summary>
        public static readonly Dictionary<string, string> Assets = new Dictionary<string, string>
        {
            ["MapController.rebelBaseUnitAsset"] = "Units/leader",   // the squad leader walks the rebel base
            ["LevelEditor2DXController.squadLeaderUnitAsset"] = "Units/leader",   // the squad leader at the camp
            ["DebugMelsatixTestScene.dataLoader"] = "DataLoader",
            ["DebugMelsatixTestScene.mapMetaData"] = "MapMetaData",
        };

        /// <summary>The scenes' parts of an abstract type (the wiring makes none), as the concrete type the scene holds (or the
        /// prefab holds, for a prefab's field), by owner type and field.</summary>
        public static readonly Dictionary<string, Type> ConcreteParts = new Dictionary<string, Type>
        {
            ["GameMenuSquadLevelUpPanel.listLayout"] = typeof(UnityEngine.UI.GridLayoutGroup),   // the squad's level-up cells
            // the mission HUD's trigger cells (MissionTriggerDetailController), one a kind of trigger
            ["MissionHUDController.timedEventPrefab"] = typeof(MissionTimedEventDetailController), ["MissionHUDController.countdownPrefab"] = typeof(MissionCountdownDetailController),
            ["MissionHUDController.collectPrefab"] = typeof(MissionCollectDetailController), ["MissionHUDController.genericPrefab"] = typeof(MissionGenericDetailController),
        };

        /// <summary>The scenes' parts that sit inside another of their owner's parts (by owner type and field: that part's field).</summary>
        static readonly Dictionary<string, string> Inside = new Dictionary<string, string>
        {
            // the title's debug buttons, shown by the cheat code
            ["TitleController.skipToRebelBaseButton"] = "debugButtonsRoot", ["TitleController.testModeButton"] = "debugButtonsRoot",
            ["TitleController.levelTesterButton"] = "debugButtonsRoot", ["TitleController.missionSelectButton"] = "debugButtonsRoot",
        };

        /// <summary>The scenes' raycast targets (a part that is a plane the mouse's ray meets), by owner type and field: its layer.</summary>
        static readonly Dictionary<string, string> RaycastTargets = new Dictionary<string, string>
        {
            ["MapController.mouseHierarchyRaycastTarget"] = "MapUIBehindUnits",   // the adversary hierarchy's: the mouse points at its ranks
        };

        /// <summary>The scenes' references to prefab assets (copied by the code, no part of the scene), by owner type and field.</summary>
        static readonly string[] Prefabs = { "MapEditorController.defaultMapLighting" };

        /// <summary>The templates whose copies an owner puts its buttons in (the planet map's planet sets): in its button group, by owner type and field.</summary>
        static readonly string[] ButtonContainers = { "PlanetSelectionPlanetList.planetSetRootTemplate" };

        static readonly (string, object)[] Walker = { ("movementInputForce", 3000f), ("runInputForce", 6000f), ("movementSpeed", 600f),
            ("accelerationCurve", AnimationCurve.Linear(0f, 1f, 1f, 1f)), ("decelerationCurve", AnimationCurve.Linear(0f, 0f, 1f, 0f)) };
        static readonly (string, object)[] Toggle = { ("isToggle", true) };
        static readonly (string, object)[] Interactor = { ("includeDoorColliders", true), ("includeTaskPointColliders", true), ("includeSquadMapActors", true) };

        /// <summary>The scenes' settings on a part (its serialized fields and values), by owner type and field: the takeover's
        /// panel shows its close button on the last page (a mouse closes it; Back closes it on a gamepad); the toggles; a squad is three heroes;
        /// the level tester's level lists.</summary>
        public static readonly Dictionary<string, (string field, object value)[]> Settings = new Dictionary<string, (string, object)[]>
        {
            ["TutorialTakeoverView.tutorialTakeoverPanel"] = new (string, object)[] { ("showCloseButtonOnLastPage", true) },
            // the title slot's and the options' toggles: a click turns them on or off
            ["FreeLookScreenSpaceUI.mouseBackButton"] = Toggle,   // its handlers select it again to turn it off
            ["MapUINotificationPanel.campButton"] = Toggle, ["MapUINotificationPanel.missionCompleteButton"] = Toggle, ["MapUINotificationPanel.resetPlayerPositionButton"] = Toggle,   // the same
            ["TitleSaveSlot.tutorialButton"] = Toggle, ["TitleSaveSlot.abandonMissionButton"] = Toggle,
            ["GraphicsOptionsController.toggleShadowsToggle"] = Toggle, ["GraphicsOptionsController.togglePostProcessingToggle"] = Toggle,
            ["GraphicsOptionsController.toggleFastForwardEffectToggle"] = Toggle, ["GraphicsOptionsController.runInBackgroundToggle"] = Toggle,
            ["GraphicsOptionsController.showLetterboxArtToggle"] = Toggle, ["GameplayOptionsController.alwaysFastForwardInCombatToggle"] = Toggle,
            ["GameplayOptionsController.alwaysRunOnMapToggle"] = Toggle, ["GameplayOptionsController.instantCampingAnimationsToggle"] = Toggle,
            ["GameplayOptionsController.suppressMapChatterToggle"] = Toggle, ["GameplayOptionsController.disableGamepadToggle"] = Toggle,
            ["GameplayOptionsController.buttonGroup"] = new (string, object)[] { ("maxSimultaneousSelections", 6) },   // its five toggles on together, and a slider's button as it is pressed
            ["SquadUnitSelector.buttonGroup"] = new (string, object)[] { ("maxSimultaneousSelections", 3), ("maxSelectionsBehaviour", NavigableButtonGroup.MultipleSelectionMode.NoNewSelectionsAtMax) },
            // the camp's heroes: a click is an action (target the card's hero, or view his hand); the camp reads no selection back, so a click on the hero just targeted counts
            ["CamaraderieUnitTargetingController.buttonGroup"] = new (string, object)[] { ("autoDeselectButtons", true) },
            // the map: its scaler's base scale; the player's squad (and the base's squad leader) walks (forces, curves, its body's drag; a door's path at the pace
            // those give, 3000 / 5 world units a second) and, like the mouse's
            // interactor, meets doors, task points and squads (the hierarchy's, its ranks' points); the mouse steers straight at its target (the maps here hold no terrain)
            ["MapController.mapScaler"] = new (string, object)[] { ("baseScale", 1f) },
            ["MapController.playerMapActor"] = Walker,
            ["MapController.rebelBaseMapActor"] = Walker,
            ["PlayerMapActor.cachedRigidbody"] = new (string, object)[] { ("m_Drag", 5f) },
            ["PlayerMapActor.interactor"] = Interactor,
            ["MapController.freeLookInteractor"] = Interactor,
            ["MerchantActor.capsuleCollider"] = new (string, object)[] { ("isTrigger", true) },   // the mouse's and the squad's interactors meet the merchant (its OnTriggerEnter)
            ["MapController.hierarchyInteractor"] = new (string, object)[] { ("includeTaskPointColliders", true) },   // the adversary hierarchy's ranks
            ["AdversaryHierarchyChatterPopup.textRevealAnimator"] = new (string, object)[] { ("text", new OwnersPart("phraseText")) },   // the chatter popup reveals its phrase
            ["GameController.mapController"] = new (string, object)[] { ("collisionAvoidanceDisableSqrDistance", float.MaxValue) },
            // the map editor's scaler and its walker, as the map's
            ["MapEditorController.mapScaler"] = new (string, object)[] { ("baseScale", 1f) },
            ["MapEditorController.unitActor"] = new (string, object)[] { ("movementInputForce", 3000f) },
            ["MapEditorUnitActor.cachedRigidbody"] = new (string, object)[] { ("m_Drag", 5f) },
            // the level tester's lists: the shipped combat levels (Levels/<id>) and maps (Maps/<id>)
            ["LevelTester.combatLevelSelector"] = new (string, object)[] { ("levelIDs", new List<string> { "lvl_base", "lvl_canteen", "lvl_forest", "lvl_outpost" }) },
            ["LevelTester.mapSelector"] = new (string, object)[] { ("type", LevelTester.LevelType.Map), ("levelIDs", new List<string> { "canteen_v1", "forest_v1", "outpost_v1", "rebel_base_v1" }) },
        };

        // What the scene files hold beyond the wiring's parts: the labels, slider ranges, assets, raycast targets, parts inside parts, concrete parts and settings; a button's content sits in its visibility panel and takes mouse
        // clicks (a PC build); every other panel is saved hidden, shown by its controller's SetVisible(true).
        static void Layout(GameObject root, HashSet<GameObject> shown)
        {
            foreach (var owner in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                FieldInfo Field(string key) => owner.GetType().GetField(key.Substring(key.IndexOf('.') + 1), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var (key, path) in Assets.Where(a => a.Key.StartsWith(owner.GetType().Name + ".")))
                    Field(key).SetValue(owner, Resources.Load(path, Field(key).FieldType));
                foreach (var (key, layer) in RaycastTargets.Where(a => a.Key.StartsWith(owner.GetType().Name + ".")))
                {
                    var target = (GameObject)Field(key).GetValue(owner);
                    target.layer = LayerMask.NameToLayer(layer);
                    target.AddComponent<BoxCollider>().size = new Vector3(10000f, 10000f, 0f);
                }
                foreach (var (key, parent) in Inside.Where(a => a.Key.StartsWith(owner.GetType().Name + ".")))
                    ((Component)Field(key).GetValue(owner)).transform.SetParent(((GameObject)Field(parent).GetValue(owner)).transform, false);
                foreach (var (key, type) in ConcreteParts.Where(a => a.Key.StartsWith(owner.GetType().Name + ".")))
                {
                    if (Field(key).GetValue(owner) is GameObject prefab) StandIn.Wire(new[] { prefab.AddComponent(type).gameObject });
                    if (Field(key).GetValue(owner) != null) continue;
                    var part = new GameObject(Field(key).Name);
                    part.transform.SetParent(owner.transform, false);
                    Field(key).SetValue(owner, part.AddComponent(type));
                }
            }
            foreach (var owner in root.GetComponentsInChildren<MonoBehaviour>(true))
                foreach (var (field, part) in Serialized(owner))
                {
                    if (Prefabs.Contains(owner.GetType().Name + "." + field.Name))
                    {
                        part.transform.SetParent(null, false);
                        typeof(StandIn).GetMethod("SetScene", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { part.gameObject, null });   // an asset
                    }
                    if (SliderRanges.TryGetValue(owner.GetType().Name + "." + field.Name, out var range))
                        foreach (var (name, value) in new[] { ("minValue", range.min), ("maxValue", range.max) })
                            typeof(NavigableSliderBar).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(part, value);
                    Set(owner, field, part);
                    if (Labels.TryGetValue(owner.GetType().Name + "." + field.Name, out var key))
                    {
                        var text = part as TMPro.TextMeshProUGUI ?? (part as NavigableButton)?.buttonText ?? new GameObject("label", typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
                        if (text.transform.parent == null) text.transform.SetParent(part.transform, false);
                        var label = text.gameObject.AddComponent<LocalizeTextMeshProUGUI>();
                        typeof(LocalizeTextMeshProUGUI).GetField("key", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(label, key);
                    }
                }
            foreach (var button in root.GetComponentsInChildren<NavigableButton>(true))
            {
                button.acceptStandardMouseEvents = true;
                var panel = button.VisibilityControlPanel;
                if (panel == null || panel.transform.parent != button.transform) continue;
                shown.Add(panel.gameObject);
                button.gameObject.SetActive(true);   // a template button too: its visibility panel hides it
                foreach (var child in button.transform.Cast<Transform>().Where(t => t != panel.transform).ToList()) child.SetParent(panel.transform, false);
            }
            // a button group holds its owner's buttons (it finds them among its children), its object pools' containers and its templates' containers
            foreach (var owner in root.GetComponentsInChildren<MonoBehaviour>(true)) GroupButtons(owner);
            foreach (var panel in root.GetComponentsInChildren<AnimatingPanel>(true))
                if (panel.transform.parent != root.transform && !shown.Contains(panel.gameObject)) panel.gameObject.SetActive(false);
            foreach (var part in InactiveParts.Select(Find).Where(t => t != null))
                foreach (var c in root.GetComponentsInChildren(part, true)) c.gameObject.SetActive(false);
        }

        static void GroupButtons(MonoBehaviour owner)
        {
            var parts = Serialized(owner).Select(p => p.part).Where(c => c.transform.parent == owner.transform).ToList();
            var groups = parts.OfType<NavigableButtonGroup>().ToList();
            if (groups.Count != 1) return;
            foreach (var button in parts.OfType<NavigableButton>()) button.transform.SetParent(groups[0].transform, false);
            if (Serialized(owner).Any(p => p.part is NavigableButton && p.field.Name.EndsWith("Template")))   // and the containers its button template's copies go in
                foreach (var (_, container) in Serialized(owner).Where(p => p.field.FieldType == typeof(Transform) && !p.field.DeclaringType.IsAssignableFrom(typeof(AnimatingPanel)) && p.part.transform.parent == owner.transform))
                    container.transform.SetParent(groups[0].transform, false);
            foreach (var (field, part) in Serialized(owner).Where(p => ButtonContainers.Contains(owner.GetType().Name + "." + p.field.Name)))
                part.transform.SetParent(groups[0].transform, false);
            foreach (var container in Pools(owner).Select(pool => PoolTemplate.GetValue(pool) as Transform).Where(t => t && t.parent.parent == owner.transform))
                container.parent.SetParent(groups[0].transform, false);
        }

        static readonly FieldInfo PoolTemplate = typeof(Peltetix.SRRW.ObjectPool).GetField("template", BindingFlags.Instance | BindingFlags.NonPublic);
        static IEnumerable<Peltetix.SRRW.ObjectPool> Pools(Component c)
        {
            for (var t = c.GetType(); t != null && t.Assembly == Game; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(Peltetix.SRRW.ObjectPool) && f.GetValue(c) is Peltetix.SRRW.ObjectPool pool) yield return pool;
        }

        // The settings of an owner's part (an engine part's property too: a collider's isTrigger; another of the owner's parts).
        static void Set(Component owner, FieldInfo field, Component part)
        {
            if (Settings.TryGetValue(owner.GetType().Name + "." + field.Name, out var settings))
                foreach (var (name, setting) in settings)
                {
                    var value = setting is OwnersPart p ? owner.GetType().GetField(p.Field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner) : setting;
                    if (part.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) is FieldInfo f) f.SetValue(part, value);
                    else part.GetType().GetProperty(name).SetValue(part, value);
                }
        }

        /// <summary>A setting that is a reference to another of the owner's parts (its field).</summary>
        record OwnersPart(string Field);

        static IEnumerable<(FieldInfo field, Component part)> Serialized(Component c)
        {
            for (var t = c.GetType(); t != null && t.Assembly == Game; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && f.GetValue(c) is Component part && part) yield return (f, part);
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
            // (held controllers first, in the order the scene wakes them)
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => Array.IndexOf(held, f.FieldType.Name) is var i && i < 0 ? held.Length : i))
                if (typeof(MonoBehaviour).IsAssignableFrom(f.FieldType) && f.FieldType.Assembly == Game && !absent.Contains(f.FieldType.Name)
                    && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && root.GetComponentsInChildren(f.FieldType, true).Length == 0)
                {
                    if (name != "GameController" && UnityEngine.Object.FindObjectOfType(f.FieldType) is var inScene && inScene)
                        f.SetValue(root.GetComponent(type), inScene);   // a dev root points at the controllers its scene's GameController holds
                    else new GameObject(f.FieldType.Name).AddComponent(f.FieldType).transform.SetParent(root.transform, false);
                }
            // The title's save slot panel holds its three slots (an array the wiring leaves empty), shown with it.
            var shown = new HashSet<GameObject>();
            foreach (var title in root.GetComponentsInChildren<TitleController>(true))
            {
                var panel = new GameObject("saveSlotPanel").AddComponent<TitleSaveSlotPanel>();
                panel.transform.SetParent(title.transform, false);
                typeof(TitleController).GetField("saveSlotPanel", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(title, panel);
                var slots = Enumerable.Range(0, 3).Select(i => new GameObject("slot" + i).AddComponent<TitleSaveSlot>()).ToArray();
                foreach (var slot in slots) { slot.transform.SetParent(panel.transform, false); shown.Add(slot.gameObject); }
                typeof(TitleSaveSlotPanel).GetField("slots", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(panel, slots);
            }
            var roots = new List<GameObject> { root };
            // Every UI scene holds an EventSystem (the input listeners read EventSystem.current).
            if (name == "GameController") roots.Add(new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem)));
            var console = Find("SRConsole");
            if (name == "GameController" && console != null && UnityEngine.Object.FindObjectOfType(console) == null)
            {
                var c = new GameObject("SRConsole");
                c.SetActive(false);
                c.AddComponent(console);
                new GameObject("CheatCodeController", typeof(CheatCodeController)).transform.SetParent(c.transform, false);   // the console's cheat codes
                roots.Add(c);
            }
            StandIn.Wire(roots);
            Layout(root, shown);
            foreach (var srConsole in roots.Select(r => r.GetComponent<Peltetix.SRRW.SRConsole>()).Where(c => c))   // its parts in its hidden container; its input field's UI event
            {
                T Part<T>(string field) => (T)typeof(Peltetix.SRRW.SRConsole).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(srConsole);
                var container = Part<GameObject>("container");
                foreach (var part in new[] { "scrollRect", "outputText", "inputField" }) Part<Component>(part).transform.SetParent(container.transform, false);
                container.SetActive(false);
                Part<TMPro.TMP_InputField>("inputField").onSubmit.AddListener(_ => srConsole.OnInputSubmit());
            }
            SceneContents.Fill(roots);
            foreach (var r in roots) r.SetActive(true);
            return roots;
        }
    }
}
