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

    static ICard Card(IHand hand, string id) => hand.Cards.First(c => ((CamaraderieGame.Card)c).BaseCard.CamaraderieCardData.id == id);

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
        awaiting = (IAwaitingActionState)camp.CurrentState;
        var joke = Card(wolf, "card_joke");
        Assert.Equal(CanSelectCardReason.CanSelect, awaiting.CanSelectCard(joke));
        awaiting.SelectCard(joke);

        var selecting = (ISelectingTargetState)camp.CurrentState;
        selecting.HighlightTarget(selecting.PotentialTargets.First(t => t.Units[0] == bear));
        ((ISelectingTargetState)camp.CurrentState).SelectTarget();
        ICamaraderieUnlock unlock = null;
        game.OnCamaraderieUnlock += u => unlock = u;
        ((IExecutingCardState)camp.CurrentState).Finish();

        Assert.Equal(2, game.GetAffection(wolf.Unit, bear));
        Assert.Equal(2, camp.PointsRemaining);
        Assert.NotNull(unlock);
        game.SelectCamaraderieUnlockCombo(unlock.Combos[0]);
        Assert.Contains(wolf.Unit.Powers, p => p.IsComboPower);

        var autoplayed = camp.EndGame();
        Assert.Null(game.CurrentCamaraderieGame);
        Assert.Single(autoplayed);
        Assert.False(wolf.Unit.CamaraderieCards.Has(((CamaraderieGame.Card)joke).BaseCard));
        Assert.True(game.IsOnMission());
    }
}
