/*
 * Drives a map-editor unit sprite that is either pushed by physics input or tweened along a path,
 * and keeps its animation, facing, collider and nearest door in step. The input setters only store
 * directions. FixedUpdate turns those directions into rigidbody forces, and Update turns them into
 * the Idle or Moving state, advances frames and re-tilts the sprite. A state change picks an
 * animation from unitAsset, and SetAnimation rebuilds the anchor, pivot and capsule from that
 * animation's first frame. Position folds in the anchor offset, so callers work with the anchored
 * point while the transform holds the raw one.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using SuperTiled2Unity;

using Peltetix.SRRW.Data;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.Editor
{
   public class MapEditorUnitActor : MonoBehaviour
   {
      public enum AnimationState
      {
         Idle,
         Moving
      }

      [SerializeField]
      private Transform cameraTransform = null;
      [SerializeField]
      private GraphicsScaler mapScalar = null;
      [SerializeField]
      private Transform cachedTransform = null;
      [SerializeField]
      private Transform cachedSpriteTransform = null;
      [SerializeField]
      private SpriteRenderer cachedSpriteRenderer = null;
      [SerializeField]
      private Rigidbody cachedRigidbody = null;
      [SerializeField]
      private CapsuleCollider capsuleCollider = null;
      [SerializeField]
      private OverheadSorter overheadSorter = null;
      [SerializeField]
      private Transform pivot = null;
      [SerializeField]
      private float movementSpeed = 0.0f;
      [SerializeField]
      private float movementInputForce = 0.0f;
      [SerializeField]
      private float freeLookInputForce = 0.0f;
      [SerializeField]
      private UnitAsset unitAsset = null;
      private bool tilted = true;
      private SpriteAnimationAsset currentAnimation = null;
      private int currentAnimationFrameCount = 0;
      private float currentAnimationTime = 0.0f;
      /// <summary>
      /// World-space offset from the transform to the unit's anchored point. It is rebuilt whenever
      /// an animation is set. Position adds it and the Position setter subtracts it.
      /// </summary>
      private Vector3 anchor = Vector3.zero;
      private MaterialPropertyBlock materialPropertyBlock = null;
      private AnimationState state = AnimationState.Idle;
      private Vector2 movementDirection = Vector2.zero;
      private Vector2 freeLookDirection = Vector2.zero;
      /// <summary>
      /// True for the whole of MoveAlongPath, so Update keeps the Moving animation while no input
      /// is held.
      /// </summary>
      private bool autoMoving = false;
      private Vector3 pathMovementStart = Vector3.zero;
      private Vector3[] pathMovementPositions = null;
      /// <summary>
      /// Door triggers the unit currently overlaps. Because this is a set, entering the same door
      /// twice keeps only one entry.
      /// </summary>
      private HashSet<MapDoorCollider> doorColliders = new HashSet<MapDoorCollider>();

      public AnimationState State
      {
         get
         {
            return this.state;
         }

         set
         {
            // Only a real change refreshes the renderer, so Update can assign the state every
            // frame without restarting the animation at frame 0.
            if (this.state != value)
            {
               this.state = value;
               this.RefreshSpriteRenderer();
            }
         }
      }

      public Vector3 Position
      {
         get
         {
            return this.cachedTransform.position + this.anchor;
         }

         set
         {
            this.cachedTransform.position = value - this.anchor;
            this.UpdateSpriteTransform();
         }
      }

      public float Direction
      {
         get
         {
            return this.cachedSpriteRenderer.flipX ? 1.0f : -1.0f;
         }

         set
         {
            // A negative value flips the sprite and tints it black; zero or a positive value
            // unflips it and tints it white.
            this.cachedSpriteRenderer.flipX = value < 0.0f;
            this.cachedSpriteRenderer.color = this.cachedSpriteRenderer.flipX ? Color.black : Color.white;
         }
      }

      public Vector3 CurrentVelocity
      {
         get
         {
            return this.cachedRigidbody.velocity;
         }
      }

      public MapDoorCollider CurrentDoorCollider
      {
         get;
         private set;
      }

      public void UpdateMovement( Vector2 direction )
      {
         this.movementDirection = direction;
      }

      public void UpdateFreeLook( Vector2 direction )
      {
         this.freeLookDirection = direction;
      }

      public void Reload()
      {
         this.doorColliders.Clear();
         this.CurrentDoorCollider = null;
         this.gameObject.SetActive( true );
      }

      public void SetHeightForArea( MapArea area )
      {
         Vector3 position = this.cachedTransform.position;
         // Depth is the camera's z scaled by the area's height factor; for example, a camera at z
         // -10 with an areaHeight of 0.5 puts the unit at z -5.
         position.z = this.cameraTransform.position.z * area.areaHeight;
         this.cachedTransform.position = position;
      }

      /// <summary>
      /// Coroutine that tweens the transform through the points at a speed-based, linear rate and
      /// ends when the tween completes. The list must hold at least one point. It is changed in
      /// place, with the anchor removed from each entry so the tween targets transform positions.
      /// </summary>
      public IEnumerator MoveAlongPath( List<Vector3> positions, MapArea area )
      {
         this.autoMoving = true;
         this.pathMovementStart = this.Position;

         for (int i = 0, count = positions.Count; i < count; ++i)
         {
            positions[i] -= this.anchor;
         }

         // A first point within a squared distance of 0.1 of the start is dropped, since the unit
         // is already there.
         if (Vector3.SqrMagnitude( positions[0] - this.pathMovementStart ) < 0.1f)
         { 
            positions.RemoveAt( 0 );
         }

         this.pathMovementPositions = positions.ToArray();

         yield return this.cachedTransform.DOPath( this.pathMovementPositions, this.movementSpeed * this.mapScalar.PhysicsScale, PathType.Linear, PathMode.Ignore, 10, null )
            .OnWaypointChange( this.OnPathWaypointChange )
            .SetEase( Ease.Linear ).SetSpeedBased().WaitForCompletion();

         this.SetHeightForArea( area );

         this.autoMoving = false;
      }

      /// <summary>
      /// Faces the unit along the segment that ends at the given waypoint index, using the recorded
      /// start point for index 0. An index past the last point is ignored. A segment with no x
      /// change gets Mathf.Sign(0) = 1, which the Direction setter shows unflipped.
      /// </summary>
      private void OnPathWaypointChange( int index )
      {
         if (index < this.pathMovementPositions.Length)
         {
            Vector3 direction;

            if (index > 0)
            {
               direction = this.pathMovementPositions[index] - this.pathMovementPositions[index - 1];
            }

            else
            {
               direction = this.pathMovementPositions[index] - this.pathMovementStart;
            }

            this.Direction = Mathf.Sign( direction.x );
         }
      }

      /// <summary>
      /// A null animation is ignored. Otherwise, shadows, tilt and frame count come from the asset,
      /// time resets and frame 0 is shown. Position is read before the anchor changes and written
      /// back after, so the anchored point stays put and only the transform shifts. For a 32x48
      /// frame with anchor (0,-1), the local offset is (0,-24,0) before the parent's
      /// TransformVector scales it. If the first frame is null, the sorter and collider are turned
      /// off instead.
      /// </summary>
      private void SetAnimation( SpriteAnimationAsset spriteAnimation )
      {
         if (spriteAnimation == null)
            return;

         this.currentAnimation = spriteAnimation;
         this.cachedSpriteRenderer.shadowCastingMode = this.currentAnimation.castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
         this.cachedSpriteRenderer.receiveShadows = this.currentAnimation.receiveShadows;
         this.tilted = this.currentAnimation.tilted;
         this.currentAnimationFrameCount = this.currentAnimation.frames.Count;
         this.currentAnimationTime = 0.0f;
         this.cachedSpriteRenderer.sprite = this.currentAnimation.frames[0];

         if (this.cachedSpriteRenderer.sprite != null)
         {
            Rect spriteRect = this.cachedSpriteRenderer.sprite.rect;
            Vector3 position = this.Position;
            this.anchor = this.cachedTransform.parent.TransformVector( new Vector3(
               spriteRect.width * this.currentAnimation.anchor.x * 0.5f,
               spriteRect.height * this.currentAnimation.anchor.y * 0.5f, 0.0f ) );

            this.pivot.localPosition = new Vector3(
               spriteRect.width * this.currentAnimation.pivot.x * 0.5f,
               spriteRect.height * this.currentAnimation.pivot.y * 0.5f,
               0.0f );

            this.Position = position;
            this.overheadSorter.enabled = true;
            this.SetCollider( this.currentAnimation.frames[0].rect, this.currentAnimation.collision, this.currentAnimation.pivot );
         }
         
         else
         {
            this.overheadSorter.enabled = false;
            this.ClearCollider();
         }
      }

      private void UpdateAnimation( float deltaTime )
      {
         if (this.currentAnimation != null)
         {
            // The frame index is elapsed time times fps, wrapped by the frame count. With 10 fps,
            // 4 frames and 0.55 s this gives 5.5 % 4 = 1.5, so frame 1. A frame count forced to 1
            // always yields frame 0.
            int currentFrameIndex = (int) (this.currentAnimationTime * this.currentAnimation.fps % this.currentAnimationFrameCount);
            this.cachedSpriteRenderer.sprite = this.currentAnimation.frames[currentFrameIndex];
            this.overheadSorter.enabled = this.cachedSpriteRenderer.sprite != null;
            this.currentAnimationTime += deltaTime;
         }
         
         else
         {
            this.overheadSorter.enabled = false;
         }
      }

      private void RefreshSpriteRenderer()
      {
         if (this.unitAsset != null)
         {
            switch (this.state)
            {
               case AnimationState.Idle:
                  if (this.unitAsset.mapIdleSpriteAnimation != null)
                  { 
                     this.SetAnimation( this.unitAsset.mapIdleSpriteAnimation );
                  }
               
                  else
                  {
                     // With no idle animation, the travel animation is used and frozen on its
                     // first frame. The frame count is forced to 1 after SetAnimation has reset
                     // it.
                     this.SetAnimation( this.unitAsset.mapTravelSpriteAnimation );
                     this.currentAnimationFrameCount = 1;
                  }

                  break;

               case AnimationState.Moving:
                  this.SetAnimation( this.unitAsset.mapTravelSpriteAnimation );
                  break;
            }
         }
      }

      /// <summary>
      /// Sizes the capsule from the sprite rect, treating the collision rect's position and size as
      /// multiples of half the sprite's width and height. For a 32x32 sprite and a collision rect
      /// at (0, 0.5) sized (0.5, 1), the centre is (0, 8, 0) and the radius is min(8, 16) = 8. A
      /// zero collision rect falls back to a radius of 4 centred on the pivot.
      /// </summary>
      private void SetCollider( Rect spriteRect, Rect collisionRect, Vector2 pivot )
      {
         if (collisionRect != Rect.zero)
         {
            this.capsuleCollider.center = new Vector3(
               spriteRect.width * collisionRect.x * 0.5f,
               spriteRect.height * collisionRect.y * 0.5f,
               0.0f );
            
            this.capsuleCollider.radius = Mathf.Min( spriteRect.width * collisionRect.size.x * 0.5f, spriteRect.height * collisionRect.size.y * 0.5f );
         }
         
         else
         {
            this.capsuleCollider.center = new Vector3(
               spriteRect.width * pivot.x * 0.5f,
               spriteRect.height * pivot.y * 0.5f,
               0.0f );
            
            this.capsuleCollider.radius = 4.0f;
         }

         this.capsuleCollider.enabled = true;
      }

      private void ClearCollider()
      {
         this.capsuleCollider.enabled = false;
      }

      private void OnEnterDoor( MapDoorCollider doorCollider )
      {
         this.doorColliders.Add( doorCollider );
         this.RefreshDoorColliders();
      }

      private void OnExitDoor( MapDoorCollider doorCollider )
      {
         this.doorColliders.Remove( doorCollider );
         this.RefreshDoorColliders();
      }

      /// <summary>
      /// Picks the overlapped door nearest to the capsule centre in world space, by squared
      /// distance, and passes it to the map editor controller. When the set is empty it passes
      /// null. Entering and leaving both recompute from the whole set, so the choice can switch to
      /// another door that is still overlapped.
      /// </summary>
      private void RefreshDoorColliders()
      {
         float minDistance = float.MaxValue;
         MapDoorCollider doorCollider = null;
         Vector3 worldCapsuleCenter = this.capsuleCollider.transform.TransformPoint( this.capsuleCollider.center );

         foreach (MapDoorCollider collider in this.doorColliders)
         {
            float squaredMagnitude = (collider.ColliderPosition - worldCapsuleCenter).sqrMagnitude;
            if (squaredMagnitude < minDistance)
            {
               minDistance = squaredMagnitude;
               doorCollider = collider;
            }
         }

         this.CurrentDoorCollider = doorCollider;
         MapEditorController.Instance.ToggleDoorCollider( this.CurrentDoorCollider );
      }

      private void Start()
      {
         this.overheadSorter.Pivot = this.pivot;
         this.overheadSorter.enabled = this.cachedSpriteRenderer.sprite != null;

         if (this.materialPropertyBlock == null)
         {
            this.materialPropertyBlock = new MaterialPropertyBlock();
         }

         // The renderer's existing block is read first, so setting _IsFlippable keeps any other
         // per-renderer properties already on it.
         this.cachedSpriteRenderer.GetPropertyBlock( this.materialPropertyBlock );
         this.materialPropertyBlock.SetInt( "_IsFlippable", 1 );
         this.cachedSpriteRenderer.SetPropertyBlock( this.materialPropertyBlock );
         // The state starts as Idle and the State setter only refreshes on a change, so the first
         // animation has to be loaded explicitly here.
         this.RefreshSpriteRenderer();
      }

      private void Update()
      {
         if (this.movementDirection != Vector2.zero || this.freeLookDirection != Vector2.zero || this.autoMoving)
         { 
            this.State = AnimationState.Moving;
         }
         
         else
         { 
            this.State = AnimationState.Idle;
         }

         this.UpdateAnimation( Time.deltaTime );
         this.UpdateSpriteTransform();
      }

      /// <summary>
      /// Resets the sprite child to the unit's origin. For tilted animations it then rotates the
      /// child around the pivot, about the world x axis, by the camera's pitch. Resetting first
      /// keeps the rotations from piling up across frames.
      /// </summary>
      private void UpdateSpriteTransform()
      {
         this.cachedSpriteTransform.localPosition = Vector3.zero;
         this.cachedSpriteTransform.localRotation = Quaternion.identity;

         if (this.tilted)
         {
            this.cachedSpriteTransform.RotateAround( this.pivot.position, Vector3.right, this.cameraTransform.rotation.eulerAngles.x );
         }
      }

      /// <summary>
      /// Free look wins when both inputs are held. Free look makes the capsule a trigger so the
      /// unit passes through solid colliders, while normal movement makes it solid again. The 2D
      /// input becomes a force on x and y only, and Acceleration mode ignores mass. With no input
      /// nothing is applied, and the rigidbody keeps its velocity.
      /// </summary>
      private void FixedUpdate()
      {
         if (this.freeLookDirection != Vector2.zero)
         {  
            this.Direction = Mathf.Sign( this.freeLookDirection.x );
            this.capsuleCollider.isTrigger = true;
            this.cachedRigidbody.AddForce( this.freeLookDirection * this.freeLookInputForce * this.mapScalar.PhysicsScale, ForceMode.Acceleration );
         }
         
         else if (this.movementDirection != Vector2.zero)
         {
            this.Direction = Mathf.Sign( this.movementDirection.x );
            this.capsuleCollider.isTrigger = false;
            this.cachedRigidbody.AddForce( this.movementDirection * this.movementInputForce * this.mapScalar.PhysicsScale, ForceMode.Acceleration );
         }
      }
   }
}
