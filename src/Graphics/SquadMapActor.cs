/*
 * Map actor for either the player's squad (through Squad) or an adversary (through IAdversary),
 * adding movement, collision and interaction on top of UnitMapActor's sprite handling. Movement
 * comes from movementDirection, set by subclasses, or from the autoMoving modes. These are
 * stepping toward a target, DOTween coroutines for straight moves, leaps and waypoint paths, and
 * LerpAlongPath, which places the actor by 0 to 1 progress. Update turns either source into the
 * Moving or Idle animation state before the base update. The capsule is sized from sprite rects,
 * and SetCollider and ClearCollider switch it only while EnableCollider has turned it on.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Adversary = Peltetix.SRRW.Engine.Adversary;
using Data = Peltetix.SRRW.Data;
using Engine = Peltetix.SRRW.Engine;
using MapHeightController = Peltetix.SRRW.UI.MapHeightController;

namespace Peltetix.SRRW.Graphics
{
  public class SquadMapActor : UnitMapActor, IPlayerInteractable
  {
    /// <summary>
    /// This is compared against a squared distance, so a first waypoint closer than about 0.316
    /// units is dropped.
    /// </summary>
    public const float FIRST_PATH_POSITION_THRESHOLD = 0.1f;

    [SerializeField]
    protected SpriteRenderer iconSpriteRenderer;

    [SerializeField]
    protected float movementSpeed;

    [SerializeField]
    protected CapsuleCollider capsuleCollider;

    [SerializeField]
    protected float leapStrength;

    [SerializeField]
    protected float leapSpeed;

    [SerializeField]
    protected AnimationCurve leapEasing;

    protected Engine.Squad squad;
    protected Engine.Adversary.IAdversary adversary;

    /// <summary>
    /// Non-zero while directional input is held; Update reads it to pick the animation state.
    /// </summary>
    protected Vector2 movementDirection;

    /// <summary>
    /// True while scripted movement is running, which shows the Moving animation without input.
    /// </summary>
    protected bool autoMoving;

    protected Vector3 pathMovementStart;
    protected Vector3[] pathMovementPositions;

    public Engine.Squad Squad => squad;

    public Engine.Adversary.IAdversary Adversary => adversary;

    public event MapInteractor.InteractableDestroyedHandler OnInteractableDestroyed = (x) => {};

    /// <summary>
    /// Cached per path list: each segment's length, stored at the index of its end point with 0 at
    /// index 0, plus the sum of all lengths.
    /// </summary>
    private List<Vector3> lerpPath;
    private List<float> lerpPathMagnitudes;
    private float lerpPathTotalMagnitude;

    int IPlayerInteractable.Priority => 2;

    public Vector3 ColliderPosition => capsuleCollider.transform.TransformPoint(capsuleCollider.center);

    public bool IsColliderEnable { private set; get; }

    public void Configure(Engine.Squad squad, string unitClassDataSprite, Texture2D colorPalette, bool largeMode, string alternativeAnimation = null)
    {
      this.squad = squad;

      Configure(unitClassDataSprite, colorPalette, largeMode, alternativeAnimation);
    }

    public void Configure(Adversary.IAdversary adversary, string unitClassDataSprite, bool largeMode)
    {
      this.adversary = adversary;

      Engine.Squad squad = adversary.GetCurrentSquad(false);
      // Uses the palette of the current squad's adversary unit when there is one, and otherwise
      // the palette named in the adversary data.
      Texture2D colorPalette = squad?.AdversaryUnit != null ? Game.GetColorPaletteForUnit(squad.AdversaryUnit) : Game.GetColorPalette(adversary.AdversaryData.colorPalette);

      Configure(unitClassDataSprite, colorPalette, largeMode);
    }

    public void Configure(Adversary.IAdversary adversary, Data.SpriteAnimationAsset idleSpriteAnimation, Data.SpriteAnimationAsset travelSpriteAnimation)
    {
      this.adversary = adversary;

      Engine.Squad squad = adversary.GetCurrentSquad(false);
      Texture2D colorPalette = squad?.AdversaryUnit != null ? Game.GetColorPaletteForUnit(squad.AdversaryUnit) : Game.GetColorPalette(adversary.AdversaryData.colorPalette);

      Configure(idleSpriteAnimation, travelSpriteAnimation, colorPalette);
    }

    public void RevealAdversary(bool largeMode = false)
    {
      Data.UnitClassData unitClassData = Game.GetUnitClassData(adversary.AdversaryData.unitClass);

      Engine.Squad squad = adversary.GetCurrentSquad(false);
      Texture2D colorPalette = squad?.AdversaryUnit != null ? Game.GetColorPaletteForUnit(squad.AdversaryUnit) : Game.GetColorPalette(adversary.AdversaryData.colorPalette);

      Configure(unitClassData.sprite, colorPalette, largeMode);
    }

    public void SetIcon(Sprite sprite)
    {
      iconSpriteRenderer.sprite = sprite;
      iconSpriteRenderer.transform.localRotation = Quaternion.identity;

      // The rotation is reset before the camera's pitch is applied about the pivot, so repeated
      // calls don't add up.
      if(tilted)
        iconSpriteRenderer.transform.RotateAround(pivot.position, Vector3.right, MapActor.cameraTransform.rotation.eulerAngles.x);
    }

    public void MoveTowardsPlayer(float amount, Vector3 target)
    {
      if(amount > 0)
      {
        Direction = Mathf.Sign((target - Position).x);

        // The step is scaled by the squad's travel time modifier, or by 1 when squad is null.
        Position = Vector3.MoveTowards(Position, target, amount * (squad != null ? squad.CurrentMapSquadBehaviour.TravelTimeModifier : 1));

        // autoMoving stays true between calls until a call with zero or negative amount clears it.
        autoMoving = true;
      }
      else
      {
        autoMoving = false;
      }
    }

    public IEnumerator MoveToPosition(Vector3 position)
    {
      autoMoving = true;

      Vector3 delta = position - cachedTransform.position;
      Direction = Mathf.Sign(delta.x);

      // SetSpeedBased makes the second argument a speed in units per second rather than a
      // duration.
      yield return cachedTransform.DOMove(position, movementSpeed * MapActor.mapScaler.PhysicsScale)
        .SetSpeedBased(true)
        .SetEase(Ease.Linear)
        .WaitForCompletion();

      autoMoving = false;
    }

    public IEnumerator Leap(Vector3 from, Vector3 to)
    {
      autoMoving = true;
      
      // Both ends are offset by anchor before being applied to cachedTransform.
      from -= anchor;
      to -= anchor;
      
      Direction = Mathf.Sign((to-from).x);
      cachedTransform.position = from;

      // The offset grows with the camera's distance and pitch and is scaled by leapStrength.
      // Adding it to both ends raises the Bezier control points, which lifts the arc off the
      // straight line.
      Vector3 p = new Vector3(0, MapHeightController.cameraTransform.position.z * Mathf.Tan(Mathf.Deg2Rad * (90 - MapHeightController.cameraTransform.rotation.eulerAngles.x)), MapHeightController.cameraTransform.position.z) * leapStrength;
      Vector3 cp1 = from + p;
      Vector3 cp2 = to + p;

      // DOTween's CubicBezier path takes the waypoint followed by its two control points; the
      // start is the current position, set to from above.
      Vector3[] path = new Vector3[] { to, cp1, cp2 };

      yield return cachedTransform.DOPath(path, leapSpeed * MapActor.mapScaler.PhysicsScale, PathType.CubicBezier)
        .SetSpeedBased(true)
        .SetEase(leapEasing)
        .WaitForCompletion();

      autoMoving = false;
    }

    public IEnumerator MoveAlongPath(List<Vector3> positions, float movementSpeedFactor)
    {
      autoMoving = true;

      pathMovementStart = Position;

      // This changes the caller's list in place: every entry is offset by anchor and the first may
      // be removed. positions must not be empty.
      for(int i = 0, n = positions.Count; i < n; i++)
          positions[i] -= anchor;

      if((positions[0] - pathMovementStart).sqrMagnitude < FIRST_PATH_POSITION_THRESHOLD)
        positions.RemoveAt(0);

      pathMovementPositions = positions.ToArray();

      // OnPathWaypointChange turns the actor to face each new segment.
      yield return cachedTransform.DOPath(pathMovementPositions, movementSpeed * movementSpeedFactor * MapActor.mapScaler.PhysicsScale, PathType.Linear)
        .OnWaypointChange(OnPathWaypointChange)
        .SetSpeedBased(true)
        .SetEase(Ease.Linear)
        .WaitForCompletion();

      autoMoving = false;
    }

    public void LerpAlongPath(List<Vector3> path, float factor)
    {
      if(path == null)
      {
        lerpPath = null;
        lerpPathMagnitudes = null;
        lerpPathTotalMagnitude = 0;

        autoMoving = false;

        return;
      }

      // The cache is rebuilt only when a different list object is passed; editing the same list in
      // place keeps the old lengths.
      if(lerpPath != path)
      {
        lerpPath = path;
        lerpPathTotalMagnitude = 0;
        lerpPathMagnitudes = new List<float>();
        lerpPathMagnitudes.Add(0);

        for(int i = 1, n = lerpPath.Count; i < n; i++)
        {
          float magnitude = (lerpPath[i] - lerpPath[i-1]).magnitude;

          lerpPathMagnitudes.Add(magnitude);

          lerpPathTotalMagnitude += magnitude;
        }
      }

      // Scripted movement counts as running only strictly between 0 and 1, so the start and end
      // show Idle.
      autoMoving = 0f < factor && factor < 1f;

      float previousMagnitude = 0;
      float totalMagnitude = 0;

      // Finds the first segment whose end lies past factor along the path and interpolates inside
      // it. Example: with segments of 3 and 1 (total 4) and factor 0.9, the first is skipped (0.9
      // ≥ 0.75), and the second gives (3.6 - 3) / 1 = 0.6 of the way.
      for(int i = 1, n = lerpPath.Count; i < n; i++)
      {
        totalMagnitude += lerpPathMagnitudes[i];

        if(factor < totalMagnitude / lerpPathTotalMagnitude)
        {
          float percent = (factor * lerpPathTotalMagnitude - previousMagnitude) / (totalMagnitude - previousMagnitude);

          Position = Vector3.Lerp(lerpPath[i-1], lerpPath[i], percent);
          break;
        }

        previousMagnitude = totalMagnitude;
      }

      // At 1 or beyond, no segment matches in the loop, so the last point is set here. A factor of
      // 0 or below lands on the first point because Vector3.Lerp clamps.
      if(factor >= 1f && lerpPath.Count > 0)
        Position = lerpPath[lerpPath.Count - 1];
    }

    public void EnableCollider(bool doEnable)
    {
      // The flag is remembered so that SetCollider and ClearCollider switch the capsule only while
      // it is wanted.
      IsColliderEnable = doEnable;
      capsuleCollider.enabled = doEnable;
    }

    protected void OnPathWaypointChange(int index)
    {
      // Indexes past the last waypoint are ignored. Segment 0 starts at pathMovementStart because
      // that point is not among the tween's waypoints.
      if(index < pathMovementPositions.Length)
      {
        Vector3 delta;

        if(index > 0)
          delta = pathMovementPositions[index] - pathMovementPositions[index-1];
        else
          delta = pathMovementPositions[index] - pathMovementStart;

        Direction = Mathf.Sign(delta.x);
      }
    }

    protected override void Update()
    {
      // The state is set before base.Update so the base works with this frame's state.
      if(movementDirection != Vector2.zero || autoMoving)
        State = AnimationState.Moving;
      else
        State = AnimationState.Idle;

      base.Update();
    }

    protected override void SetCollider(Rect spriteRect, Rect collisionRect, Vector2 pivot)
    {
      if(collisionRect != Rect.zero)
      {
        // Rect values are fractions of the sprite size, halved. Example: a 32 by 32 sprite with
        // collisionRect (0.5, 0.5, 0.5, 0.25) gives center (8, 8, 0) and radius min(8, 4) = 4.
        capsuleCollider.center = new Vector3(spriteRect.width * collisionRect.x * 0.5f, spriteRect.height * collisionRect.y * 0.5f, 0);
        capsuleCollider.radius = Mathf.Min(spriteRect.width * collisionRect.size.x * 0.5f, spriteRect.height * collisionRect.size.y * 0.5f);
      }
      else
      {
        capsuleCollider.center = new Vector3(spriteRect.width * pivot.x * 0.5f, spriteRect.height * pivot.y * 0.5f, 0);
        // Without a collision rect, the center follows the sprite pivot and the radius is fixed at
        // 4.
        capsuleCollider.radius = 4f;
      }

      if(IsColliderEnable)
        capsuleCollider.enabled = true;
    }

    protected override void ClearCollider()
    {
      if(IsColliderEnable)
        capsuleCollider.enabled = false;
    }

    private void OnTriggerEnter(Collider other)
    {
      // SendMessage calls any OnEnterActor method on the other object's components with this
      // actor; DontRequireReceiver avoids an error when there is none.
      other.SendMessage("OnEnterActor", this, SendMessageOptions.DontRequireReceiver);
    }

    private void OnTriggerExit(Collider other)
    {
      other.SendMessage("OnExitActor", this, SendMessageOptions.DontRequireReceiver);
    }

    protected virtual void OnDestroy()
    {
      // The event starts with an empty handler, so it can be raised without a null check.
      OnInteractableDestroyed(this);
    }
  }
}
