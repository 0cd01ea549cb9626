/*
 * Models a squad of up to six units in a fixed two-row formation, together with its movement and
 * behaviour on a mission map, its squad traits and, for enemy squads, its link to an adversary.
 * Units live in a six-slot array: indices 0–2 are the front row and 3–5 the back row, each ordered
 * top, middle, bottom. Queries walk that array in index order and skip empty slots. On the map,
 * CalculateBehaviourForDuration picks how many hours to advance next and
 * PerformBehaviourForDuration spends them, walking SquadMapTravelPath steps that externally
 * assigned callbacks compute; a shallow clone runs the same pair to predict when the squad would
 * engage the player. ConnectToGame subscribes to game, player-squad, mission-clock and adversary
 * events, which add traits and elapse their lifetimes by hours on every squad and by combats and
 * missions on the player squad only.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;

namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// Game element for one squad. It also acts as its own ITargetingLogicSource, so targeting
    /// logic can start from the squad's current area.
    /// </summary>
    public class Squad : GameElement, ITargetingLogicSource
    {
        /// <summary>
        /// Number of formation slots, used as the bound of the slot loops. The units array is
        /// allocated separately with the literal size 6, so the two must change together.
        /// </summary>
        public const int MAX_SQUAD_SIZE = 6;

        /// <summary>
        /// Builds a squad from data. A player squad gets squadData.id followed by "_" and a new
        /// GUID as its element ID, so several player squads made from one SquadData get distinct
        /// IDs; an enemy squad reuses squadData.id unchanged. For example, id "scouts" becomes
        /// "scouts_" plus a GUID for the player.
        /// </summary>
        public Squad(IGameContext context, SquadData squadData, bool isPlayerSquad, List<UnitData> selectedUnits = null)
                : this(context, squadData, squadData.id + (isPlayerSquad == true ? "_" + Guid.NewGuid().ToString() : ""), isPlayerSquad, selectedUnits) { }

        /// <summary>
        /// Builds an enemy squad from the data's slot definitions under an ID the caller chooses.
        /// </summary>
        public Squad(IGameContext context, SquadData squadData, string squadID)
                : this(context, squadData, squadID, false, null) { }

        /// <summary>
        /// Builds an enemy squad around an adversary, and the order of steps matters. squadData and
        /// adversary are set before GenerateAdversarySquadUnits reads them. InitializeSquad, which
        /// creates squadTraits and (unless dontConnectToGame) subscribes to game and adversary
        /// events, runs before any trait is added. SelectLeader runs once the units exist.
        /// </summary>
        public Squad(IGameContext context, Adversary.Adversary adversary, SquadData squadData, int tier, string squadID, bool dontConnectToGame)
                : base(context, squadID)
        {
            this.squadData = squadData;
            isPlayerSquad = false;
            this.adversary = adversary;
            this.tier = tier;

            GenerateAdversarySquadUnits();
            removedUnits = new GameElementCollection<Unit>();

            InitializeSquad(squadData, dontConnectToGame);
            SelectLeader();
            // GenerateAdversarySquadUnits sets adversaryUnit only when a slot's unit id equals the
            // adversary's data id. Otherwise the leader that SelectLeader picked (from leaderID or
            // from slot order) becomes the adversary's unit.
            if (adversaryUnit == null)
            {
                adversaryUnit = leader;
            }

            // Starting squad traits go through AddSquadTrait, so a non-stackable repeat is
            // refreshed rather than duplicated.
            foreach (string traitID in adversary.AdversaryData.initialSquadTraits)
            {
                AddSquadTrait(traitID);
            }

            // All progression unit traits are added to the leader inside one
            // BeginChanges/FinishChanges(false) bracket. They reuse the handler that reacts to
            // later progression events.
            Leader.BeginChanges();
            foreach (string traitID in adversary.GetProgressionUnitTraits())
            {
                OnNewProgressionUnitTrait(traitID);
            }
            Leader.FinishChanges(false);

            // Progression squad traits and badges already earned are replayed through the event
            // handlers, so a new squad starts with the traits those events would have given it.
            foreach (string traitID in adversary.GetProgressionSquadTraits())
            {
                OnNewProgressionSquadTrait(traitID);
            }

            foreach (AdversaryBadgeData badge in adversary.Badges)
            {
                OnBadgeAdded(badge);
            }
        }

        /// <summary>
        /// Shared constructor for squads built from data. With selectedUnits, each non-null entry
        /// becomes a unit placed by AddUnitToPreferredPosition, and any entry that finds no free
        /// slot is dropped. Without selectedUnits, each slot is generated from its A1–B3 data, and
        /// a null result leaves that slot empty.
        /// </summary>
        private Squad(IGameContext context, SquadData squadData, string squadID, bool isPlayerSquad, List<UnitData> selectedUnits)
                : base(context, squadID)
        {
            this.squadData = squadData;
            this.isPlayerSquad = isPlayerSquad;

            if (selectedUnits != null)
            {
                foreach (UnitData unitData in selectedUnits)
                {
                    if (unitData != null)
                    {
                        Unit unit = Game.GenerateUnit(unitData, isPlayerSquad);
                        AddUnitToPreferredPosition(unit);
                    }
                }
            }
            else
            {
                // Slot indices follow the row layout: A1–A3 fill slots 0–2 (front top, middle,
                // bottom) and B1–B3 fill slots 3–5 (back row).
                units[0] = Game.GenerateUnit(squadData.A1Tags, squadData.A1, squadData.A1LevelMin, squadData.A1LevelMax, isPlayerSquad);
                if (units[0] != null) { units[0].Squad = this; }
                units[1] = Game.GenerateUnit(squadData.A2Tags, squadData.A2, squadData.A2LevelMin, squadData.A2LevelMax, isPlayerSquad);
                if (units[1] != null) { units[1].Squad = this; }
                units[2] = Game.GenerateUnit(squadData.A3Tags, squadData.A3, squadData.A3LevelMin, squadData.A3LevelMax, isPlayerSquad);
                if (units[2] != null) { units[2].Squad = this; }
                units[3] = Game.GenerateUnit(squadData.B1Tags, squadData.B1, squadData.B1LevelMin, squadData.B1LevelMax, isPlayerSquad);
                if (units[3] != null) { units[3].Squad = this; }
                units[4] = Game.GenerateUnit(squadData.B2Tags, squadData.B2, squadData.B2LevelMin, squadData.B2LevelMax, isPlayerSquad);
                if (units[4] != null) { units[4].Squad = this; }
                units[5] = Game.GenerateUnit(squadData.B3Tags, squadData.B3, squadData.B3LevelMin, squadData.B3LevelMax, isPlayerSquad);
                if (units[5] != null) { units[5].Squad = this; }
            }

            // removedUnits and InitializeSquad come after unit creation because InitializeSquad's
            // LoadData writes each slot's default combat action onto units that are already
            // placed.
            removedUnits = new GameElementCollection<Unit>();

            InitializeSquad(squadData, false);
            SelectLeader();
        }

        /// <summary>
        /// Empty constructor. Every field keeps its initializer value (units is a fresh six-slot
        /// array, collections are null) until Load assigns them.
        /// </summary>
        public Squad(IGameContext context) : base(context)
        {
            // Do nothing
        }

        /// <summary>
        /// Rebuilds the squad from a SquadSave. A null squadData stops the load early, which leaves
        /// everything else at defaults and the squad unconnected. Units are loaded before LoadData
        /// because LoadData assigns each slot's default combat action, and type and intro text are
        /// derived from squad data rather than read from the save. Trait totals are not saved, so
        /// RefreshSquadTraits recomputes them. ConnectToGame runs last, so the loaded adversary
        /// gets its event hooks.
        /// </summary>
        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);

            // The save is cast with as, so it must be a SquadSave; any other save leaves squadSave
            // null.
            SRRWGameSave.SquadSave squadSave = save as SRRWGameSave.SquadSave;

            squadData = squadSave.LoadSquadData();
            if (squadData == null) { return; }

            isPlayerSquad = squadSave.LoadIsPlayerSquad();

            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                units[c] = squadSave.LoadUnit(c);
            }

            LoadData();

            suppressMapIntro = squadSave.LoadSuppressMapIntro();
            newHires = squadSave.LoadNewHires();
            removedUnits = squadSave.LoadRemovedUnits();

            // The position fields are restored as saved, so the squad resumes where it was and no
            // arrival, door or task events are raised.
            currentMap = squadSave.LoadCurrentMap();
            currentArea = squadSave.LoadCurrentArea();
            currentSquad = squadSave.LoadCurrentSquad();
            currentDoor = squadSave.LoadCurrentDoor();
            currentTask = squadSave.LoadCurrentTask();
            engagedPlayer = squadSave.LoadEngagedPlayer();

            // The behaviour field is assigned directly, which skips the property setter; that
            // setter would reset currentElapsedTime and fire change events.
            currentMapSquadBehaviour = squadSave.LoadCurrentMapSquadBehaviour();
            currentElapsedTime = squadSave.LoadCurrentElapsedTime();
            currentPatrolMovement = squadSave.LoadCurrentPatrolMovement();
            squadTraits = squadSave.LoadSquadTraits();

            adversary = squadSave.LoadAdversary();
            tier = squadSave.LoadTier();
            adversaryUnit = squadSave.LoadAdversaryUnit();
            enabledManeuvers = squadSave.LoadEnabledManeuvers();
            leader = squadSave.LoadLeader();

            // Save always writes true for this flag. When a save reads false and has an adversary
            // but no adversary unit, the leader becomes the adversary unit, which is the same
            // fallback the adversary constructor uses.
            legacyAdversaryUnitSaveFix = squadSave.LoadLegacyAdversaryUnitSaveFix();
            if (legacyAdversaryUnitSaveFix == false && adversary != null && adversaryUnit == null)
            {
                adversaryUnit = leader;
            }

            RefreshSquadTraits();

            ConnectToGame(Game);
        }

        /// <summary>
        /// Writes the fields that Load reads. Derived values (type, intro text, camaraderie and
        /// focus totals) are left out because Load recomputes them.
        /// </summary>
        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);

            SRRWGameSave.SquadSave squadSave = save as SRRWGameSave.SquadSave;

            squadSave.SaveSquadData(squadData);

            squadSave.SaveIsPlayerSquad(isPlayerSquad);

            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                squadSave.SaveUnit(c, units[c]);
            }

            squadSave.SaveSuppressMapIntro(suppressMapIntro);
            squadSave.SaveNewHires(newHires);
            squadSave.SaveRemovedUnits(removedUnits);

            squadSave.SaveCurrentMap(currentMap);
            squadSave.SaveCurrentArea(currentArea);
            squadSave.SaveCurrentSquad(currentSquad);
            squadSave.SaveCurrentDoor(currentDoor);
            squadSave.SaveCurrentTask(currentTask);
            squadSave.SaveEngagedPlayer(engagedPlayer);

            squadSave.SaveCurrentMapSquadBehaviour(currentMapSquadBehaviour);
            squadSave.SaveCurrentElapsedTime(currentElapsedTime);
            squadSave.SaveCurrentPatrolMovement(currentPatrolMovement);
            squadSave.SaveSquadTraits(squadTraits);

            squadSave.SaveAdversary(adversary);
            squadSave.SaveTier(tier);
            squadSave.SaveAdversaryUnit(adversaryUnit);
            squadSave.SaveEnabledManeuvers(enabledManeuvers);
            squadSave.SaveLeader(leader);
            // Always written as true, so Load skips the leader fallback for saves made here.
            squadSave.SaveLegacyAdversaryUnitSaveFix(true);
        }

        public SquadData SquadData { get { return squadData; } }
        /// <summary>
        /// Name and Description pass the data's keys through Game.GetSquadString rather than
        /// returning them raw.
        /// </summary>
        public string Name { get { return Game.GetSquadString(squadData.name); } }
        public string Description { get { return Game.GetSquadString(squadData.description); } }
        public bool IsPlayerSquad { get { return isPlayerSquad; } }

        public SquadType Type { get { return type; } }
        public Unit Leader { get { return leader; } }
        /// <summary>
        /// Looks up the current behaviour's engageLabel as a squad-string key. When that label is
        /// null or empty, it falls back to the UI string mapSquadPanelButtonTitle. A current
        /// behaviour must be set.
        /// </summary>
        public string EngageLabel
        {
            get
            {
                if (string.IsNullOrEmpty(currentMapSquadBehaviour.engageLabel))
                {
                    return Game.GetUIString("mapSquadPanelButtonTitle");
                }
                else
                {
                    return Game.GetSquadString(currentMapSquadBehaviour.engageLabel);
                }
            }
        }

        public string IntroText { get { return introText; } }

        public bool SuppressMapIntro
        {
            get
            {
                return suppressMapIntro;
            }
            set
            {
                suppressMapIntro = value;
            }
        }

        public IAdversary Adversary { get { return adversary; } }
        public int Tier { get { return tier; } }

        /// <summary>
        /// Logs an error but still returns null when an adversary is set and adversaryUnit is not,
        /// so callers must handle null.
        /// </summary>
        public Unit AdversaryUnit
        {
            get
            {
                if (adversary != null && adversaryUnit == null)
                {
                    Debug.LogErrorFormat("The squad {0} does not have adversary {1}.", squadData.id, adversary.AdversaryData.id);
                }

                return adversaryUnit;
            }
        }

        /// <summary>
        /// Takes the rank from the game's AdversaryHierarchy for squads that have an adversary;
        /// returns null otherwise.
        /// </summary>
        public IAdversaryHierarchyRank AdversaryRank
        {
            get
            {
                if (adversary != null)
                {
                    return (Game.AdversaryHierarchy as AdversaryHierarchy).GetRankForAdversary(adversary);
                }

                return null;
            }
        }

        public bool EnabledManeuvers
        {
            get
            {
                return enabledManeuvers;
            }
            set
            {
                enabledManeuvers = value;
            }
        }

        /// <summary>
        /// Slot accessors: indices 0–2 are the front row and 3–5 the back row, each ordered top,
        /// middle, bottom.
        /// </summary>
        public Unit FrontTopUnit { get { return units[0]; } }
        public Unit FrontMiddleUnit { get { return units[1]; } }
        public Unit FrontBottomUnit { get { return units[2]; } }
        public Unit BackTopUnit { get { return units[3]; } }
        public Unit BackMiddleUnit { get { return units[4]; } }
        public Unit BackBottomUnit { get { return units[5]; } }
        /// <summary>
        /// Read-only view of the units removed by KillUnit or RetreatUnit; FindRemovedAdversary
        /// searches it.
        /// </summary>
        public GameElementCollection<Unit>.ReadOnlyCollection RemovedUnits { get { return removedUnits.ReadOnly; } }

        /// <summary>
        /// Fills a list the caller supplies, so one list can be reused across calls. It creates the
        /// list if null, always clears it, then adds occupied slots in index order. With
        /// includeDeadUnits false, units at 0 health or below are skipped.
        /// </summary>
        public void GetListOfUnits(ref List<Unit> unitList, bool includeDeadUnits = true)
        {
            if (unitList == null)
            {
                unitList = new List<Unit>();
            }
            unitList.Clear();

            for (int c = 0, cn = units.Length; c < cn; ++c)
            {
                if (units[c] != null)
                {
                    if (includeDeadUnits == true || units[c].CurrentHealth > 0.0f)
                    {
                        unitList.Add(units[c]);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the whole roster. Every current unit is first detached (its Squad set to null),
        /// then each non-null UnitData is generated with the player flag true and placed by
        /// preferred position. Units beyond the free space are dropped without notice, and
        /// OnUnitsSet fires once at the end.
        /// </summary>
        public void SetUnits(List<UnitData> selectedUnits)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null)
                {
                    units[c].Squad = null;
                    units[c] = null;
                }
            }

            foreach (UnitData unitData in selectedUnits)
            {
                if (unitData != null)
                {
                    Unit unit = Game.GenerateUnit(unitData, true);
                    AddUnitToPreferredPosition(unit);
                }
            }

            OnUnitsSet();
        }

        /// <summary>
        /// Places a unit and sets its Squad back-reference. Each entry of the class's
        /// summonPositionsList is cast to int and used as a slot index, and the first empty one
        /// wins; if all listed slots are taken, the lowest empty index wins. For example, with
        /// slots 0 and 1 filled and every listed position occupied, the unit lands in slot 2.
        /// Returns false and leaves the unit unplaced when all six slots are full.
        /// </summary>
        public bool AddUnitToPreferredPosition(Unit unit)
        {
            foreach (Combat.Position position in unit.UnitClassData.summonPositionsList)
            {
                int pos = (int)position;
                if (units[pos] == null)
                {
                    units[pos] = unit;
                    units[pos].Squad = this;
                    return true;
                }
            }

            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] == null)
                {
                    units[c] = unit;
                    units[c].Squad = this;
                    return true;
                }
            }

            // No space, spinscape!
            return false;
        }

        /// <summary>
        /// If adversary was cleared, it is recovered from the first removed unit that carries one
        /// and stored back into the field before ClearCurrentSquad is called on it. If none is
        /// found, nothing happens.
        /// </summary>
        public void ClearCurrentAdversarySquad()
        {
            if (adversary == null)
            {
                adversary = FindRemovedAdversary();
            }

            if (adversary != null)
            {
                adversary.ClearCurrentSquad();
            }
        }

        /// <summary>
        /// Recovers the adversary the same way as ClearCurrentAdversarySquad.
        /// GenerateAdversarySquadUnits always replaces the slot that matches the adversary's id,
        /// but it refills the other slots only where they are empty.
        /// </summary>
        public void RegenerateAdversarySquadUnits()
        {
            if (adversary == null)
            {
                adversary = FindRemovedAdversary();
            }

            if (adversary != null)
            {
                GenerateAdversarySquadUnits();
            }
        }

        /// <summary>
        /// Returns the adversary of the first removed unit that has one, cast to the concrete
        /// Adversary type. Returns null if no removed unit has one or if the cast fails.
        /// </summary>
        private Adversary.Adversary FindRemovedAdversary()
        {
            foreach (Unit unit in removedUnits)
            {
                if (unit.Adversary != null)
                {
                    return unit.Adversary as Adversary.Adversary;
                }
            }

            return null;
        }

        /// <summary>
        /// Generates enemy units, placing the adversary first. The four arrays are parallel and
        /// indexed by slot (A1–A3, then B1–B3), so index c always refers to the same slot's tags,
        /// id and level range.
        /// </summary>
        private void GenerateAdversarySquadUnits()
        {
            string[][] tags =
            {
                squadData.A1Tags, squadData.A2Tags, squadData.A3Tags,
                squadData.B1Tags, squadData.B2Tags, squadData.B3Tags,
            };
            string[] ids =
            {
                squadData.A1, squadData.A2, squadData.A3,
                squadData.B1, squadData.B2, squadData.B3
            };
            int[] levelMax =
            {
                squadData.A1LevelMax, squadData.A2LevelMax, squadData.A3LevelMax,
                squadData.B1LevelMax, squadData.B2LevelMax, squadData.B3LevelMax,
            };
            int[] levelMin =
            {
                squadData.A1LevelMin, squadData.A2LevelMin, squadData.A3LevelMin,
                squadData.B1LevelMin, squadData.B2LevelMin, squadData.B3LevelMin,
            };

            // Only the first slot whose unit id equals the adversary's data id receives the
            // adversary's unit and becomes adversaryUnit. Any later matching slot is generated as
            // an ordinary unit in the next loop.
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (ids[c] == adversary.AdversaryData.id)
                {
                    units[c] = Game.GenerateUnit(adversary, levelMin[c], levelMax[c]);
                    units[c].Squad = this;
                    adversaryUnit = units[c];
                    break;
                }
            }

            // Fills each remaining empty slot from its data. A null result leaves the slot empty,
            // and slots that already hold a unit are kept.
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] == null)
                {
                    units[c] = Game.GenerateUnit(tags[c], ids[c], levelMin[c], levelMax[c], false);
                    if (units[c] != null)
                    {
                        units[c].Squad = this;
                    }
                }
            }
        }

        public GameElementCollection<Unit>.ReadOnlyCollection PendingNewHires { get { return newHires.ReadOnly; } }

        /// <summary>
        /// True only when all six slots hold a unit, whether dead or alive.
        /// </summary>
        public bool IsSquadFull
        {
            get
            {
                return FrontTopUnit != null &&
                    FrontMiddleUnit != null &&
                    FrontBottomUnit != null &&
                    BackTopUnit != null &&
                    BackMiddleUnit != null &&
                    BackBottomUnit != null;
            }
        }

        /// <summary>
        /// Whether the squad has any living unit
        /// </summary>
        public bool IsSquadAlive
        {
            // A unit at exactly 0 health counts as dead, and a squad with no units is not alive.
            get
            {
                return (FrontTopUnit != null && FrontTopUnit.CurrentHealth > 0.0f) ||
                    (FrontMiddleUnit != null && FrontMiddleUnit.CurrentHealth > 0.0f) ||
                    (FrontBottomUnit != null && FrontBottomUnit.CurrentHealth > 0.0f) ||
                    (BackTopUnit != null && BackTopUnit.CurrentHealth > 0.0f) ||
                    (BackMiddleUnit != null && BackMiddleUnit.CurrentHealth > 0.0f) ||
                    (BackBottomUnit != null && BackBottomUnit.CurrentHealth > 0.0f);
            }
        }

        public Map CurrentMap { get { return currentMap; } }
        public Map.MapArea CurrentArea { get { return currentArea; } }
        public Map.MapDoor CurrentDoor { get { return currentDoor; } }
        public Map.MapTask CurrentTask { get { return currentTask; } }
        public bool EngagedPlayer { get { return engagedPlayer; } }

        /// <summary>
        /// Camaraderie and focus values are totals that RefreshSquadTraits rebuilds from the game
        /// rules' base values plus the modifiers of every squad trait.
        /// </summary>
        public GameElementCollection<SquadTrait>.ReadOnlyCollection SquadTraits { get { return squadTraits.ReadOnly; } }
        public int CamaraderiePoints { get { return camaraderiePoints; } }
        public int InitialSquadFocus { get { return initialSquadFocus; } }
        public int SquadFocusLimit { get { return squadFocusLimit; } }

        /// <summary>
        /// Assigning a different instance resets currentElapsedTime and raises
        /// OnMapSquadBehaviourChanged. Then, if a player squad exists and the new behaviour's
        /// change condition already holds for the player's area, it moves on at once through
        /// GoToNextBehaviour. Because GoToNextBehaviour assigns this property again, one assignment
        /// can step through several follow-up behaviours in a row. Assigning the same instance does
        /// nothing.
        /// </summary>
        public MapSquadBehaviourData CurrentMapSquadBehaviour
        {
            get { return currentMapSquadBehaviour; }
            set
            {
                if (currentMapSquadBehaviour != value)
                {
                    currentMapSquadBehaviour = value;
                    currentElapsedTime = 0;
                    OnMapSquadBehaviourChanged(this, currentMapSquadBehaviour);
                    if (Game.PlayerSquad != null)
                    {
                        if (CheckForBehaviourChange(Game.PlayerSquad.CurrentArea))
                        {
                            GoToNextBehaviour();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the current behaviour asks to change once the player is on the same map
        /// (changeBehaviourInPlayerZone) or in the same area (changeBehaviourInPlayerArea). A null
        /// player area never triggers a change.
        /// </summary>
        private bool CheckForBehaviourChange(Map.MapArea playerArea)
        {
            if (playerArea == null)
            {
                return false;
            }

            if (CurrentMapSquadBehaviour.changeBehaviourInPlayerZone &&
                currentMap == playerArea.Map)
            {
                return true;
            }

            if (CurrentMapSquadBehaviour.changeBehaviourInPlayerArea &&
                currentArea == playerArea)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shortens a travel path when the squad shares a map with the player. With the zone flag,
        /// the path is recomputed from here to the area behind the first door crossing. With the
        /// area flag, it is recomputed to the first door crossing that leads into the player's
        /// area. In every other case, including a different map, a null player area or no matching
        /// crossing, the path is returned unchanged.
        /// </summary>
        private SquadMapTravelPath CheckForPathRecalculationDueToBehaviourChange(SquadMapTravelPath path, Map.MapArea playerArea)
        {
            if (playerArea == null)
            {
                return path;
            }

            if (currentMap == playerArea.Map)
            {
                if (CurrentMapSquadBehaviour.changeBehaviourInPlayerZone)
                {
                    foreach (SquadMapMovement movement in path)
                    {
                        if (movement.Type == SquadMapMovement.MovementType.TravelThroughDoor)
                        {
                            path = CalculatePathToAreaCallback(this, movement.DestinationDoor.MapArea);
                            break;
                        }
                    }
                }
                else if (CurrentMapSquadBehaviour.changeBehaviourInPlayerArea)
                {
                    foreach (SquadMapMovement movement in path)
                    {
                        if (movement.Type == SquadMapMovement.MovementType.TravelThroughDoor &&
                            movement.DestinationDoor.MapArea == playerArea)
                        {
                            path = CalculatePathToAreaCallback(this, movement.DestinationDoor.MapArea);
                            break;
                        }
                    }
                }
            }

            return path;
        }

        /// <summary>
        /// A behaviour counts as moving to a task if it names one directly or refers to targeting
        /// logic the game knows.
        /// </summary>
        private bool IsMoveToTaskBehaviour(MapSquadBehaviourData mapSquadBehaviour)
        {
            return string.IsNullOrEmpty(mapSquadBehaviour.moveToTask) == false ||
                Game.HasTargetingLogicData(mapSquadBehaviour.moveToTaskTargetingLogic);
        }

        /// <summary>
        /// Used when no task is named. It needs a current area and known targeting logic: it passes
        /// this squad's area and the logic's minimumProximity and maximumProximity to the mission's
        /// FindAreasCallback, gathers every task in those areas that matches the logic, and returns
        /// one picked by RandomElement. Returns null when there is no current area, the logic is
        /// unknown or no task matches.
        /// </summary>
        private Map.MapTask FindTargetMoveToTask(MapSquadBehaviourData mapSquadBehaviour)
        {
            if (CurrentArea != null &&
                Game.HasTargetingLogicData(mapSquadBehaviour.moveToTaskTargetingLogic))
            {
                TargetingLogicData targetingLogicData = Game.GetTargetingLogicData(mapSquadBehaviour.moveToTaskTargetingLogic);
                Map.MapArea sourceArea = ((ITargetingLogicSource)this).GetArea();

                List<Map.MapArea> filteredAreas = Game.ActiveMission.FindAreasCallback(
                    sourceArea, targetingLogicData.minimumProximity, targetingLogicData.maximumProximity);

                List<Map.MapTask> tasks = new List<Map.MapTask>();
                foreach (Map.MapArea area in filteredAreas)
                {
                    tasks.AddRange(area.GetAllTasksInArea(targetingLogicData));
                }

                if (tasks.Count > 0)
                {
                    return tasks.RandomElement();
                }
            }

            return null;
        }

        /// <summary>
        /// Plain result of CalculateCurrentBehaviourSummary: the kind of activity, which behaviour
        /// it belongs to, an hour count and, for movement, the path.
        /// </summary>
        public class BehaviourSummary
        {
            public enum Type
            {
                MoveToTask,
                Waiting,
                AttackPlayer,
                Patrolling
            }

            public Type type;
            public MapSquadBehaviourData behaviour;
            /// <summary>
            /// Hours left for the activity: travel time when moving, remaining wait when waiting, 0
            /// when already in the player's area, and 999 when nothing else applies.
            /// </summary>
            public int hours;
            public SquadMapTravelPath path;
        }

        /// <summary>
        /// Describes the current behaviour without assigning any of the squad's fields. Branches
        /// are tried in order: a target task not yet reached (move), the target task already
        /// reached (remaining wait), any positive waitTime, attacking a player on the same map, a
        /// pending patrol movement, and finally Waiting with 999 hours. A named task is looked up
        /// through currentMap, so a map must be set. Remaining wait is waitTime minus
        /// currentElapsedTime; for example, 6 − 2 gives 4.
        /// </summary>
        public BehaviourSummary CalculateCurrentBehaviourSummary()
        {
            Map.MapTask targetMoveToTask = null;
            if (string.IsNullOrEmpty(CurrentMapSquadBehaviour.moveToTask) == false)
            {
                targetMoveToTask = currentMap.FindTask(CurrentMapSquadBehaviour.moveToTask);
            }
            else
            {
                targetMoveToTask = FindTargetMoveToTask(CurrentMapSquadBehaviour);
            }

            if (targetMoveToTask != null)
            {
                if (targetMoveToTask != currentTask)
                {
                    SquadMapTravelPath path = CalculatePathToTaskCallback(this, targetMoveToTask);
                    return new BehaviourSummary
                    {
                        type = BehaviourSummary.Type.MoveToTask,
                        behaviour = CurrentMapSquadBehaviour,
                        hours = path.TotalHours,
                        path = path
                    };
                }
                else
                {
                    int remainingHours = CurrentMapSquadBehaviour.waitTime - currentElapsedTime;
                    return new BehaviourSummary
                    {
                        type = BehaviourSummary.Type.Waiting,
                        behaviour = CurrentMapSquadBehaviour,
                        hours = remainingHours,
                        path = null
                    };
                }
            }
            else if (CurrentMapSquadBehaviour.waitTime > 0)
            {
                int remainingHours = CurrentMapSquadBehaviour.waitTime - currentElapsedTime;
                return new BehaviourSummary
                {
                    type = BehaviourSummary.Type.Waiting,
                    behaviour = CurrentMapSquadBehaviour,
                    hours = remainingHours,
                    path = null
                };
            }
            else if (CurrentMapSquadBehaviour.attackPlayer &&
                     Game.PlayerSquad.CurrentArea != null &&
                     currentMap == Game.PlayerSquad.CurrentArea.Map)
            {
                // Already being in the player's area means the attack needs no travel, so the hour
                // count is 0.
                if (currentArea == Game.PlayerSquad.CurrentArea)
                {
                    return new BehaviourSummary
                    {
                        type = BehaviourSummary.Type.AttackPlayer,
                        behaviour = CurrentMapSquadBehaviour,
                        hours = 0,
                        path = null
                    };
                }
                else
                {
                    SquadMapTravelPath path = CalculatePathToAreaCallback(this, Game.PlayerSquad.CurrentArea);
                    return new BehaviourSummary
                    {
                        type = BehaviourSummary.Type.AttackPlayer,
                        behaviour = CurrentMapSquadBehaviour,
                        hours = path.TotalHours,
                        path = path
                    };
                }
            }
            else if (CurrentMapSquadBehaviour.patrolZone && currentPatrolMovement != null)
            {
                // The patrol summary wraps the single pending patrol movement in a one-step path.
                SquadMapTravelPath path = new SquadMapTravelPath();
                path.Add(currentPatrolMovement);
                return new BehaviourSummary
                {
                    type = BehaviourSummary.Type.Patrolling,
                    behaviour = CurrentMapSquadBehaviour,
                    hours = path.TotalHours,
                    path = path
                };
            }

            return new BehaviourSummary
            {
                type = BehaviourSummary.Type.Waiting,
                behaviour = CurrentMapSquadBehaviour,
                hours = 999,
                path = null
            };
        }

        /// <summary>
        /// Returns the hours the next PerformBehaviourForDuration call should cover. Each branch
        /// passes the requested hours and that branch's remaining time to MathExtensions.ClampMax.
        /// It returns 0 when a behaviour change is due or when an attacking squad already shares
        /// the player's area. Without a map or any matching branch, it returns the requested hours
        /// unchanged. It also changes state: it clears currentPatrolMovement when moving or waiting
        /// and, on the patrol branch, may reset currentElapsedTime and pick the next patrol leg.
        /// </summary>
        public int CalculateBehaviourForDuration(int hours, Map.MapArea playerArea)
        {
            if (currentMap != null)
            {
                if (CheckForBehaviourChange(playerArea) == true)
                {
                    return 0;
                }

                // A named task is searched area by area over currentMap.Areas and taken from the
                // first area that has it.
                Map.MapTask targetMoveToTask = null;
                if (string.IsNullOrEmpty(CurrentMapSquadBehaviour.moveToTask) == false)
                {
                    foreach (Map.MapArea area in currentMap.Areas)
                    {
                        if (area.Tasks.Has(CurrentMapSquadBehaviour.moveToTask))
                        {
                            targetMoveToTask = area.Tasks[CurrentMapSquadBehaviour.moveToTask];
                            break;
                        }
                    }
                }
                else
                {
                    targetMoveToTask = FindTargetMoveToTask(CurrentMapSquadBehaviour);
                }

                if (targetMoveToTask != null)
                {
                    // If we need to go somewhere, then get there first
                    if (targetMoveToTask != currentTask)
                    {
                        SquadMapTravelPath path = CalculatePathToTaskCallback(this, targetMoveToTask);
                        // An empty path to the target task falls through to the wait, attack and
                        // patrol checks below.
                        if (path.Count > 0)
                        {
                            currentPatrolMovement = null;
                            path = CheckForPathRecalculationDueToBehaviourChange(path, playerArea);
                            return MathExtensions.ClampMax(hours, path.TotalHours);
                        }
                    }
                    else
                    {
                        currentPatrolMovement = null;
                        int remainingHours = CurrentMapSquadBehaviour.waitTime - currentElapsedTime;
                        return MathExtensions.ClampMax(hours, remainingHours);
                    }
                }

                if (CurrentMapSquadBehaviour.waitTime > 0)
                {
                    int remainingHours = CurrentMapSquadBehaviour.waitTime - currentElapsedTime;
                    return MathExtensions.ClampMax(hours, remainingHours);
                }
                else if (CurrentMapSquadBehaviour.attackPlayer &&
                         playerArea != null &&
                         currentMap == playerArea.Map)
                {
                    if (currentArea == playerArea)
                    {
                        currentPatrolMovement = null;
                        return 0; // Done!
                    }
                    else
                    {
                        SquadMapTravelPath path = CalculatePathToAreaCallback(this, playerArea);
                        if (path.Count > 0)
                        {
                            currentPatrolMovement = null;
                            path = CheckForPathRecalculationDueToBehaviourChange(path, playerArea);
                            return MathExtensions.ClampMax(hours, path.TotalHours);
                        }
                    }
                }

                if (CurrentMapSquadBehaviour.patrolZone)
                {
                    // A door crossing still in progress keeps its leg. For example, with Hours 5
                    // and 3 elapsed, 2 hours remain and go to ClampMax. Otherwise the timer
                    // restarts and CalculateNextPatrolMovementCallback picks the next leg from the
                    // previous one. A null leg falls through to returning the requested hours.
                    if (currentPatrolMovement != null && 
                        currentPatrolMovement.Type == SquadMapMovement.MovementType.TravelThroughDoor &&
                        currentElapsedTime < currentPatrolMovement.Hours)
                    {
                        int remainingHours = currentPatrolMovement.Hours - currentElapsedTime;
                        return MathExtensions.ClampMax(hours, remainingHours);
                    }
                    else
                    {
                        // Reset the elapsed time for patrol movements
                        currentElapsedTime = 0;
                        currentPatrolMovement = CalculateNextPatrolMovementCallback(this, currentPatrolMovement);
                        if (currentPatrolMovement != null)
                        {
                            return MathExtensions.ClampMax(hours, currentPatrolMovement.Hours);
                        }
                    }
                }
            }

            return hours;
        }

        /// <summary>
        /// Carries out one movement step within a budget of hours and returns the hours it used.
        /// moved reports whether the step finished, so the caller knows to advance along the path.
        /// MoveToDoor and MoveToTask finish at once and report their full Hours whatever the
        /// budget. A door crossing adds to currentElapsedTime until the remaining time fits the
        /// budget, then crosses. Finishing any step resets currentElapsedTime for the next one.
        /// </summary>
        private int PerformMovement(SquadMapMovement movement, int hours, out bool moved)
        {
            switch (movement.Type)
            {
                case SquadMapMovement.MovementType.MoveToDoor:
                    {
                        EnterDoor(movement.Door);
                        // Reset the elapsed time for movements
                        currentElapsedTime = 0;
                        moved = true;
                        return movement.Hours;
                    }
                case SquadMapMovement.MovementType.TravelThroughDoor:
                    {
                        // Example: Hours 5 with 2 already elapsed and a budget of 2. The remaining
                        // 3 exceeds 2, so elapsed becomes 4 and 2 is returned. A later budget of 1
                        // or more then finishes the crossing and returns 1.
                        int remainingHours = movement.Hours - currentElapsedTime;
                        if (remainingHours > hours)
                        {
                            currentElapsedTime += hours;
                            moved = false;
                            return hours;
                        }
                        else
                        {
                            TravelThroughDoor(movement.Door, movement.Destination, movement.DestinationDoor,
                                DoorTravelType.Normal);
                            // Reset the elapsed time for movements
                            currentElapsedTime = 0;
                            moved = true;
                            return remainingHours;
                        }
                    }
                case SquadMapMovement.MovementType.MoveToTask:
                    {
                        EnterTask(movement.Task);
                        // Reset the elapsed time for movements
                        currentElapsedTime = 0;
                        moved = true;
                        return movement.Hours;
                    }
                // Any other type leaves the squad in place and uses the whole budget.
                default:
                    {
                        moved = false;
                        return hours;
                    }
            }
        }

        /// <summary>
        /// Walks a path from its first step, calling PerformMovement until the budget or the path
        /// runs out, and returns the hours used. A zero budget still lets zero-hour steps run but
        /// stops before any step that takes time. Instant steps may use more than is left, which
        /// can drive hours below zero and also ends the loop.
        /// </summary>
        private int TravelOnPath(SquadMapTravelPath path, int hours)
        {
            int p = 0;
            int movedHours = 0;
            // Example: a MoveToDoor step of 1h, then a TravelThroughDoor step of 3h, with 2 hours
            // and no elapsed time. The door step uses 1, the crossing stores 1 in
            // currentElapsedTime without finishing, the zero budget then stops the loop, and 2 is
            // returned.
            while (hours >= 0 && p < path.Count)
            {
                if (hours == 0 && path[p].Hours > 0)
                {
                    break;
                }

                SquadMapMovement movement = path[p];
                int performedMovementHours = PerformMovement(movement, hours, out bool moved);
                hours -= performedMovementHours;
                movedHours += performedMovementHours;

                if (moved)
                {
                    p++;
                }
            }

            return movedHours;
        }

        /// <summary>
        /// Clears the elapsed time and switches to followUpBehaviour if the game knows it;
        /// otherwise the current behaviour stays, with its timer restarted. The switch goes through
        /// the property setter, so change events fire and further follow-ups can chain.
        /// </summary>
        private void GoToNextBehaviour()
        {
            currentElapsedTime = 0;

            if (Game.HasMapSquadBehaviour(CurrentMapSquadBehaviour.followUpBehaviour))
            {
                CurrentMapSquadBehaviour = Game.GetMapSquadBehaviour(CurrentMapSquadBehaviour.followUpBehaviour);
            }
        }

        /// <summary>
        /// Puts the squad at its behaviour's target task at once. It applies every step of the
        /// computed path without spending time or touching currentElapsedTime, while each step
        /// still raises its door, area and task events. Does nothing when there is no target or the
        /// squad is already there.
        /// </summary>
        public void MoveSquadToBehaviourTask()
        {
            Map.MapTask targetMoveToTask = null;
            if (string.IsNullOrEmpty(CurrentMapSquadBehaviour.moveToTask) == false)
            {
                targetMoveToTask = currentMap.FindTask(CurrentMapSquadBehaviour.moveToTask);
            }
            else
            {
                targetMoveToTask = FindTargetMoveToTask(CurrentMapSquadBehaviour);
            }

            if (targetMoveToTask != null && targetMoveToTask != currentTask)
            {
                SquadMapTravelPath path = CalculatePathToTaskCallback(this, targetMoveToTask);
                foreach (SquadMapMovement movement in path)
                {
                    switch (movement.Type)
                    {
                        case SquadMapMovement.MovementType.MoveToDoor:
                            EnterDoor(movement.Door);
                            break;
                        case SquadMapMovement.MovementType.TravelThroughDoor:
                            TravelThroughDoor(movement.Door, movement.Destination, movement.DestinationDoor,
                                DoorTravelType.Normal);
                            break;
                        case SquadMapMovement.MovementType.MoveToTask:
                            EnterTask(movement.Task);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Spends the given hours on the current behaviour; the patrol leg it walks is the one
        /// CalculateBehaviourForDuration chose, so that call must come first. A pending behaviour
        /// change is checked before and after movement and switches to the follow-up instead of
        /// acting. More than one branch can run in a single call: a move-to-task behaviour with no
        /// target and waitTime 0 advances and then evaluates the new behaviour below, and after
        /// travelling toward the player the patrol branch still runs if patrolZone is set.
        /// </summary>
        public void PerformBehaviourForDuration(int hours, Map.MapArea playerArea)
        {
            if (currentMap != null)
            {
                if (CheckForBehaviourChange(playerArea) == true)
                {
                    GoToNextBehaviour();
                    return;
                }

                Map.MapTask targetMoveToTask = null;
                if (string.IsNullOrEmpty(CurrentMapSquadBehaviour.moveToTask) == false)
                {
                    targetMoveToTask = currentMap.FindTask(CurrentMapSquadBehaviour.moveToTask);
                }
                else
                {
                    targetMoveToTask = FindTargetMoveToTask(CurrentMapSquadBehaviour);
                }

                if (IsMoveToTaskBehaviour(CurrentMapSquadBehaviour))
                {
                    if (targetMoveToTask != null)
                    {
                        // If we need to go somewhere, then get there first
                        if (targetMoveToTask != currentTask)
                        {
                            SquadMapTravelPath path = CalculatePathToTaskCallback(this, targetMoveToTask);
                            path = CheckForPathRecalculationDueToBehaviourChange(path, playerArea);
                            // Only the hours actually moved are deducted, so what is left can
                            // count toward the wait at the task.
                            int movedHours = TravelOnPath(path, hours);
                            hours -= movedHours;
                        }

                        if (CheckForBehaviourChange(playerArea) == true)
                        {
                            GoToNextBehaviour();
                            return;
                        }

                        // The wait at the target task counts only once the squad stands on it; a
                        // finished visit raises OnCompletedMapBehaviour after the follow-up is
                        // already current, so the finished behaviour is kept in a local first.
                        if (targetMoveToTask == currentTask && CurrentMapSquadBehaviour.waitTime - currentElapsedTime > hours)
                        {
                            currentElapsedTime += hours;
                            // Do nothing more
                            return;
                        }

                        if (targetMoveToTask == currentTask)
                        {
                            MapSquadBehaviourData doneBehaviourData = CurrentMapSquadBehaviour;
                            GoToNextBehaviour();
                            OnCompletedMapBehaviour(this, doneBehaviourData);
                        }
                        return;
                    }
                    else if (CurrentMapSquadBehaviour.waitTime == 0)
                    {
                        GoToNextBehaviour();
                    }
                }
                
                if (CurrentMapSquadBehaviour.waitTime > 0)
                {
                    // Example: waitTime 8, 3 elapsed and 4 hours given. Since 5 > 4, elapsed
                    // becomes 7 and the behaviour continues. A later call with 1 hour completes
                    // it, because 1 > 1 is false. Hours left over are not carried into the next
                    // behaviour.
                    if (CurrentMapSquadBehaviour.waitTime - currentElapsedTime > hours)
                    {
                        currentElapsedTime += hours;
                        // Do nothing more
                        return;
                    }

                    MapSquadBehaviourData doneBehaviourData = CurrentMapSquadBehaviour;
                    GoToNextBehaviour();
                    OnCompletedMapBehaviour(this, doneBehaviourData);
                    return;
                }
                else if (CurrentMapSquadBehaviour.attackPlayer &&
                         playerArea != null &&
                         currentMap == playerArea.Map)
                {
                    // Reaching the player's area completes the behaviour and engages the player;
                    // the behaviour itself is not advanced here.
                    if (currentArea == playerArea)
                    {
                        OnCompletedMapBehaviour(this, CurrentMapSquadBehaviour);
                        EngagePlayer(); // Done!
                    }
                    else
                    {
                        // While travelling toward the player,
                        // CheckForPathRecalculationDueToBehaviourChange cuts the path at the point
                        // where the change condition can hold.
                        SquadMapTravelPath path = CalculatePathToAreaCallback(this, playerArea);
                        path = CheckForPathRecalculationDueToBehaviourChange(path, playerArea);
                        int movedHours = TravelOnPath(path, hours);

                        while (CheckForBehaviourChange(playerArea) == true)
                        {
                            GoToNextBehaviour();
                            return;
                        }
                    }
                }

                if (CurrentMapSquadBehaviour.patrolZone)
                {
                    // The patrol leg chosen by CalculateBehaviourForDuration is walked as a
                    // one-step path; if none was chosen, no movement happens.
                    if (currentPatrolMovement != null)
                    {
                        SquadMapTravelPath path = new SquadMapTravelPath();
                        path.Add(currentPatrolMovement);
                        int movedHours = TravelOnPath(path, hours);
                    }

                    while (CheckForBehaviourChange(playerArea) == true)
                    {
                        GoToNextBehaviour();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Predicts whether the squad would engage the player within hours by simulating on a
        /// MemberwiseClone. The clone is shallow: assigning its position, task and behaviour fields
        /// leaves this squad's fields alone, but the contents of reference fields such as the units
        /// array and the trait collection are shared. Every map and behaviour event on the clone is
        /// swapped for an empty delegate, so simulated moves reach none of the real squad's
        /// listeners.
        /// </summary>
        public bool CalculatePlayerEngagement(int hours, Map.MapArea playerArea, out int hoursToEngage)
        {
            int loopChecker = 0;
            hoursToEngage = 0;
            Squad previewSquad = MemberwiseClone() as Squad;
            previewSquad.OnArriveOntoMap = delegate { };
            previewSquad.OnLeaveMap = delegate { };
            previewSquad.OnArriveIntoArea = delegate { };
            previewSquad.OnLeaveArea = delegate { };
            previewSquad.OnFastTravel = delegate { };
            previewSquad.OnEnterAreaThroughDoor = delegate { };
            previewSquad.OnLeaveAreaThroughDoor = delegate { };
            previewSquad.OnFinishedTravelThroughDoor = delegate { };
            previewSquad.OnEnterDoor = delegate { };
            previewSquad.OnLeaveDoor = delegate { };
            previewSquad.OnEnterTask = delegate { };
            previewSquad.OnLeaveTask = delegate { };
            previewSquad.OnEngageSquad = delegate { };
            previewSquad.OnDisengageSquad = delegate { };
            previewSquad.OnEngagedPlayer = delegate { };
            previewSquad.OnDisengagePlayer = delegate { };
            previewSquad.OnMapSquadBehaviourChanged = delegate { };
            previewSquad.OnCompletedMapBehaviour = delegate { };

            // Each round passes 1 as the requested hours and then performs what it gets back;
            // hoursToEngage is the sum of those amounts. Rounds that return 0 add nothing, so
            // loopChecker bounds the loop: after 101 rounds without engagement it logs a warning,
            // calls Debug.Break (which pauses the Unity editor) and returns false.
            while (hoursToEngage < hours)
            {
                int hoursLeft = previewSquad.CalculateBehaviourForDuration(1, playerArea);
                previewSquad.PerformBehaviourForDuration(hoursLeft, playerArea);
                hoursToEngage += hoursLeft;

                if (previewSquad.EngagedPlayer)
                {
                    return true;
                }

                ++loopChecker;
                if (loopChecker > 100)
                {
                    Debug.LogWarningFormat("Infinite loop while trying to preview squad attack!\nHours:{0} Squad:{1} Behaviour:{2} PlayerArea:{3}",
                        hours, previewSquad.ID, previewSquad.CurrentMapSquadBehaviour.id, playerArea.ID);
                    Debug.Break();
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first unit in slot order whose UnitData id (the default) or element ID
        /// equals unitID. Units built from the same data share the data id, so only the first of
        /// them is found. Returns null if none match.
        /// </summary>
        public Unit GetUnitByID(string unitID, bool useUnitDataID = true)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null)
                {
                    if ((useUnitDataID == true && units[c].UnitData.id == unitID) ||
                        (useUnitDataID == false && units[c].ID == unitID))
                    {
                        return units[c];
                    }
                }
            }

            return null;
        }

        public Unit GetUnitByClass(string unitClassID)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null && units[c].UnitClassData.id == unitClassID)
                {
                    return units[c];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the 0–5 index of the unit, compared by reference, or -1 for null or a unit not
        /// in this squad.
        /// </summary>
        public int GetIndexOfUnit(Unit unit)
        {
            if (unit != null)
            {
                for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
                {
                    if (units[c] != null && units[c] == unit)
                    {
                        return c;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// There is no range check: index must be 0–5 or the array access throws. An empty slot
        /// returns null.
        /// </summary>
        public Unit GetUnitAtIndex(int index)
        {
            return units[index];
        }

        /// <summary>
        /// Scans forward from the unit's slot, wrapping around, and returns the first other
        /// occupied slot. For example, with units in slots 0, 2 and 5, the unit after slot 5 is the
        /// one in slot 0. Returns null when the unit is not in the squad or is its only member.
        /// </summary>
        public Unit GetNextUnitAfter(Unit unit)
        {
            int index = GetIndexOfUnit(unit);
            if (index < 0)
            {
                return null;
            }

            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                index++;
                if (index >= Squad.MAX_SQUAD_SIZE)
                {
                    index = 0;
                }
                if (units[index] != null && units[index] != unit)
                {
                    return units[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Mirror of GetNextUnitAfter that scans backward: with units in slots 0, 2 and 5, the unit
        /// before slot 0 is the one in slot 5.
        /// </summary>
        public Unit GetPreviousUnitBefore(Unit unit)
        {
            int index = GetIndexOfUnit(unit);
            if (index < 0)
            {
                return null;
            }

            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                index--;
                if (index < 0)
                {
                    index = Squad.MAX_SQUAD_SIZE - 1;
                }
                if (units[index] != null && units[index] != unit)
                {
                    return units[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Lazily yields occupied slots in index order, including dead units.
        /// </summary>
        public IEnumerable<Unit> GetAvailableUnits()
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null)
                {
                    yield return units[c];
                }
            }
        }

        /// <summary>
        /// Runs action on each occupied slot in index order, filtered by predicate when one is
        /// given. Dead units are included unless the predicate excludes them.
        /// </summary>
        public void ForEachAvailableUnit(Action<Unit> action, Func<Unit, bool> predicate = null)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null && (predicate == null || predicate(units[c])))
                {
                    action(units[c]);
                }
            }
        }

        /// <summary>
        /// Adjacency is by array index only. Slot 2 (front bottom) and slot 3 (back top) count as
        /// neighbours, while slots of the same height in different rows, such as 0 and 3, do not.
        /// </summary>
        public bool DoesUnitHaveNeighbour(Unit unit)
        {
            int index = GetIndexOfUnit(unit);
            if (index < 0)
            {
                return false;
            }

            if (index + 1 < units.Length && units[index + 1] != null)
            {
                return true;
            }

            if (index - 1 >= 0 && units[index - 1] != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Folds each unit's EquipmentLevel into max through MathExtensions.ClampMin. With no units
        /// the result is 0.
        /// </summary>
        public int CalculateMaximumEquipmentLevel()
        {
            int max = 0;
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null)
                {
                    max = MathExtensions.ClampMin(units[c].EquipmentLevel, max);
                }
            }
            return max;
        }

        /// <summary>
        /// Position-named wrappers over MoveUnit, using slots 0–5 in the row layout.
        /// </summary>
        public void MoveUnitToFrontTop(Unit unit) { MoveUnit(unit, 0); }
        public void MoveUnitToFrontMiddle(Unit unit) { MoveUnit(unit, 1); }
        public void MoveUnitToFrontBottom(Unit unit) { MoveUnit(unit, 2); }
        public void MoveUnitToBackTop(Unit unit) { MoveUnit(unit, 3); }
        public void MoveUnitToBackMiddle(Unit unit) { MoveUnit(unit, 4); }
        public void MoveUnitToBackBottom(Unit unit) { MoveUnit(unit, 5); }

        /// <summary>
        /// True when every id in unitIDs belongs to some unit's data. A null or empty input counts
        /// as satisfied, and duplicates in the input are ignored.
        /// </summary>
        public bool HasUnitIDs(IEnumerable<string> unitIDs)
        {
            if (unitIDs == null)
            {
                return true;
            }

            HashSet<string> unitIDHash = new HashSet<string>(unitIDs);
            HashSet<string> squadUnitIDs = GetUnitIDHash();
            return squadUnitIDs.IsSupersetOf(unitIDHash);
        }

        /// <summary>
        /// True when no unit's data id appears in unitIDs; a null or empty input gives true.
        /// </summary>
        public bool ExcludesUnitIDs(IEnumerable<string> unitIDs)
        {
            if (unitIDs == null)
            {
                return true;
            }

            HashSet<string> unitIDHash = new HashSet<string>(unitIDs);
            HashSet<string> squadUnitIDs = GetUnitIDHash();
            return squadUnitIDs.Overlaps(unitIDHash) == false;
        }

        /// <summary>
        /// Tags are pooled across all units, so the required tags may be spread over several units.
        /// For example, one unit tagged a and another tagged b satisfy {a, b} here, but not in
        /// HasUnitWithTags.
        /// </summary>
        public bool HasUnitTags(IEnumerable<string> unitTags)
        {
            if (unitTags == null)
            {
                return true;
            }

            HashSet<string> unitTagHash = new HashSet<string>(unitTags);
            HashSet<string> squadUnitTags = GetUnitTagHash();
            return squadUnitTags.IsSupersetOf(unitTagHash);
        }

        /// <summary>
        /// Requires a single unit whose Tags contain every required tag; a null or empty input is
        /// satisfied.
        /// </summary>
        public bool HasUnitWithTags(IEnumerable<string> unitTags)
        {
            if (unitTags == null)
            {
                return true;
            }

            HashSet<string> unitTagHash = new HashSet<string>(unitTags);
            if (unitTagHash.Count == 0)
            {
                return true;
            }

            foreach (Unit unit in GetAvailableUnits())
            {
                if (unit.Tags.IsSupersetOf(unitTagHash))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares class data by reference.
        /// </summary>
        public bool HasUnitClass(UnitClassData unitClassData)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null && units[c].UnitClassData == unitClassData)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True if any unit's class id matches any of the given ids.
        /// </summary>
        public bool HasUnitClass(string[] unitClassIDs)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                foreach (string unitClassID in unitClassIDs)
                {
                    if (units[c] != null && units[c].UnitClassData.id == unitClassID)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public bool HasEquipment(EquipmentData equipmentData)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null && units[c].Equipment.HasEquipment(equipmentData))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the matching equipment from the first unit in slot order that holds it, or null.
        /// </summary>
        public Equipment GetEquipment(EquipmentData equipmentData)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null && units[c].Equipment.HasEquipment(equipmentData))
                {
                    return units[c].Equipment.GetEquipment(equipmentData);
                }
            }

            return null;
        }

        /// <summary>
        /// These three build sets of data ids, tags and equipment ids pooled over all occupied
        /// slots, dead units included; empty equipment slots are skipped.
        /// </summary>
        public HashSet<string> GetUnitIDHash()
        {
            HashSet<string> unitIDs = new HashSet<string>();
            ForEachAvailableUnit((Unit u) =>
            {
                unitIDs.Add(u.UnitData.id);
            });
            return unitIDs;
        }

        public HashSet<string> GetUnitTagHash()
        {
            HashSet<string> unitTags = new HashSet<string>();
            ForEachAvailableUnit((Unit u) =>
            {
                unitTags.UnionWith(u.Tags);
            });
            return unitTags;
        }

        public HashSet<string> GetEquipmentIDHash()
        {
            HashSet<string> equipmentIDs = new HashSet<string>();
            ForEachAvailableUnit((Unit u) =>
            {
                for (int c = 0, cn = u.Equipment.Size; c < cn; ++c)
                {
                    Equipment e = u.Equipment.GetEquipmentInSlot(c);
                    if (e != null)
                    {
                        equipmentIDs.Add(e.EquipmentData.id);
                    }
                }
            });
            return equipmentIDs;
        }

        /// <summary>
        /// Removes the equipment only from the first unit in slot order that holds it; any other
        /// holders keep theirs.
        /// </summary>
        public void RemoveEquipment(EquipmentData equipmentData)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] != null && units[c].Equipment.HasEquipment(equipmentData))
                {
                    units[c].RemoveEquipment(equipmentData);
                    break;
                }
            }
        }

        /// <summary>
        /// Detaches the unit from its slot, records it in removedUnits and reselects the leader. A
        /// unit not in the squad is ignored.
        /// </summary>
        public void KillUnit(Unit unit)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] == unit)
                {
                    units[c].Squad = null;
                    units[c] = null;
                    removedUnits.Add(unit);

                    SelectLeader();

                    break;
                }
            }
        }

        /// <summary>
        /// Works like KillUnit, but if the retreating unit is the adversary's, the mission's
        /// adversaryRetreatBadges not yet held are given to the adversary, its events are unhooked
        /// and both adversary fields are cleared. They are cleared before SelectLeader so the
        /// retreated unit cannot come back as leader through adversaryUnit.
        /// </summary>
        public void RetreatUnit(Unit unit)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] == unit)
                {
                    units[c].Squad = null;
                    units[c] = null;
                    removedUnits.Add(unit);

                    if (adversaryUnit == unit)
                    {
                        foreach (string badgeID in Game.ActiveMission.MissionData.adversaryRetreatBadges)
                        {
                            if (adversary.HasBadge(badgeID) == false)
                            {
                                adversary.AddBadge(badgeID);
                            }
                        }

                        DisconnectAdversary(adversary);
                        adversaryUnit = null;
                        adversary = null;
                    }

                    SelectLeader();
                    break;
                }
            }
        }

        /// <summary>
        /// Places a reward unit. Only if it fits does it receive the unit traits of every current
        /// squad trait and raise OnUnitRewarded; a full squad leaves it out with no event.
        /// </summary>
        public void RewardUnit(Unit unit)
        {
            if (AddUnitToPreferredPosition(unit))
            {
                foreach (SquadTrait squadTrait in squadTraits)
                {
                    ApplySquadTraitToUnit(squadTrait, unit);
                }

                OnUnitRewarded(unit);
            }
        }

        /// <summary>
        /// Detaches every slot that holds the unit, raising OnUnitReleased for each. Unlike
        /// KillUnit, the unit is not recorded in removedUnits.
        /// </summary>
        public void DismissUnit(Unit unit)
        {
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (units[c] == unit)
                {
                    units[c].Squad = null;
                    units[c] = null;
                    OnUnitReleased(unit);
                }
            }
        }

        /// <summary>
        /// Only raises OnUnitRevived; the unit's slot and health are not touched here.
        /// </summary>
        public void NotifyUnitRevival(Unit unit)
        {
            OnUnitRevived(unit);
        }

        /// <summary>
        /// Position-named wrappers over HireUnit for slots 0–5.
        /// </summary>
        public void HireUnitToFrontTop(Unit unit) { HireUnit(unit, 0); }
        public void HireUnitToFrontMiddle(Unit unit) { HireUnit(unit, 1); }
        public void HireUnitToFrontBottom(Unit unit) { HireUnit(unit, 2); }
        public void HireUnitToBackTop(Unit unit) { HireUnit(unit, 3); }
        public void HireUnitToBackMiddle(Unit unit) { HireUnit(unit, 4); }
        public void HireUnitToBackBottom(Unit unit) { HireUnit(unit, 5); }

        /// <summary>
        /// HealPercentage, HealAbsolute, RepairArmor, GainShields and ChangeEnergy act only on
        /// occupied slots whose unit has health above 0, so these calls never affect dead units.
        /// </summary>
        public void HealPercentage(float healPercentage)
        {
            ForEachAvailableUnit(delegate (Unit unit) {
                if (unit.CurrentHealth > 0.0f)
                {
                    unit.HealPercentage(healPercentage);
                }
            });
        }

        public void HealAbsolute(float healAmount)
        {
            ForEachAvailableUnit(delegate (Unit unit)
            {
                if (unit.CurrentHealth > 0.0f)
                {
                    unit.HealAbsolute(healAmount);
                }
            });
        }

        public void RepairArmor(float repairAmount)
        {
            ForEachAvailableUnit(delegate (Unit unit)
            {
                if (unit.CurrentHealth > 0.0f)
                {
                    unit.RepairArmor(repairAmount);
                }
            });
        }

        public void GainShields(float shieldAmount)
        {
            ForEachAvailableUnit(delegate (Unit unit)
            {
                if (unit.CurrentHealth > 0.0f)
                {
                    unit.GainShields(shieldAmount);
                }
            });
        }

        public void ChangeEnergy(EnergyTypeData energyType, float percent, float absolute)
        {
            ForEachAvailableUnit(delegate (Unit unit) {
                if (unit.CurrentHealth > 0.0f)
                {

                    unit.ChangeEnergy(energyType, percent, absolute);
                }
            });
        }

        /// <summary>
        /// Always leaves the previous map first through ExitMap, whose leave events fire even when
        /// triggerEvents is false; the flag only silences the arrival events. A null area sets the
        /// map without entering any area.
        /// </summary>
        public void EnterMap(Map map, Map.MapArea area, bool triggerEvents = true)
        {
            ExitMap();
            currentMap = map;
            currentArea = area;

            if (triggerEvents)
            {
                if (currentMap != null)
                {
                    OnArriveOntoMap(this, currentMap);
                }

                if (currentArea != null)
                {
                    OnArriveIntoArea(this, currentArea);
                }
            }
        }

        /// <summary>
        /// Task variant: the area comes from the task, so task must not be null, and OnEnterTask
        /// follows the arrival events.
        /// </summary>
        public void EnterMap(Map map, Map.MapTask task, bool triggerEvents = true)
        {
           ExitMap();
           currentMap = map;
            currentArea = task.GetArea();
            currentTask = task;

            if (triggerEvents)
            {
               if (currentMap != null)
                {
                    OnArriveOntoMap(this, currentMap);
                }

                if (currentArea != null)
                {
                    OnArriveIntoArea(this, currentArea);
                }

                if (currentTask != null)
                {
                    OnEnterTask(this, currentTask);
                }
            }
        }

        /// <summary>
        /// First leaves any door, task, engaged squad and player engagement. Then it raises the
        /// area and map leave events, inner before outer, and clears both fields.
        /// </summary>
        public void ExitMap()
        {
            LeaveAll();

            if (currentArea != null)
            {
                OnLeaveArea(this, currentArea);
            }

            if (currentMap != null)
            {
                OnLeaveMap(this, currentMap);
            }

            currentMap = null;
            currentArea = null;
        }

        /// <summary>
        /// Crosses into destination on the current map. It leaves the current door and task but
        /// keeps any squad or player engagement, raises the leave and enter events, and takes
        /// destinationDoor as the current door without raising OnEnterDoor.
        /// </summary>
        public void TravelThroughDoor(Map.MapDoor door, Map.MapArea destination, Map.MapDoor destinationDoor,
            DoorTravelType type = DoorTravelType.Normal)
        {
            LeaveDoor();
            LeaveTask();

            if (currentArea != null)
            {
                OnLeaveAreaThroughDoor(this, door, currentArea, destinationDoor);
            }

            currentArea = destination;
            currentDoor = destinationDoor;

            if (currentArea != null)
            {
                OnEnterAreaThroughDoor(this, door, currentArea, destinationDoor, type);
            }
        }

        /// <summary>
        /// Only raises OnFinishedTravelThroughDoor; no state changes.
        /// </summary>
        public void FinishTravelThroughDoor(Map.MapDoor door, Map.MapArea destination, Map.MapDoor destinationDoor)
        {
            OnFinishedTravelThroughDoor(this, door, destination, destinationDoor);
        }

        /// <summary>
        /// Moves straight to an area, raising leave and arrival events as needed; if the squad is
        /// already in that area, nothing happens. Map events fire only when the area's map differs
        /// from the current one, so spawning in another area of the same map raises just
        /// OnLeaveArea and OnArriveIntoArea.
        /// </summary>
        public void SpawnInArea(Map.MapArea area)
        {
            if (currentArea == area)
            {
                return;
            }

            LeaveAll();

            if (currentArea != null)
            {
                OnLeaveArea(this, currentArea);
            }

            if (currentMap != area.Map)
            {
                if (currentMap != null)
                {
                    OnLeaveMap(this, currentMap);
                }

                currentMap = area.Map;
                currentArea = area;

                if (currentMap != null)
                {
                    OnArriveOntoMap(this, currentMap);
                }

                if (currentArea != null)
                {
                    OnArriveIntoArea(this, currentArea);
                }
            }
            else
            {
                currentArea = area;
                if (currentArea != null)
                {
                    OnArriveIntoArea(this, currentArea);
                }
            }
        }

        /// <summary>
        /// Spawns at a task, going through SpawnInArea only when the task's area differs; if the
        /// squad is already at that task, nothing happens.
        /// </summary>
        public void SpawnAtTask(Map.MapTask task)
        {
            if (currentTask == task)
            {
                return;
            }

            LeaveAll();

            if (currentArea != task.MapArea)
            {
                SpawnInArea(task.MapArea);
            }

            EnterTask(task);
        }

        /// <summary>
        /// from is read before FastTravel runs because FastTravel's ExitMap clears currentArea. On
        /// success the map and area are set directly and only OnFastTravel fires, carrying the
        /// task; the task itself is not entered, so currentTask stays null. Without a usable route
        /// the squad falls back to SpawnAtTask with its normal events.
        /// </summary>
        public void FastTravelToTask(Map.MapTask task, bool costsTime)
        {
            Map.MapArea target = task.GetArea();
            Map.MapArea from = currentArea;
            Map.MapDoor door;

            if (FastTravel(target, costsTime, out door))
            {
                currentMap = target.Map;
                currentArea = target;
                if (currentArea != null)
                {
                    OnFastTravel(this, from, currentArea, door, task);
                }
            }
            else
            {
                SpawnAtTask(task);
            }
        }

        /// <summary>
        /// Area variant of FastTravelToTask: it passes null as the task and falls back to
        /// SpawnInArea.
        /// </summary>
        public void FastTravelToArea(Map.MapArea area, bool costsTime)
        {
            Map.MapArea from = currentArea;
            Map.MapDoor door;

            if (FastTravel(area, costsTime, out door))
            {
                currentMap = area.Map;
                currentArea = area;
                if (currentArea != null)
                {
                    OnFastTravel(this, from, currentArea, door, null);
                }
            }
            else
            {
                SpawnInArea(area);
            }
        }

        /// <summary>
        /// Asks CalculateFastTravelPathCallback for a route, exits the current map whether or not
        /// the route is usable, and, when costsTime is set, advances the mission clock by the
        /// route's TotalHours (0 for an empty route). Succeeds only when the route's last step has
        /// a DestinationDoor, which is returned through door.
        /// </summary>
        private bool FastTravel(Map.MapArea area, bool costsTime, out Map.MapDoor door)
        {
            SquadMapTravelPath fastTravelPath = CalculateFastTravelPathCallback(currentArea, area);
            int hours = 0;
            door = null;

            if (fastTravelPath.Count > 0)
            {
                hours = fastTravelPath.TotalHours;
                door = fastTravelPath[fastTravelPath.Count - 1].DestinationDoor;
            }

            ExitMap();

            if (costsTime)
            {
                Game.ActiveMission.Clock.ProcessIncrementClock(hours);
            }

            return door != null;
        }

        /// <summary>
        /// EnterDoor, EnterTask, EngageSquad and EngagePlayer each start with LeaveAll, which
        /// clears any door, task, squad engagement or player engagement before setting their own.
        /// </summary>
        public void EnterDoor(Map.MapDoor door)
        {
            LeaveAll();
            currentDoor = door;
            if (currentDoor != null)
            {
                OnEnterDoor(this, currentDoor);
            }
        }

        /// <summary>
        /// The Leave and Disengage methods raise their event only if something was set, then clear
        /// the field.
        /// </summary>
        public void LeaveDoor()
        {
            if (currentDoor != null)
            {
                OnLeaveDoor(this, currentDoor);
            }

            currentDoor = null;
        }

        public void EnterTask(Map.MapTask task)
        {
            LeaveAll();
            currentTask = task;
            if (currentTask != null)
            {
                OnEnterTask(this, currentTask);
            }
        }

        public void LeaveTask()
        {
            if (currentTask != null)
            {
                OnLeaveTask(this, currentTask);
            }

            currentTask = null;
        }

        public void EngageSquad(Squad squad)
        {
            LeaveAll();
            currentSquad = squad;

            if (currentSquad != null)
            {
                OnEngageSquad(this, currentSquad);
            }
        }

        public void DisengageSquad()
        {
            if (currentSquad != null)
            {
                OnDisengageSquad(this, currentSquad);
            }

            currentSquad = null;
        }

        /// <summary>
        /// Engaging again first disengages through LeaveAll, so a squad that is already engaged
        /// raises OnDisengagePlayer before OnEngagedPlayer.
        /// </summary>
        public void EngagePlayer()
        {
            LeaveAll();

            engagedPlayer = true;

            OnEngagedPlayer(this);
        }

        public void DisengagePlayer()
        {
            if (engagedPlayer == true)
            {
                OnDisengagePlayer(this);
            }

            engagedPlayer = false;
        }

        /// <summary>
        /// Clears door, task, engaged squad and player engagement in that order, each raising its
        /// leave event when it was set.
        /// </summary>
        private void LeaveAll()
        {
            LeaveDoor();
            LeaveTask();
            DisengageSquad();
            DisengagePlayer();
        }

        /// <summary>
        /// For a non-stackable trait that is already present, the existing instance is refreshed
        /// and OnSquadTraitRefreshed fires instead of adding a copy. A stackable trait gets a new
        /// instance each time, which is applied to every current unit and counted again in the
        /// totals.
        /// </summary>
        public void AddSquadTrait(string squadTraitID)
        {
            SquadTraitData squadTraitData = Game.GetSquadTraitData(squadTraitID);
            if (squadTraitData.isStackable == false)
            {
                foreach (SquadTrait squadTrait in squadTraits)
                {
                    if (squadTrait.SquadTraitData == squadTraitData)
                    {
                        squadTrait.Refresh();
                        OnSquadTraitRefreshed(this, squadTrait);
                        return;
                    }
                }
            }

            SquadTrait newSquadTrait = new SquadTrait(this, squadTraitData);
            AddSquadTrait(newSquadTrait);
            OnSquadTraitAdded(this, newSquadTrait);
        }

        /// <summary>
        /// Removes every instance with the id, iterating from the end so removal by index skips no
        /// entries. Each removal raises OnSquadTraitRemoved.
        /// </summary>
        public void RemoveSquadTrait(string squadTraitID)
        {
            for (int c = squadTraits.Count - 1; c >= 0; --c)
            {
                if (squadTraits[c].SquadTraitData.id == squadTraitID)
                {
                    SquadTrait squadTrait = squadTraits[c];
                    RemoveSquadTrait(c);
                    OnSquadTraitRemoved(this, squadTrait);
                }
            }
        }

        /// <summary>
        /// True only if every listed id is present; an empty array gives true.
        /// </summary>
        public bool HasSquadTraits(string[] squadTraitIDs)
        {
            foreach (string squadTraitID in squadTraitIDs)
            {
                if (squadTraits.Find(t => t.SquadTraitData.id == squadTraitID) == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Recomputes the three totals from the game rules' base values plus each trait's
        /// modifiers, counting stacked copies each time. For example, base camaraderie 3 with
        /// traits of +1 and −2 gives 2.
        /// </summary>
        private void RefreshSquadTraits()
        {
            camaraderiePoints = Game.Rules.baseCamaraderiePoints;
            initialSquadFocus = Game.Rules.baseInitialSquadFocus;
            squadFocusLimit = Game.Rules.baseSquadFocusLimit;
            foreach (SquadTrait trait in squadTraits)
            {
                camaraderiePoints += trait.SquadTraitData.modCamaraderiePoints;
                initialSquadFocus += trait.SquadTraitData.modInitialSquadFocus;
                squadFocusLimit += trait.SquadTraitData.modSquadFocusLimit;
            }
        }

        /// <summary>
        /// Moves a pending hire into an empty slot and raises OnUnitHired. If the unit is not
        /// pending or the slot is taken, nothing happens.
        /// </summary>
        private void HireUnit(Unit unit, int index)
        {
            if (newHires.Has(unit) && units[index] == null)
            {
                newHires.Remove(unit);
                units[index] = unit;
                units[index].Squad = this;
                OnUnitHired(unit);
            }
        }

        /// <summary>
        /// Swaps the unit with whatever occupies the target slot. For example, moving the unit in
        /// slot 1 to slot 4, which holds X, leaves X in slot 1, while an empty target leaves slot 1
        /// empty. A unit not in the squad, or already at the target, is ignored.
        /// </summary>
        private void MoveUnit(Unit unit, int to)
        {
            int from = -1;
            for (int c = 0; c < MAX_SQUAD_SIZE; ++c)
            {
                if (unit == units[c])
                {
                    from = c;
                    break;
                }
            }

            if (from < 0 || from == to)
            {
                return;
            }

            Unit otherUnit = units[to];
            units[from] = otherUnit;
            units[to] = unit;

            OnUnitPositionsChanged();
        }

        /// <summary>
        /// Shared setup once the units exist. It sets default combat actions, an empty newHires
        /// list and the starting behaviour, which is the squad data's or, when the game does not
        /// know that one, the rules' default. It then creates a fresh trait list with base totals
        /// and optionally the game subscriptions. The behaviour is set through the property setter,
        /// so a starting behaviour whose change condition already holds for the player's area
        /// advances at once.
        /// </summary>
        private void InitializeSquad(SquadData squadData, bool dontConnectToGame)
        {
            LoadData();
            newHires = new GameElementCollection<Unit>();

            if (Game.HasMapSquadBehaviour(squadData.initialMapSquadBehaviour))
            {
                CurrentMapSquadBehaviour = Game.GetMapSquadBehaviour(squadData.initialMapSquadBehaviour);
            }
            else
            {
                CurrentMapSquadBehaviour = Game.GetMapSquadBehaviour(Game.Rules.defaultInitialMapSquadBehaviour);
            }

            squadTraits = new GameElementCollection<SquadTrait>();
            RefreshSquadTraits();

            if (!dontConnectToGame)
            {
                ConnectToGame(Game);
            }
        }

        /// <summary>
        /// Leader priority: the adversary's unit first, then a unit matching squadData.leaderID by
        /// data id, then the first occupied slot in the order 4, 1, 3, 5, 0, 2 (back middle, front
        /// middle, back top, back bottom, front top, front bottom). If every slot is empty, leader
        /// keeps its previous value.
        /// </summary>
        private void SelectLeader()
        {
            if (adversaryUnit != null)
            {
                leader = adversaryUnit;
            }
            else if (!string.IsNullOrEmpty(squadData.leaderID) && GetUnitByID(squadData.leaderID) != null)
            {
                leader = GetUnitByID(squadData.leaderID);
            }
            else
            {
                if (units[4] != null) { leader = units[4]; }
                else if (units[1] != null) { leader = units[1]; }
                else if (units[3] != null) { leader = units[3]; }
                else if (units[5] != null) { leader = units[5]; }
                else if (units[0] != null) { leader = units[0]; }
                else if (units[2] != null) { leader = units[2]; }
            }
        }

        /// <summary>
        /// Derives values that are not saved. Only enemy squads get a type (parsed from the data,
        /// falling back to Hostile) and intro text; player squads keep the field defaults. Each
        /// occupied slot receives the combat action named by its data slot.
        /// </summary>
        private void LoadData()
        {
            if (isPlayerSquad == false)
            {
                type = squadData.type.ToEnum<SquadType>(SquadType.Hostile);
                introText = Game.GetSquadString(squadData.introText);
            }

            if (units[0] != null) { units[0].SquadDefaultCombatAction = SquadData.A1CombatAction; }
            if (units[1] != null) { units[1].SquadDefaultCombatAction = SquadData.A2CombatAction; }
            if (units[2] != null) { units[2].SquadDefaultCombatAction = SquadData.A3CombatAction; }
            if (units[3] != null) { units[3].SquadDefaultCombatAction = SquadData.B1CombatAction; }
            if (units[4] != null) { units[4].SquadDefaultCombatAction = SquadData.B2CombatAction; }
            if (units[5] != null) { units[5].SquadDefaultCombatAction = SquadData.B3CombatAction; }
        }

        /// <summary>
        /// Subscribes to game events, then applies the current state: if a player squad is already
        /// set or a mission is running, the matching handler runs at once, so a squad created or
        /// loaded later ends up with the same hooks. The adversary, when there is one, is hooked
        /// last.
        /// </summary>
        private void ConnectToGame(SRRWGame game)
        {
            game.OnNewUnitPurchased += OnNewUnitPurchased;

            game.OnPlayerSquadConnected += OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected += OnPlayerSquadDisconnected;

            game.OnEnemySquadRemoved += OnEnemySquadRemoved;

            game.OnMissionConnected += OnMissionConnected;
            game.OnMissionDisconnected += OnMissionDisconnected;

            game.OnFinishedCombat += OnFinishedCombat;

            if (game.IsPlayerSquadSet())
            {
                OnPlayerSquadConnected(game.PlayerSquad);
            }

            if (game.IsOnMission())
            {
                OnMissionConnected(game.ActiveMission);
            }

            if (adversary != null)
            {
                ConnectAdversary(adversary);
            }
        }

        /// <summary>
        /// Undoes ConnectToGame's game and adversary subscriptions and detaches from the running
        /// mission's clock.
        /// </summary>
        private void DisconnectFromGame(SRRWGame game)
        {
            game.OnNewUnitPurchased -= OnNewUnitPurchased;

            game.OnPlayerSquadConnected -= OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected -= OnPlayerSquadDisconnected;

            game.OnEnemySquadRemoved -= OnEnemySquadRemoved;

            game.OnMissionConnected -= OnMissionConnected;
            game.OnMissionDisconnected -= OnMissionDisconnected;

            game.OnFinishedCombat -= OnFinishedCombat;

            if (game.IsOnMission())
            {
                OnMissionDisconnected(game.ActiveMission);
            }

            if (adversary != null)
            {
                DisconnectAdversary(adversary);
            }
        }

        /// <summary>
        /// Adversary progression and badge events feed the same handlers the adversary constructor
        /// uses to replay existing progress.
        /// </summary>
        private void ConnectAdversary(Adversary.Adversary adversary)
        {
            adversary.OnNewProgressionUnitTrait += OnNewProgressionUnitTrait;
            adversary.OnNewProgressionSquadTrait += OnNewProgressionSquadTrait;
            adversary.OnRemovedProgressionUnitTrait += OnRemovedProgressionUnitTrait;
            adversary.OnRemovedProgressionSquadTrait += OnRemovedProgressionSquadTrait;
            adversary.OnBadgeAdded += OnBadgeAdded;
        }

        private void DisconnectAdversary(Adversary.Adversary adversary)
        {
            adversary.OnNewProgressionUnitTrait -= OnNewProgressionUnitTrait;
            adversary.OnNewProgressionSquadTrait -= OnNewProgressionSquadTrait;
            adversary.OnRemovedProgressionUnitTrait -= OnRemovedProgressionUnitTrait;
            adversary.OnRemovedProgressionSquadTrait -= OnRemovedProgressionSquadTrait;
            adversary.OnBadgeAdded -= OnBadgeAdded;
        }

        /// <summary>
        /// The game announces purchases for every squad; only purchases for this squad join
        /// newHires, where they wait for a HireUnit call.
        /// </summary>
        private void OnNewUnitPurchased(Squad squad, Unit unit)
        {
            if (this == squad)
            {
                newHires.Add(unit);
                OnNewHirePending(unit);
            }
        }

        /// <summary>
        /// Every connected squad, including the player squad itself, subscribes to the player
        /// squad's area, fast-travel and door events. The current area is checked at once, so a
        /// behaviour change that is already due is not missed.
        /// </summary>
        private void OnPlayerSquadConnected(Squad playerSquad)
        {
            playerSquad.OnArriveIntoArea += OnPlayerSquadArriveIntoArea;
            playerSquad.OnFastTravel += OnPlayerSquadFastTravel;
            playerSquad.OnEnterAreaThroughDoor += OnPlayerSquadEnterAreaThroughDoor;

            if (playerSquad.CurrentArea != null)
            {
                OnPlayerSquadArriveIntoArea(playerSquad, playerSquad.CurrentArea);
            }
        }

        /// <summary>
        /// Unhooks from that player squad; when this squad is the one being disconnected, it also
        /// drops all its game subscriptions.
        /// </summary>
        private void OnPlayerSquadDisconnected(Squad playerSquad)
        {
            playerSquad.OnArriveIntoArea -= OnPlayerSquadArriveIntoArea;
            playerSquad.OnFastTravel -= OnPlayerSquadFastTravel;
            playerSquad.OnEnterAreaThroughDoor -= OnPlayerSquadEnterAreaThroughDoor;

            if (this == playerSquad)
            {
                DisconnectFromGame(Game);
            }
        }

        /// <summary>
        /// This handler and the two below advance the behaviour when the player, now on this
        /// squad's map, meets the current change condition.
        /// </summary>
        private void OnPlayerSquadArriveIntoArea(Squad playerSquad, Map.MapArea area)
        {
            // Check for behaviour change
            if (playerSquad.CurrentMap == currentMap && CheckForBehaviourChange(area) == true)
            {
                GoToNextBehaviour();
            }
        }

        private void OnPlayerSquadFastTravel(Squad playerSquad, Map.MapArea from, Map.MapArea to, Map.MapDoor door,
            Map.MapTask task)
        {
            if (playerSquad.CurrentMap == currentMap && CheckForBehaviourChange(to) == true)
            {
                GoToNextBehaviour();
            }
        }

        private void OnPlayerSquadEnterAreaThroughDoor(Squad playerSquad, Map.MapDoor door, Map.MapArea area,
            Map.MapDoor destinationDoor, DoorTravelType doorTravelType)
        {
            // Check for behaviour change
            if (playerSquad.CurrentMap == currentMap && CheckForBehaviourChange(area) == true)
            {
                GoToNextBehaviour();
            }
        }

        /// <summary>
        /// Only the removed squad itself disconnects.
        /// </summary>
        private void OnEnemySquadRemoved(Squad squad)
        {
            if (this == squad)
            {
                DisconnectFromGame(Game);
            }
        }

        /// <summary>
        /// Clock updates then elapse trait durations by hours on every connected squad.
        /// </summary>
        private void OnMissionConnected(Mission mission)
        {
            mission.Clock.OnClockUpdate += OnMissionClockUpdate;
        }

        /// <summary>
        /// Unhooks the clock. For the player squad only, the ending mission counts down
        /// mission-based durations of squad and unit traits, removing expired ones back to front so
        /// removal by index stays valid.
        /// </summary>
        private void OnMissionDisconnected(Mission mission)
        {
            mission.Clock.OnClockUpdate -= OnMissionClockUpdate;

            if (this == Game.PlayerSquad)
            {
                for (int c = squadTraits.Count - 1; c >= 0; --c)
                {
                    SquadTrait squadTrait = squadTraits[c];
                    squadTrait.ElapseMissions();
                    if (squadTrait.HasExpired())
                    {
                        RemoveSquadTrait(c);
                        OnSquadTraitExpired(this, squadTrait);
                    }
                }

                ForEachAvailableUnit(delegate (Unit unit)
                {
                    for (int c = unit.Traits.Count - 1; c >= 0; --c)
                    {
                        UnitTrait unitTrait = unit.Traits[c];
                        unitTrait.ElapseMissions();
                        if (unitTrait.HasExpired())
                        {
                            unit.RemoveTrait(unitTrait);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Runs for every connected squad. It elapses hoursElapsed on each squad trait and each
        /// unit trait, removes expired ones and raises OnSquadTraitExpired for squad traits. The
        /// loops run backward because entries are removed by index.
        /// </summary>
        private void OnMissionClockUpdate(int previousDay, int previousHour, int currentDay, int currentHour, int hoursElapsed)
        {
            for (int c = squadTraits.Count - 1; c >= 0; --c)
            {
                SquadTrait squadTrait = squadTraits[c];
                squadTrait.ElapseHours(hoursElapsed);
                if (squadTrait.HasExpired())
                {
                    RemoveSquadTrait(c);
                    OnSquadTraitExpired(this, squadTrait);
                }
            }

            ForEachAvailableUnit(delegate (Unit unit)
            {
                for (int c = unit.Traits.Count - 1; c >= 0; --c)
                {
                    UnitTrait unitTrait = unit.Traits[c];
                    unitTrait.ElapseHours(hoursElapsed);
                    if (unitTrait.HasExpired())
                    {
                        unit.RemoveTrait(unitTrait);
                    }
                }
            });
        }

        /// <summary>
        /// Player squad only: each finished combat, whatever its result, counts down combat-based
        /// durations of squad and unit traits.
        /// </summary>
        private void OnFinishedCombat(Combat.ResultType result, Squad enemySquad)
        {
            if (this == Game.PlayerSquad)
            {
                for (int c = squadTraits.Count - 1; c >= 0; --c)
                {
                    SquadTrait squadTrait = squadTraits[c];
                    squadTrait.ElapseCombats();
                    if (squadTrait.HasExpired())
                    {
                        RemoveSquadTrait(c);
                        OnSquadTraitExpired(this, squadTrait);
                    }
                }

                ForEachAvailableUnit(delegate (Unit unit)
                {
                    for (int c = unit.Traits.Count - 1; c >= 0; --c)
                    {
                        UnitTrait unitTrait = unit.Traits[c];
                        unitTrait.ElapseCombats();
                        if (unitTrait.HasExpired())
                        {
                            unit.RemoveTrait(unitTrait);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Adds the trait, gives the unit in each occupied slot the trait's unit traits, and
        /// recomputes the totals.
        /// </summary>
        private void AddSquadTrait(SquadTrait squadTrait)
        {
            squadTraits.Add(squadTrait);
            foreach (Unit unit in GetAvailableUnits())
            {
                ApplySquadTraitToUnit(squadTrait, unit);
            }

            RefreshSquadTraits();
        }

        /// <summary>
        /// Unknown trait ids are skipped; known ones are added with Normal priority.
        /// </summary>
        private void ApplySquadTraitToUnit(SquadTrait squadTrait, Unit unit)
        {
            foreach (string traitID in squadTrait.SquadTraitData.traits)
            {
                if (Game.HasTrait(traitID))
                {
                    Trait unitTraitData = Game.GetTrait(traitID);
                    unit.AddTrait(unitTraitData, UnitTrait.TraitPriority.Normal);
                }
            }
        }

        /// <summary>
        /// For each of the trait's unit trait ids, removes just one matching entry per unit, the
        /// last in its list, so a copy from another source or from a stacked squad trait stays.
        /// Then the squad trait itself is removed and the totals are recomputed.
        /// </summary>
        private void RemoveSquadTrait(int index)
        {
            foreach (string traitID in squadTraits[index].SquadTraitData.traits)
            {
                foreach (Unit unit in GetAvailableUnits())
                {
                    for (int c = unit.Traits.Count - 1; c >= 0; --c)
                    {
                        if (unit.Traits[c].Trait.ID == traitID)
                        {
                            unit.RemoveTrait(unit.Traits[c]);
                            break;
                        }
                    }
                }
            }

            squadTraits.Remove(index);
            RefreshSquadTraits();
        }

        /// <summary>
        /// Progression unit traits go to the current leader only, with Adversary priority; unknown
        /// ids are ignored.
        /// </summary>
        private void OnNewProgressionUnitTrait(string id)
        {
            if (Game.HasTrait(id))
            {
                Trait traitData = Game.GetTrait(id);
                Leader.AddTrait(traitData, UnitTrait.TraitPriority.Adversary);
            }
        }

        private void OnNewProgressionSquadTrait(string id)
        {
            if (Game.HasSquadTraitData(id))
            {
                AddSquadTrait(id);
            }
        }

        /// <summary>
        /// Iterates over a copy of the leader's traits so that removals do not disturb the
        /// enumeration. Every match is removed regardless of its priority.
        /// </summary>
        private void OnRemovedProgressionUnitTrait(string id)
        {
            if (Game.HasTrait(id))
            {
                foreach (UnitTrait unitTrait in new List<UnitTrait>(Leader.Traits))
                {
                    if (unitTrait.Trait.ID == id)
                    {
                        Leader.RemoveTrait(unitTrait);
                    }
                }
            }
        }

        private void OnRemovedProgressionSquadTrait(string id)
        {
            if (Game.HasSquadTraitData(id))
            {
                RemoveSquadTrait(id);
            }
        }

        /// <summary>
        /// Badge squad traits follow AddSquadTrait's stacking rules; badge unit traits go to the
        /// leader with Normal priority.
        /// </summary>
        private void OnBadgeAdded(AdversaryBadgeData badge)
        {
            foreach (string id in badge.squadTraits)
            {
                AddSquadTrait(id);
            }
            foreach (string id in badge.unitTraits)
            {
                Trait traitData = Game.GetTrait(id);
                Leader.AddTrait(traitData, UnitTrait.TraitPriority.Normal);
            }
        }

        /// <summary>
        /// Explicit interface member; FindTargetMoveToTask reaches it through a cast.
        /// </summary>
        Map.MapArea ITargetingLogicSource.GetArea()
        {
            return CurrentArea;
        }

        /// <summary>
        /// Events start with an empty delegate, so raising them never needs a null check.
        /// CalculatePlayerEngagement swaps the map and behaviour events on its preview clone for
        /// empty delegates.
        /// </summary>
        public event Action OnUnitPositionsChanged = delegate { };
        public event Action<Unit> OnUnitRewarded = delegate { };
        public event Action<Unit> OnUnitReleased = delegate { };
        public event Action<Unit> OnNewHirePending = delegate { };
        public event Action<Unit> OnUnitHired = delegate { };
        public event Action<Unit> OnUnitRevived = delegate { };
        public event Action OnUnitsSet = delegate { };

        public event Action<Squad, Map> OnArriveOntoMap = delegate { };
        public event Action<Squad, Map> OnLeaveMap = delegate { };
        public event Action<Squad, Map.MapArea> OnArriveIntoArea = delegate { };
        public event Action<Squad, Map.MapArea> OnLeaveArea = delegate { };
        public event Action<Squad, Map.MapArea, Map.MapArea, Map.MapDoor, Map.MapTask> OnFastTravel = delegate { };
        public event Action<Squad, Map.MapDoor, Map.MapArea, Map.MapDoor, DoorTravelType> OnEnterAreaThroughDoor = delegate { };
        public event Action<Squad, Map.MapDoor, Map.MapArea, Map.MapDoor> OnLeaveAreaThroughDoor = delegate { };
        public event Action<Squad, Map.MapDoor, Map.MapArea, Map.MapDoor> OnFinishedTravelThroughDoor = delegate { };
        public event Action<Squad, Map.MapDoor> OnEnterDoor = delegate { };
        public event Action<Squad, Map.MapDoor> OnLeaveDoor = delegate { };
        public event Action<Squad, Map.MapTask> OnEnterTask = delegate { };
        public event Action<Squad, Map.MapTask> OnLeaveTask = delegate { };
        public event Action<Squad, Squad> OnEngageSquad = delegate { };
        public event Action<Squad, Squad> OnDisengageSquad = delegate { };
        public event Action<Squad> OnEngagedPlayer = delegate { };
        public event Action<Squad> OnDisengagePlayer = delegate { };
        public event Action<Squad, MapSquadBehaviourData> OnMapSquadBehaviourChanged = delegate { };
        public event Action<Squad, MapSquadBehaviourData> OnCompletedMapBehaviour = delegate { };

        /// <summary>
        /// Squad trait events carry the affected trait: OnSquadTraitRemoved fires for explicit
        /// removal and OnSquadTraitExpired for timed expiry.
        /// </summary>
        public event Action<Squad, SquadTrait> OnSquadTraitAdded = delegate { };
        public event Action<Squad, SquadTrait> OnSquadTraitRemoved = delegate { };
        public event Action<Squad, SquadTrait> OnSquadTraitRefreshed = delegate { };
        public event Action<Squad, SquadTrait> OnSquadTraitExpired = delegate { };

        /// <summary>
        /// Ordered movement steps, walked front to back by TravelOnPath.
        /// </summary>
        public class SquadMapTravelPath : List<SquadMapMovement>
        {
            /// <summary>
            /// Changes only through RecalculateTotalHours; adding or removing steps with the List
            /// methods leaves it as it was.
            /// </summary>
            public int TotalHours { get; private set; }

            public void RecalculateTotalHours()
            {
                TotalHours = 0;
                foreach (SquadMapMovement movement in this)
                {
                    TotalHours += movement.Hours;
                }
            }

            /// <summary>
            /// The path must not be empty, since the last step is indexed directly. The area comes
            /// from the first field set on the last step: the destination of a door crossing, else
            /// the door's area, else the task's area.
            /// </summary>
            public Map.MapArea GetPathEndingArea()
            {
                SquadMapMovement lastMovement = this[this.Count - 1];
                if (lastMovement.Destination != null)
                {
                    return lastMovement.Destination;
                }
                else if (lastMovement.Door != null)
                {
                    return lastMovement.Door.MapArea;
                }
                else if (lastMovement.Task != null)
                {
                    return lastMovement.Task.MapArea;
                }

                return null;
            }
        }

        /// <summary>
        /// One step of a path. Each constructor fixes Type, and the fields the chosen type does not
        /// use stay null.
        /// </summary>
        public class SquadMapMovement
        {
            public enum MovementType
            {
                MoveToDoor,
                TravelThroughDoor,
                MoveToTask
            }

            public SquadMapMovement(Map.MapDoor door, int hours)
            {
                Type = MovementType.MoveToDoor;
                Door = door;
                Hours = hours;
            }

            public SquadMapMovement(Map.MapDoor door, Map.MapArea destination, Map.MapDoor destinationDoor, int hours)
            {
                Type = MovementType.TravelThroughDoor;
                Door = door;
                Destination = destination;
                DestinationDoor = destinationDoor;
                Hours = hours;
            }

            public SquadMapMovement(Map.MapTask task, int hours)
            {
                Type = MovementType.MoveToTask;
                Task = task;
                Hours = hours;
            }

            public MovementType Type { get; private set; }
            public Map.MapDoor Door { get; private set; }
            public Map.MapArea Destination { get; private set; }
            public Map.MapDoor DestinationDoor { get; private set; }
            public Map.MapTask Task { get; private set; }
            public int Hours { get; private set; }
        }

        public enum SquadType
        {
            Hostile,
            Boss,
            Overlord,
        }

        /// <summary>
        /// Passed on to OnEnterAreaThroughDoor; the behaviour-driven travel in this class always
        /// uses Normal.
        /// </summary>
        public enum DoorTravelType
        {
            Normal,
            Breaching
        }

        /// <summary>
        /// Path finding is supplied from outside through these callbacks. The behaviour and travel
        /// methods invoke them without null checks, so they must be assigned before those methods
        /// run.
        /// </summary>
        public delegate SquadMapTravelPath CalculatePathToTaskDelegate(Squad squad, Map.MapTask targetTask);
        public delegate SquadMapTravelPath CalculatePathToAreaDelegate(Squad squad, Map.MapArea targetArea);
        public delegate SquadMapMovement CalculateNextPatrolMovementDelegate(Squad squad, SquadMapMovement previousPatrolMovement);
        public delegate SquadMapTravelPath CalculateZonePatrolPathDelegate(Squad squad);
        public delegate SquadMapTravelPath CalculateFastTravelPathDelegate(Map.MapArea from, Map.MapArea to);

        public CalculatePathToTaskDelegate CalculatePathToTaskCallback;
        public CalculatePathToAreaDelegate CalculatePathToAreaCallback;
        public CalculateNextPatrolMovementDelegate CalculateNextPatrolMovementCallback;
        public CalculateZonePatrolPathDelegate CalculateZonePatrolPathCallback;
        public CalculateFastTravelPathDelegate CalculateFastTravelPathCallback;

        private SquadData squadData = null;
        private bool isPlayerSquad = false;
        /// <summary>
        /// Six slots: indices 0–2 are the front row and 3–5 the back row, each ordered top, middle,
        /// bottom; a null entry is an empty slot.
        /// </summary>
        private Unit[] units = new Unit[6];

        private SquadType type = SquadType.Hostile;
        private string introText = null;
        private int camaraderiePoints = 0;
        private int initialSquadFocus = 0;
        private int squadFocusLimit = 0;
        private bool suppressMapIntro = false;

        /// <summary>
        /// Purchased units waiting for HireUnit to place them.
        /// </summary>
        private GameElementCollection<Unit> newHires = null;
        private GameElementCollection<Unit> removedUnits = null;

        private Map currentMap = null;
        private Map.MapArea currentArea = null;
        private Squad currentSquad = null;
        private Map.MapDoor currentDoor = null;
        private Map.MapTask currentTask = null;
        private bool engagedPlayer = false;
        private MapSquadBehaviourData currentMapSquadBehaviour = null;
        /// <summary>
        /// Hours spent in the current wait or the current door crossing; reset when the behaviour
        /// changes or a movement step finishes.
        /// </summary>
        private int currentElapsedTime = 0;
        /// <summary>
        /// Patrol leg chosen by CalculateBehaviourForDuration and walked by
        /// PerformBehaviourForDuration.
        /// </summary>
        private SquadMapMovement currentPatrolMovement = null;
        private GameElementCollection<SquadTrait> squadTraits = null;

        private bool enabledManeuvers;
        /// <summary>
        /// Chosen by SelectLeader; receives adversary progression and badge unit traits.
        /// </summary>
        private Unit leader;
        private Adversary.Adversary adversary;
        private int tier;
        /// <summary>
        /// The unit standing for the adversary in this squad; SelectLeader prefers it as leader.
        /// </summary>
        private Unit adversaryUnit = null;

        /// <summary>
        /// Read from saves by Load; Save always writes true.
        /// </summary>
        private bool legacyAdversaryUnitSaveFix = false;
    }
}
