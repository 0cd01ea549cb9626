/*
 * Game state for choosing a card's target: it exposes the current hand, the selected card, the
 * highlighted target and the candidate groups, units restricted by affection, the affection the
 * card requires, and previewed results and reactions. HighlightTarget, SelectTarget and Cancel are
 * the inputs that drive this state.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ISelectingTargetState : ICamaraderieGameState
  {
    IHand CurrentHand { get; }
    ICard SelectedCard { get; }
    ITargetGroup CurrentTarget { get; }
    System.Collections.Generic.IReadOnlyList<ITargetGroup> PotentialTargets { get; }
    System.Collections.Generic.IReadOnlyList<Unit> AffectionRestrictedUnits { get; }
    int SelectedCardRequiredAffection { get; }

    ICardResults PotentialResults { get; }
    System.Collections.Generic.IReadOnlyList<ICardResults> PotentialReactions { get; }

    void HighlightTarget(ITargetGroup target);
    /// <summary>
    /// Takes no argument, so the target it commits comes from state the implementation already
    /// holds.
    /// </summary>
    void SelectTarget();
    void Cancel();
  }
}
