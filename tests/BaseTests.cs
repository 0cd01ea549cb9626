// Rebel base jobs (4-8): first the calls the MapController's rebel base states make on the game, then the Game scene
// itself: the canteen, the base and its buildings' states, driven through their cells and buttons.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine;
using Xunit;

public class BaseTests
{
    static SRRWGame Base() => Play.NewGame(GameController.NewGameType.NonTutorial);

    /// <summary>
    /// Subscribes a recorder that keeps only each dialogue text's id and returns the list, which
    /// fills as dialogue fires, so it must be called before anything is triggered.
    /// </summary>
    static List<string> Lines(SRRWGame game)
    {
        var lines = new List<string>();
        game.OnDialogueTextTriggered += t => lines.Add(t.DialogueTextData.id);
        return lines;
    }

    /// <summary>
    /// Looks up the resource type by id and reads the player's current count, so the facts can
    /// compare what a purchase took from a known starting amount.
    /// </summary>
    static int Res(SRRWGame game, string id) => game.PlayerResources[game.GetResourceType(id)];

    [Fact]
    public void NonRepeatableBaseDialoguePlaysOnce()
    {
        var game = Base();
        var lines = Lines(game);
        // Single throws unless exactly one current base dialogue has this id, so a missing or
        // doubled entry fails here rather than in the final check.
        var dialogue = game.CurrentBaseDialogues.Single(d => d.id == "bd_fox");
        game.TriggerBaseDialogue(dialogue);
        // The second trigger of the same dialogue must add nothing: the expected list holds one
        // id.
        game.TriggerBaseDialogue(dialogue);
        Assert.Equal(new[] { "dt_fox_1" }, lines);
    }

    [Fact]
    public void LaunchingWithAMissionAlreadyChosenBeginsIt()
    {
        var game = Base();
        // Choosing the mission while still in the base only raises SkipMissionSelection; the
        // mission itself is not begun until the base is left.
        game.SetPostRebelBaseMission(game.GetMissionData("m_forest"));
        Assert.True(game.InRebelBase); // the squad is chosen first
        Assert.True(game.SkipMissionSelection);
        // Every owned unit joins the squad before leaving, so the launch has a squad to take.
        game.SetPlayerSquad(game.GetPlayerUnitList());
        game.LeaveRebelBase();
        Assert.Equal("m_forest", game.ActiveMission?.MissionData.id); // the squad select's outro loads its map
        // Leaving the base also clears the flag, so the skip applies to this one launch only.
        Assert.False(game.SkipMissionSelection);
    }

    // The Game scene on a new non-tutorial game, entered through the GameController as the title does: the rebel base,
    // opening in the canteen.
    static MapController Canteen(SRRWGame game)
    {
        // The predicate accepts the first controller offered; the 400 frames then let the canteen
        // come up before anything is clicked.
        var map = Play.Start(game, c => true).MapController;
        Host.Program.Frames(400);
        return map;
    }

    // The player clicks a task point and the squad leader walks into it (once the tutorials are closed and the base's welcome
    // read, as their buttons do).
    const string Close = "GameController/TutorialTakeoverController/view/tutorialTakeoverPanel/closeButton";
    /// <summary>
    /// Polls until no tutorial takeover is shown and the map is in the canteen or base map state,
    /// then clicks the task point and waits for either the state or the map composition to change.
    /// A building entered changes the state; the canteen's exit changes the composition. The
    /// closing frames let the new place settle.
    /// </summary>
    static void Enter(MapController map, string taskPointID, int frames = 400)
    {
        int frame = 0;
        Assert.True(Play.Until(() =>
        {
            // Acts only every 60th poll so each popup has time to appear. For example, poll 60
            // closes a takeover, and poll 120 confirms the welcome dialogue if the takeover is
            // gone by then.
            if (++frame % 60 == 0 && GameObject.Find(Close) != null) Host.Commands.Click(Close);   // once what shows has come up
            else if (frame % 60 == 0 && State(map) is MapController.RebelBaseDialogueState) map.GetComponentInChildren<DialoguePopup>(true).SelectConfirm();
            return GameObject.Find(Close) == null && (State(map) is MapController.RebelBaseCanteenState || State(map) is MapController.RebelBaseMapState);
        }), "the map waits");
        // Both are captured before the click so that either kind of change can be detected.
        var (state, composition) = (State(map), map.CurrentMapComposition);
        Play.ClickOnMap(StandIn.PathOf(composition.taskPoints.Single(t => t.taskPointID == taskPointID).gameObject));
        Assert.True(Play.Until(() => State(map) != state || map.CurrentMapComposition != composition), "the leader does not walk into " + taskPointID);
        Host.Program.Frames(frames);
    }

    // Out of the canteen into the rebel base, and into one of its buildings.
    static MapController Building(SRRWGame game, string building, int frames = 60)
    {
        var map = Canteen(game);
        // The game opens in the canteen, so the base must be reached through its exit before any
        // building.
        Enter(map, "exit");
        Enter(map, building, frames);
        return map;
    }

    /// <summary>
    /// Reads the non-public State property by reflection; if the property is not found, GetProperty
    /// returns null and the GetValue call throws.
    /// </summary>
    static object State(MapController map) => typeof(MapController).GetProperty("State", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map);

    static T Cell<T>(MapController map, System.Func<T, bool> which) where T : NavigableButton
    {
        // Searches inactive children too, but takes only the first visible match; First throws
        // when no visible cell matches. Highlighting it comes before its buttons are pressed.
        var cell = map.GetComponentsInChildren<T>(true).First(c => c.IsVisible && which(c));
        cell.Highlight(true);
        return cell;
    }

    [Fact]
    public void BarracksUpgradeButtonBuysTheHighlightedPerk()
    {
        var game = Base();
        // Four insight before the purchase and one after means hp_wolf_2 costs three here.
        game.ChangePlayerResources("insight", 4);
        var map = Building(game, "barracks");
        Cell<HeroPerkPurchasePanelCell>(map, c => c.HeroPerkData.id == "hp_wolf_2").SelectUpgradeButton();
        Host.Program.Frames(120);
        // The purchase records perk 1 as the last one bought for the wolf's group g1.
        Assert.Equal(1, game.GetLastPurchasedHeroPerkForGroup("wolf", "g1"));
        Assert.Equal(1, Res(game, "insight"));
    }

    [Fact]
    public void BarracksUpgradeButtonIsOffWhenThePerkIsUnaffordable()
    {
        var game = Base();
        // Two insight is one short of the three hp_wolf_2 takes, so its upgrade button stays
        // disabled.
        game.ChangePlayerResources("insight", 2);
        var map = Building(game, "barracks");
        Assert.False(Cell<HeroPerkPurchasePanelCell>(map, c => c.HeroPerkData.id == "hp_wolf_2").IsUpgradeButtonEnabled);
    }

    [Fact]
    public void ExchangeUnlockButtonRecruitsTheHero()
    {
        var game = Base();
        // The recruit unlock uses all four prestige, leaving zero.
        game.ChangePlayerResources("prestige", 4);
        var map = Building(game, "exchange");
        Cell<MetaPurchaseUnlockPanelCell>(map, c => c.MetaPurchasedUnlockData?.id == "mpu_recruit").SelectUnlockButton();
        Host.Program.Frames(600);
        Assert.Contains("hero_recruit", game.GetPlayerUnitList().Select(u => u.id));
        Assert.Equal(0, Res(game, "prestige"));
    }

    [Fact]
    public void CaveUnlocksItsSquadPerkThenActivatesIt()
    {
        var game = Base();
        // Five prestige is the amount given before the unlock; activation then sets the cave's
        // active squad perk.
        game.ChangePlayerResources("prestige", 5);
        var map = Building(game, "cave");
        Play.Click(Play.Field<NavigableButton>(Cell<MetaPurchaseUnlockPanelCell>(map, c => c.MetaPurchasedUnlockData?.id == "mpu_focus"), "unlockButton"));   // the mouse on a pooled cell's button
        Host.Program.Frames(300);
        Play.Click(Play.Field<NavigableButton>(Cell<SquadPerkActivatePanelCell>(map, c => c.SquadPerkData?.id == "sp_focus"), "activateButton"));
        Host.Program.Frames(300);
        Assert.Equal("sp_focus", game.GetActiveSquadPerk("cave")?.id);
        // A difficulty is set before the squad is formed, which is when the perk's trait is
        // applied.
        game.SetDifficulty(game.GetDifficulty("normal"));
        game.SetPlayerSquad(game.GetPlayerUnitList());   // as the launch does: the perk's trait joins the squad
        Assert.True(game.PlayerSquad.HasSquadTraits(new[] { "st_alert", "st_rebels" }));
    }

    [Fact]
    public void TheLeaderWalksOutOfTheCanteenAndIntoTheHierarchyBuilding()
    {
        var game = Base();
        var map = Canteen(game);
        // The same takeover close button as Close; a local constant here because this fact steps
        // through each takeover itself.
        const string close = "GameController/TutorialTakeoverController/view/tutorialTakeoverPanel/closeButton";
        // Asserts that the click found the button, so a takeover that never appears fails at once.
        void Close() { Host.Program.Frames(60); Assert.True(Host.Commands.Click(close)); }   // once it has come up
        Close();   // the canteen's takeover; then a click on the exit: the leader walks out into the base
        Assert.True(Play.Until(() => GameObject.Find(close) == null), "the takeover stays");
        Play.ClickOnMap("GameController/MapController/mapAssetContainer/canteen_v1/rb/exit");
        // Waits both for the base composition and for the base's own takeover, so the next Close
        // has a button to click.
        Assert.True(Play.Until(() => map.CurrentMapComposition?.name == "rebel_base_v1" && GameObject.Find(close) != null), "the leader does not walk out of the canteen");
        Assert.Equal(Peltetix.SRRW.Data.RebelBuildingData.UIBuildingType.Hierarchy, map.CurrentMapComposition.taskPoints.Single(t => t.taskPointID == "hierarchy").BuildingType);
        Close();   // the base's takeover, then its welcome
        Assert.True(Play.Until(() => State(map) is MapController.RebelBaseDialogueState), "no welcome");
        Host.Program.Frames(60);
        map.GetComponentInChildren<DialoguePopup>(true).SelectConfirm();
        Assert.True(Play.Until(() => State(map) is MapController.RebelBaseMapState), "the welcome stays");
        Assert.True(Host.Commands.Point("GameController/MapController/mapAssetContainer/rebel_base_v1/rb/hierarchy"));   // the mouse on it: its name
        Host.Program.Frames(15);
        // The screen dump shows the building's name only while the mouse is over it; 15 frames
        // give the panel time to update.
        Assert.Contains("mapBuildingPanel/buildingName: Hierarchy\n", Play.Screen());
        Play.ClickOnMap("GameController/MapController/mapAssetContainer/rebel_base_v1/rb/hierarchy");
        Assert.True(Play.Until(() => State(map) is MapController.AdversaryHierarchyState), "the leader does not walk into the hierarchy building");
    }

    [Fact]
    public void TheHierarchyBuildingShowsTheHierarchyWhoseExitLeadsBackToTheBase()
    {
        var map = Canteen(Base());
        // The takeover panel's close button is fetched once and reused for each of the three
        // tutorials.
        var tutorial = Play.Field<NavigableButton>(Object.FindObjectOfType<TutorialTakeoverController>().View.TutorialTakeoverPanel, "closeButton");
        Play.Click(tutorial);   // the canteen's tutorial
        Enter(map, "exit");
        Play.Click(tutorial);   // the base's
        // The lab point is retyped as a Hierarchy building, and the later state check shows that
        // entering it opens the adversary hierarchy.
        map.CurrentMapComposition.taskPoints.Single(t => t.taskPointID == "lab").BuildingType = Peltetix.SRRW.Data.RebelBuildingData.UIBuildingType.Hierarchy;   // the base's Hierarchy building
        Enter(map, "lab", 120);
        Play.Click(tutorial);   // the hierarchy's tutorial
        Host.Program.Frames(120);
        Assert.IsType<MapController.AdversaryHierarchyState>(State(map));
        Assert.False(map.IsBusy);
        Assert.Contains("freeLookUI/mouseBackButton/visibilityControlPanel/buttonText: Bib exit\n", Play.Screen());
        // The back action leaves the hierarchy and returns to the base composition.
        StandIn.PressAction("UIBack");
        Host.Program.Frames(120);
        Assert.Equal("rebel_base_v1", map.CurrentMapComposition.name);   // back in the base (its welcome dialogue)
    }

    [Fact]
    public void ACanteenDialoguePointShowsEachLineThenIsDone()
    {
        var game = Base();
        var map = Canteen(game);
        // Single requires the canteen to hold exactly one point of the Dialogue building type.
        var point = map.CurrentMapComposition.taskPoints.Single(t => t.BuildingType == Peltetix.SRRW.Data.RebelBuildingData.UIBuildingType.Dialogue);
        Enter(map, point.taskPointID, 60);
        var popup = map.GetComponentInChildren<DialoguePopup>(true);
        var shown = new List<string>();
        // At most three lines are read, and reading stops once the dialogue state ends. Two lines
        // are expected, so a third read would only happen if the dialogue outlasted them.
        for (var i = 0; i < 3 && State(map) is MapController.RebelBaseDialogueState; i++)
        {
            Host.Program.Frames(60);
            shown.Add(popup.GetComponentsInChildren<TMPro.TMP_Text>(true).Single(t => t.name == "dialogueText").text);
            popup.SelectConfirm();
        }
        Assert.Equal(new[] { "Another planet, another fight.", "I will be right behind you." }, shown);
        Assert.IsType<MapController.RebelBaseCanteenState>(State(map));
        // Once finished, the point's building type becomes DialogueComplete, marking it as done.
        Assert.Equal(Peltetix.SRRW.Data.RebelBuildingData.UIBuildingType.DialogueComplete, point.BuildingType);
    }

    [Fact]
    public void LaunchTakesTheChosenHeroesOnToMissionSelection()
    {
        var game = Base();
        // Unlocking hard means the difficulty panel is shown at launch and offers Hard.
        game.TriggerUnlocks(SRRWGame.UnlockType.Difficulty, new[] { "hard" }, null);   // a game won on normal: the difficulty is then picked
        var view = Building(game, "launch", 400).GetComponentInChildren<SquadSelectView>(true);
        void Click(Component c) { Play.Click(c); Host.Program.Frames(30); }
        for (int n = 1; n <= 3; n++)   // the mouse over a hero's card (he steps into a slot), a click picks him
        {
            // Each pass uses the n-th cloned card in the selector's button group, cards 1 to 3.
            var card = StandIn.PathOf(view.UnitSelector.ButtonGroup.gameObject) + "/cellTemplate(Clone)#" + n;
            Assert.True(Host.Commands.Point(card));
            Host.Program.Frames(5);
            Assert.True(Host.Commands.Click(card));
            Host.Program.Frames(30);
            // Only the first picked hero is renamed; later picks skip the renaming.
            if (n > 1) continue;
            Click(view.UnitInfoPanel.ToggleShowPowersButton);   // the first one's powers shown, his name can be typed
            // The name field is focused by a click before typing, and one frame passes for the
            // typed text to take effect.
            Click(view.UnitInfoPanel.UnitNameInputField);
            StandIn.TypeText("Ada Storm");
            Host.Program.Frames(1);
            Click(view.UnitInfoPanel.ToggleShowPowersButton);
        }
        Assert.Contains("template/nameText: Combat Training\n", Play.Screen());   // their starting perks (a perk's group), then the difficulty
        Click(view.HeroPerkSelectPanel.ContinueButton);
        Click(view.DifficultySelectPanel.GetComponentsInChildren<NavigableButton>().Single(b => b.buttonText.text == "Hard"));
        Click(view.DifficultySelectPanel.ConfirmButton);
        Host.Program.Frames(600);
        Assert.Equal("MissionSelection", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.False(game.InRebelBase);
        // The squad holds the three picked heroes in this order, and the first hero carries the
        // typed name.
        Assert.Equal(new[] { "hero_wolf", "hero_bear", "hero_fox" }, game.PlayerSquad.GetAvailableUnits().Select(u => u.UnitData.id));
        Assert.Equal("Ada Storm", game.PlayerSquad.GetAvailableUnits().First().FullName);
        Assert.Equal("hard", game.GetCurrentDifficulty().id);
        Assert.Equal(30 + 20 + 10, Res(game, "credits")); // rules + difficulty + the lab's supplies perk
        Assert.Contains("eq_blade", game.GetPlayerEquipmentIDHash()); // the forge's perk
    }

    [Fact]
    public void ArmoryPromotesEquipmentOnlyOnceThreeUnlocksAreBought()
    {
        var game = Base();
        // Nine prestige covers every unlock in the armory, as the zero balance after all purchases
        // confirms.
        game.ChangePlayerResources("prestige", 9);
        var map = Building(game, "armory", 120);
        // Only cells bound to unlock data are kept; the pool's empty cells are skipped.
        var cells = map.GetComponentsInChildren<ArmoryUnlockCell>(true).Where(c => c.MetaPurchasedUnlockData != null).ToList();
        var rifle = cells.Single(c => c.MetaPurchasedUnlockData.id == "mpu_rifle");
        void Buy(ArmoryUnlockCell cell)   // each cell shown: the mouse clicks its Purchase button
        {
            cell.Highlight(true);
            Play.Click(Play.Field<NavigableButton>(cell, "purchaseButton"));
            Host.Program.Frames(200);
        }
        Buy(rifle);
        // The cell is highlighted before its promote button is pressed, and again before each
        // later press.
        rifle.Highlight(true);
        rifle.PromoteButton.Select(true);
        Assert.False(game.IsMetaUnlockPromoted(rifle.MetaPurchasedUnlockData)); // refused: one of three bought
        // The remaining cells are bought so that the rifle's promotion is then allowed.
        foreach (var cell in cells.Where(c => c != rifle)) Buy(cell);
        Assert.Equal(0, Res(game, "prestige"));
        rifle.Highlight(true);
        rifle.PromoteButton.Select(true);
        Assert.True(game.IsMetaUnlockPromoted(rifle.MetaPurchasedUnlockData));
        rifle.Highlight(true);
        // Demoting a promoted unlock clears its promoted flag and marks it demoted.
        rifle.DemoteButton.Select(true);
        Assert.False(game.IsMetaUnlockPromoted(rifle.MetaPurchasedUnlockData));
        Assert.True(game.IsMetaUnlockDemoted(rifle.MetaPurchasedUnlockData));
    }
}
