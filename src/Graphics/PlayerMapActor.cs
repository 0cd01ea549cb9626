/*
 * Drives the player's squad on the map. The actor itself moves by Rigidbody forces from
 * directional input, while the other squad members are pooled UnitMapActor followers that trail it
 * in a chain. Configure rebuilds the followers from the current squad and keeps their old
 * positions where it can; it also chooses whether this actor draws the leader or the first living
 * member. UpdateMovement records input and the acceleration or deceleration phase, which
 * FixedUpdate turns into force through the two curves. Followers are stepped in FixedUpdate for
 * player-driven movement and in Update while autoMoving is set by SquadMapActor's scripted
 * movement.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using Peltetix.SRRW.Engine;
using MapSquadMouseMovementPath = Peltetix.SRRW.UI.MapSquadMouseMovementPath;

namespace Peltetix.SRRW.Graphics
{
  public class PlayerMapActor : SquadMapActor
  {
    /// <summary>
    /// FOLLOW_DISTANCE and FOLLOW_OFFSET_Y are multiplied by mapScaler.WorldScale before use, but
    /// FOLLOW_ZERO is compared unscaled against the scaled gap.
    /// </summary>
    private const float FOLLOW_DISTANCE = 0.15f;
    private const float FOLLOW_OFFSET_Y = 0.005f;
    private const float FOLLOW_ZERO = 0.001f;

    [SerializeField]
    protected Rigidbody cachedRigidbody;

    [SerializeField]
    protected float movementInputForce;

    [SerializeField]
    protected float runInputForce;

    [SerializeField]
    protected AnimationCurve accelerationCurve;

    [SerializeField]
    protected AnimationCurve decelerationCurve;

    [SerializeField]
    protected ObjectPool unitPool;

    [SerializeField]
    protected MapInteractor interactor;

    [SerializeField]
    protected MapSquadMouseMovementPath mousePath;

    public bool IsFreeLookMode { private set; get; }

    public bool IsRunning
    {
      get => isRunning;
      set
      {
        isRunning = value;

        // Running doubles the animation speed, and FixedUpdate also switches to runInputForce.
        animationTimeScale = isRunning ? 2f : 1f;
      }
    }

    public Transform FreeLookGhostTransform => freeLookGhostSquadTransform;

    public Vector3 CurrentVelocity => cachedRigidbody.velocity;

    public MapInteractor Interactor => interactor;

    /// <summary>
    /// Followers in chain order: squadUnitActors[0] follows this actor and each later one follows
    /// the one before it.
    /// </summary>
    private List<UnitMapActor> squadUnitActors = new List<UnitMapActor>();
    private Vector3 freeLookModeReturnToPosition;

    private SpriteRenderer freeLookGhostSquad;
    private Transform freeLookGhostSquadTransform;
    private MaterialPropertyBlock freeLookGhostMaterialPropertyBlock;

    /// <summary>
    /// Set by UpdateMovement: the time movement began or stopped; after any change at most one of
    /// isAccelerating and isDecelerating is true.
    /// </summary>
    private float startMovingTime;
    private float stopMovingTime;
    private bool isAccelerating;
    private bool isDecelerating;
    /// <summary>
    /// The last non-zero input, kept because movementDirection is zero while decelerating.
    /// </summary>
    private Vector2 decelerationDirection;
    private bool isRunning;

    public void Configure(Squad squad, bool largeMode)
    {
      // Remove old party members
      List<Vector3> oldUnitLocalPositions = new List<Vector3>();
      // The released followers' positions and facings, in their old chain order, are reused below
      // to place the new followers.
      List<float> oldUnitDirections = new List<float>();
    
      foreach(UnitMapActor unitActor in squadUnitActors)
      {
        oldUnitLocalPositions.Add(unitActor.Position);
        oldUnitDirections.Add(unitActor.Direction);

        unitPool.Release(unitActor);
      }

      squadUnitActors.Clear();

      // Add player leader to MAP if the MapOnly setting is set
      if(Game.CurrentSquadLeaderMode == SRRWGame.SquadLeaderMode.MapOnly)
      {
        // In MapOnly mode this actor shows the squad leader's sprite and palette, and the leader
        // is never added to squadUnits.
        Configure(
          squad,
          Game.SquadLeaderUnit.UnitClassData.sprite,
          Game.GetColorPalette(Game.SquadLeaderColorPaletteID),
          largeMode,
          Game.SquadLeaderUnit.AlternativeMapAnimation
        );
      }

      // Add party members
      List<Unit> squadUnits = new List<Unit>();

      if(Game.CurrentSquadLeaderMode == SRRWGame.SquadLeaderMode.Full)
        squadUnits.Add(Game.SquadLeaderUnit);

      // Members are taken front row then back row, each as middle, top, bottom. Empty slots, the
      // leader and units with no health left are skipped, and this order becomes the follow chain.
      if(Game.PlayerSquad.FrontMiddleUnit != null && Game.PlayerSquad.FrontMiddleUnit != Game.SquadLeaderUnit && Game.PlayerSquad.FrontMiddleUnit.CurrentHealth > 0)
        squadUnits.Add(Game.PlayerSquad.FrontMiddleUnit);

      if(Game.PlayerSquad.FrontTopUnit != null && Game.PlayerSquad.FrontTopUnit != Game.SquadLeaderUnit  && Game.PlayerSquad.FrontTopUnit.CurrentHealth > 0)
        squadUnits.Add(Game.PlayerSquad.FrontTopUnit);

      if(Game.PlayerSquad.FrontBottomUnit != null && Game.PlayerSquad.FrontBottomUnit != Game.SquadLeaderUnit && Game.PlayerSquad.FrontBottomUnit.CurrentHealth > 0)
        squadUnits.Add(Game.PlayerSquad.FrontBottomUnit);

      if(Game.PlayerSquad.BackMiddleUnit != null && Game.PlayerSquad.BackMiddleUnit != Game.SquadLeaderUnit && Game.PlayerSquad.BackMiddleUnit.CurrentHealth > 0)
        squadUnits.Add(Game.PlayerSquad.BackMiddleUnit);

      if(Game.PlayerSquad.BackTopUnit != null && Game.PlayerSquad.BackTopUnit != Game.SquadLeaderUnit && Game.PlayerSquad.BackTopUnit.CurrentHealth > 0)
        squadUnits.Add(Game.PlayerSquad.BackTopUnit);

      if(Game.PlayerSquad.BackBottomUnit != null && Game.PlayerSquad.BackBottomUnit != Game.SquadLeaderUnit && Game.PlayerSquad.BackBottomUnit.CurrentHealth > 0)
        squadUnits.Add(Game.PlayerSquad.BackBottomUnit);

      if(squadUnits.Count > 0)
      {
        // If the MapOnly option is set then the first unit has already been dealt with as it's the squad leader
        int unitIndex = 0;

        if(Game.CurrentSquadLeaderMode != SRRWGame.SquadLeaderMode.MapOnly)
        {
          // The first unit is the player leader OR the first party member
          Texture2D firstUnitColorPalette = Game.GetColorPaletteForUnit(squadUnits[0]);

          Configure(
            squad,
            squadUnits[0].UnitClassData.sprite,
            firstUnitColorPalette,
            largeMode,
            squadUnits[0].AlternativeMapAnimation
          );

          unitIndex = 1;
        }

        // ... all remaining party members have unit actors
        for(; unitIndex < squadUnits.Count; unitIndex++)
        {
          UnitMapActor unitActor = unitPool.Obtain<UnitMapActor>();
          Texture2D unitColorPalette = Game.GetColorPaletteForUnit(squadUnits[unitIndex]);

          unitActor.Configure(squadUnits[unitIndex].UnitClassData.sprite, unitColorPalette, largeMode);

          // A follower takes the old data at the same index as its squadUnits index. If the new
          // list is longer, it stacks on the last old follower; if there were no old followers, it
          // starts on this actor. Example: with two old followers, index 3 takes the second old
          // follower's spot.
          if(unitIndex < oldUnitLocalPositions.Count)
          {
            unitActor.Position = oldUnitLocalPositions[unitIndex];
            unitActor.Direction = oldUnitDirections[unitIndex]; 
          }
          else
          {
            if(oldUnitLocalPositions.Count > 0)
            {
              Vector3 lastPosition = oldUnitLocalPositions[oldUnitLocalPositions.Count - 1];
              unitActor.Position = lastPosition;

              float lastDirection = oldUnitDirections[oldUnitDirections.Count - 1];
              unitActor.Direction = lastDirection;
            }
            else
            {
              Vector3 squadPosition = Position;
              unitActor.Position = squadPosition;

              float squadDirection = Direction;
              unitActor.Direction = squadDirection;
            }
          }

          squadUnitActors.Add(unitActor);
        }
      }
    }

    public void ToggleVisible(bool toggle)
    {
      ToggleInteraction(toggle);

      gameObject.SetActive(toggle);
      
      foreach(UnitMapActor unitActor in squadUnitActors)
        unitActor.gameObject.SetActive(toggle);
    }

    public void ToggleInteraction(bool toggle)
    {
      // This switches the inherited capsule collider directly and does not change
      // IsColliderEnable.
      capsuleCollider.enabled = toggle;

      interactor.ToggleInteraction(toggle);
    }

    public void SetRigidbodyIsKinematic(bool isKinematic)
    {
      cachedRigidbody.isKinematic = isKinematic;
    }

    public void OnTaskRemoved(TaskMapActor taskMapActor)
    {
      interactor.OnTaskRemoved(taskMapActor);
    }

    public void OnEnemySquadUnloaded(SquadMapActor enemySquadActor)
    {
      interactor.OnEnemySquadUnloaded(enemySquadActor);
    }

    public void SnapSquadUnitsToLeader()
    {
      Vector3 squadPosition = Position;

      foreach(UnitMapActor unitActor in squadUnitActors)
      {
        // Each follower is pulled 75% of the way toward the link before it, and its new position
        // becomes the next link. Example: with the leader at x 0 and followers at 4 and 8, they
        // end at 1 and 1 + (8 - 1) * 0.25 = 2.75.
        unitActor.Position = squadPosition + (unitActor.Position - squadPosition) * 0.25f;

        squadPosition = unitActor.Position;
      }
    }

    public void UpdateMovement(Vector2 direction)
    {
      // Going from no input to input starts the acceleration clock. Going to no input starts the
      // deceleration clock and keeps the last direction. Input that only changes direction resets
      // neither.
      if(movementDirection == Vector2.zero && direction != Vector2.zero)
      {
        startMovingTime = Time.time;
        isAccelerating = true;
        isDecelerating = false;
      }
      else if(direction == Vector2.zero && movementDirection != Vector2.zero)
      {
        stopMovingTime = Time.time;
        isAccelerating = false;
        isDecelerating = true;
        decelerationDirection = movementDirection;
      }

      movementDirection = direction;

      // Facing follows horizontal input only, so purely vertical movement keeps the current
      // facing.
      if(movementDirection.x != 0)
        Direction = Mathf.Sign(movementDirection.x);
    }

    public void ShowMouseTargetPath(bool doShow, Vector3 target)
    {
      if(mousePath == null)
        return;

      mousePath.SetVisible(doShow);
      mousePath.SetTarget(target);
    }

    public void MatchHeightWithLeader()
    {
      foreach(UnitMapActor unitActor in squadUnitActors)
        unitActor.MatchHeightWithActor(this);
    }

    protected virtual void Awake()
    {
      // Clear any preconfigured units so they can be properly cached
      unitPool.Clear<UnitMapActor>();

      // The mouse path starts hidden until ShowMouseTargetPath shows it.
      if(mousePath != null)
        mousePath.SetVisible(false);
    }

    protected override void Update()
    {
      base.Update();

      if(autoMoving)
        // Keep the party following path movement ordered by the game
        UpdateSquadFollow();
    }

    protected void FixedUpdate()
    {
      Vector2 inputForce = Vector2.zero;
      // This local shadows the field, which is read through this.
      float movementInputForce = IsRunning ? runInputForce : this.movementInputForce;

      if(isAccelerating)
      {
        // Each curve is sampled at the seconds since its phase began. Acceleration lasts as long
        // as input continues, so the curve's value beyond its last key keeps setting the force.
        float accelerationFactor = accelerationCurve.Evaluate(Time.time - startMovingTime);

        inputForce = movementDirection * movementInputForce * MapActor.mapScaler.PhysicsScale * accelerationFactor;
      }
      else if(isDecelerating)
      {
        float decelerationFactor = decelerationCurve.Evaluate(Time.time - stopMovingTime);

        // After input stops, force keeps pushing along decelerationDirection, scaled by the
        // deceleration curve, until input resumes.
        inputForce = decelerationDirection * movementInputForce * MapActor.mapScaler.PhysicsScale * decelerationFactor;
      }
      else
        inputForce = movementDirection * movementInputForce * MapActor.mapScaler.PhysicsScale;

      // ForceMode.Acceleration applies the value regardless of the Rigidbody's mass.
      cachedRigidbody.AddForce(inputForce, ForceMode.Acceleration);

      if(!autoMoving)
        // Keep the party following player movement on the MAP
        UpdateSquadFollow();
    }

    private void UpdateSquadFollow()
    {
      // The chain reads positions already updated in this pass, so each follower reacts to its
      // leader's new position.
      if(squadUnitActors.Count > 0)
        UpdateFollow(squadUnitActors[0], Position);

      for(int i = 1; i < squadUnitActors.Count; i++)
        UpdateFollow(squadUnitActors[i], squadUnitActors[i-1].Position);
    }

    private void UpdateFollow(UnitMapActor unitActor, Vector3 position)
    {
      // In free look, followers stay where they are in the Idle state.
      if(IsFreeLookMode)
      {
        unitActor.State = UnitMapActor.AnimationState.Idle;

        return;
      }

      position += Vector3.up * FOLLOW_OFFSET_Y * MapActor.mapScaler.WorldScale;

      Vector3 d = position - unitActor.Position;
      float dMag = d.magnitude;

      float scaledDistance = FOLLOW_DISTANCE * MapActor.mapScaler.WorldScale;

      // A follower moves only when it is more than FOLLOW_ZERO beyond the follow distance, and
      // then it lands exactly at that distance. Example: with WorldScale 1 and a gap of 0.4, it
      // moves 0.25 along d and ends 0.15 away.
      if(dMag - scaledDistance > FOLLOW_ZERO)
      {
        unitActor.Direction = Mathf.Sign(d.x);
        unitActor.State = UnitMapActor.AnimationState.Moving;

        unitActor.Position += (d/dMag) * (dMag - scaledDistance);
      }
      else
      {
        unitActor.State = UnitMapActor.AnimationState.Idle;
      }
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();

      // base.OnDestroy raises OnInteractableDestroyed before the ghost sprite is destroyed.
      if(freeLookGhostSquad != null)
        Tools.SafeDestroy(freeLookGhostSquad);
    }
  }
}
