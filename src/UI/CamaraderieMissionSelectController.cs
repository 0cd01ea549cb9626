/*
 * Runs the camp scene shown at mission select. It spawns one unit actor for each living squad
 * member at six fixed camping slots, plus one for the squad leader, and it answers the
 * world-context queries that targeting and UI code ask of a scene. ConfigureUnitActors replaces
 * every actor. IsFinishedLoadingUnitActors reports when each actor has its UnitAsset, and
 * SetSceneForCamping sets up the level and poses the actors. The row and side queries give fixed
 * answers, and world positions come from the camping transforms.
 */
using Cinemachine;
using cakeslice;

using System.Collections.Generic;

using UnityEngine;

using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
	public class CamaraderieMissionSelectController : GameMonoBehaviour, IWorldContextController
	{
		[Header("Level")]
		[SerializeField]
		private LevelComposition level;

		[Header("Unit Actors")]
		[SerializeField]
		private UnitActor unitActorPrefab;
		[SerializeField]
		private List<Transform> campingPositions;
		[SerializeField]
		private Transform squadLeaderPosition;
		[SerializeField]
		private SpriteSorter unitActorSorter;
		[SerializeField]
		private OutlineEffect outlineEffect;

		[Header("Targeting")]
		[SerializeField]
		private Camera unitActorUICamera;
		[SerializeField]
		private WorldPositionTargetingController targetingController;

		/// <summary>
		/// Two indexes to the same actors, one by unit and one by unit ID; they are cleared and
		/// filled together.
		/// </summary>
		private Dictionary<Unit, UnitActor> unitActors = new Dictionary<Unit, UnitActor>();
		private Dictionary<string, UnitActor> unitActorsByID = new Dictionary<string, UnitActor>();

		public Squad Squad { get; private set; }

		public LevelComposition LevelComposition => level;
		public OutlineEffect OutlineEffect => outlineEffect;
		public WorldPositionTargetingController TargetingController => targetingController;
		public Camera UnitActorUICamera => unitActorUICamera;

		private void Awake()
		{
			// Both calls are skipped when no targeting controller is assigned; lines are drawn
			// with the unit-actor UI camera.
			targetingController?.Init();
			targetingController?.SetLineDrawingCamera(unitActorUICamera);
		}

		public void ConfigureUnitActors(Squad squad)
		{
			if ( squad == null )
			{
				return;
			}

			// The slot mapping below needs exactly six transforms: 0 to 2 for front top, middle
			// and bottom, and 3 to 5 for back top, middle and bottom.
			if (campingPositions.Count != 6)
			{
				Debug.LogError("Must specify exactly 6 camping positions for mission select.");
				return;
			}

			Squad = squad;

			// Old actors are destroyed before the maps are cleared, so repeated calls don't leave
			// earlier actors in the scene.
			foreach (UnitActor actor in unitActors.Values)
			{
				Destroy(actor.gameObject);
			}

			unitActors.Clear();
			unitActorsByID.Clear();

			// A unit that is null or has no health left gets no actor, and its camping slot stays
			// empty.
			if (squad.FrontTopUnit   != null && squad.FrontTopUnit.CurrentHealth    > 0f) AddUnitActor(squad.FrontTopUnit,    campingPositions[ 0 ]);
			if (squad.FrontMiddleUnit != null && squad.FrontMiddleUnit.CurrentHealth > 0f) AddUnitActor(squad.FrontMiddleUnit, campingPositions[ 1 ]);
			if (squad.FrontBottomUnit != null && squad.FrontBottomUnit.CurrentHealth > 0f) AddUnitActor(squad.FrontBottomUnit, campingPositions[ 2 ]);
			if (squad.BackTopUnit    != null && squad.BackTopUnit.CurrentHealth      > 0f) AddUnitActor(squad.BackTopUnit,     campingPositions[ 3 ]);
			if (squad.BackMiddleUnit   != null && squad.BackMiddleUnit.CurrentHealth    > 0f) AddUnitActor(squad.BackMiddleUnit,  campingPositions[ 4 ]);
			if (squad.BackBottomUnit    != null && squad.BackBottomUnit.CurrentHealth     > 0f) AddUnitActor(squad.BackBottomUnit,   campingPositions[ 5 ]);

			// The squad leader is added with no null or health check, at its own position rather
			// than a camping slot.
			AddUnitActor(Game.SquadLeaderUnit, squadLeaderPosition);
		}

		public bool IsFinishedLoadingUnitActors()
		{
			foreach (UnitActor actor in unitActors.Values)
			{
				// An actor without a UnitAsset is still loading; with no actors at all this
				// returns true.
				if ( actor.UnitAsset == null )
				{
					return false;
				}
			}
			return true;
		}

		public void SetSceneForCamping()
		{
			level.SetupForCamping();
			if (unitActors != null)
			{
				foreach (UnitActor actor in unitActors.Values)
				{
					actor.GoToCampingIdleState(true);
					// Rotation is reset and the UI subcomponents are laid out again after the idle
					// state is entered, before the actor is made visible.
					actor.CachedTransform.localRotation = Quaternion.identity;
					actor.UI.UpdateSubcomponentTransforms();
					actor.Visible = true;
				}
			}
		}

		/// <summary>
		/// Fixed answers for the camp: every position counts as a front-row player position, and
		/// none as enemy or back row.
		/// </summary>
		public bool IsPlayerPosition(Position position)
		{
			return true;
		}

		public bool IsEnemyPosition(Position position)
		{
			return false;
		}

		public bool ArePositionsFrontAndBackToEachOther(Position position1, Position position2)
		{
			return true;
		}

		public bool IsPositionFrontRow(Position position)
		{
			return true;
		}

		public bool IsPositionBackRow(Position position)
		{
			return false;
		}

		public bool ArePositionsSameRow(Position position1, Position position2)
		{
			return true;
		}

		/// <summary>
		/// Lookup by position is not supported here and always gives null.
		/// </summary>
		public UnitActor GetUnitActor(Position position, PositionContext context)
		{
			return null;
		}

		public UnitActor GetUnitActor(string unitID, bool includeDeadActors = false)
		{
			// Unknown IDs return null.
			if ( unitActorsByID.ContainsKey(unitID) )
			{
				return unitActorsByID[unitID];
			}
			return null;
		}

		public Vector3 GetWorldPosition(PositionContext context, Position position)
		{
			// Positions ordered after B3 return zero; the rest are cast to an int and used as an
			// index into campingPositions.
			if ( position > Position.B3 )
			{
				return Vector3.zero;
			}

			return campingPositions[ (int)position ].position;
		}

		public Vector3 GetWorldPosition(PositionContext context, Unit unit)
		{
			// Only units that have an actor are looked up; the squad leader has an actor but no
			// squad slot here, so it falls through to zero unless it also fills a slot.
			if ( Squad != null && unit != null && unitActors.ContainsKey(unit) )
			{
				if ( Squad.FrontTopUnit    == unit ) return GetWorldPosition(PositionContext.Camping, Position.A1);
				if ( Squad.FrontMiddleUnit == unit ) return GetWorldPosition(PositionContext.Camping, Position.A2);
				if ( Squad.FrontBottomUnit == unit ) return GetWorldPosition(PositionContext.Camping, Position.A3);
				if ( Squad.BackTopUnit     == unit ) return GetWorldPosition(PositionContext.Camping, Position.B1);
				if ( Squad.BackMiddleUnit  == unit ) return GetWorldPosition(PositionContext.Camping, Position.B2);
				if ( Squad.BackBottomUnit  == unit ) return GetWorldPosition(PositionContext.Camping, Position.B3);
			}
			return Vector3.zero;
		}

		private void AddUnitActor(Unit unit, Transform parentTransform)
		{
			// The actor is parented to the slot transform, so it takes that slot's place; its
			// color ramp comes from the game's palette for the unit.
			UnitActor actor = Instantiate(unitActorPrefab, parentTransform);
			Texture2D colorRamp = Game.GetColorPaletteForUnit(unit);
			actor.Configure(unit.UnitClassData, unitActorSorter, unit.ID, colorRamp, true);
			unitActors[ unit ] = actor;
			unitActorsByID[ unit.ID ] = actor;
		}
	}
}
