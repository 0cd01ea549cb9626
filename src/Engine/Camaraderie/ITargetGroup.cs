/*
 * A group of units offered as one choice, as in ISelectingTargetState.PotentialTargets.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ITargetGroup
  {
    System.Collections.Generic.IReadOnlyList<Unit> Units { get; }
  }
}
