/*
 * Exposes scene services (level composition, outline effect, targeting controller, the camera for
 * unit actor UI) and answers questions about combat positions: which side a position is on,
 * whether it is front or back row, whether two positions share a row, and whether two positions
 * are front and back to each other. It also resolves a position or unit ID to a UnitActor, and a
 * position or unit to a world point, within a PositionContext.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
  public interface IWorldContextController
  {
    Peltetix.SRRW.Graphics.LevelComposition LevelComposition { get; }
    cakeslice.OutlineEffect OutlineEffect { get; }
    WorldPositionTargetingController TargetingController { get; }
    Camera UnitActorUICamera { get; }

    bool IsPlayerPosition(Peltetix.SRRW.Engine.Combat.Position position);
    bool IsEnemyPosition(Peltetix.SRRW.Engine.Combat.Position position);
    bool ArePositionsFrontAndBackToEachOther(Peltetix.SRRW.Engine.Combat.Position position1, Peltetix.SRRW.Engine.Combat.Position position2);
    bool IsPositionFrontRow(Peltetix.SRRW.Engine.Combat.Position position);
    bool IsPositionBackRow(Peltetix.SRRW.Engine.Combat.Position position);
    bool ArePositionsSameRow(Peltetix.SRRW.Engine.Combat.Position position1, Peltetix.SRRW.Engine.Combat.Position position2);

    /// <summary>
    /// Takes the position first and the context second, the reverse of GetWorldPosition.
    /// </summary>
    Peltetix.SRRW.Graphics.UnitActor GetUnitActor(Peltetix.SRRW.Engine.Combat.Position position, PositionContext context);
    /// <summary>
    /// Callers that leave out includeDeadActors pass false.
    /// </summary>
    Peltetix.SRRW.Graphics.UnitActor GetUnitActor(string unitID, bool includeDeadActors = false);

    /// <summary>
    /// Takes the context first, then the position or unit, so the same slot can give a different
    /// point in combat, interstitial and camping scenes.
    /// </summary>
    Vector3 GetWorldPosition(PositionContext context, Peltetix.SRRW.Engine.Combat.Position position);
    Vector3 GetWorldPosition(PositionContext context, Peltetix.SRRW.Engine.Unit unit);
  }
}
