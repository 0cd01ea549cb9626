/*
 * Runs the combat timeline strip: it follows the game's combat connect and disconnect events,
 * subscribes to the active combat's scheduling events and the controller's phase changes, and
 * keeps one pooled portrait per scheduled power execution in executingPortraits. RebuildTimeline
 * sorts each scheduled power into the displayed, a later or an earlier round and sets each
 * portrait's target. After the portraits' travel time, PostRebuildTimeline hides portraits from
 * other rounds and merges same-time, same-side portraits into collated windows.
 * GetTimelineObjectTargetPosition turns a combat time into a screen position. Reschedules are
 * queued as they arrive and animated later by ProcessRescheduledPowersQueue, while a separate
 * preview portrait, the fill bar, the round number and the round navigation buttons get their own
 * animations and events.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Each portrait and collated window it shows is a clone of one of the four templates, with
    /// separate templates and pools for ally and enemy entries.
    /// </summary>
    public class CombatTimelineController : AnimatingPanel
    {
        [Header("Timeline")]
        [SerializeField]
        private CombatTimelinePortrait portraitTemplate;
        [SerializeField]
        private CombatTimelineCollatedWindow collatedWindowTemplate;
        [SerializeField]
        private CombatTimelinePortrait enemyPortraitTemplate;
        [SerializeField]
        private CombatTimelineCollatedWindow enemyCollatedWindowTemplate;
        [Space(8)]
        [SerializeField]
        private Transform roundRoot;
        [SerializeField]
        private Image roundFlashFill;
        [SerializeField]
        private TextMeshProUGUI roundText;
        /// <summary>
        /// Exactly one of these two backgrounds is visible at a time, switched by ShowExecutingBG.
        /// </summary>
        [SerializeField]
        private AnimatingPanel normalBG;
        [SerializeField]
        private AnimatingPanel executingBG;
        [Header("Fill Bar")]
        [SerializeField]
        protected Image fillBar;
        /// <summary>
        /// Base duration in seconds of each fill bar tween, scaled by the controller's timing
        /// multiplier before use.
        /// </summary>
        [SerializeField]
        private float fillBarMoveTime = 0.2f;
        [SerializeField]
        private Ease fillEaseType = Ease.Linear;
        [Header("Fixed Positions")]
        [SerializeField]
        private RectTransform onDeckPosition;
        /// <summary>
        /// Shared screen anchor where every portrait from a later round, other than one exactly on
        /// deck, is parked.
        /// </summary>
        [SerializeField]
        private RectTransform futureRoundPosition;
        /// <summary>
        /// The two ends of the timeline: a time's seconds within the displayed round are placed by
        /// interpolating between these x positions.
        /// </summary>
        [SerializeField]
        private RectTransform leftmostPosition;
        [SerializeField]
        private RectTransform rightmostPosition;
        [Header("Navigation Buttons")]
        [SerializeField]
        private NavigableButton nextRoundButton;
        [SerializeField]
        private NavigableButton previousRoundButton;

        /// <summary>
        /// Maps each power execution on the timeline to its portrait. It keeps portraits for
        /// executions in any round, not only the displayed one, so reschedules and animation calls
        /// can reach them by execution.
        /// </summary>
        private Dictionary<Combat.CombatPowerExecution, CombatTimelinePortrait> executingPortraits = new Dictionary<Combat.CombatPowerExecution, CombatTimelinePortrait>();
        /// <summary>
        /// Pooled ally portraits; a portrait that is not visible is free to be reused by
        /// GetPooledTimelinePortrait.
        /// </summary>
        private List<CombatTimelinePortrait> portraitPool = new List<CombatTimelinePortrait>();
        private List<CombatTimelineCollatedWindow> collatedWindows = new List<CombatTimelineCollatedWindow>();
        /// <summary>
        /// Pooled enemy portraits, kept apart so each side is cloned from its own template and
        /// collated only with its own side.
        /// </summary>
        private List<CombatTimelinePortrait> enemyPortraitPool = new List<CombatTimelinePortrait>();
        private List<CombatTimelineCollatedWindow> enemyCollatedWindows = new List<CombatTimelineCollatedWindow>();

        /// <summary>
        /// Objects belonging to the displayed round, including the next round's second-zero
        /// entries. HardRebuildTimeline also adds visible collated windows here and sorts the list
        /// by time.
        /// </summary>
        private List<CombatTimelineObject> currentTimelineOrder = new List<CombatTimelineObject>();
        /// <summary>
        /// Portraits scheduled in a later round, filled by RebuildTimeline and sent off the
        /// timeline by PostRebuildTimeline.
        /// </summary>
        private List<CombatTimelineObject> futureRoundTimelineOrder = new List<CombatTimelineObject>();
        private List<CombatTimelineObject> previousRoundTimelineOrder = new List<CombatTimelineObject>();
        /// <summary>
        /// Executions seen in the most recent RebuildTimeline; RemoveInvalidExecutingPortraits
        /// hides any mapped portrait whose execution is missing here.
        /// </summary>
        private List<Combat.CombatPowerExecution> validPowerExecutions = new List<Combat.CombatPowerExecution>();
        /// <summary>
        /// Portraits whose execution was rescheduled, each holding its old time in
        /// RescheduledCombatTime and its new time in CombatTime until ProcessRescheduledPowersQueue
        /// animates and clears them.
        /// </summary>
        private List<CombatTimelinePortrait> rescheduledPowersQueue = new List<CombatTimelinePortrait>();
        /// <summary>
        /// Interrupted executions waiting for PlayInterruptedPortraitAnimation to be called with
        /// the unit that owns them.
        /// </summary>
        private List<Combat.CombatPowerExecution> interruptedPowerExecutions = new List<Combat.CombatPowerExecution>();
        /// <summary>
        /// A single portrait, separate from both pools, that shows where a power being chosen would
        /// land.
        /// </summary>
        private CombatTimelinePortrait previewPortrait = null;
        /// <summary>
        /// Used by ShowPreview to tell whether the previewed unit changed, so the preview is
        /// snapped back to the on-deck spot instead of sliding from the last unit's time.
        /// </summary>
        private Unit lastPreviewUnit = null;
        /// <summary>
        /// Y and Z of the portrait template after Init; every computed target position reuses them,
        /// so only X varies along the timeline.
        /// </summary>
        private float portraitStartingY;
        private float portraitStartingZ;
        /// <summary>
        /// The pending wait before PostRebuildTimeline; kept so a newer rebuild can stop it before
        /// it runs on lists that are about to be refilled.
        /// </summary>
        private Coroutine rebuildTimelineCoroutine = null;
        /// <summary>
        /// The blinking background coroutine started by ShowPreviewExecutingBG, stopped before a
        /// new one starts.
        /// </summary>
        private Coroutine executingBGPreviewCoroutine = null;

        public Combat CurrentCombat { get; private set; }
        /// <summary>
        /// Reads the combat clock's round count, or -1 when no combat is connected, so any
        /// displayed round is then treated as later than the current one.
        /// </summary>
        public int CurrentRound { get { return CurrentCombat == null ? -1 : CurrentCombat.Time.Rounds; } }

        public event System.Action OnFillBarAnimationComplete = delegate { };
        public event System.Action OnDisplayedRoundAnimationComplete = delegate { };
        public event System.Action<bool> OnNextRoundButtonSelected = delegate { };
        public event System.Action<bool> OnPreviousRoundButtonSelected = delegate { };
        public event System.Action<Combat.CombatUnit, bool> OnTimelineUnitHighlighted = delegate { };
        public event System.Action<Combat.CombatUnit, bool> OnTimelineUnitSelected = delegate { };
        public event System.Action<Combat.CombatUnit, bool> OnTimelineUnitCancelPowerSelected = delegate { };

        /// <summary>
        /// The round the timeline is drawn for, which can differ from CurrentRound while the player
        /// browses rounds; target positions and on-deck checks are measured against it.
        /// </summary>
        public int CurrentDisplayedRound { get; private set; }


        /// <summary>
        /// Set while ProcessRescheduledPowersQueue runs, so a second start returns at once instead
        /// of replaying the same queue.
        /// </summary>
        public bool IsProcessingRescheduledPowersQueue { get; private set; }

        /// <summary>
        /// Game handlers are connected here and the round buttons hooked up; OnDestroy undoes both,
        /// checking that the buttons still exist.
        /// </summary>
        private void Awake()
        {
            ConnectGameHandlers();

            nextRoundButton.OnSelected += HandleOnNextRoundButtonSelected;
            previousRoundButton.OnSelected += HandleOnPreviousRoundButtonSelected;
        }

        private void OnDestroy()
        {
            DisconnectGameHandlers();
            if(nextRoundButton != null)
            {
                nextRoundButton.OnSelected -= HandleOnNextRoundButtonSelected;
            }
            if (previousRoundButton != null)
            {
                previousRoundButton.OnSelected -= HandleOnPreviousRoundButtonSelected;
            }
        }

        protected override void Init()
        {
            // Templates stay hidden and are only used as the source for clones.
            portraitTemplate.SetVisible(false, 0.0f);
            collatedWindowTemplate.SetVisible(false, 0.0f);
            enemyPortraitTemplate.SetVisible(false, 0.0f);
            enemyCollatedWindowTemplate.SetVisible(false, 0.0f);
            fillBar.fillAmount = 0;

            // Captured before any clone exists, so every position built by
            // GetTimelineObjectTargetPosition shares the template's row height and depth.
            portraitStartingY = portraitTemplate.Position.y;
            portraitStartingZ = portraitTemplate.Position.z;

            // Setup preview portrait
            previewPortrait = Instantiate(portraitTemplate, portraitTemplate.transform.parent);
            previewPortrait.SetController(this);
            // The preview does not take mouse input, and it glides to each new target over 0.2 s
            // with OutQuad because its targeting mode animates toward TargetPosition instead of
            // snapping.
            previewPortrait.SetMouseButtonEnabled(false);
            previewPortrait.timeToTarget = 0.2f;
            previewPortrait.easeType = Ease.OutQuad;
            previewPortrait.CurrentTargetingMode = CombatTimelineObject.TargetingMode.AnimateToTargetPosition;
            previewPortrait.PlayTimelinePreviewAnimation();
            previewPortrait.name = "Preview Portrait";

            // The base Init runs last, after the templates are hidden and the preview is ready.
            base.Init();
        }

        protected override void OnGameConnected(SRRWGame game)
        {
            // Init may not have run yet when the game connects first, and the templates and
            // preview portrait must exist before a combat connects.
            if (!isInitialized)
            {
                Init();
            }

            game.OnCombatConnected += OnCombatConnected;
            game.OnCombatDisconnected += OnCombatDisconnected;

            // If a combat is already running, its connect event has already fired, so the handler
            // is called directly to catch up.
            if (game.IsInCombat())
            {
                OnCombatConnected(game.ActiveCombat);
            }
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnCombatConnected -= OnCombatConnected;
            game.OnCombatDisconnected -= OnCombatDisconnected;

            // Mirrors connection: an active combat is disconnected by hand so its event handlers
            // are removed.
            if (game.IsInCombat())
            {
                OnCombatDisconnected(game.ActiveCombat);
            }
        }

        private void OnCombatConnected(Combat combat)
        {
            // Set first because CurrentRound and the rebuild below read it.
            CurrentCombat = combat;

            combat.OnPowerExecutionScheduled += OnPowerExecutionScheduled;
            combat.OnPowerExecutionUnscheduled += OnPowerExecutionUnscheduled;
            combat.OnPowerExecutionRescheduled += OnPowerExecutionRescheduled;
            combat.OnPowerExecutionInterrupted += OnPowerExecutionInterrupted;
            combat.OnPowerExecuted += OnPowerExecuted;

            // The background is synced to the phase already in progress, since no phase change
            // event will arrive for it.
            CombatController.OnCombatPhaseChanged += OnCombatPhaseChanged;
            OnCombatPhaseChanged(CombatController.CurrentPhase);

            // The first build snaps every portrait to place instead of sliding them in from the
            // default spot.
            RebuildTimeline(CurrentRound, setAllPositionsInstantly : true);
        }

        private void OnCombatDisconnected(Combat combat)
        {
            // Handlers are removed before the destroyed check so a controller torn down mid-combat
            // still stops listening.
            CurrentCombat = null;

            combat.OnPowerExecutionScheduled -= OnPowerExecutionScheduled;
            combat.OnPowerExecutionUnscheduled -= OnPowerExecutionUnscheduled;
            combat.OnPowerExecutionRescheduled -= OnPowerExecutionRescheduled;
            combat.OnPowerExecutionInterrupted -= OnPowerExecutionInterrupted;
            combat.OnPowerExecuted -= OnPowerExecuted;

            CombatController.OnCombatPhaseChanged -= OnCombatPhaseChanged;

            // When the controller itself is being destroyed, the portraits go with it, so the pool
            // cleanup is skipped.
            if (isDestroyed)
            {
                return;
            }

            // Only pooled portraits are destroyed; the collated windows and the preview portrait
            // are kept for the next combat.
            for (int i = portraitPool.Count - 1; i >= 0; i--)
            {
                Destroy(portraitPool[i].gameObject);
            }
            for (int i = enemyPortraitPool.Count - 1; i >= 0; i--)
            {
                Destroy(enemyPortraitPool[i].gameObject);
            }
            portraitPool.Clear();
            enemyPortraitPool.Clear();
            executingPortraits.Clear();
            rescheduledPowersQueue.Clear();
            interruptedPowerExecutions.Clear();
        }

        private void OnPowerExecutionScheduled(Combat.CombatTime time, Combat.CombatPowerExecution powerExecution)
        {
            // Powers flagged to stay off the timeline produce no rebuild or animation here.
            if (!powerExecution.power.Power.Power.PowerData.blockUITimelineEntry)
            {
                // A power with zero execution time runs right away, so the timeline is rebuilt at
                // its original times without delays and the executing background is shown.
                bool includeTimeDelays = powerExecution.power.Power.ExecutionTime != 0;
                RebuildTimeline(CurrentDisplayedRound, includeTimeDelays, false);
                if (!includeTimeDelays)
                {
                    ShowExecutingBG(true);
                }

                // RebuildTimeline creates and maps the portrait synchronously, so a newly
                // scheduled power normally already has an entry here.
                if (executingPortraits.ContainsKey(powerExecution))
                {
                    executingPortraits[powerExecution].PlaySetInTimelineAnimation();
                }
            }
        }

        private void OnPowerExecutionUnscheduled(Combat.CombatTime time, Combat.CombatPowerExecution powerExecution)
        {

        }

        private void OnPowerExecutionRescheduled(Combat.CombatTime time, Combat.CombatPowerExecution powerExecution)
        {
            // Only the times are swapped here; the motion is deferred to
            // ProcessRescheduledPowersQueue, which compares the two stored times to choose a
            // hastened or delayed animation.
            if (executingPortraits.ContainsKey(powerExecution))
            {
                CombatTimelinePortrait portrait = executingPortraits[powerExecution];
                portrait.RescheduledCombatTime = portrait.CombatTime;
                portrait.SetCombatTime(time);
                rescheduledPowersQueue.Add(portrait);
            }
        }

        private void OnPowerExecutionInterrupted(Combat.CombatPowerExecution powerExecution)
        {
            // Stored rather than animated at once; PlayInterruptedPortraitAnimation later matches
            // it by unit.
            if (powerExecution != null)
            {
                interruptedPowerExecutions.Add(powerExecution);
            }
        }

        private void OnPowerExecuted(Combat.CombatPowerExecution powerExecution, IList<Combat.CombatPowerResult> results)
        {
            // Of all result types, only Redirection updates the timeline: the portrait of the
            // redirected execution refreshes its view.
            foreach (Combat.CombatPowerResult result in results)
            {
                switch (result.type)
                {
                    case Combat.CombatPowerResult.Type.Redirection:
                        {
                            if (result.powerExecution != null && executingPortraits.ContainsKey(result.powerExecution))
                            {
                                executingPortraits[result.powerExecution].UpdateView();
                            }
                            break;
                        }
                }
            }
        }

        private void OnCombatPhaseChanged(CombatController.Phase phase)
        {
            // Any phase other than Execution shows the normal background.
            ShowExecutingBG(phase == CombatController.Phase.Execution);
        }


        // Updates the UI with the expected preview of the given power being put into the timeline
        public void ShowPreview(Combat.CombatUnit combatUnit, Combat.CombatUnitPower combatUnitPower, Combat.CombatTime time, Combat.CombatUnit target = null)
        {
            // Compared by Unit so that the same unit previewing a different power or time keeps
            // its preview position and animates from there.
            bool previewSwitchedUnits = lastPreviewUnit != combatUnit.Unit;
            HidePreview(previewSwitchedUnits);
            // The time is set before the target so the portrait's stored time and screen position
            // agree.
            previewPortrait.SetCombatTime(time);
            previewPortrait.UpdateView(combatUnit, combatUnitPower.Power, null, true);
            previewPortrait.SetVisible(true);
            previewPortrait.TargetPosition = GetTimelineObjectTargetPosition(time);
            // Last sibling draws the preview above the real portraits under the same parent.
            previewPortrait.SetAsLastSibling();
            lastPreviewUnit = combatUnit.Unit;
        }

        public void HidePreview(bool resetPosition = false)
        {
            previewPortrait.SetVisible(false);

            // Resetting snaps the hidden preview to the on-deck spot at the template's row, so the
            // next ShowPreview slides it in from there.
            if (resetPosition)
            {
                previewPortrait.SetTargetInstantly(new Vector3(onDeckPosition.position.x, portraitStartingY, portraitStartingZ));
            }
        }

        public void ShowTimeShiftOnPreview(Combat.CombatTime previewTime)
        {
            // Only the preview moves; its stored combat time is left unchanged.
            previewPortrait.PlayTimeShiftAnimation(GetTimelineObjectTargetPosition(previewTime));
        }

        public void StopAllAnimationsOnPreview()
        {
            previewPortrait.StopAllAnimationsAndResetState();
        }

        public void ShowExecutingBG(bool doShow)
        {
            // The two backgrounds are always set opposite to each other.
            normalBG.SetVisible(!doShow);
            executingBG.SetVisible(doShow);
        }

        // Shows or hides "Executing" portion of background
        public void ShowPreviewExecutingBG(bool doPreview)
        {
            // Stopping a running blink also restores the normal background, because the coroutine
            // may have stopped while the executing one was shown.
            if (executingBGPreviewCoroutine != null)
            {
                StopCoroutine(executingBGPreviewCoroutine);
                ShowExecutingBG(false);
            }
            // Passing false only stops any blink that is running; passing true restarts the 0.4 s
            // toggle loop from the executing state.
            if (doPreview)
            {
                executingBGPreviewCoroutine = StartCoroutine(DoPreviewExecutingBG());
            }
        }

        public void ShowPreviewPortraitCriticalHitLabel(bool doShow)
        {
            previewPortrait.ShowCriticalHitLabel(doShow);
        }

        public void ShowCriticalHitLabel(Combat.CombatPowerExecution powerExecution, bool doShow)
        {
            // Powers flagged with blockUICritAnnoucement never show the label, and executions
            // without a portrait are ignored.
            if (powerExecution != null && executingPortraits.ContainsKey(powerExecution) && !powerExecution.power.Power.Power.PowerData.blockUICritAnnoucement)
            {
                executingPortraits[powerExecution].ShowCriticalHitLabel(doShow);
            }
        }

        public void HideAllCriticalHitLabels()
        {
            foreach(CombatTimelinePortrait portrait in executingPortraits.Values)
            {
                portrait.ShowCriticalHitLabel(false);
            }
        }

        public void ShowBreakLabel(Combat.CombatPowerExecution powerExecution, bool doShow)
        {
            // The break label belongs to the time-shift copy of the portrait, not to the portrait
            // itself.
            if(powerExecution != null && executingPortraits.ContainsKey(powerExecution))
            {
                executingPortraits[powerExecution].ShowBreakLabelOnTimeShiftCopy(doShow);
            }
        }

        public void HideAllBreakLabels()
        {
            foreach (CombatTimelinePortrait portrait in executingPortraits.Values)
            {
                portrait.ShowBreakLabelOnTimeShiftCopy(false);
            }
        }

        public void UpdatePortraitStagger(Combat.CombatPowerExecution powerExecution)
        {
            if(powerExecution != null && executingPortraits.ContainsKey(powerExecution))
            {
                executingPortraits[powerExecution].UpdateStagger();
            }
        }

        public void ShowPortraitStaggerPreview(bool doShow, Combat.CombatPowerExecution powerExecution, int previewDelta)
        {
            // A zero delta is ignored, so this call cannot hide a preview;
            // HideAllPortraitStaggerPreviews does that by passing zero straight to each portrait.
            if (powerExecution != null && executingPortraits.ContainsKey(powerExecution) && previewDelta != 0)
            {
                executingPortraits[powerExecution].ShowStaggerPreview(doShow, previewDelta);
            }
        }

        public void HideAllPortraitStaggerPreviews()
        {
            foreach (CombatTimelinePortrait portrait in executingPortraits.Values)
            {
                portrait.ShowStaggerPreview(false, 0);
            }
        }

        // For the turn progress bar
        public void PlayFillBarAnimation(float targetFill)
        {
            // Killing the running fill tween first keeps two tweens from driving fillAmount at
            // once; OnFillBarAnimationComplete fires only if this tween finishes.
            fillBar.DOKill();
            fillBar.DOFillAmount(targetFill, fillBarMoveTime * CombatController.DEBUG_TRAILER_TIMING_MULTIPLIER).SetEase(fillEaseType).OnComplete(() =>
            {
                OnFillBarAnimationComplete();
            });
        }

        // For the turn progress bar
        public void PlayEndOfRoundFillBarAnimation()
        {
            fillBar.DOKill();
            // Two steps: the bar fills to 1, then drains back to 0 with InCubic.
            Sequence sequence = DOTween.Sequence();
            sequence.Append(fillBar.DOFillAmount(1.0f, fillBarMoveTime * CombatController.DEBUG_TRAILER_TIMING_MULTIPLIER).SetEase(fillEaseType).OnComplete(() =>
            {
                // Flipping the fill origin once full makes the drain empty the bar from the
                // opposite end to the one it filled from.
                fillBar.fillOrigin = 1;
            }));
            // Origin 0 is restored after the drain so the next PlayFillBarAnimation fills from the
            // usual side; the completion event fires once, after both steps.
            sequence.Append(fillBar.DOFillAmount(0.0f, fillBarMoveTime * CombatController.DEBUG_TRAILER_TIMING_MULTIPLIER).SetEase(Ease.InCubic).OnComplete(() =>
            {
                fillBar.fillOrigin = 0;
                OnFillBarAnimationComplete();
            }));
        }

        // Displays flashing and bouncing effect on round number
        public void PlayDisplayedRoundAnimation()
        {
            roundFlashFill.DOKill();
            roundRoot.DOKill();
            // The current colour is saved so the flash can go to white and fade back to it over
            // 0.6 s, scaled by the timing multiplier.
            Color origColour = roundFlashFill.color;
            roundFlashFill.color = Color.white;

            Sequence sequence = DOTween.Sequence();
            // A loop count of one plays the scale-up once, so the bounce ends at 1.2 and the
            // completion callback snaps the scale back to one.
            sequence.Append(roundRoot.DOScale(Vector3.one * 1.2f, 0.3f * CombatController.DEBUG_TRAILER_TIMING_MULTIPLIER).SetEase(Ease.Linear).SetLoops(1, LoopType.Yoyo));
            sequence.Join(roundFlashFill.DOColor(origColour, 0.6f * CombatController.DEBUG_TRAILER_TIMING_MULTIPLIER));

            // The colour and scale are set exactly on completion so the round number is left at
            // its resting look, then listeners are told.
            sequence.OnComplete(() =>
            {
                roundFlashFill.color = origColour;
                roundRoot.localScale = Vector3.one;
                OnDisplayedRoundAnimationComplete();
            });
        }

        // Immediately rebuilds the entire timeline and levels out all portraits
        public void HardRebuildTimeline(int roundToShow, bool includeTimeDelays = true)
        {
            // Unlike RebuildTimeline, this clears the portrait map and hides every pooled
            // portrait, so all portraits are fetched again and snapped, with nothing animated.
            currentTimelineOrder.Clear();
            futureRoundTimelineOrder.Clear();
            previousRoundTimelineOrder.Clear();
            CurrentDisplayedRound = roundToShow;
            roundText.text = Tools.GetPooledStringFromInt(CurrentDisplayedRound + 1);
            // Every pooled portrait is hidden and moved to the default time's position before any
            // is reused below.
            DisableAllExecutingPortraits();
            executingPortraits.Clear();

            // Browsing ahead of the live round always leaves a way back, whatever powers are
            // scheduled.
            bool previousRoundExists = roundToShow > CurrentRound;
            bool nextRoundExists = false;
            foreach (Combat.ScheduledAction sa in CurrentCombat.GetScheduledActions())
            {
                switch (sa.type)
                {
                    case Combat.ScheduledAction.Type.PowerExecution:
                        {
                            Combat.CombatPowerExecution powerExecution = sa.powerExecution;

                            // Skip this power if it shouldn't appear on the timeline
                            if (powerExecution.power.Power.Power.PowerData.blockUITimelineEntry)
                            {
                                continue;
                            }

                            Combat.PowerScenario scenario = CurrentCombat.GetPowerScenario(powerExecution);
                            Combat.CombatTime time = includeTimeDelays ? scenario.powerExecutionTime : scenario.originalExecutionTime;
                            // On deck means the first instant of the next round; it is drawn at
                            // the end of the displayed round instead of being parked. For example,
                            // with round 2 shown, a power at round 3, second 0 is on deck.
                            bool onDeck = time.Rounds == roundToShow + 1 && time.Seconds == 0;
                            if (time.Rounds == roundToShow || onDeck)
                            {
                                // Only powers in the displayed round or on deck get a portrait
                                // here; powers in other rounds only set the navigation flags
                                // below.
                                CombatTimelinePortrait portrait = GetPooledTimelinePortrait(powerExecution.power.Unit.IsEnemyUnit);
                                portrait.SetCombatTime(time);
                                portrait.UpdateView(powerExecution.power.Unit, powerExecution.power.Power, powerExecution, false);
                                portrait.SetVisible(true, 0.0f);

                                // A portrait is mapped only here, so after this call the map holds
                                // entries for displayed and on-deck powers only.
                                executingPortraits[powerExecution] = portrait;

                                currentTimelineOrder.Add(portrait);
                            }
                            else if (time.Rounds > roundToShow)
                            {
                                // A later-round power enables the next button; an earlier one
                                // enables the previous button.
                                nextRoundExists = true;
                            }
                            else if (time.Rounds < roundToShow)
                            {
                                previousRoundExists = true;
                            }
                            break;
                        }
                }
            }

            nextRoundButton.SetEnabled(nextRoundExists);
            previousRoundButton.SetEnabled(previousRoundExists);
            DisableAllCollatedWindows();

            // Collated overlapping ones so that final patch of logic is easier
            for(int i = 0, iMax = currentTimelineOrder.Count; i < iMax; i++)
            {
                // Every pair of portraits with equal times and the same side is collated.
                // GetPooledCollatedWindow returns the visible window already at that time, so
                // three ally portraits at one time all end up in one window.
                CombatTimelineObject a = currentTimelineOrder[i];
                if (a is CombatTimelinePortrait)
                {
                    for (int j = i + 1, jMax = currentTimelineOrder.Count; j < jMax; j++)
                    {
                        CombatTimelineObject b = currentTimelineOrder[j];
                        if (b is CombatTimelinePortrait && a.CombatTime == b.CombatTime)
                        {
                            CombatTimelinePortrait portraitA = a as CombatTimelinePortrait;
                            CombatTimelinePortrait portraitB = b as CombatTimelinePortrait;
                            if(portraitA != null && portraitB != null && portraitA.CombatUnit.IsEnemyUnit == portraitB.CombatUnit.IsEnemyUnit)
                            {
                                AddToCollatedWindow(portraitA, portraitB, portraitA.CombatUnit.IsEnemyUnit);
                            }
                        }
                    }
                }
            }

            // Add collated windows to master order
            foreach (CombatTimelineCollatedWindow collatedWindow in collatedWindows)
            {
                // Only windows in use join the order, so they are sorted and indexed with the
                // portraits.
                if(collatedWindow.IsVisible)
                {
                    currentTimelineOrder.Add(collatedWindow);
                }
            }
            foreach (CombatTimelineCollatedWindow collatedWindow in enemyCollatedWindows)
            {
                if (collatedWindow.IsVisible)
                {
                    currentTimelineOrder.Add(collatedWindow);
                }
            }

            // Drive main timeline order
            currentTimelineOrder.Sort(delegate (CombatTimelineObject x, CombatTimelineObject y) 
            {
                // Sorted by combat time only, so objects with equal times keep no guaranteed
                // relative order.
                return x.CombatTime.CompareTo(y.CombatTime);
            });

            // Apply sorted order by dirting the target position
            for (int i = 0, iMax = currentTimelineOrder.Count; i < iMax; i++)
            {
                CombatTimelineObject timelineObject = currentTimelineOrder[i];
                // Each object gets its index in the sorted order, collated portraits included.
                timelineObject.TimelineIndex = i;

                // Dont set the target position of this object if its a part of a collator window already
                if (!IsTimelineObjectCollated(timelineObject))
                {
                    // Collated portraits are skipped, since the window holds and places them;
                    // everything else snaps to its computed position.
                    timelineObject.SetTargetInstantly(GetTimelineObjectTargetPosition(timelineObject.CombatTime));
                }
            }
        }

        // Rebuilds the entire timeline and its order based on what portraits should be there
        public void RebuildTimeline(int roundToShow, bool includeTimeDelays = true, bool setAllPositionsInstantly = false)
        {
            // A post-rebuild wait still pending from an earlier call is stopped so it cannot
            // process the lists this call is about to refill.
            if (rebuildTimelineCoroutine != null)
            {
                StopCoroutine(rebuildTimelineCoroutine);
            }

            // The round lists and the valid execution list are rebuilt from scratch, while
            // existing portraits in executingPortraits are reused so they can animate from where
            // they are.
            currentTimelineOrder.Clear();
            futureRoundTimelineOrder.Clear();
            previousRoundTimelineOrder.Clear();
            validPowerExecutions.Clear();
            CurrentDisplayedRound = roundToShow;
            roundText.text = Tools.GetPooledStringFromInt(CurrentDisplayedRound + 1);
            // Windows are emptied now, returning their portraits to their own parents; collation
            // is redone after the wait.
            DisableAllCollatedWindows();

            bool nextRoundExists = false;
            // Browsing ahead of the live round always leaves the previous button enabled.
            bool previousRoundExists = roundToShow > CurrentRound;
            foreach (Combat.ScheduledAction sa in CurrentCombat.GetScheduledActions())
            {
                switch(sa.type)
                {
                    case Combat.ScheduledAction.Type.PowerExecution:
                        {
                            Combat.CombatPowerExecution powerExecution = sa.powerExecution;

                            // Skip this power if it shouldn't appear on the timeline
                            if (powerExecution.power.Power.Power.PowerData.blockUITimelineEntry)
                            {
                                continue;
                            }

                            // Recorded for RemoveInvalidExecutingPortraits, which callers use to
                            // drop portraits of executions that are no longer scheduled.
                            validPowerExecutions.Add(powerExecution);

                            CombatTimelinePortrait portrait = null;
                            if (executingPortraits.ContainsKey(powerExecution))
                            {
                                portrait = executingPortraits[powerExecution];
                            }
                            else
                            {
                                // A new portrait is first snapped to the position of a default
                                // combat time, then moves toward its real target below, and is
                                // named from the unit id and execution ID.
                                portrait = GetPooledTimelinePortrait(powerExecution.power.Unit.IsEnemyUnit);
                                portrait.SetTargetInstantly(GetTimelineObjectTargetPosition(new Combat.CombatTime()));
                                portrait.UpdateView(powerExecution.power.Unit, powerExecution.power.Power, powerExecution, false);
                                portrait.SetVisible(true, 0.0f);
                                portrait.name = powerExecution.power.Unit.Unit.UnitData.id + "_" + powerExecution.ID;
                                executingPortraits[powerExecution] = portrait;
                            }

                            Combat.PowerScenario scenario = CurrentCombat.GetPowerScenario(powerExecution);
                            // The scenario gives two times: one including time delays and the
                            // original one; the caller chooses which to show.
                            Combat.CombatTime time = includeTimeDelays ? scenario.powerExecutionTime : scenario.originalExecutionTime;
                            portrait.SetCombatTime(time);

                            Vector3 targetPos = GetTimelineObjectTargetPosition(time);
                            // Portraits of the unit being previewed snap to place so they line up
                            // with the preview portrait instead of trailing it.
                            if (setAllPositionsInstantly || previewPortrait.CombatUnit == powerExecution.power.Unit)
                            {
                                portrait.SetTargetInstantly(targetPos);
                            }
                            else
                            {
                                portrait.TargetPosition = targetPos;
                            }

                            // Same on-deck rule as HardRebuildTimeline: round 3, second 0 counts
                            // as part of displayed round 2.
                            bool onDeck = time.Rounds == roundToShow + 1 && time.Seconds == 0;
                            if (time.Rounds == roundToShow || onDeck)
                            {
                                currentTimelineOrder.Add(portrait);
                                // A displayed-round portrait left hidden by an earlier remove or
                                // killed animation is reset here so it appears again.
                                if (portrait.IsHiddenViaAnimation)
                                {
                                    portrait.StopAllAnimationsAndResetState();
                                }
                            }
                            else if (time.Rounds > roundToShow)
                            {
                                // Later- and earlier-round portraits still receive a target (the
                                // parked spots) and are removed from view only after the wait.
                                futureRoundTimelineOrder.Add(portrait);
                                nextRoundExists = true;
                            }
                            else if (time.Rounds < roundToShow)
                            {
                                previousRoundTimelineOrder.Add(portrait);
                                previousRoundExists = true;
                            }
                            break;
                        }
                }
            }

            nextRoundButton.SetEnabled(nextRoundExists);
            previousRoundButton.SetEnabled(previousRoundExists);

            // Do rebuild processes after the portraits are all finished moving
            if (isActiveAndEnabled)
            {
                // The wait is the template portrait's travel time, so collation happens after the
                // portraits have reached their targets. Coroutines cannot run on an inactive
                // object, so when inactive the post-rebuild step runs at once.
                rebuildTimelineCoroutine = StartCoroutine(DoPostRebuildProcesses());
            }
            else
            {
                PostRebuildTimeline();
            }
        }

        private IEnumerator DoPostRebuildProcesses()
        {
            // Uses the template's travel time, not each portrait's, so portraits whose
            // timeToTarget has changed may still be moving when this ends.
            yield return Tools.GetPooledWaitForSeconds(portraitTemplate.timeToTarget);
            PostRebuildTimeline();
        }

        private void PostRebuildTimeline()
        {
            // Portraits outside the displayed round have already moved to their parked spots; now
            // they play their exit animation.
            foreach (CombatTimelineObject timelineObject in futureRoundTimelineOrder)
            {
                (timelineObject as CombatTimelinePortrait).PlayRemoveFromTimelineAnimation();
            }
            foreach (CombatTimelineObject timelineObject in previousRoundTimelineOrder)
            {
                (timelineObject as CombatTimelinePortrait).PlayRemoveFromTimelineAnimation();
            }

            // Collated overlapping ones
            List<CombatTimelineCollatedWindow> newCollatedWindows = new List<CombatTimelineCollatedWindow>();
            // Same pairwise collation as HardRebuildTimeline, but the windows used are gathered so
            // each one's position is set once.
            for (int i = 0, iMax = currentTimelineOrder.Count; i < iMax; i++)
            {
                CombatTimelineObject a = currentTimelineOrder[i];
                if (a is CombatTimelinePortrait)
                {
                    for (int j = i + 1, jMax = currentTimelineOrder.Count; j < jMax; j++)
                    {
                        CombatTimelineObject b = currentTimelineOrder[j];
                        if (b is CombatTimelinePortrait && a.CombatTime == b.CombatTime)
                        {
                            CombatTimelinePortrait portraitA = a as CombatTimelinePortrait;
                            CombatTimelinePortrait portraitB = b as CombatTimelinePortrait;
                            if (portraitA != null && portraitB != null && portraitA.CombatUnit.IsEnemyUnit == portraitB.CombatUnit.IsEnemyUnit)
                            {
                                CombatTimelineCollatedWindow window = AddToCollatedWindow(portraitA, portraitB, portraitA.CombatUnit.IsEnemyUnit);
                                // The same window comes back for every pair at one time, so three
                                // portraits at one time would add it three times without this
                                // check.
                                if(!newCollatedWindows.Contains(window))
                                {
                                    newCollatedWindows.Add(window);
                                }
                            }
                        }
                    }
                }
            }
            // Windows get an animated target at their shared time, while the portraits inside them
            // are placed by the window.
            for (int i = 0, iMax = newCollatedWindows.Count; i < iMax; i++)
            {
                newCollatedWindows[i].TargetPosition = GetTimelineObjectTargetPosition(newCollatedWindows[i].CombatTime);
            }
        }

        /// <summary>
        /// Runs on both ally and enemy windows.
        /// </summary>
        public void ClearHiddenPortraitsFromCollatedWindows()
        {
            ClearHiddenPortraitsFromCollatedWindows(collatedWindows);
            ClearHiddenPortraitsFromCollatedWindows(enemyCollatedWindows);
        }

        /// <summary>
        /// Depends on validPowerExecutions from the latest RebuildTimeline, so it should follow a
        /// rebuild; portraits are hidden, returning them to the pool, rather than destroyed.
        /// </summary>
        public void RemoveInvalidExecutingPortraits()
        {
            // Keys to remove are gathered first because a dictionary cannot be changed while it is
            // being enumerated.
            List<Combat.CombatPowerExecution> executionsToRemove = new List<Combat.CombatPowerExecution>();
            foreach (Combat.CombatPowerExecution powerExecution in executingPortraits.Keys)
            {
                if (!validPowerExecutions.Contains(powerExecution))
                {
                    executionsToRemove.Add(powerExecution);
                }
            }
            foreach (Combat.CombatPowerExecution powerExecution in executionsToRemove)
            {
                executingPortraits[powerExecution].SetVisible(false, 0.0f);
                executingPortraits.Remove(powerExecution);
            }
        }

        public void PlayPreviewPortraitAnimation(Combat.CombatPowerExecution powerExecution)
        {
            if (powerExecution == null)
            {
                return;
            }

            if (executingPortraits.ContainsKey(powerExecution))
            {
                executingPortraits[powerExecution].PlayTimelinePreviewAnimation();
            }
        }

        public void PlayHighlightedPortraitAnimation(Combat.CombatPowerExecution powerExecution)
        {
            if (powerExecution == null)
            {
                return;
            }

            if (executingPortraits.ContainsKey(powerExecution))
            {
                executingPortraits[powerExecution].PlayNormalHighlightAnimation();
            }
        }

        public void PlayTargetedByEnemyPortraitAnimation(Combat.CombatPowerExecution powerExecution)
        {
            if (powerExecution == null)
            {
                return;
            }

            if (executingPortraits.ContainsKey(powerExecution))
            {
                executingPortraits[powerExecution].PlayTargetedHighlightAnimation();
            }
        }

        public void PlayTargetedPortraitAnimation(Combat.CombatPowerExecution powerExecution)
        {
            if (powerExecution == null)
            {
                return;
            }

            if (executingPortraits.ContainsKey(powerExecution))
            {
                executingPortraits[powerExecution].PlayTargetedHighlightAnimation();
            }
        }

        public void PlayPortraitTimeShiftAnimation(Combat.CombatPowerExecution powerExecution, int timeDifference)
        {
            if (powerExecution == null)
            {
                return;
            }

            if (executingPortraits.ContainsKey(powerExecution))
            {
                CombatTimelinePortrait portrait = executingPortraits[powerExecution];
                // The shift adds a number of seconds to the portrait's current time; the
                // portrait's stored time is not changed, only a time-shift copy is animated toward
                // the new spot.
                Combat.CombatTime targetTime = portrait.CombatTime + timeDifference;

                portrait.PlayTimeShiftAnimation(GetTimelineObjectTargetPosition(targetTime));

                // On deck here is measured from the portrait's own round: the target is exactly
                // second 0 of the round after it.
                bool onDeck = targetTime.Rounds == portrait.CombatTime.Rounds + 1 && targetTime.Seconds == 0;
                // An on-deck portrait (second 0 of the round after the displayed one) pushed any
                // later shows the break label, since it leaves the displayed round.
                if (portrait.CombatTime.Rounds == CurrentDisplayedRound + 1 && portrait.CombatTime.Seconds == 0 && targetTime > portrait.CombatTime)
                {
                    portrait.ShowBreakLabelOnTimeShiftCopy(true);
                }
                else if (!onDeck)
                {
                    // Otherwise, a shift into a later round shows the label; for example, a
                    // portrait at round 2 moved into round 3 past second 0 shows it, while a move
                    // within round 2 or to exactly round 3, second 0 hides it.
                    if (targetTime.Rounds > portrait.CombatTime.Rounds)
                    {
                        portrait.ShowBreakLabelOnTimeShiftCopy(true);
                    }
                    else
                    {
                        portrait.ShowBreakLabelOnTimeShiftCopy(false);
                    }
                }
                else
                {
                    portrait.ShowBreakLabelOnTimeShiftCopy(false);
                }
            }
        }

        public void PlayRemovePortraitAnimation(Combat.CombatPowerExecution powerExecution)
        {
            if (powerExecution == null)
            {
                return;
            }

            if (executingPortraits.ContainsKey(powerExecution))
            {
                executingPortraits[powerExecution].PlayRemoveFromTimelineAnimation();
            }
        }

        public void PlayAllRemovePortraitAnimations()
        {
            foreach (CombatTimelinePortrait portrait in executingPortraits.Values)
            {
                // Portraits already hidden, or already hidden by an animation, are skipped so
                // their exit does not replay.
                if (portrait.IsVisible && !portrait.IsHiddenViaAnimation)
                {
                    portrait.PlayRemoveFromTimelineAnimation();
                }
            }
        }

        public void PlayInterruptedPortraitAnimation(Combat.CombatUnit combatUnit)
        {
            // Only the first queued interruption for this unit is taken; the loop ends right after
            // Remove, so the list is not changed while it is still being enumerated.
            Combat.CombatPowerExecution powerExecution = null;
            foreach (Combat.CombatPowerExecution iPowerExecution in interruptedPowerExecutions)
            {
                if(iPowerExecution.power.Unit == combatUnit)
                {
                    powerExecution = iPowerExecution;
                    interruptedPowerExecutions.Remove(iPowerExecution);
                    break;
                }
            }
            if(powerExecution == null)
            {
                return;
            }

            // The execution is dropped from the reschedule queue so the queue's later animation
            // does not move the interrupted portrait. The loop runs backwards so RemoveAt does not
            // skip entries.
            for (int i = rescheduledPowersQueue.Count - 1; i >= 0; i--)
            {
                if (rescheduledPowersQueue[i].PowerExecution == powerExecution)
                {
                    rescheduledPowersQueue.RemoveAt(i);
                }
            }

            if (executingPortraits.ContainsKey(powerExecution))
            {
                executingPortraits[powerExecution].PlayInterruptedTimelineAnimation();
            }
        }

        public void PlayAllKilledPortraitAnimations()
        {
            foreach (CombatTimelinePortrait portrait in executingPortraits.Values)
            {
                // Both dying and dead units count, and portraits already hidden are skipped so the
                // killed animation plays once.
                if (portrait.CombatUnit != null && (portrait.CombatUnit.State == Combat.CombatUnit.UnitState.Dying || portrait.CombatUnit.State == Combat.CombatUnit.UnitState.Dead))
                {
                    if (portrait.IsVisible && !portrait.IsHiddenViaAnimation)
                    {
                        portrait.PlayKilledAnimation();
                    }
                }
            }
        }

        public void StopPortraitAnimations(Combat.CombatPowerExecution powerExecution)
        {
            if (powerExecution == null)
            {
                return;
            }

            // A portrait already hidden by an animation is left alone so it is not reset back into
            // view.
            if (executingPortraits.ContainsKey(powerExecution) && !executingPortraits[powerExecution].IsHiddenViaAnimation)
            {
                executingPortraits[powerExecution].StopAllAnimationsAndResetState();
            }
        }

        public void StopAllPortraitAnimations()
        {
            // Keys are enumerated, but the map itself is not changed inside the loop.
            foreach (Combat.CombatPowerExecution powerExecution in executingPortraits.Keys)
            {
                if (executingPortraits[powerExecution].IsHiddenViaAnimation)
                {
                    // If already hidden, dont reset. It will likely need to reset when it comes back from the dead
                    executingPortraits[powerExecution].StopTimeShiftPreviewAnimationAndResetState();
                }
                else
                {
                    executingPortraits[powerExecution].StopAllAnimationsAndResetState();
                }
            }
        }

        public IEnumerator ProcessRescheduledPowersQueue()
        {
            // An empty queue or an already running pass ends the coroutine at once, leaving the
            // queue as it is.
            if (rescheduledPowersQueue.Count == 0 || IsProcessingRescheduledPowersQueue)
            {
                yield break;
            }

            // Callers must run this as a coroutine; the flag stays set until the queue is cleared
            // at the end.
            IsProcessingRescheduledPowersQueue = true;

            bool needsToWait = false;
            for (int i = 0, iMax = rescheduledPowersQueue.Count; i < iMax; i++)
            {
                CombatTimelinePortrait portrait = rescheduledPowersQueue[i];

                // Units with zero or less health are skipped in both passes, so they are not
                // animated; they are still cleared with the rest.
                if (portrait.CombatUnit.Unit.CurrentHealth <= 0.0f)
                {
                    // Ignore any dead units. Dont bother playing a rescheduled animation for them and then have
                    // them revert to their 'new' time.
                    continue;
                }

                portrait.CurrentTargetingMode = CombatTimelineObject.TargetingMode.AnimateToTargetPosition;
                // Times are compared new against old: an earlier new time plays the hastened
                // animation, a later one the delayed animation, and equal times play neither but
                // still move.
                if (portrait.CombatTime < portrait.RescheduledCombatTime)
                {
                    portrait.PlayHastenedTimelineAnimation();
                }
                else if (portrait.CombatTime > portrait.RescheduledCombatTime)
                {
                    portrait.PlayDelayedTimelineAnimation();
                }
                // Travel is set to 0.2 s with OutQuart for this move; the values are reset by
                // RevertToStartingValues after the wait.
                portrait.timeToTarget = 0.2f;
                portrait.easeType = Ease.OutQuart;
                portrait.TargetPosition = GetTimelineObjectTargetPosition(portrait.CombatTime);
                needsToWait = true;
            }

            if (needsToWait)
            {
                // 0.7 s lets the hasten or delay animations play before each portrait is set in
                // place.
                yield return Tools.GetPooledWaitForSeconds(0.7f);

                foreach (CombatTimelinePortrait portrait in rescheduledPowersQueue)
                {
                    if (portrait.CombatUnit.Unit.CurrentHealth <= 0.0f)
                    {
                        // Ignore any dead units. Dont bother interrupting their reschedulings (there wont be any since we ignored them above)
                        continue;
                    }

                    // The set-in animation plays and the portrait's starting values are restored,
                    // undoing the travel settings above.
                    portrait.PlaySetInTimelineAnimation();
                    portrait.RevertToStartingValues();
                }

                // Update after we've come to a complete stop.
                yield return Tools.GetPooledWaitForSeconds(1.0f);
                // After a further 1 s, the timeline is rebuilt using original execution times,
                // with every position snapped.
                RebuildTimeline(CurrentDisplayedRound, false, true);
            }

            // Cleared even when every queued unit was dead and no rebuild ran.
            rescheduledPowersQueue.Clear();
            IsProcessingRescheduledPowersQueue = false;

            yield return null;
        }

        public void OnPortraitHighlightedByMouse(CombatTimelinePortrait portrait, bool isHighlighted)
        {
            // Mouse events are forwarded only for portraits with a unit, so listeners never
            // receive a null unit.
            if (portrait != null && portrait.CombatUnit != null)
            {
                OnTimelineUnitHighlighted(portrait.CombatUnit, isHighlighted);
            }
        }

        public void OnPortraitSelectedByMouse(CombatTimelinePortrait portrait, bool isSelected)
        {
            if (portrait != null && portrait.CombatUnit != null)
            {
                OnTimelineUnitSelected(portrait.CombatUnit, isSelected);
            }
        }

        public void OnPortraitCancelPowerSelectedByMouse(CombatTimelinePortrait portrait, bool isSelected)
        {
            if (portrait != null && portrait.CombatUnit != null)
            {
                OnTimelineUnitCancelPowerSelected(portrait.CombatUnit, isSelected);
            }
        }

        private CombatTimelinePortrait GetPooledTimelinePortrait(bool isEnemy)
        {
            // Each side draws from its own pool, and a pooled portrait is free whenever it is not
            // visible.
            List<CombatTimelinePortrait> portraits = isEnemy ? enemyPortraitPool : portraitPool;
            for (int i = 0, iMax = portraits.Count; i < iMax; i++)
            {
                // A reused portrait has its animations stopped and both labels hidden so nothing
                // from its last use carries over.
                if (!portraits[i].IsVisible)
                {
                    portraits[i].StopAllAnimationsAndResetState();
                    portraits[i].ShowCriticalHitLabel(false);
                    portraits[i].ShowBreakLabelOnTimeShiftCopy(false);
                    return portraits[i];
                }
            }

            CombatTimelinePortrait template = isEnemy ? enemyPortraitTemplate : portraitTemplate;
            // When no portrait is free, a clone of the side's template is made under the
            // template's parent, which is also stored as the place it returns to when leaving a
            // collated window.
            CombatTimelinePortrait newPortrait = Instantiate(template, template.transform.parent);
            newPortrait.SetController(this);
            newPortrait.SetNonCollatedParent(template.transform.parent);

            portraits.Add(newPortrait);
            return newPortrait;
        }

        private void DisableAllExecutingPortraits()
        {
            foreach(CombatTimelinePortrait portrait in portraitPool)
            {
                portrait.SetVisible(false, 0.0f);
                portrait.StopAllAnimationsAndResetState();
                // Parked at the default time's position so later reuse starts from a known place.
                portrait.SetTargetInstantly(GetTimelineObjectTargetPosition(new Combat.CombatTime()));
            }
            foreach (CombatTimelinePortrait portrait in enemyPortraitPool)
            {
                portrait.SetVisible(false, 0.0f);
                portrait.StopAllAnimationsAndResetState();
                portrait.SetTargetInstantly(GetTimelineObjectTargetPosition(new Combat.CombatTime()));
            }
        }

        private CombatTimelineCollatedWindow AddToCollatedWindow(CombatTimelinePortrait a, CombatTimelinePortrait b, bool isEnemy)
        {
            // The window is chosen by portrait A's time, and pairs are only formed from equal
            // times, so both portraits share it.
            CombatTimelineCollatedWindow window = GetPooledCollatedWindow(a.CombatTime, isEnemy);
            window.Add(a);
            window.Add(b);
            window.SetCombatTime(a.CombatTime);
            window.SetVisible(true);
            return window;
        }

        private CombatTimelineCollatedWindow GetPooledCollatedWindow(Combat.CombatTime time, bool isEnemy)
        {
            // Preference order: a visible window already at this time on this side, then any
            // hidden window, then a new clone.
            List<CombatTimelineCollatedWindow> windows = isEnemy ? enemyCollatedWindows : collatedWindows;
            for (int i = 0, iMax = windows.Count; i < iMax; i++)
            {
                // Reusing the visible window at the same time is what merges three or more
                // portraits at one time into one window.
                if (windows[i].IsVisible && windows[i].CombatTime == time)
                {
                    return windows[i];
                }
            }
            for (int i = 0, iMax = windows.Count; i < iMax; i++)
            {
                if (!windows[i].IsVisible)
                {
                    return windows[i];
                }
            }

            // New windows start hidden and snap to their targets rather than animating, unlike
            // portraits.
            CombatTimelineCollatedWindow template = isEnemy ? enemyCollatedWindowTemplate : collatedWindowTemplate;
            CombatTimelineCollatedWindow newCollator = Instantiate(template, template.Transform.parent);
            newCollator.SetVisible(false);
            newCollator.CurrentTargetingMode = CombatTimelineObject.TargetingMode.SnapToTargetPosition;
            windows.Add(newCollator);
            return newCollator;
        }

        private void DisableAllCollatedWindows()
        {
            // Hidden windows give their portraits back to their original parents so the portraits
            // are positioned on their own again.
            foreach (CombatTimelineCollatedWindow collatedWindow in collatedWindows)
            {
                collatedWindow.SetVisible(false);
                collatedWindow.ReturnAllToOriginalParent();
            }
            foreach (CombatTimelineCollatedWindow collatedWindow in enemyCollatedWindows)
            {
                collatedWindow.SetVisible(false);
                collatedWindow.ReturnAllToOriginalParent();
            }
        }

        private bool IsTimelineObjectCollated(CombatTimelineObject timelineObject)
        {
            // note: CombatTimelineObject currently only has one inherited class, but its feasible there are more and some of them may not be collatable
            if (timelineObject is CombatTimelinePortrait)
            {
                // Only visible windows count, so a portrait left in a hidden window is treated as
                // not collated.
                CombatTimelinePortrait portrait = timelineObject as CombatTimelinePortrait;
                foreach (CombatTimelineCollatedWindow collatedWindow in collatedWindows)
                {
                    if(collatedWindow.IsVisible && collatedWindow.ContainsObject(portrait))
                    {
                        return true;
                    }
                }
                foreach (CombatTimelineCollatedWindow collatedWindow in enemyCollatedWindows)
                {
                    if (collatedWindow.IsVisible && collatedWindow.ContainsObject(portrait))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private CombatTimelineCollatedWindow GetCollatingWindow(CombatTimelineObject timelineObject)
        {
            // note: CombatTimelineObject currently only has one inherited class, but its feasible there are more and some of them may not be collatable
            if (timelineObject is CombatTimelinePortrait)
            {
                // Same search as IsTimelineObjectCollated, but it returns the visible window
                // holding the object, or null.
                foreach (CombatTimelineCollatedWindow collatedWindow in collatedWindows)
                {
                    if (collatedWindow.IsVisible && collatedWindow.ContainsObject(timelineObject))
                    {
                        return collatedWindow;
                    }
                }
                foreach (CombatTimelineCollatedWindow collatedWindow in enemyCollatedWindows)
                {
                    if (collatedWindow.IsVisible && collatedWindow.ContainsObject(timelineObject))
                    {
                        return collatedWindow;
                    }
                }
            }

            return null;
        }

        private void ClearHiddenPortraitsFromCollatedWindows(List<CombatTimelineCollatedWindow> windows)
        {
            // For each window, portraits hidden by an animation are returned to their own parents.
            foreach (CombatTimelineCollatedWindow collatedWindow in windows)
            {
                foreach (CombatTimelinePortrait portrait in executingPortraits.Values)
                {
                    // IsCollated is checked before the window lookup, so portraits outside any
                    // window are skipped.
                    if (portrait.IsCollated && portrait.IsHiddenViaAnimation && collatedWindow.ContainsObject(portrait))
                    {
                        collatedWindow.ReturnToOriginalParent(portrait);
                    }
                }

                // A window with one portrait or none no longer groups anything: the remaining
                // portrait, if there is one, gets its own target at its time and the window is
                // hidden. For example, a window with A and B where B was killed leaves A alone on
                // the timeline.
                if (collatedWindow.ContentCount <= 1)
                {
                    CombatTimelineObject singlePortrait = collatedWindow.GetTimelineObject(0);
                    if (singlePortrait != null)
                    {
                        singlePortrait.TargetPosition = GetTimelineObjectTargetPosition(singlePortrait.CombatTime);
                    }
                    collatedWindow.ReturnAllToOriginalParent();
                    collatedWindow.SetVisible(false);
                }
            }
        }

        private Vector3 GetTimelineObjectTargetPosition(Combat.CombatTime time)
        {
            // Later rounds share one parked spot unless the time is on deck, that is, round
            // CurrentDisplayedRound + 1 at second 0.
            bool onDeck = time.Rounds == CurrentDisplayedRound + 1 && time.Seconds == 0;

            // All future round portraits go in the same spot
            if (time.Rounds > CurrentDisplayedRound && !onDeck)
            {
                return new Vector3(futureRoundPosition.position.x, portraitStartingY, portraitStartingZ);
            }
            // Same with past round portraits
            else if (time.Rounds < CurrentDisplayedRound || time == new Combat.CombatTime(CurrentDisplayedRound, 0))
            {
                // Earlier rounds, and exactly second 0 of the displayed round, are drawn at the
                // on-deck spot.
                return new Vector3(onDeckPosition.position.x, portraitStartingY, portraitStartingZ);
            }

            // Position is a linear interpolation of X: with the displayed round at 2, round 2
            // second 30 gives t = 0.5, halfway between leftmost and rightmost, and on deck gives t
            // = 1, the rightmost point.
            float t = onDeck ? 1.0f : time.Seconds / 60.0f;
            Vector3 deltaPos = rightmostPosition.position - leftmostPosition.position;
            return new Vector3(leftmostPosition.position.x, portraitStartingY, portraitStartingZ) + new Vector3(deltaPos.x * t, 0, 0);
        }

        private IEnumerator DoPreviewExecutingBG()
        {
            // Loops forever, flipping the background every 0.4 s, until ShowPreviewExecutingBG
            // stops it.
            while (true)
            {
                ShowExecutingBG(true);
                yield return Tools.GetPooledWaitForSeconds(0.4f);
                ShowExecutingBG(false);
                yield return Tools.GetPooledWaitForSeconds(0.4f);
            }
        }

        private void HandleOnNextRoundButtonSelected(NavigableButton button, bool isSelected)
        {
            // The button is deselected at once, so each selection acts as a single press, and the
            // selection state is forwarded to listeners.
            if (isSelected)
            {
                nextRoundButton.Select(false);
            }
            OnNextRoundButtonSelected(isSelected);
        }

        private void HandleOnPreviousRoundButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected)
            {
                previousRoundButton.Select(false);
            }
            OnPreviousRoundButtonSelected(isSelected);
        }
    }
}
