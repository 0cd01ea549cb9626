/*
 * Drives the combat screen's presentation. It attaches to the game's active combat, places a world
 * actor and HUD on each of the twelve grid positions, and keeps actors' idle animations in step
 * with unit state and effect changes. Control runs through a state machine with one current state
 * plus a stack of modal states; pushing a modal suspends whatever was on top, and popping one
 * resumes it. Power animations go through a result processor, and a power that starts while
 * another is playing pauses the first until it finishes. Rewind saves a checkpoint whenever a
 * combat is configured, and marks the rewind as used once the rewound combat is configured again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using Rewired;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Timeline;
using Peltetix.SRRW;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// CombatController -- Manages the combat experience
    /// 
    /// CombatGrids: Player Grid on the left, Enemy Grid on the right
    /// Grids made up of CombatTiles, Filled with coresponding CombatUnits
    /// 
    /// Turns: Round by Round basis, Players order their units' powers,
    ///     once all players lock in their powers, we execute the round.
    ///
    /// UX Flow:
    /// 
    /// Choose Power
    /// - A unit can be selected at any time -- I.E. During the Execution Phase or User Select Phase
    /// - Can choose between ultimate and basic daze power
    ///
    /// Selecting Targets
    /// - After selecting a power, the battle phase is entered where the player must select either Player and/or Enemy targets
    /// - Once target has been selected, a destaturated effect is placed on all the options on the opposite side of the selected target. This allows the player to know what will happen when his power hits his target
    /// - It also allows the player to know what will happen when the enemy power hits it's targets
    ///
    /// Confirm Power
    /// - Once the selection has been made, it gets original UI back in full color with no highlights. The user is canceled into being able to select another power on that unit
    ///
    /// Continue Selecting
    /// - The players can continue to select powers until they are out of enegry or they queue up the max amount of powers
    ///
    /// Execute Turn
    /// - Pressing the Execute Turn Button starts playback of all the queued up powers regardless if they were fully confirmed
    /// - At any time the player can cancel selection of a power all together or lock in the power
    /// - Continue until all queued up powers have been played back
    /// </summary>
    public partial class CombatController : GameMonoBehaviour
    {
        public static float DEBUG_TRAILER_TIMING_MULTIPLIER = 1f;

        #region Variables

        /// <summary>
        /// Shared with the targeting controller and the button info bar in Awake, and with states
        /// that subscribe to its fast-forward events.
        /// </summary>
        [SerializeField]
        private CombatInputListener inputListener;
        public CombatInputListener InputListener => inputListener;

        [SerializeField]
        private CombatPositionTargetingController combatPositionTargetingController;

        /// <summary>
        /// The two power panels are always checked in this order, so if both report visible, the
        /// unflipped one wins.
        /// </summary>
        [SerializeField]
        private CombatPowerPanelController combatPowerPanelController;

        [SerializeField]
        private CombatPowerPanelController combatPowerPanelControllerFlipped;

        [SerializeField]
        private CombatTimelineController combatTimelineController;
        public CombatTimelineController CombatTimelineController => combatTimelineController;

        [SerializeField]
        private CombatActionNameAnimator combatActionNameAnimator;

        [SerializeField]
        private CombatHUDController combatHUDController;

        [SerializeField]
        private CombatTextController combatTextController;

        [SerializeField]
        private CombatSquadLogosAnimator combatSquadLogosAnimator;
        public CombatSquadLogosAnimator CombatSquadLogosAnimator => combatSquadLogosAnimator;

        [SerializeField]
        private CombatVictoryController combatVictoryPanel;

        [SerializeField]
        private CombatRetreatController combatRetreatPanel;

        [SerializeField]
        private CombatDefeatController combatDefeatPanel;

        [SerializeField]
        private CombatDamageVignetteController combatDamageVignetteController;

        [SerializeField]
        private CombatUnitInspectModeController combatUnitInspectModeController;

        [SerializeField]
        private CombatComboAnnouncer combatComboAnnouncer;

        [SerializeField]
        private CombatFastForwardPanel combatFastForwardPanel;

        [SerializeField]
        private CombatEffectPanel combatEffectPanel;

        [SerializeField]
        private CombatEffectPanel combatEffectPanelWorldSpace;
        
        [SerializeField]
        private CombatTraitInfoPanel combatTraitPanel;

        [SerializeField]
        private CombatManeuverPanel combatManeuverPanel;

        [SerializeField]
        private CombatManeuverAchievedPanel combatManeuverAchievedPanel;

        [SerializeField]
        private TutorialController tutorialController;

        [SerializeField]
        private CombatMidBattleRewardPanel combatMidBattleRewardPanel;
        [SerializeField]
        private ButtonInfoBar buttonInfoBar;

        [SerializeField]
        private EquipmentRewardPanelController equipmentRewardPanel;

        [SerializeField]
        private CamaraderieCardRewardPanelController cardRewardPanel;

        [SerializeField]
        private SimpleDialogPopup dialogPopup;

        [SerializeField]
        private TraitAndEffectInspectPanel traitAndEffectInspectPanel;

        [Header("Mouse Controls")]
        [SerializeField]
        private GameObject inspectUnitButtonsRoot;

        [SerializeField]
        private NavigableButton enterInspectUnitsModeButton;

        [SerializeField]
        private NavigableButton exitInspectUnitsModeButton;        

        [SerializeField]
        private NavigableButton cancelAllPowersButton;
        
        [Header("Audio")]
        [SerializeField]
        private AudioClip preUnitDeathAudio;

        /// <summary>
        /// Set in ConfigureCombat and cleared to null in OnCombatDisconnected; states read it
        /// through their Combat property.
        /// </summary>
        private Combat combat;
        /// <summary>
        /// The base, non-modal state; it is replaced only through GoToState, while modal states
        /// live in the modals list.
        /// </summary>
        private CombatControllerState state;

        /// <summary>
        /// The processor whose results are currently being played; null when no power animation is
        /// in progress, which is what HasPowerResultsToProcess reports.
        /// </summary>
        private CombatPowerResultProcessor powerResultProcessor;
        /// <summary>
        /// Stack of paused processors with the newest at index 0; PauseCurrentPowerAnimation
        /// inserts at 0 and ResumeLastPowerAnimation removes from 0, so the last one paused is the
        /// first resumed.
        /// </summary>
        private List<CombatPowerResultProcessor> pendingPowerAnimations = new List<CombatPowerResultProcessor>();
        /// <summary>
        /// While set, RefreshUnitActorEffects leaves this execution's source unit alone unless
        /// forced.
        /// </summary>
        private CombatPowerExecution animatingPowerExecution;

        private CombatUnit lastInspectedUnit;
        private int nonInterstitialCount;
        private bool hasDoneEnemyPhaseTransitionThisRound;
        private bool hasDonePlayerPhaseTransitionThisRound;

        /// <summary>
        /// Static, so the flag set by Rewind outlives this instance if the rewind load replaces the
        /// controller; CheckRewinding consumes it when the next combat is configured.
        /// </summary>
        private static bool rewinding;
        #endregion

        #region UI Events

        public void InitializePowerResultsForAnimation(UnitActor sourceUnitActor, List<UnitActor> targetUnitActors)
        {
            // Replaces the current processor outright, without pausing it or touching the pending
            // stack.
            powerResultProcessor = new CombatPowerResultProcessor(this, sourceUnitActor, targetUnitActors);
        }

        public void SetPowerResultProcessorTargets(List<UnitActor> targetUnitActors)
        {
            // This and the following processor accessors dereference powerResultProcessor
            // directly, so they need a processor in place; HasPowerResultsToProcess tells whether
            // one is.
            powerResultProcessor.SetTargetUnitActors(targetUnitActors);
        }

        public bool HasPowerResultsToProcess()
        {
            return powerResultProcessor != null;
        }

        public void TriggerPowerResultsToProcess(PowerTriggerType type, PowerTriggerHitType hitType)
        {
            powerResultProcessor.Trigger(type, hitType);
        }

        public List<Vector3> GetPowerResultTargetPositions(bool centered, UnitActor sourceActor)
        {
            return powerResultProcessor.GetTargetPositions(centered, sourceActor);
        }

        public List<UnitActor> GetPowerResultTargetUnitActors(UnitActor sourceActor)
        {
            // The processor's targets are copied into a new list, so callers can change the result
            // without affecting the processor's own collection.
            var targets = powerResultProcessor.GetTargetUnitActors(sourceActor);
            var list = new List<UnitActor>();
            foreach (var target in targets)
            {
                list.Add(target);
            }
            return list;
        }

        public IEnumerator PlayPowerAnimation(UnitActor unitActor, CombatPowerExecution powerExecution, IList<CombatPowerResult> results)
        {
            // Completes only after this power's animation has ended, its remaining results are
            // processed and its processor is current again, even if other powers interrupted it
            // meanwhile.
            yield return SequencePowerAnimation(new CombatPowerResultProcessor(this, unitActor, powerExecution, results));
        }

        public IEnumerator PlayComboAnimation(UnitActor primaryUnitActor, UnitActor secondaryUnitActor, CombatPowerExecution powerExecution, IList<CombatPowerResult> results)
        {
            yield return SequencePowerAnimation(new CombatPowerResultProcessor(this, primaryUnitActor, secondaryUnitActor, powerExecution, results));
        }

        public IEnumerator PlayAuxiliaryAnimation(UnitActor unitActor, TimelineAsset timeline, bool returnToIdle = true)
        {
            // Runs outside the result processor, so it neither pauses nor is paused by power
            // animations; the actor returns to idle after cleanup unless returnToIdle is false.
            var powerAnimation = WorldController.PlayAuxiliaryAnimation(unitActor, timeline);

            while (powerAnimation.IsPlaying())
            {
                yield return null;
            }

            powerAnimation.CleanUp(returnToIdle);
        }

        public void ProcessPowerWithoutAnimation(UnitActor unitActor, CombatPowerExecution powerExecution, IList<CombatPowerResult> results)
        {
            var processor = new CombatPowerResultProcessor(this, unitActor, powerExecution, results);
            // Applies every result at once with no visuals and logs a warning naming the unit
            // asset and power ID; the combo variant below does the same without logging.
            processor.ProcessRemainingResults();
            Debug.LogWarningFormat("{0} skipped power animation for {1}.", unitActor.UnitAsset.name, powerExecution.power.Power.Power.ID);
        }

        public void ProcessComboWithoutAnimation(UnitActor primaryUnitActor, UnitActor secondaryUnitActor, CombatPowerExecution powerExecution, IList<CombatPowerResult> results)
        {
            var processor = new CombatPowerResultProcessor(this, primaryUnitActor, secondaryUnitActor, powerExecution, results);
            processor.ProcessRemainingResults();
        }

        private IEnumerator SequencePowerAnimation(CombatPowerResultProcessor sequencedPowerResultProcessor)
        {
            // An animation already in progress is paused and pushed onto the pending stack, to be
            // resumed when this one finishes.
            if (powerResultProcessor != null)
            {
                PauseCurrentPowerAnimation();
            }
            powerResultProcessor = sequencedPowerResultProcessor;

            WorldController.PowerAnimationData powerAnimation;
            // A combo plays each actor's own power from the combo data, with the second started by
            // the stored offset; a plain power plays the single actor's power by ID with no
            // partner and a zero offset.
            if (sequencedPowerResultProcessor.PowerExecution.power.Power.IsComboPower)
            {
                var primaryUnitComboPower = sequencedPowerResultProcessor.PowerExecution.power.Power.Combo.ComboData.primaryPower;
                var secondaryUnitComboPower = sequencedPowerResultProcessor.PowerExecution.power.Power.Combo.ComboData.secondaryPower;
                var animationOffset = sequencedPowerResultProcessor.PowerExecution.power.Power.Combo.ComboData.animationOffset;
                powerAnimation = WorldController.PlayPowerAnimation(sequencedPowerResultProcessor.PrimaryComboUnitActor, primaryUnitComboPower, sequencedPowerResultProcessor.SecondaryComboUnitActor, secondaryUnitComboPower, animationOffset);
            }
            else
            {
                powerAnimation = WorldController.PlayPowerAnimation(sequencedPowerResultProcessor.UnitActor, sequencedPowerResultProcessor.PowerExecution.power.Power.Power.ID, null, null, 0f);
            }
            // Hit events act on whichever processor is current when they fire, through
            // OnPowerHitAnimationTriggered.
            powerAnimation.OnHitAnimationsTriggered += OnPowerHitAnimationTriggered;

            while (powerAnimation.IsPlaying())
            {
                yield return null;
            }

            // Processes the results of the current processor, then waits until this coroutine's
            // processor is current again, so cleanup and the resume-or-clear decision below are
            // taken only by the coroutine that owns the current processor.
            powerResultProcessor.ProcessRemainingResults();
            while (powerResultProcessor != sequencedPowerResultProcessor)
            {
                yield return null;
            }

            WorldController.CleanUpCurrentPowerAnimation();
            sequencedPowerResultProcessor.UnitActor.gameObject.SetActive(true);
            sequencedPowerResultProcessor.UnitActor.GoToIdleState();

            // Example: A is playing when B starts, so A is pushed and B becomes current; when B
            // ends, this branch pops A and resumes the world animation. Once nothing is pending,
            // clearing the processor makes HasPowerResultsToProcess return false.
            if (HasPendingPowerAnimations())
            {
                ResumeLastPowerAnimation();
            }
            else
            {
                powerResultProcessor = null;
            }
        }

        private void OnPowerHitAnimationTriggered(PowerTriggerHitType hitType)
        {
            // Plays only the hit animations for this hit type, leaving the processing of results
            // to the end of the sequence.
            powerResultProcessor.PlayHitAnimationsOnly(hitType);
        }

        private void PauseCurrentPowerAnimation()
        {
            // The processor stack and the world's paused animation must stay in step, because
            // ResumeLastPowerAnimation pops and resumes both together.
            pendingPowerAnimations.Insert(0, powerResultProcessor);
            WorldController.PauseCurrentPowerAnimation();
        }

        private bool HasPendingPowerAnimations()
        {
            return pendingPowerAnimations.Count > 0;
        }

        private void ResumeLastPowerAnimation()
        {
            // Expects at least one pending processor; callers check HasPendingPowerAnimations
            // first.
            powerResultProcessor = pendingPowerAnimations[0];
            pendingPowerAnimations.RemoveAt(0);

            WorldController.ResumeLastPowerAnimation();
        }
        #endregion

        #region Properties

        public Combat Combat => combat;

        public CombatPositionTargetingController CombatPositionTargetingController{ get { return combatPositionTargetingController; } }
        
        /// <summary>
        /// Gets the current active unit description panel.
        /// Null if the description panel is not showing.
        /// </summary>
        public CombatUnitDescriptionCell CurrentUnitDescriptionPanel
        {
            get
            {
                // Null when neither power panel is visible, in which case
                // CurrentDescriptionPanelCombatUnit is null too.
                if (combatPowerPanelController.IsVisible)
                {
                    return combatPowerPanelController.UnitDescriptionPanel;
                }
                else if (combatPowerPanelControllerFlipped.IsVisible)
                {
                    return combatPowerPanelControllerFlipped.UnitDescriptionPanel;
                }
                return null;
            }
        }

        public CombatUnit CurrentDescriptionPanelCombatUnit
        {
            get
            {
                CombatUnitDescriptionCell combatCell = CurrentUnitDescriptionPanel;
                if (combatCell != null)
                {
                    return combatCell.Unit;
                }
                return null;
            }
        }

        /// <summary>
        /// Starts with an empty delegate, so raising the event never needs a null check; the same
        /// applies to OnCombatPhaseChanged.
        /// </summary>
        public event Action<int, float> OnCombatTimeElapsed = delegate { };
        #endregion

        #region Help

        public void DisplayTutorial(List<TutorialData> tutorials, Position position = Position.A1)
        {
            //sort tutorials to get the ones with the highest priority first...
            if (tutorials.Count > 0)
            {
                // Sorts the caller's list in place, highest priority first, and shows only the
                // first entry; for example, priorities 1, 5 and 3 show the priority-5 tutorial. An
                // empty list shows nothing.
                tutorials.Sort((a, b) => b.priority.CompareTo(a.priority));
                tutorialController.Toggle(true, tutorials[0], position);
            }
        }

        public void HideTutorial()
        {
            tutorialController.Toggle(false);
        }
        #endregion

        #region Phase Handling

        public event Action<Phase> OnCombatPhaseChanged = delegate { };

        public Phase CurrentPhase
        {
            get => phase;
            private set
            {
                // The event fires only on an actual change, so setting the same phase twice raises
                // it once.
                if (phase != value)
                {
                    phase = value;
                    OnCombatPhaseChanged(phase);
                }
            }
        }

        private Phase phase;

        #endregion

        #region Debug
        /// <summary>
        /// ONLY IN DEVELOPMENT!!!
        /// </summary>
        public bool IsAPowerPanelTraitOrEffectShowing()
        {
            // Only the visible panel is asked, unflipped first; if neither is visible, the answer
            // is false.
            if (combatPowerPanelController.IsVisible)
                return combatPowerPanelController.IsATraitOrEffectShowing();
            else if (combatPowerPanelControllerFlipped.IsVisible)
                return combatPowerPanelControllerFlipped.IsATraitOrEffectShowing();

            return false;
        }

        /// <summary>
        /// ONLY IN DEVELOPMENT!!!
        /// </summary>
        public bool IsAPowerPanelTraitAndEffectPopupShowing()
        {
            if (combatPowerPanelController.IsVisible)
                return combatPowerPanelController.IsTraitAndEffectPopupShowing();
            else if (combatPowerPanelControllerFlipped.IsVisible)
                return combatPowerPanelControllerFlipped.IsTraitAndEffectPopupShowing();

            return false;
        }
        #endregion

        #region Rewind

        public bool IsRewindAvailable()
        {
            // Needs a combat, a rewind not yet used in this game, and at least one elapsed round.
            return Combat != null && !Combat.Game.UsedRewind && Combat.Time.Rounds > 0;
        }

        public void Rewind()
        {
            // Loads the checkpoint keyed by the current round count. ConfigureCombat saves under
            // Rounds + 1, so a combat configured at round 2 saves key 3, which a rewind taken at
            // round 3 loads.
            if (Combat != null && Combat.Time.Rounds > 0)
            {
                rewinding = true;
                GameController.RewindLoad(Combat.Time.Rounds);
            }
        }

        private void CheckRewinding()
        {
            // Consumed once: the first combat configured after Rewind has UsedRewind set, and
            // later combats are unaffected.
            if (rewinding)
            {
                rewinding = false;
                if (Combat != null)
                {
                    Combat.Game.UsedRewind = true;
                }
            }
        }
        #endregion

        #region MonoBehaviour

        private void Awake()
        {
            // initialize subcontrollers
            combatHUDController.Initialize();
            // The sub-controllers are initialised before the input listener is handed to them and
            // to the info bar.
            combatPositionTargetingController.Initialize();
            combatPositionTargetingController.SetInputListener(inputListener);
            buttonInfoBar.Configure(inputListener);

            // configure button info bars
            combatPowerPanelController.UnitDescriptionPanel.ConfigureInputIcon(inputListener, "EngageEffectInspectionMode");
            combatPowerPanelControllerFlipped.UnitDescriptionPanel.ConfigureInputIcon(inputListener, "EngageEffectInspectionMode");

            // configure inspect mouse controls
            inspectUnitButtonsRoot.SetActive(false);
            enterInspectUnitsModeButton.SetVisible(false);
            exitInspectUnitsModeButton.SetVisible(false);

            // start state machine
            GoToState(new DisconnectedState(this));
            // The state machine is put in DisconnectedState before game handlers are connected, so
            // any combat connection that follows starts from a defined state.
            ConnectGameHandlers();
        }

        /// <summary>
        /// Set in OnDestroy before handlers are disconnected, so OnGameDisconnected still
        /// unsubscribes but skips tearing down combat on a destroyed object.
        /// </summary>
        private bool destroyed = false;
        
        private void OnDestroy()
        {
            destroyed = true;
            DisconnectGameHandlers();
        }
        #endregion

        #region GameMonoBehaviour Overrides

        public void StartActiveCombat()
        {
            // Without an active combat, this leaves the current state unchanged.
            if (Game.ActiveCombat != null)
            {
                GoToState(new IntroPhaseState(this));
            }
        }

        protected override void OnGameConnected(SRRWGame game)
        {
            // Subscribes for later combats; if a combat is already running, it is configured at
            // once and started after a 0.5 second delay.
            game.OnCombatConnected += OnCombatConnected;
            game.OnCombatDisconnected += OnCombatDisconnected;

            if (game.IsInCombat())
            {
                OnCombatConnected(game.ActiveCombat);

                StartCoroutine(DelayedStartActiveCombat());
            }
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            // Unsubscription always happens; combat teardown runs only while the object is alive
            // and the game is still in combat.
            game.OnCombatConnected -= OnCombatConnected;
            game.OnCombatDisconnected -= OnCombatDisconnected;

            if (destroyed)
            {
                return;
            }

            if (game.IsInCombat())
            {
                OnCombatDisconnected(game.ActiveCombat);
            }
        }

        private void OnCombatConnected(Combat combat)
        {
            // ConfigureCombat must run first, because it stores the combat and places actors and
            // HUDs before the focus display and the event subscriptions.
            ConfigureCombat(combat);

            // Shows the player's current squad focus resource against the squad's limit, with zero
            // as the third value.
            combatHUDController.RefreshPlayerSquadFocus(
                Game.PlayerResources[Game.SquadFocusResourceType],
                Game.PlayerSquad.SquadFocusLimit,
                0);
            combatPowerPanelController.RootLayoutGroup.UpdateChildCache();

            combat.OnUnitStateChanged += OnCombatUnitStateChanged;
            combat.OnEffectApplied += OnCombatEffectApplied;
            combat.OnEffectExpired += OnCombatEffectExpired;

            // we get a reference to the active mission here because combats can exist outside of missions
            Game.OnMissionConnected += OnMissionConnected;
            Game.OnMissionDisconnected += OnMissionDisconnected;

            if (Game.IsOnMission())
            {
                OnMissionConnected(Game.ActiveMission);
            }
        }

        private void OnCombatDisconnected(Combat combat)
        {
            // Disconnects of any combat other than the one stored here are ignored.
            if (this.combat == combat)
            {
                // The loop index only counts; each pass pops the top modal. Popping everything
                // first means the last pop resumes the base state, so GoToState then exits it
                // without extra suspend and resume calls.
                for (var i = modals.Count - 1; i >= 0; --i)
                {
                    PopModalState();
                }

                GoToState(new DisconnectedState(this));
                WorldController.ExitCombat();
                combatHUDController.ClearAllHUDs();

                combat.OnUnitStateChanged -= OnCombatUnitStateChanged;
                combat.OnEffectApplied -= OnCombatEffectApplied;
                combat.OnEffectExpired -= OnCombatEffectExpired;

                // Raises OnCombatPhaseChanged with None unless the phase already was None.
                CurrentPhase = Phase.None;
                this.combat = null;

                // we get a reference to the active mission here because combats can exist outside of missions
                Game.OnMissionConnected -= OnMissionConnected;
                Game.OnMissionDisconnected -= OnMissionDisconnected;

                if (Game.IsOnMission())
                {
                    OnMissionDisconnected(Game.ActiveMission);
                }
            }
        }

        private void OnMissionConnected(Mission mission)
        {
            mission.OnAbandonCurrentCombat += OnAbandonCurrentCombat;
        }

        private void OnMissionDisconnected(Mission mission)
        {
            mission.OnAbandonCurrentCombat -= OnAbandonCurrentCombat;
        }

        private void OnAbandonCurrentCombat()
        {
            // Abandoning the current combat goes straight to EndingState, with true passed as its
            // flag.
            GoToState(new EndingState(this, true));
        }
        #endregion

        #region Combat Action/Presentation Logic

        private void ConfigureCombat(Combat combat)
        {
            this.combat = combat;

            // Positions 0 to 11 are all visited; AddUnit skips empty ones, and summon is false, so
            // no summon animation plays on setup.
            for (int i=0; i<12; ++i)
            {
                var position = (Position)i;
                AddUnit(position, false);
            }

            // Checked before saving, so a combat loaded by a rewind is flagged as having used it
            // before its own checkpoint is written.
            CheckRewinding();
            GameController.RewindSave(combat.Time.Rounds + 1);
        }

        private IEnumerator DelayedStartActiveCombat()
        {
            yield return Tools.GetPooledWaitForSeconds(0.5f);

            StartActiveCombat();
        }

        private void AddUnit(Position position, bool summon)
        {
            if (combat.HasUnitOccupyingPosition(position))
            {
                var unit = combat.GetUnitAtPosition(position);
                var unitActor = WorldController.SetUnit(unit.Unit, position);
                // The HUD is configured at once with the new actor, and again when its asset
                // finishes loading; if the asset is already loaded, the handler is also called
                // directly. The local function captures this unit and position.
                unitActor.onUnitAssetLoaded += OnCombatUnitActorLoaded;

                if (summon)
                {
                    unitActor.PlaySummonAnimation();
                }

                void OnCombatUnitActorLoaded(UnitActor loadedActor)
                {
                    combatHUDController.Configure(unit, position, loadedActor);
                }

                combatHUDController.Configure(unit, position, unitActor);

                if (unitActor.UnitAssetLoaded)
                {
                    OnCombatUnitActorLoaded(unitActor);
                }
            }
        }

        private void RemoveUnit(CombatUnit unit, bool immediate = false, bool captured = false)
        {
            // Player units that are not captured play their death removal on the actor, and their
            // HUD is not cleared here; all other units have their HUD cleared and are removed from
            // the world, immediately if asked.
            if (unit.IsPlayerUnit && !captured)
            {
                // don't put the spawn instance back in the pool if it will be destroyed shortly
                var spawnInstance = WorldController.GetUnitActor(unit.ID, false);
                spawnInstance.RemoveByDeath();
            }
            else
            {
                combatHUDController.ClearHUD(unit);
                WorldController.RemoveUnit(unit.Unit, immediate);
            }
        }

        public event Action OnStaggeredUnitRefreshComplete = delegate { };

        private UnitActor GetUnitActor(CombatUnit unit, bool includeDeadActors = false)
        {
            return WorldController.GetUnitActor(unit.Unit.ID, includeDeadActors);
        }

        private UnitActor GetUnitActor(Position position)
        {
            return WorldController.GetUnitActor(position, PositionContext.Combat);
        }
        #endregion

        #region Unit State Handling

        private void OnCombatUnitStateChanged(CombatUnit unit, CombatUnit.UnitState oldState, CombatUnit.UnitState state)
        {
            // Only the Recovering to Ready transition is ignored; for example, Ready to Recovering
            // still refreshes. All refreshes here are skipped while ExecutePowerState is active.
            if (oldState != CombatUnit.UnitState.Recovering || state != CombatUnit.UnitState.Ready)
            {
                if (this.state is ExecutePowerState == false)
                {
                    RefreshUnitActorEffects(unit);
                }
            }
        }

        private void OnCombatEffectApplied(CombatUnit unit, Effect effect, CombatUnit source, CombatPowerExecution powerExecution)
        {
            // Effect changes skip actor refreshes while a power is executing, as unit state
            // changes do.
            if (state is ExecutePowerState == false)
            {                
                RefreshUnitActorEffects(unit);
            }
        }

        private void OnCombatEffectExpired(CombatUnit unit, CombatUnitEffect combatUnitEffect)
        {
            if (state is ExecutePowerState == false)
            {                
                RefreshUnitActorEffects(unit);
            }
        }

        /// <summary>
        /// True while any unit has an actor whose asset is still null; units without an actor do
        /// not count as loading.
        /// </summary>
        private bool IsAnyUnitActorLoading()
        {
            var playerUnits = combat.GetPlayerUnits();
            for (var i = 0; i < playerUnits.Count; ++i)
            {
                var unitActor = GetUnitActor(playerUnits[i]);
                if (unitActor != null && unitActor.UnitAsset == null)
                {
                    return true;
                }
            }

            var enemyUnits = combat.GetEnemyUnits();
            for (var i = 0; i < enemyUnits.Count; ++i)
            {
                var unitActor = GetUnitActor(enemyUnits[i]);
                if (unitActor != null && unitActor.UnitAsset == null)
                {
                    return true;
                }
            }

            return false;
        }

        private void SetAnimatingPowerExecution(CombatPowerExecution animatingPowerExecution)
        {
            if (this.animatingPowerExecution != animatingPowerExecution)
            {
                CombatUnit previousSourceUnit = null;
                if (this.animatingPowerExecution != null)
                {
                    previousSourceUnit = this.animatingPowerExecution.power.Unit;
                }
                this.animatingPowerExecution = animatingPowerExecution;

                // Only the previous source unit is refreshed, because RefreshUnitActorEffects
                // skipped it while its execution was the animating one; the new source unit is not
                // refreshed here.
                if (previousSourceUnit != null)
                {
                    RefreshUnitActorEffects(previousSourceUnit);
                }
            }
        }

        private void RefreshUnitActorEffects(CombatUnit unit, bool forced = false)
        {
            // Leaves the animating power's source unit alone unless forced; a unit with no actor
            // is also skipped.
            if (forced || animatingPowerExecution == null || animatingPowerExecution.power.Unit != unit)
            {
                var unitActor = GetUnitActor(unit);
                if (unitActor != null)
                {
                    unitActor.RefreshUnitIdleAnimation(unit.State, unit.CurrentPowerExecution, unit.Effects);
                }
            }
        }

        private void RefreshAllUnitActorEffects()
        {
            var units = combat.GetPlayerUnits();
            for (var i = 0; i < units.Count; ++i)
            {
                RefreshUnitActorEffects(units[i]);
            }
            units = combat.GetEnemyUnits();
            for (var i = 0; i < units.Count; ++i)
            {
                RefreshUnitActorEffects(units[i]);
            }
        }

        private IEnumerator StaggeredRefreshAllUnitActorEffects(float timePerUnit)
        {
            // Only units whose actor shows an idle state that does not match the unit's state and
            // effects are gathered.
            var units = new List<CombatUnit>();
            var playerUnits = combat.GetPlayerUnits();
            for (var i = 0; i < playerUnits.Count; ++i)
            {
                var unitActor = GetUnitActor(playerUnits[i]);
                if (unitActor != null && !unitActor.IsIdleStateCorrect(playerUnits[i].State, playerUnits[i].Effects))
                {
                    units.Add(playerUnits[i]);
                }
            }
            var enemyUnits = combat.GetEnemyUnits();
            for (var i = 0; i < enemyUnits.Count; ++i)
            {
                var unitActor = GetUnitActor(enemyUnits[i]);
                if (unitActor != null && !unitActor.IsIdleStateCorrect(enemyUnits[i].State, enemyUnits[i].Effects))
                {
                    units.Add(enemyUnits[i]);
                }
            }

            // Fisher–Yates shuffle: each pass swaps the element at index n with a random index
            // from 0 to n, so every order is equally likely. Example: with 3 units, n takes the
            // values 2 and then 1.
            var random = new System.Random();
            var n = units.Count;
            while (n > 1) {
                n -= 1;
                var k = random.Next(n + 1);
                var value = units[k];
                units[k] = units[n];
                units[n] = value;
            }

            // Each refresh is followed by a wait of timePerUnit, so 3 units at 0.1 finish after
            // about 0.3 seconds. With no units, the completion event fires as soon as the
            // coroutine starts.
            for (int i=0, imax=units.Count; i<imax; ++i)
            {
                RefreshUnitActorEffects(units[i]);
                yield return Tools.GetPooledWaitForSeconds(timePerUnit);
            }
            OnStaggeredUnitRefreshComplete();
        }
        #endregion

        #region State Machine

        private abstract partial class CombatControllerState
        {
            public const float ZERO_BEAT_LENGTH = 0f;
            public const float BLINK_BEAT_LENGTH = 0.1f;
            public const float SHORT_BEAT_LENGTH = 0.3f;
            public const float NORMAL_BEAT_LENGTH = 0.5f;
            public const float LONG_BEAT_LENGTH = 0.8f;
            public const float EXTRA_LONG_BEAT_LENGTH = 1.3f;

            public const float FAST_FORWARD_TIME_SCALE = 4f;
            public const float SLOWER_FAST_FORWARD_TIME_SCALE = 2f;

            protected CombatController combatController;

            public CombatControllerState(CombatController combatController)
            {
                this.combatController = combatController;
            }

            /// <summary>
            /// Reads the controller's current combat, which is null while disconnected.
            /// </summary>
            protected Combat Combat { get { return combatController.combat; } }

            public virtual void Enter() { }
            public virtual void Exit() { }
            public virtual void Suspend() { }
            public virtual void Resume() { }
            public virtual void Process() { }

            public virtual string GetStateDebugInfo()
            {
                return GetType().Name;
            }

            protected void BackToReady()
            {
                combatController.GoToState(new ReadyState(combatController));
            }

            protected void WaitThenGoBackToReady(float time)
            {
                // After the delay, BackToReady runs whatever state is current by then.
                combatController.StartCoroutine(DoWaitThenGoBackToReady(time));
            }

            private IEnumerator DoWaitThenGoBackToReady(float time)
            {
                yield return Tools.GetPooledWaitForSeconds(time);

                BackToReady();
            }

            protected void ConnectToFastForwardEvents()
            {
                combatController.inputListener.OnEnterFastForwardMode += OnEnterFastForwardMode;
                combatController.inputListener.OnExitFastForwardMode += OnExitFastForwardMode;

                combatController.combatFastForwardPanel.ShowFastForwardPossibleDisplay(true);

                // The current input is applied at once: holding the button or the profile's
                // always-fast-forward option enters the mode, otherwise it is exited, so the state
                // starts in step with the input.
                if (combatController.inputListener.IsFastForwardButtonDown || PlayerProfile.GetAlwaysFastForwardInCombat())
                {
                    OnEnterFastForwardMode();
                }
                else
                {
                    OnExitFastForwardMode();
                }
            }
        }

        private void GoToState(CombatControllerState next)
        {
            if (state != null)
            {
                // A state covered by modals was suspended, so it is resumed first, and Exit always
                // runs on a resumed state.
                if (modals.Count > 0)
                {
                    state.Resume();
                }
                state.Exit();
            }

            state = next;
            if (state != null)
            {
                state.Enter();
                state.Process();
                // The new state is entered and processed, then suspended at once if modals are
                // still open; the modals themselves are not touched.
                if (modals.Count > 0)
                {
                    state.Suspend();
                }
            }
        }

        /// <summary>
        /// Index 0 is the top, active modal.
        /// </summary>
        private readonly List<CombatControllerState> modals = new List<CombatControllerState>();

        private void PushModalState(CombatControllerState modal)
        {
            // Null is ignored. Otherwise, whatever is on top is suspended (the base state if no
            // modal is open, or else the current top modal) before the new modal is entered and
            // processed.
            if (modal != null)
            {
                if (modals.Count == 0 && state != null)
                {
                    state.Suspend();
                }
                else if (modals.Count > 0)
                {
                    modals[0].Suspend();
                }

                modals.Insert(0, modal);
                modals[0].Enter();
                modals[0].Process();
            }
        }

        private void PopModalState()
        {
            // Does nothing when no modal is open; otherwise it exits the top modal and resumes the
            // one below, or the base state when none is left.
            if (modals.Count > 0)
            {
                modals[0].Exit();
                modals.RemoveAt(0);

                if (modals.Count == 0 && state != null)
                {
                    state.Resume();
                }
                else if (modals.Count > 0)
                {
                    modals[0].Resume();
                }
            }
        }
        #endregion

        #region AI Selection

        private int lastPlayerUnitToSelectPowerIndex = -1;
        #endregion
    }
}
