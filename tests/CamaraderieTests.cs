/*
 * xUnit tests that drive the camaraderie game through its state objects and check the resulting
 * game state. Each step casts camp.CurrentState again, because viewing a hand, selecting a card,
 * selecting a target and finishing each leave a new state behind. The helpers find hands by unit
 * data id and cards by card data id. The tests cover affection, points, unlock combos, cards
 * autoplayed at the end of the camp, downed heroes, a camp opened on the mission map, and save and
 * load.
 */
using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.UI;
using Xunit;

public class CamaraderieTests
{
    // A non-tutorial game at planet selection: selecting a planet starts the camaraderie game, as MissionSelectionController does.
    static SRRWGame AtCamp()
    {
        var game = Play.NewGame(GameController.NewGameType.NonTutorial);
        game.LeaveRebelBase();
        game.SelectPlanet(game.CurrentPlanetSet.Planets[0], false, null);
        return game;
    }

    /// <summary>
    /// The cast to CamaraderieGame.Card reaches the underlying card data, and First throws when the
    /// hand has no card with that id.
    /// </summary>
    static ICard Card(IHand hand, string id) => hand.Cards.First(c => ((CamaraderieGame.Card)c).BaseCard.CamaraderieCardData.id == id);

    /// <summary>
    /// Only an IAwaitingActionState exposes Hands, so this helper fails when it is called in any
    /// other state.
    /// </summary>
    static IHand Hand(ICamaraderieGame camp, string unitID) => ((IAwaitingActionState)camp.CurrentState).Hands.First(h => h.Unit.UnitData.id == unitID);

    [Fact]
    public void PlayedCardRaisesAffectionAndTheUnlockGivesTheCombo()
    {
        var game = AtCamp();
        var camp = game.CurrentCamaraderieGame;
        var awaiting = (IAwaitingActionState)camp.CurrentState;
        var wolf = Hand(camp, "hero_wolf");
        var bear = Hand(camp, "hero_bear").Unit;
        awaiting.ViewHand(wolf);
        // ViewHand replaces the state, so the old awaiting reference would not have the viewed
        // hand.
        awaiting = (IAwaitingActionState)camp.CurrentState;
        var joke = Card(wolf, "card_joke");
        Assert.Equal(CanSelectCardReason.CanSelect, awaiting.CanSelectCard(joke));
        awaiting.SelectCard(joke);

        var selecting = (ISelectingTargetState)camp.CurrentState;
        selecting.HighlightTarget(selecting.PotentialTargets.First(t => t.Units[0] == bear));
        ((ISelectingTargetState)camp.CurrentState).SelectTarget();
        ICamaraderieUnlock unlock = null;
        // The handler is subscribed before Finish, because the unlock is raised while the card
        // finishes.
        game.OnCamaraderieUnlock += u => unlock = u;
        ((IExecutingCardState)camp.CurrentState).Finish();

        // One joke gives an affection of 2, and the same value is then read for this pair.
        Assert.Equal(2, game.GetAffection(wolf.Unit, bear));
        Assert.Equal(2, camp.PointsRemaining);
        Assert.NotNull(unlock);
        game.SelectCamaraderieUnlockCombo(unlock.Combos[0]);
        Assert.Contains(wolf.Unit.Powers, p => p.IsComboPower);

        // EndGame returns the cards it autoplayed with the points left over, here one card for the
        // 2 remaining points, and it clears CurrentCamaraderieGame.
        var autoplayed = camp.EndGame();
        Assert.Null(game.CurrentCamaraderieGame);
        Assert.Single(autoplayed);
        // A played card is removed from the unit's camaraderie cards.
        Assert.False(wolf.Unit.CamaraderieCards.Has(((CamaraderieGame.Card)joke).BaseCard));
        Assert.True(game.IsOnMission());
    }

    // Plays a card of the hand's unit on the target unit, through the states as CamaraderieController does.
    static void PlayCard(ICamaraderieGame camp, string unitID, string cardID, Unit target)
    {
        var awaiting = (IAwaitingActionState)camp.CurrentState;
        awaiting.ViewHand(Hand(camp, unitID));
        awaiting = (IAwaitingActionState)camp.CurrentState;
        awaiting.SelectCard(Card(awaiting.CurrentHand, cardID));
        var selecting = (ISelectingTargetState)camp.CurrentState;
        selecting.HighlightTarget(selecting.PotentialTargets.First(t => t.Units.Contains(target)));
        ((ISelectingTargetState)camp.CurrentState).SelectTarget();
        ((IExecutingCardState)camp.CurrentState).Finish();
    }

    [Fact]
    public void OutOfPointsTheEndOfCampCardIsNotPlayed()
    {
        var game = AtCamp();
        var camp = game.CurrentCamaraderieGame;
        var fox = Hand(camp, "hero_fox").Unit;
        PlayCard(camp, "hero_wolf", "card_bandage", fox);
        PlayCard(camp, "hero_bear", "card_bandage", fox);
        // Together with the first test, these asserts imply 3 points at the start and 1 point per
        // card: 3 − 1 − 1 = 1.
        Assert.Equal(1, camp.PointsRemaining);
        var awaiting = (IAwaitingActionState)camp.CurrentState;
        // With 1 point left, the asserted reason shows that card_rest costs more than the
        // remaining point.
        Assert.Equal(CanSelectCardReason.NotEnoughResources, awaiting.CanSelectCard(Card(awaiting.CurrentHand, "card_rest")));
        PlayCard(camp, "hero_fox", "card_bandage", fox);
        Assert.Equal(0, camp.PointsRemaining);
        Assert.Equal(0, camp.ZeroCostCardsCount);
        // With no points and no zero-cost cards left, EndGame has nothing to autoplay.
        Assert.Empty(camp.EndGame());
    }

    [Fact]
    public void AffectionStopsAtTheHighestUnlockWhichIsGrantedOnce()
    {
        var game = AtCamp();
        var camp = game.CurrentCamaraderieGame;
        var wolf = Hand(camp, "hero_wolf").Unit;
        var bear = Hand(camp, "hero_bear").Unit;
        int unlocks = 0;
        game.OnCamaraderieUnlock += u => unlocks++;
        PlayCard(camp, "hero_wolf", "card_joke", bear);
        // The second joke in the opposite direction leaves the affection at 2, and the handler
        // counts a single unlock.
        PlayCard(camp, "hero_bear", "card_joke", wolf);
        Assert.Equal(2, game.GetAffection(bear, wolf));
        Assert.Equal(1, unlocks);
    }

    [Fact]
    public void ADownedHeroSitsOutTheCamp()
    {
        var game = Play.NewGame(GameController.NewGameType.NonTutorial);
        game.LeaveRebelBase();
        var units = new System.Collections.Generic.List<Unit>();
        game.PlayerSquad.GetListOfUnits(ref units);
        // The health is set before SelectPlanet because the camp takes its units when it starts.
        units.First(u => u.UnitData.id == "hero_fox").CurrentHealth = 0;
        game.SelectPlanet(game.CurrentPlanetSet.Planets[0], false, null);
        Assert.DoesNotContain(game.CurrentCamaraderieGame.Units, u => u.UnitData.id == "hero_fox");
    }

    [Fact]
    public void CampOnTheMissionMapEndsWithThePostCampEvent()
    {
        var game = Play.NewMission("pl_forest");
        // Before the map is opened, no camp can be started on the mission.
        Assert.False(game.CanStartCamaraderieGame());
        Play.OpenMap(game); // the mission's initial logic ml_camp allows the camp
        Assert.True(game.CanStartCamaraderieGame());
        EventStage triggered = null;
        // The handler is subscribed before EndGame so that it captures the event the camp raises
        // when it ends.
        game.EventDirector.OnEventTriggered += e => triggered = e;
        game.StartCamaraderieGame(game.Rules.postCamaraderieGameEvent).EndGame();
        Assert.Equal("ev_post_camp", triggered?.EventStageData.id);
        // Once the camp has ended, it can't be started again on this mission.
        Assert.False(game.CanStartCamaraderieGame());
    }

    // The game is saved during the camp (GameController.Save on its game) and loaded back: the camp goes on where it was.
    [Fact]
    public void ACampSavedMidwayLoadsBackWhereItWas()
    {
        var game = AtCamp();
        var camp = game.CurrentCamaraderieGame;
        var bear = Hand(camp, "hero_bear").Unit;
        PlayCard(camp, "hero_wolf", "card_joke", bear);
        var loaded = Play.Reloaded(game);

        var loadedCamp = loaded.CurrentCamaraderieGame;
        // The same units are restored in the same order.
        Assert.Equal(camp.Units.Select(u => u.UnitData.id), loadedCamp.Units.Select(u => u.UnitData.id));
        Assert.Equal(2, loadedCamp.PointsRemaining);
        var wolf = Hand(loadedCamp, "hero_wolf");
        Assert.Equal(2, loaded.GetAffection(wolf.Unit, Hand(loadedCamp, "hero_bear").Unit));
        // After the joke is played, wolf's hand keeps the other two cards in this order.
        Assert.Equal(new[] { "card_bandage", "card_rest" }, wolf.Cards.Select(c => ((CamaraderieGame.Card)c).BaseCard.CamaraderieCardData.id));
        PlayCard(loadedCamp, "hero_fox", "card_bandage", wolf.Unit);
        // The loaded camp keeps charging points: 2 − 1 = 1.
        Assert.Equal(1, loadedCamp.PointsRemaining);
        loadedCamp.EndGame();
        Assert.True(loaded.IsOnMission());
    }
}
