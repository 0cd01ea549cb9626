/*
 * Runs the UI states at the end of combat and the states that pace enemy phase intros, event
 * triggers and power execution. At victory, EndingVictorySubstate builds one shared queue of
 * reward substates; each substate, once dismissed, dequeues and enters the next through
 * EndingState.GoToSubstate, and an empty queue starts the fade back to the map. Every substate
 * subscribes to panel and input events in Enter and removes them in Exit, so handlers from the
 * previous screen stop firing. ExecutePowerState runs power results as coroutines on the
 * controller and uses the controller's nonInterstitialCount to keep interstitial and
 * non-interstitial playback from overlapping.
 */
namespace Peltetix.SRRW.UI {
 using Peltetix.SRRW.Engine;
 using Peltetix.SRRW.Engine.Camaraderie;
 using static Peltetix.SRRW.Engine.Combat;
 using static Peltetix.SRRW.Engine.SRRWGame;
 using Peltetix.SRRW.Graphics;
 using System.Collections;
 using System.Collections.Generic;
 using System.Collections.ObjectModel;
 using UnityEngine;

 public partial class CombatController : GameMonoBehaviour
 {
  private partial class EndingState : CombatController.CombatControllerState
  {
   private partial class EndingRetreatSubstate : CombatController.EndingState.EndingSubstate
   {
    /// <summary>
    /// On controller or other non-keyboard-mouse input, moves focus to the retreat panel's default
    /// button so there is a highlighted button to confirm; keyboard and mouse input leaves focus
    /// untouched.
    /// </summary>
    private void OnInputSchemeChanged(ControllerSupport.GameInputScheme scheme) {
     if (scheme != ControllerSupport.GameInputScheme.KeyboardMouse) {
      combatController.combatRetreatPanel.ButtonGroup.NavigateToDefaultButton();
     }
    }

    /// <summary>
    /// Closing the retreat panel goes straight to EndCombat and never touches a reward queue. The
    /// button is deselected first so it is not left in a selected state while the fade-out runs.
    /// </summary>
    private void CloseButton_OnSelected(NavigableButton button, bool isSelected) {
     if (isSelected) {
      button.Select(false);
      this.EndCombat();
     }
    }
   }

   /// <summary>
   /// Base for the ending screens: gives access to the owning EndingState and its controller, and
   /// supplies the shared steps for moving through the reward queue or fading back to the map.
   /// </summary>
   private abstract class EndingSubstate
   {
    /// <summary>
    /// Every substate reaches the CombatController only through this reference, so it must be set
    /// before Enter or any handler runs.
    /// </summary>
    protected CombatController.EndingState endingState;

    protected CombatController combatController {
     get { return this.endingState.combatController; }
    }

    public EndingSubstate(CombatController.EndingState endingState) { this.endingState = endingState; }
    public virtual IEnumerator Enter() { yield break; }
    public virtual IEnumerator Exit() { yield break; }

    /// <summary>
    /// Every reward substate built by one EndingVictorySubstate holds the same queue instance, so
    /// each Dequeue here consumes the shared list. For example, with two queued cards, the first
    /// call enters card one, the second enters card two, and the third finds the queue empty and
    /// ends combat.
    /// </summary>
    protected void GoToNextQueuedRewardState(Queue<CombatController.EndingState.EndingSubstate> queue) {
     if (queue.Count == 0) {
      this.EndCombat();
     } else {
      combatController.StartCoroutine(endingState.GoToSubstate(queue.Dequeue()));
     }
    }

    /// <summary>
    /// Fire-and-forget: the fade-out runs as its own coroutine on the controller, so the calling
    /// handler returns at once.
    /// </summary>
    protected void EndCombat() { combatController.StartCoroutine(this.DoFadeOut()); }
    private IEnumerator DoFadeOut() {
     // Passing null exits the current substate first, which removes its event handlers before the
     // screen transition, so no input can reach that substate during the fade.
     yield return endingState.GoToSubstate(null);
     yield return combatController.GameController.ScreenTransitionController.TransitionFromCombatToMapIn(0.5F);
     // Combat is finished only after the fade-in has completed, so the map-side work starts behind
     // a covered screen.
     combatController.Game.FinishEndingCombat();
     yield return Tools.GetPooledWaitForSeconds(0.3F);
     // Waits first for the game's Waiting flag and then for any pending map link before uncovering
     // the screen; the two loops run in that order, so both conditions must clear before the
     // fade-out plays.
     while (combatController.Game.Waiting) { yield return null; }
     while (combatController.Game.IsAwaitingMapLink()) { yield return null; }
     yield return combatController.GameController.ScreenTransitionController.TransitionFromCombatToMapOut(0.5F);
    }
   }

   /// <summary>
   /// Shows one camaraderie card reward, for a pair of units from a successful maneuver or for a
   /// single unit when the second unit is null. Dismissing it hides the panel, and the end of the
   /// hide animation advances the shared reward queue.
   /// </summary>
   private class EndingVictoryCardSubstate : CombatController.EndingState.EndingSubstate
   {
    private Engine.Camaraderie.CamaraderieCard card;
    private Unit unit;
    private Unit unit2;
    /// <summary>
    /// Stays false until the show animation completes, so confirm or back pressed while the panel
    /// is still animating in is ignored.
    /// </summary>
    private bool isOpen;
    private Queue<CombatController.EndingState.EndingSubstate> rewardQueue;

    public EndingVictoryCardSubstate(CombatController.EndingState endingState, Engine.Camaraderie.CamaraderieCard card, Unit unit, Unit unit2, Queue<CombatController.EndingState.EndingSubstate> rewardQueue) : base(endingState) {
     this.card = card;
     this.unit = unit;
     this.unit2 = unit2;
     this.rewardQueue = rewardQueue;
    }

    /// <summary>
    /// Handlers are attached before SetVisible so the show and hide completion events cannot fire
    /// unobserved. Confirm and Back both map to closing the card.
    /// </summary>
    public override IEnumerator Enter() {
     combatController.cardRewardPanel.OnShowAnimationComplete += this.OnShowAnimationComplete;
     combatController.cardRewardPanel.OnHideAnimationComplete += this.OnHideAnimationComplete;
     combatController.cardRewardPanel.CloseButton.OnSelected += this.OnCloseButtonSelected;
     combatController.inputListener.OnConfirm += this.OnCloseButtonPressed;
     combatController.inputListener.OnBack += this.OnCloseButtonPressed;
     combatController.inputListener.OnInputSchemeChanged += this.OnInputSchemeChanged;

     combatController.cardRewardPanel.SetVisible(true);
     combatController.cardRewardPanel.SetInputListener(combatController.inputListener);
     combatController.cardRewardPanel.SetReferenceUnit(this.unit, this.unit2);
     combatController.cardRewardPanel.SetCard(this.card);
     combatController.cardRewardPanel.UpdateView();
     // Applies the current scheme once on entry, because OnInputSchemeChanged only fires when the
     // scheme changes later.
     this.OnInputSchemeChanged(combatController.inputListener.CurrentInputScheme);
     yield break;
    }

    /// <summary>
    /// Removes every handler added in Enter; the panel's visibility is left as it is, since closing
    /// already hid it.
    /// </summary>
    public override IEnumerator Exit() {
     combatController.cardRewardPanel.OnShowAnimationComplete -= this.OnShowAnimationComplete;
     combatController.cardRewardPanel.OnHideAnimationComplete -= this.OnHideAnimationComplete;
     combatController.cardRewardPanel.CloseButton.OnSelected -= this.OnCloseButtonSelected;
     combatController.inputListener.OnConfirm -= this.OnCloseButtonPressed;
     combatController.inputListener.OnBack -= this.OnCloseButtonPressed;
     combatController.inputListener.OnInputSchemeChanged -= this.OnInputSchemeChanged;

     yield break;
    }

    private void OnShowAnimationComplete() {
     this.isOpen = true;
     combatController.cardRewardPanel.ShowUnitPortrait(true);
    }

    /// <summary>
    /// The queue advances only after the hide animation finishes, so the next reward panel never
    /// overlaps this one.
    /// </summary>
    private void OnHideAnimationComplete() { this.GoToNextQueuedRewardState(this.rewardQueue); }

    /// <summary>
    /// Confirm and Back have no button argument, so they pass null with isSelected true;
    /// OnCloseButtonSelected never reads the button.
    /// </summary>
    private void OnCloseButtonPressed() { this.OnCloseButtonSelected(null, true); }

    /// <summary>
    /// Hiding the panel does not advance the queue directly; OnHideAnimationComplete does that once
    /// the hide animation ends.
    /// </summary>
    private void OnCloseButtonSelected(NavigableButton button, bool isSelected) {
     if (isSelected && this.isOpen) {
      combatController.cardRewardPanel.SetVisible(false);
      combatController.cardRewardPanel.ShowUnitPortrait(false);
     }
    }

    /// <summary>
    /// Controller input needs a focused button, so it gets the default one; switching to keyboard
    /// and mouse clears every highlight so no stale focus remains.
    /// </summary>
    private void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme) {
     if (inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse) {
      combatController.cardRewardPanel.ButtonGroup.NavigateToDefaultButton();
     } else {
      combatController.cardRewardPanel.ButtonGroup.UnhighlightAllButtons(false);
     }
    }
   }

   /// <summary>
   /// Offers one piece of equipment to the squad: the player picks a unit, equips or swaps the
   /// item, or closes the panel, and the end of the hide animation advances the shared reward
   /// queue.
   /// </summary>
   private class EndingVictoryEquipmentSubstate : CombatController.EndingState.EndingSubstate
   {
    private Equipment equipment;
    private Unit activeUnit;
    private Queue<CombatController.EndingState.EndingSubstate> rewardQueue;

    public EndingVictoryEquipmentSubstate(CombatController.EndingState endingState, Equipment rewardedEquipment, Queue<CombatController.EndingState.EndingSubstate> rewardQueue) : base(endingState) {
     this.equipment = rewardedEquipment;
     // Preselects the first available unit that has a slot type for the equipment. If no unit
     // qualifies, activeUnit stays null and the equip button does nothing until a unit is picked
     // in the squad display.
     foreach (Unit unit in combatController.Game.PlayerSquad.GetAvailableUnits()) {
      if (unit.HasRequiredSlotType(this.equipment)) {
       this.activeUnit = unit;
       break;
      }
     }

     this.rewardQueue = rewardQueue;
    }

    public override IEnumerator Enter() {
     combatController.equipmentRewardPanel.SetVisible(true);
     combatController.equipmentRewardPanel.SetInputListener(combatController.inputListener, "UIConfirm", "EquipReward", "UIBack", "UIMenu", "ViewEquipmentEffects");
     combatController.equipmentRewardPanel.SetSquad(combatController.Game.PlayerSquad);
     combatController.equipmentRewardPanel.SetEquipment(new List<Equipment>() { this.equipment });
     combatController.equipmentRewardPanel.SetActiveEquipment(this.equipment);
     combatController.equipmentRewardPanel.SetReferenceUnit(this.activeUnit);
     combatController.equipmentRewardPanel.UpdateEquipmentCells();
     combatController.equipmentRewardPanel.UpdateViewForActiveEquipment();
     // Applies the current scheme at once so the cycle buttons show correctly during the
     // animate-in.
     this.OnInputSchemeChanged(combatController.inputListener.CurrentInputScheme);
     // Handlers are attached only after the animate-in time has passed, so input pressed during
     // the opening animation is not processed.
     yield return Tools.GetPooledWaitForSeconds(combatController.equipmentRewardPanel.DefaultAnimateInTime);
     combatController.equipmentRewardPanel.CloseButton.OnSelected += this.CloseButton_OnSelected;
     combatController.equipmentRewardPanel.EquipButton.OnSelected += this.EquipButton_OnSelected;
     combatController.equipmentRewardPanel.ChibiSquadDisplay.OnUnitSelected += this.ChibiSquadDisplay_OnUnitSelected;
     combatController.equipmentRewardPanel.OnHideAnimationComplete += this.EquipmentRewardPanel_OnHideAnimationComplete;

     combatController.inputListener.OnBack += this.OnBack;
     combatController.inputListener.OnCycleNext += this.OnCycleNext;
     combatController.inputListener.OnCyclePrevious += this.OnCyclePrevious;
     combatController.inputListener.OnEquipReward += this.OnEquipReward;
     combatController.inputListener.OnInputSchemeChanged += this.OnInputSchemeChanged;
    }

    public override IEnumerator Exit() {
     combatController.equipmentRewardPanel.CloseButton.OnSelected -= this.CloseButton_OnSelected;
     combatController.equipmentRewardPanel.EquipButton.OnSelected -= this.EquipButton_OnSelected;
     combatController.equipmentRewardPanel.ChibiSquadDisplay.OnUnitSelected -= this.ChibiSquadDisplay_OnUnitSelected;
     combatController.equipmentRewardPanel.OnHideAnimationComplete -= this.EquipmentRewardPanel_OnHideAnimationComplete;

     combatController.inputListener.OnBack -= this.OnBack;
     combatController.inputListener.OnCycleNext -= this.OnCycleNext;
     combatController.inputListener.OnCyclePrevious -= this.OnCyclePrevious;
     combatController.inputListener.OnEquipReward -= this.OnEquipReward;
     combatController.inputListener.OnInputSchemeChanged -= this.OnInputSchemeChanged;
     yield break;
    }

    /// <summary>
    /// Back and a successful equip both go through the close path, which hides the panel and, once
    /// it has animated out, moves to the next reward.
    /// </summary>
    private void OnBack() { this.CloseButton_OnSelected(null, true); }

    private void OnEquipReward() { this.EquipButton_OnSelected(null, true); }

    /// <summary>
    /// Previous and next cycle through the squad display's buttons; the resulting selection reaches
    /// ChibiSquadDisplay_OnUnitSelected, which changes the active unit.
    /// </summary>
    private void OnCyclePrevious() { combatController.equipmentRewardPanel.ChibiSquadDisplay.ButtonGroup.SelectPreviousButton(); }

    private void OnCycleNext() { combatController.equipmentRewardPanel.ChibiSquadDisplay.ButtonGroup.SelectNextButton(); }

    /// <summary>
    /// Changing units re-targets the panel's comparison view at the new unit for the same
    /// equipment.
    /// </summary>
    private void ChibiSquadDisplay_OnUnitSelected(Unit unit) {
     activeUnit = unit;
     combatController.equipmentRewardPanel.SetReferenceUnit(activeUnit);
     combatController.equipmentRewardPanel.UpdateViewForActiveEquipment();
    }

    /// <summary>
    /// Requires a selected unit that has a slot for the equipment. An empty target slot takes the
    /// item straight from inventory; an occupied slot swaps its current item back into inventory.
    /// When the matching game call returns false, or slotIndex is negative, the panel shows an
    /// error popup and stays open.
    /// </summary>
    private void EquipButton_OnSelected(NavigableButton button, bool isSelected) {
     if (isSelected && activeUnit != null && activeUnit.HasRequiredSlotType(equipment)) {
      int slotIndex = activeUnit.GetEquipmentSlotFor(equipment);
      Equipment equipmentToSwap = activeUnit.Equipment.GetEquipmentInSlot(slotIndex);
      if (slotIndex >= 0 && equipmentToSwap == null && combatController.Game.EquipUnitFromInventory(activeUnit, equipment, slotIndex)) {
       combatController.StartCoroutine(PlayEquippedAnimation());
      } else if (slotIndex >= 0 && equipmentToSwap != null && combatController.Game.SwapEquipmentBetweenUnitAndInventory(activeUnit, equipmentToSwap, equipment)) {
       combatController.StartCoroutine(PlayEquippedAnimation());
      } else {
       // Uses the string id as written; the popup is the only feedback when neither equip path
       // succeeds.
       combatController.equipmentRewardPanel.ErrorMessagePopup.UpdateView(true, combatController.Game.GetUIString("merchantTransactionInsufficientLevel"));
      }
     }
    }

    private void CloseButton_OnSelected(NavigableButton button, bool isSelected) {
     if (isSelected) {
      combatController.equipmentRewardPanel.SetVisible(false);
     }
    }

    /// <summary>
    /// The cycle buttons are shown only for non-keyboard-mouse schemes, which cycle units with the
    /// previous and next inputs.
    /// </summary>
    private void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme) {
     combatController.equipmentRewardPanel.CycleNextButton.SetVisible(inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
     combatController.equipmentRewardPanel.CyclePreviousButton.SetVisible(inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
    }

    /// <summary>
    /// The queue moves on only after the panel has finished hiding, on both the close path and the
    /// equip path.
    /// </summary>
    private void EquipmentRewardPanel_OnHideAnimationComplete() { this.GoToNextQueuedRewardState(this.rewardQueue); }

    /// <summary>
    /// The input listener is off for the whole 0.7 + 0.2 = 0.9 seconds, so no second equip or close
    /// can start mid-animation. Input is turned back on before OnBack, which then hides the panel
    /// and leads to the next queued reward.
    /// </summary>
    private IEnumerator PlayEquippedAnimation() {
     combatController.inputListener.enabled = false;
     combatController.equipmentRewardPanel.ShowEquippedPanel(true);
     yield return Tools.GetPooledWaitForSeconds(0.7F);
     combatController.equipmentRewardPanel.ShowEquippedPanel(false);
     yield return Tools.GetPooledWaitForSeconds(0.2F);
     combatController.inputListener.enabled = true;
     this.OnBack();
    }
   }

   /// <summary>
   /// First victory screen: shows rewarded resources and equipment, and builds the queue of card
   /// rewards that follow it.
   /// </summary>
   private class EndingVictorySubstate : CombatController.EndingState.EndingSubstate
   {
    private ResourceCollection rewardedResources;
    private List<Equipment> rewardedEquipment;
    /// <summary>
    /// Created here and passed to every card substate, so all of them advance through this single
    /// instance.
    /// </summary>
    private Queue<CombatController.EndingState.EndingSubstate> rewardQueue = new Queue<CombatController.EndingState.EndingSubstate>();

    /// <summary>
    /// Enqueues one card screen for each successful maneuver whose first card is not hidden, then
    /// one more for the separately rewarded card if it exists, is not hidden and has a unit. For
    /// example, three maneuvers with one hidden card plus a valid rewarded card give a queue of
    /// three.
    /// </summary>
    public EndingVictorySubstate(CombatController.EndingState endingState, Combat combat, Squad enemySquad, ResourceCollection rewardedResources, List<Unit> rewardedUnits, List<Equipment> rewardedEquipment, Engine.Camaraderie.CamaraderieCard rewardedCamaraderieCard, Unit unitRewarded, Dictionary<UnlockType, List<string>> rewardedUnlocks) : base(endingState) {
     this.rewardedResources = rewardedResources;
     this.rewardedEquipment = rewardedEquipment;
     IReadOnlyList<Combat.SuccessfulManeuver> successfulManeuvers = combat.GetSuccessfulManeuvers();
     for (int i = 0, in_max = successfulManeuvers.Count; i < in_max; i++) {
      if (successfulManeuvers[i].card1.CamaraderieCardData.hidden) { continue; }
      this.rewardQueue.Enqueue(new EndingVictoryCardSubstate(endingState, successfulManeuvers[i].card1, successfulManeuvers[i].maneuver.PlayerPower1.Unit, successfulManeuvers[i].maneuver.PlayerPower2.Unit, this.rewardQueue));
     }
     // The rewarded card screen is built with a null second unit, so it refers to a single unit.
     if (rewardedCamaraderieCard != null && !rewardedCamaraderieCard.CamaraderieCardData.hidden && unitRewarded != null) {
      this.rewardQueue.Enqueue(new EndingVictoryCardSubstate(endingState, rewardedCamaraderieCard, unitRewarded, null, this.rewardQueue));
     }
    }

    public override IEnumerator Enter() {
     combatController.inputListener.OnConfirm += this.OnConfirmButtonPressed;
     combatController.inputListener.OnDirectionalInput += this.OnDirectionalInput;
     combatController.inputListener.OnInputSchemeChanged += this.OnInputSchemeChanged;

     combatController.combatVictoryPanel.CloseButton.OnSelected += this.CloseButton_OnSelected;

     // When the rewarded resources are zero, the victory panel is not shown at all and control
     // passes straight to the first queued card, or to the fade-out if the queue is empty.
     if (!this.rewardedResources.IsZero) {
      combatController.combatVictoryPanel.Configure(rewardedResources, rewardedEquipment);
      combatController.combatVictoryPanel.SetVisible(true);
      this.OnInputSchemeChanged(combatController.inputListener.CurrentInputScheme);
     } else {
      this.GoToNextQueuedRewardState(this.rewardQueue);
     }
     yield break;
    }

    /// <summary>
    /// Hiding the panel and waiting its animate-out time here means the next substate enters only
    /// after the victory panel has left the screen.
    /// </summary>
    public override IEnumerator Exit() {
     combatController.inputListener.OnConfirm -= this.OnConfirmButtonPressed;
     combatController.inputListener.OnDirectionalInput -= this.OnDirectionalInput;
     combatController.inputListener.OnInputSchemeChanged -= this.OnInputSchemeChanged;

     combatController.combatVictoryPanel.CloseButton.OnSelected -= this.CloseButton_OnSelected;

     combatController.combatVictoryPanel.SetVisible(false);
     yield return Tools.GetPooledWaitForSeconds(combatController.combatVictoryPanel.DefaultAnimateOutTime);
    }

    private void OnConfirmButtonPressed() {
     combatController.combatVictoryPanel.ButtonGroup.SelectHighlightedButton();
    }

    private void OnDirectionalInput(Vector2 input) {
     combatController.combatVictoryPanel.ButtonGroup.NavigateTowards(input);
    }

    private void OnInputSchemeChanged(ControllerSupport.GameInputScheme scheme) {
     if (scheme != ControllerSupport.GameInputScheme.KeyboardMouse) {
      combatController.combatVictoryPanel.ButtonGroup.NavigateToDefaultButton();
     }
    }

    /// <summary>
    /// Deselects the close button, then advances to the queued rewards; this substate's Exit hides
    /// the panel.
    /// </summary>
    private void CloseButton_OnSelected(NavigableButton button, bool isSelected) {
     if (isSelected) {
      button.Select(false);
      this.GoToNextQueuedRewardState(this.rewardQueue);
     }
    }
   }
  }

  /// <summary>
  /// Plays the switch to the enemy phase: the phase moves to TransitioningToEnemy while the squad
  /// logos animate, then to Enemy once they finish.
  /// </summary>
  private class EnemyPhaseIntroState : CombatController.CombatControllerState
  {
   public EnemyPhaseIntroState(CombatController combatController) : base(combatController) { }

   public override void Enter() {
    base.Enter();
    combatController.combatSquadLogosAnimator.OnAnimationComplete += this.OnSquadLogosAnimationComplete;
    this.ConnectToFastForwardEvents();
   }

   public override void Exit() {
    base.Exit();
    combatController.combatSquadLogosAnimator.OnAnimationComplete -= this.OnSquadLogosAnimationComplete;
    this.DisconnectFromFastForwardEvents();
   }

   /// <summary>
   /// The flag records that this round's enemy transition has run; the skip call is made on the
   /// logos animator each time this state processes.
   /// </summary>
   public override void Process() {
    combatController.CurrentPhase = CombatController.Phase.TransitioningToEnemy;
    combatController.hasDoneEnemyPhaseTransitionThisRound = true;
    combatController.combatSquadLogosAnimator.SkipEnemyPhaseAnimation();
   }

   /// <summary>
   /// The completion event is the only place the phase becomes Enemy and the enemy field HUDs come
   /// back; after one blink beat the state returns to ready.
   /// </summary>
   private void OnSquadLogosAnimationComplete() {
    combatController.CurrentPhase = CombatController.Phase.Enemy;
    combatController.combatHUDController.ShowAllEnemyFieldHUDs(true);
    this.WaitThenGoBackToReady(BLINK_BEAT_LENGTH);
   }
  }

  /// <summary>
  /// Hands an event trigger to combat and holds the controller until the event director and the
  /// active mission report they are done.
  /// </summary>
  private class EventTriggerState : CombatController.CombatControllerState
  {
   private EventTriggerEvent eventTriggerEvent;
   /// <summary>
   /// Makes the return to ready happen once, even when both finished events fire.
   /// </summary>
   private bool finished;

   public EventTriggerState(CombatController combatController, EventTriggerEvent eventTriggerEvent) : base(combatController) { this.eventTriggerEvent = eventTriggerEvent; }

   /// <summary>
   /// Fast-forward mode is left and its indicator hidden for the whole event, since events are not
   /// fast-forwarded here.
   /// </summary>
   public override void Enter() {
    base.Enter();
    this.Combat.Game.EventDirector.OnFinishedEventTriggers += this.OnFinishedEventTriggers;
    this.Combat.Game.ActiveMission.OnFinishedAllMissionLogic += this.OnFinishedAllMissionLogic;
    this.OnExitFastForwardMode();
    combatController.combatFastForwardPanel.ShowFastForwardPossibleDisplay(false);
   }

   public override void Exit() {
    base.Exit();
    this.Combat.Game.EventDirector.OnFinishedEventTriggers -= this.OnFinishedEventTriggers;
    this.Combat.Game.ActiveMission.OnFinishedAllMissionLogic -= this.OnFinishedAllMissionLogic;
   }

   /// <summary>
   /// A false result from combat means nothing was started, so the state returns to ready at once
   /// instead of waiting for finished events.
   /// </summary>
   public override void Process() {
    if (!this.Combat.ProcessCombatEvent(this.eventTriggerEvent)) {
     this.BackToReady();
    }
   }

   /// <summary>
   /// Both completion events run the same check, because either one may be the last outstanding
   /// condition to clear.
   /// </summary>
   private void OnFinishedEventTriggers() { this.ReadyCheck(); }
   private void OnFinishedAllMissionLogic() { this.ReadyCheck(); }

   //Failsafe. There seems to be a race condition with trigger events that sometimes the rest of combat gets stuck waiting
   //and the finished states don't get fired sometimes, probably due to hitting refresh states while animations are still playing.
   //This will ensure that we move to the next state when appropriate, even if those other states don't get entered.
   //I don't see a better spot to raise those, so instead just check these conditions during some critical points to move us forward
   private void ReadyCheck() {
    // All three conditions must hold together: no active event, no pending events, and no mission
    // logic awaited. Until then, calls return without effect.
    if (!finished) {
     if (!Combat.Game.EventDirector.HasActiveEvent && !Combat.Game.EventDirector.HasPendingEvents && !Combat.Game.ActiveMission.AwaitingMissionLogic) {
      finished = true;
      BackToReady();
     }
    }
   }
  }

  private partial class ExecutePowerState : CombatController.CombatControllerState
  {
   /// <summary>
   /// Plays one power execution: an optional preamble that shows the user and its targets, then the
   /// results, either as a full-screen interstitial or inline on the field.
   /// </summary>
   private ExecutePowerEvent executePowerEvent;
   private bool requiresInterstitial;
   private bool isInstantAttack;

   public ExecutePowerState(CombatController combatController, ExecutePowerEvent executePowerEvent) : base(combatController) {
    this.executePowerEvent = executePowerEvent;
   }

   public override void Enter() {
    base.Enter();
    this.ConnectToFastForwardEvents();
   }

   public override void Process() {
    // Both flags are cached here because Exit reads isInstantAttack, so Process must run before
    // Exit.
    requiresInterstitial = executePowerEvent.RequiresInterstitial;
    isInstantAttack = executePowerEvent.powerExecution.power.Power.ExecutionTime == 0;
    bool blockUIAnnoucements = executePowerEvent.powerExecution.power.Power.Power.PowerData.blockUIExecutionAnnoucement;
    // Powers flagged to block the execution announcement skip the targeting preamble and go
    // straight to the results.
    if (blockUIAnnoucements) {
     combatController.StartCoroutine(ProcessCoroutine());
    } else {
     combatController.StartCoroutine(PrePowerExecuteCoroutine());
    }
   }

   /// <summary>
   /// Removes the executed portrait from the timeline and refreshes squad focus from current player
   /// resources. Instant attacks, with an execution time of zero, also hide the executing
   /// background and rebuild the timeline for the displayed round.
   /// </summary>
   public override void Exit() {
    this.DisconnectFromFastForwardEvents();
    combatController.combatTextController.ResetCombatTexts();
    combatController.combatTimelineController.PlayRemovePortraitAnimation(executePowerEvent.powerExecution);
    combatController.combatTimelineController.ClearHiddenPortraitsFromCollatedWindows();
    combatController.combatHUDController.RefreshPlayerSquadFocus(combatController.Game.PlayerResources[combatController.Game.SquadFocusResourceType], combatController.Game.PlayerSquad.SquadFocusLimit, 0);

    if (isInstantAttack) {
     combatController.combatTimelineController.ShowExecutingBG(false);
     combatController.combatTimelineController.RebuildTimeline(combatController.combatTimelineController.CurrentDisplayedRound, true, false);
    }
   }

   private IEnumerator PrePowerExecuteCoroutine() {
    // Self-targeted powers start the preamble without waiting for it, so results begin at once;
    // any other target waits for the full preamble before the results start.
    if (executePowerEvent.powerExecution.power.Power.Target == Power.PowerTarget.Self) {
     combatController.StartCoroutine(PowerAnimationPreamble());
    } else {
     yield return combatController.StartCoroutine(PowerAnimationPreamble());
    }
    combatController.StartCoroutine(ProcessCoroutine());
   }

   /// <summary>
   /// Shows who acts and who is hit: reticles and outlines go on the acting unit or on both combo
   /// units, then on every target, stay up for one short beat, and then every reticle and outline
   /// is cleared.
   /// </summary>
   private IEnumerator PowerAnimationPreamble() {
    CombatUnitPower combatUnitPower = executePowerEvent.powerExecution.power;
    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Active;
    combatController.WorldController.TargetingController.SetVisible(true);
    combatController.WorldController.TargetingController.ClearAllReticles();
    combatController.WorldController.EnableAllUnitOutlines(false);
    combatController.combatTimelineController.PlayPreviewPortraitAnimation(executePowerEvent.powerExecution);

    CombatUnitPower.TargetGroup targets;
    // Combo powers mark both combo units with one reticle call and outline each one; a missing
    // actor is skipped.
    if (combatUnitPower.Power.IsComboPower) {
     CombatUnit primaryComboUnit = combatUnitPower.GetPrimaryComboUnit();
     CombatUnit secondaryComboUnit = combatUnitPower.GetSecondaryComboUnit();
     combatController.WorldController.TargetingController.SetHighlightedUnitReticle(primaryComboUnit, secondaryComboUnit);
     UnitActor primaryActor = combatController.WorldController.GetUnitActor(primaryComboUnit.Unit.ID);
     if (primaryActor != null) {
      primaryActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
     }
     UnitActor secondaryActor = combatController.WorldController.GetUnitActor(secondaryComboUnit.Unit.ID);
     if (secondaryActor != null) {
      secondaryActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
     }
    } else {
     combatController.WorldController.TargetingController.SetHighlightedUnitReticle(combatUnitPower.Unit, null);
     UnitActor selfActor = combatController.WorldController.GetUnitActor(combatUnitPower.Unit.Unit.ID);
     if (selfActor != null) {
      selfActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
     }
    }

    combatController.combatActionNameAnimator.AnimateActionName(combatUnitPower);

    // A zero-second wait defers the target reticles to a later frame, after the highlight reticles
    // and action name have been set.
    yield return Tools.GetPooledWaitForSeconds(0F);
    combatController.WorldController.TargetingController.SetTargetedReticles(executePowerEvent.powerExecution);
    combatController.WorldController.TargetingController.SetTargetConfirmedReticles(executePowerEvent.powerExecution);

    targets = executePowerEvent.powerExecution.GetTargetGroup();
    for (int i = 0, in_max = targets.Count; i < in_max; i++) {
     UnitActor targetActor = combatController.WorldController.GetUnitActor(targets[i], PositionContext.Combat);
     if (targetActor != null) {
      targetActor.EnableOutline(true, UnitActor.OutlineType.EnemyTarget, UnitActor.OutlineType.EnemyTarget);
     }
    }
    // The beat length is scaled by DEBUG_TRAILER_TIMING_MULTIPLIER, so changing that constant
    // changes how long the targets stay marked.
    yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT_LENGTH * DEBUG_TRAILER_TIMING_MULTIPLIER);
    combatController.WorldController.TargetingController.EnableAllHighlightedUnitReticles(false);
    combatController.WorldController.TargetingController.EnableAllTargetedReticles(false);
    combatController.WorldController.TargetingController.SetVisible(false);
    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Hidden;
    combatController.WorldController.EnableAllUnitOutlines(false);
   }

   /// <summary>
   /// Marks the execution as animating and hands the event to combat. A false result, or an event
   /// with no results, returns to ready with no animation. Otherwise the results play as an
   /// interstitial or on a separate non-interstitial coroutine.
   /// </summary>
   private IEnumerator ProcessCoroutine() {
    Coroutine nonInterstitialCoroutine = null;
    combatController.SetAnimatingPowerExecution(executePowerEvent.powerExecution);
    if (Combat.ProcessCombatEvent(executePowerEvent)) {
     string actorID = executePowerEvent.powerExecution.power.Unit.Unit.ID;
     ReadOnlyCollection<CombatPowerResult> results = executePowerEvent.GetResults();
     bool playerFirstAttack;
     bool playerAlreadyActed;
     bool playerDying;
     if (results.Count > 0) {
      // First, decide if this is a non-interstitial or an interstitial.
      // Interstitials are only for important attacks like combo attacks or otherwise.
      if (requiresInterstitial) {
       // The set holds unit IDs and always includes the acting unit; FindInterstitialUnits adds
       // the rest through the ref argument.
       HashSet<string> interstitialUnits = new HashSet<string>();
       interstitialUnits.Add(actorID);
       // Add all potentials to the interstitial list
       FindInterstitialUnits(executePowerEvent.powerExecution, results, ref interstitialUnits);
       // Check if any non-interstitial attacks are running, and if they are, wait until they're done.
       // This may result in some of the results potentially being stale states. That's fine.
       while (combatController.nonInterstitialCount > 0) {
        yield return null;
       }
       // Waits for the whole interstitial sequence before returning to ready.
       yield return ProcessAsInterstitial(results, interstitialUnits);
      } else {
       // Started on the controller so it can keep running after this coroutine moves on; its
       // handle is kept for the optional wait below.
       nonInterstitialCoroutine = combatController.StartCoroutine(ProcessAsNonInterstitial(results));
       // Temporary fix until Unit.InBattleDown is fully handled by ECS: If the player is the one attacking for their first time this round, don't yield on the coroutine.
       // Unless of course, the last enemy unit is dying. 
       // Also if the combat is over, just wait... not good to be opening follow-up events when the game should have ended.
       playerFirstAttack = executePowerEvent.powerExecution.power.Unit.IsPlayerUnit && executePowerEvent.powerExecution.power.Power.ExecutionTime == 0;
       playerAlreadyActed = false;
       // The flag becomes true as soon as any player unit is in the Ready state, not only the
       // acting one.
       for (int i = 0, in_max = executePowerEvent.powerExecution.combat.GetPlayerUnits().Count; i < in_max; i++) {
        if (executePowerEvent.powerExecution.combat.GetPlayerUnits()[i].State == CombatUnit.UnitState.Ready) {
         playerAlreadyActed = true;
         break;
        }
       }
       playerDying = executePowerEvent.powerExecution.combat.GetPlayerUnits().Find(u => u.State == CombatUnit.UnitState.Dying) != null || executePowerEvent.powerExecution.combat.GetEnemyUnits().Find(u => u.State == CombatUnit.UnitState.Dying) != null;
       // The wait is skipped only when all four hold: an instant player attack, some player unit
       // Ready, no unit on either side Dying, and combat not finished. For example, an instant
       // player attack that leaves an enemy Dying fails the third test, so this coroutine waits
       // for the result playback before returning to ready.
       if (!playerFirstAttack || !playerAlreadyActed || playerDying || Combat.Finished) {
        yield return nonInterstitialCoroutine;
       }
      }
     }
    }
    // Reached on every path, including a failed combat event, so the controller always returns to
    // ready.
    BackToReady();
   }

   /// <summary>
   /// Hides all HUDs, switches the world to the interstitial view for the listed units, plays the
   /// combo announcer or action name, then plays the results. The HUDs and combo effects are
   /// restored and the normal view re-entered before post-results run.
   /// </summary>
   private IEnumerator ProcessAsInterstitial(ReadOnlyCollection<CombatPowerResult> results, HashSet<string> interstitialUnits) {
    combatController.combatHUDController.SetVisible(false);
    combatController.combatHUDController.ShowAllCornerHUDs(false);
    combatController.combatHUDController.ShowAllFieldHUDs(false);
    yield return combatController.WorldController.EnterInterstitialCombatState(Combat, interstitialUnits, executePowerEvent.powerExecution.power.Unit.IsPlayerUnit);
    CombatUnitPower combatUnitPower = executePowerEvent.powerExecution.power;

    // Combo powers block until the announcer finishes. Instant non-combo attacks show no action
    // name here.
    if (combatUnitPower.Power.IsComboPower) {
     combatController.combatComboAnnouncer.Play(combatUnitPower.Power);
     combatController.WorldController.ToggleComboAttackScreenEffects(true);
     while (combatController.combatComboAnnouncer.IsPlaying) {
      yield return null;
     }
    } else if (!isInstantAttack) {
     combatController.combatActionNameAnimator.AnimateActionName(combatUnitPower);
    }
    yield return ProcessResults(executePowerEvent.powerExecution, results);
    yield return WaitForLoadingUnits();
    combatController.combatHUDController.SetVisible(true);
    combatController.combatHUDController.ShowAllPlayerCornerHUDs(true);
    combatController.combatHUDController.ShowAllEnemyFieldHUDs(true);
    combatController.WorldController.ToggleComboAttackScreenEffects(false);
    yield return combatController.WorldController.EnterNormalCombatState(Combat);
    yield return ProcessPostResults();
    // Holds the state until every power animation has finished, so the return to ready does not
    // cut off playing effects.
    while (combatController.WorldController.AnyPowerAnimationsPlaying()) {
     yield return null;
    }
   }

   /// <summary>
   /// Plays results inline without changing the camera or the HUDs.
   /// </summary>
   private IEnumerator ProcessAsNonInterstitial(ReadOnlyCollection<CombatPowerResult> results) {
    // The count stays raised until results, loading, post-results and animations are all done;
    // interstitial executions spin until it drops back to zero.
    combatController.nonInterstitialCount++;
    yield return ProcessResults(executePowerEvent.powerExecution, results);
    yield return WaitForLoadingUnits();
    yield return ProcessPostResults();
    while (combatController.WorldController.AnyPowerAnimationsPlaying()) {
     yield return null;
    }
    combatController.nonInterstitialCount--;
   }
  }
 }
}
