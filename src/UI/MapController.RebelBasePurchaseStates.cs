/*
 * Runs the rebel base screens of the map's state machine, where each state class hooks input and
 * panel events in OnEnter, unhooks the same set in OnExit, and changes screens by assigning a new
 * state to mapController.State. The base map state turns task point entries, hover, clicks,
 * resource changes and reward popups into panel updates or into a switch to a building's own
 * state. The opening state sends the base to either the canteen or the map. The hero perk, meta
 * unlock and squad perk purchase states share one flow: show a panel, let the player navigate with
 * directional input, buy by holding the purchase button for half a second, and run an unlock
 * animation with input turned off. Going back from any purchase screen plays the cancel sound and
 * builds a fresh map state.
 */
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using static Peltetix.SRRW.Data.GameData;

namespace Peltetix.SRRW.UI
{
    public partial class MapController : GameMonoBehaviour
    {
        public partial class RebelBaseMapState : MapState
        {
            #region Public Methods and Accessors

            #endregion Public Methods and Accessors

            #region Private Methods and Accessors

            /// <summary>
            /// Chooses what entering a task point's building does. Most cases replace the current
            /// state with the building's own state. The Dialogue case stays on the map and moves
            /// the task point's dialogue forward. Exit, and any type the switch does not list, does
            /// nothing.
            /// </summary>
            private void EnterBuilding(RebelBuildingData.UIBuildingType buildingType)
            {
                switch (buildingType)
                {
                    case RebelBuildingData.UIBuildingType.Dialogue:
                        // The task point's current dialogue is passed in. A null result marks the
                        // point DialogueComplete. Any other result replaces the stored dialogue,
                        // so the next entry starts from the returned dialogue.
                        BaseDialogueData baseDialougueData = mapController.Game.TriggerBaseDialogue(mapController.mapBuildingPanel.MapTaskPoint.Dialogue);
                        if (baseDialougueData == null)
                            mapController.mapBuildingPanel.MapTaskPoint.BuildingType = RebelBuildingData.UIBuildingType.DialogueComplete;
                        else
                            mapController.mapBuildingPanel.MapTaskPoint.Dialogue = baseDialougueData;
                        break;
                    // Each of these cases builds a new state object, so no screen state is kept
                    // between visits to the same building.
                    case RebelBuildingData.UIBuildingType.Launch: mapController.State = new RebelBaseSquadSelectState(mapController); break;
                    case RebelBuildingData.UIBuildingType.Exchange: mapController.State = new RebelBasePurchaseMetaUnlockState(mapController); break;
                    case RebelBuildingData.UIBuildingType.Armory: mapController.State = new RebelBaseArmoryState(mapController); break;
                    case RebelBuildingData.UIBuildingType.Lab:
                    case RebelBuildingData.UIBuildingType.Cave:
                    case RebelBuildingData.UIBuildingType.Forge:
                        // Lab, Cave and Forge share one state and are told apart by the lowercase
                        // enum name, so Forge passes "forge". Renaming an enum member therefore
                        // changes the key the state receives.
                        mapController.State = new RebelBaseActivateSquadPerkState(mapController, buildingType.ToString().ToLower());
                        break;
                    case RebelBuildingData.UIBuildingType.Barracks: mapController.State = new RebelBasePurchaseHeroPerkState(mapController); break;
                    case RebelBuildingData.UIBuildingType.Canteen: mapController.State = new RebelBaseCanteenState(mapController, true, true, true); break;
                    case RebelBuildingData.UIBuildingType.Hierarchy:
                        // Runs as a coroutine on the controller because the switch waits on a
                        // screen transition, a scene load and population of the next state.
                        mapController.StartCoroutine(DoTransitionToHierarchy());
                        break;
                    case RebelBuildingData.UIBuildingType.Exit:
                        break;
                }
            }

            /// <summary>
            /// Switches to the adversary hierarchy in a set order. It disconnects this state's
            /// events first so the map stops reacting during the transition, then plays the
            /// transition out, unloads the map and loads the "AdversaryHierarchy" scene. After that
            /// it parks and unloads the base actor, and only then creates, assigns and populates
            /// the hierarchy state.
            /// </summary>
            private IEnumerator DoTransitionToHierarchy()
            {
                DisconnectFromEvents();
                yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToHierarchyIn(0.5f);

                mapController.UnloadMap();
                yield return mapController.LoadSceneMap("AdversaryHierarchy");
          
                // Movement is zeroed before the actor is hidden, so it does not keep its last
                // movement once it is out of view.
                mapController.rebelBaseMapActor.UpdateMovement(Vector2.zero);
                mapController.rebelBaseMapActor.ToggleVisible(false);
                UnloadRebelBaseMapActor();

                // The new state is assigned before Populate runs, so it is already the
                // controller's state while it loads.
                AdversaryHierarchyState adversaryHierarchyState = new AdversaryHierarchyState(mapController, true, true);
                mapController.State = adversaryHierarchyState;
                yield return adversaryHierarchyState.Populate();
                // Populate yields, and another state can replace the hierarchy state in that time.
                // GoToIdle runs only if a hierarchy state is still current.
                if (mapController.State is AdversaryHierarchyState)
                {
                    adversaryHierarchyState.GoToIdle();
                }
            }
            
            /// <summary>
            /// With a gamepad or other non-mouse scheme, entering a point's collider shows the
            /// building panel for that point. With keyboard and mouse the hover handlers show the
            /// panel instead. Entering the collider then matters only when it is the last clicked
            /// interactable, and it enters the building if that building's lowercase type name is
            /// unlocked.
            /// </summary>
            private void OnEnterMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    mapController.mapBuildingPanel.Configure(taskPointCollider.taskPoint, taskPointCollider.ColliderPosition);
                    mapController.mapBuildingPanel.UpdateView();
                    mapController.mapBuildingPanel.Show(0.3f);
                }

                if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse &&
                    lastClickedInteractable == taskPointCollider)
                {
                    // Unlock is checked by the lowercase enum name, the same form the Lab, Cave
                    // and Forge states receive. Entering a locked building's collider after
                    // clicking it does nothing.
                    if (mapController.Game.IsRebelBuildingUnlocked(taskPointCollider.taskPoint.BuildingType.ToString().ToLower()))
                    {
                        EnterBuilding(taskPointCollider.taskPoint.BuildingType);
                    }
                }
            }

            /// <summary>
            /// Hides the panel whatever the input scheme is, so a panel shown by either path closes
            /// when the actor leaves the point.
            /// </summary>
            private void OnExitMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                mapController.mapBuildingPanel.Hide(0.2f);
            }

            /// <summary>
            /// Mouse hover uses the same Configure, UpdateView and Show sequence as the non-mouse
            /// path in OnEnterMapTaskPoint. UpdateView runs after Configure so it draws the newly
            /// set task point.
            /// </summary>
            private void OnMouseEnterMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                mapController.mapBuildingPanel.Configure(taskPointCollider.taskPoint, taskPointCollider.ColliderPosition);
                mapController.mapBuildingPanel.UpdateView();
                mapController.mapBuildingPanel.Show(0.3f);
            }

            private void OnMouseExitMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                mapController.mapBuildingPanel.Hide(0.2f);
            }

            /// <summary>
            /// Hands control to the dialogue state and gives it a fresh map state, built with both
            /// flags false, to return to when the dialogue ends.
            /// </summary>
            private void OnDialogueTextTriggered(DialogueText dialogueText)
            {
                mapController.State = new RebelBaseDialogueState(mapController, dialogueText, new RebelBaseMapState(mapController, false, false));
            }

            /// <summary>
            /// Both the delta and the new total are ignored. Any resource change simply refreshes
            /// the building notification animations.
            /// </summary>
            private void OnPlayerResourcesChanged(
                ResourceCollection.ReadOnlyCollection delta,
                ResourceCollection.ReadOnlyCollection currentTotal
            )
            {
                UpdateBuildingNotificationVisibility();
            }

            /// <summary>
            /// Free-look controls, mouse interactor events and the free-look interactor object are
            /// turned on or off together. Only keyboard and mouse uses them, and this keeps the
            /// other schemes from reacting to mouse input.
            /// </summary>
            private void InputListener_OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
            {
                if (inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    ConnectToFreeLookMouseControls();
                    ConnectToMouseInteractorEvents();
                    mapController.freeLookInteractor.gameObject.SetActive(true);
                }
                else
                {
                    DisconnectFromFreeLookMouseControls();
                    DisconnectFromMouseInteractorEvents();
                    mapController.freeLookInteractor.gameObject.SetActive(false);
                }
            }

            /// <summary>
            /// Moves the camera back to the player. Free-look mouse control is disconnected first
            /// so the mouse cannot pull the camera away while it travels. The coroutine waits one
            /// frame at a time until IsCameraOnPlayer is true.
            /// </summary>
            IEnumerator DoMouseBasedLookAtPlayer()
            {
                mapController.SetCameraFocalPoint(mapController.rebelBaseMapActor.Position);
                DisconnectFromFreeLookMouseControls();
                while (!mapController.IsCameraOnPlayer)
                    yield return null;
                // The input scheme may have changed during the wait, so free look is reconnected
                // only if keyboard and mouse is still active, in line with
                // InputListener_OnInputSchemeChanged.
                if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                    ConnectToFreeLookMouseControls();
            }

            void CheckFirstWinRebelBaseTutorial()
            {
                // The first-win tutorial is triggered only when the previous game was a success.
                // TriggerTutorial is handed the rule's tutorial entry as is.
                if (mapController.Game.PreviousGameSuccess)
                {
                    mapController.Game.TriggerTutorial(mapController.Game.Rules.tutorialFirstGameWinRebelBase);
                }
            }

            /// <summary>
            /// Refreshes the notification animation on every task point of the current map
            /// composition except the Hierarchy point, which this method never updates.
            /// </summary>
            void UpdateBuildingNotificationVisibility()
            {
                foreach (MapTaskPoint taskPoint in mapController.CurrentMapComposition.taskPoints)
                {
                    if (taskPoint.BuildingType != RebelBuildingData
                            .UIBuildingType.Hierarchy)
                    {
                        taskPoint.UpdateBuildingAnimationVisibility();
                    }
                }
            }

            /// <summary>
            /// Opens the reward popup for a completed influence tier. The map input listener is
            /// turned on so Back and Confirm reach the popup. The close button, Back and Confirm
            /// are all subscribed, and each of them leads to the same close handler. Data is set
            /// and the view drawn before the popup is made visible.
            /// </summary>
            private void RebelInfluencePanel_OnTierComplete(MetaProgressionUnlockData metaUnlockData)
            {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.rebelInfluenceRewardPopup.CloseButton.OnSelected += RewardPopup_CloseButton_OnSelected;
                mapController.InputListener.OnBack += RewardPopup_OnBack;
                mapController.InputListener.OnConfirm += RewardPopup_OnConfirm;
                mapController.rebelInfluenceRewardPopup.SetMetaProgressionUnlockData(metaUnlockData);
                mapController.rebelInfluenceRewardPopup.UpdateView();
                mapController.rebelInfluenceRewardPopup.SetVisible(true);
            }

            /// <summary>
            /// Closes the popup only on selection, not on deselection. It undoes exactly the three
            /// subscriptions made when the popup opened, so the handlers do not build up across
            /// tiers, and then lets the influence panel resume animating its bar toward its target.
            /// </summary>
            private void RewardPopup_CloseButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    mapController.GameController.ToggleMapInputListener(false);
                    mapController.rebelInfluenceRewardPopup.CloseButton.OnSelected -=
                        RewardPopup_CloseButton_OnSelected;
                    mapController.InputListener.OnBack -= RewardPopup_OnBack;
                    mapController.InputListener.OnConfirm -= RewardPopup_OnConfirm;
                    mapController.rebelInfluenceRewardPopup.SetVisible(false);
                    mapController.rebelInfluencePanel.ResumeAnimateBarToTarget();
                }
            }

            private void RewardPopup_OnBack()
            {
                // Passes a null button, which is fine because the close handler reads only the
                // selection flag.
                RewardPopup_CloseButton_OnSelected(null, true);
            }

            private void RewardPopup_OnConfirm()
            {
                // Confirm closes the popup the same way Back does.
                RewardPopup_CloseButton_OnSelected(null, true);
            }

            #endregion Private Methods and Accessors
        }

        /// <summary>
        /// Entry state for the rebel base. It keeps IsOpen false both when built and when entered,
        /// and at once replaces itself with either the canteen state or the map state.
        /// </summary>
        public class RebelBaseOpeningState : MapState
        {
            public RebelBaseOpeningState(MapController mapController) : base(mapController)
            {
                IsOpen = false;
            }

            public override void OnEnter()
            {
                IsOpen = false;
                // When the game asks to start in the canteen, the canteen state is built with its
                // first flag false, unlike the Canteen building entry, which passes true for all
                // three flags.
                if (mapController.Game.ShouldStartRebelBaseInCanteen() == true)
                {
                    mapController.State = new RebelBaseCanteenState(mapController, false, true, true);
                }
                else
                {
                    mapController.State = new RebelBaseMapState(mapController, true, true);
                }
            }

            /// <summary>
            /// Empty because OnEnter subscribes to nothing and shows nothing, so there is nothing
            /// to undo.
            /// </summary>
            public override void OnExit()
            {

            }
        }

        /// <summary>
        /// Hero perk purchase screen. The player picks a unit class tab, moves between cells with
        /// directional input and upgrades a perk by holding the purchase button.
        /// </summary>
        public class RebelBasePurchaseHeroPerkState : MapState
        {
            #region Public Methods and Accessors

            public RebelBasePurchaseHeroPerkState(MapController mapController) : base(mapController) { }

            /// <summary>
            /// Turns on the map input listener and restores the default directional input settings,
            /// which OnExit swaps back for map movement settings. Tabs are unhighlighted before the
            /// unlocked tabs are refreshed and the starting tab is chosen. OnInputSchemeChanged is
            /// called once by hand because the event fires only on later changes, and without this
            /// call the info bar and mouse back button would not be set up on entry.
            /// </summary>
            public override void OnEnter()
            {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.InputListener.RevertDirectionalInputSettings();
                mapController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                mapController.InputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                mapController.InputListener.OnBack += OnBack;
                mapController.InputListener.OnCycleNext += OnCycleNext;
                mapController.InputListener.OnCyclePrevious += OnCyclePrevious;
                mapController.InputListener.OnPurchaseButtonDown += OnPurchaseButtonDown;
                mapController.InputListener.OnPurchaseButtonHeld += OnPurchaseButtonHeld;
                mapController.InputListener.OnPurchaseButtonUp += OnPurchaseButtonUp;
                mapController.heroPerkPurchasePanel.OnCellUpgradeButtonSelected += OnCellUpgradeButtonSelected;
                mapController.heroPerkPurchasePanel.OnTabSelected += OnTabSelected;
                mapController.heroPerkPurchasePanel.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
                mapController.heroPerkPurchasePanel.SetVisible(true);
                mapController.heroPerkPurchasePanel.TabButtonGroup.UnhighlightAllButtons(false);
                mapController.heroPerkPurchasePanel.UpdateUnlockedTabs();
                mapController.heroPerkPurchasePanel.SelectStartingTab();
                mapController.playerResourcePanel.SetVisible(true);
                mapController.playerResourcePanel.OnlyShowResourcesOfUIType(ResourceType.UIType.Core);
                // The system default cursor is used while this panel is open.
                mapController.CursorController.SetState(CursorController.State.SystemDefault);
                OnInputSchemeChanged(mapController.InputListener.CurrentInputScheme);
                // Triggers the upgrades tutorial on every entry and leaves to the game whether it
                // actually shows.
                mapController.Game.TriggerTutorial(mapController.Game.Rules.tutorialUpgrades);
            }

            /// <summary>
            /// Mirrors OnEnter one for one. Each event subscribed there is removed here, because a
            /// handler left attached would keep acting on the panel after the state is gone. All
            /// upgrade fills are reset so a half-finished hold is not shown the next time the panel
            /// opens.
            /// </summary>
            public override void OnExit()
            {
                mapController.GameController.ToggleMapInputListener(false);
                mapController.InputListener.SetMapMovementDirectionalInputSettings();
                mapController.InputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                mapController.InputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                mapController.InputListener.OnBack -= OnBack;
                mapController.InputListener.OnCycleNext -= OnCycleNext;
                mapController.InputListener.OnCyclePrevious -= OnCyclePrevious;
                mapController.InputListener.OnPurchaseButtonDown -= OnPurchaseButtonDown;
                mapController.InputListener.OnPurchaseButtonHeld -= OnPurchaseButtonHeld;
                mapController.InputListener.OnPurchaseButtonUp -= OnPurchaseButtonUp;
                mapController.heroPerkPurchasePanel.OnCellUpgradeButtonSelected -= OnCellUpgradeButtonSelected;
                mapController.heroPerkPurchasePanel.OnTabSelected -= OnTabSelected;
                mapController.heroPerkPurchasePanel.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
                mapController.heroPerkPurchasePanel.SetVisible(false);
                mapController.heroPerkPurchasePanel.SetAllCellUpgradeButtonFills(0f);
                mapController.buttonInfoBar.SetVisible(false);
                mapController.playerResourcePanel.SetVisible(false);
            }

            /// <summary>
            /// Keeps the camera on the base actor on every fixed step while the panel covers the
            /// map.
            /// </summary>
            public override void FixedUpdate(float deltaTime)
            {
                // Re-center camera on the player.
                mapController.SetCameraFocalPoint(mapController.rebelBaseMapActor.Position);
            }

            #endregion Public Methods and Accessors

            #region Private Methods and Accessors

            /// <summary>
            /// The info bar is shown only for non-mouse schemes, and the panel's mouse back button
            /// only for keyboard and mouse. The bar is cleared before its cells are added, so
            /// repeated scheme changes do not stack duplicate cells. The cycle-previous cell has no
            /// label and sits next to the labelled cycle-next cell.
            /// </summary>
            private void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
            {
                mapController.buttonInfoBar.SetVisible(inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
                mapController.heroPerkPurchasePanel.MouseBackButton.SetVisible(inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);

                if (inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    mapController.buttonInfoBar.Configure(mapController.InputListener);
                    mapController.buttonInfoBar.RemoveAllCells();
                    mapController.buttonInfoBar.AddCell("UICyclePrevious",
                                                        null,
                                                        ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UICycleNext",
                                                        mapController.Game.GetUIString("bibCycleTabs"),
                                                        ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UIConfirm",
                                                        mapController.Game.GetUIString("bibHeroPerkPurchasePanelUpgrade"),
                                                        ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UIBack",
                                                        mapController.Game.GetUIString("bibBack"),
                                                        ButtonInfoBar.AnchorPosition.Right);
                }
            }

            /// <summary>
            /// Directional input moves the highlight within the panel's button group instead of
            /// moving the actor.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 input)
            {
                mapController.heroPerkPurchasePanel.ButtonGroup.NavigateTowards(input);
            }

            /// <summary>
            /// Plays the default cancel sound on the UI mixer group at full volume, then returns to
            /// a new map state with both flags false.
            /// </summary>
            void OnBack()
            {
                mapController.AudioController.Play(mapController.AudioController.DefaultBackOrCancelClip,
                                                   1f,
                                                   false,
                                                   AudioController.MixerGroup.UI);
                mapController.State = new RebelBaseMapState(mapController, false, false);
            }

            private void OnCyclePrevious()
            {
                mapController.heroPerkPurchasePanel.CyclePreviousTab();
            }

            private void OnCycleNext()
            {
                mapController.heroPerkPurchasePanel.CycleNextTab();
            }

            /// <summary>
            /// Hold-to-buy state. The press time is recorded on button down.
            /// requirePurchaseButtonPress starts true so held events do nothing until a fresh press
            /// in this state. It becomes true again after a purchase, so the player must release
            /// and press again for a second one.
            /// </summary>
            float purchaseButtonPressedStartTime;
            bool requirePurchaseButtonPress = true;
            /// <summary>
            /// Arms the hold and restarts its timer.
            /// </summary>
            void OnPurchaseButtonDown()
            {
                purchaseButtonPressedStartTime = Time.time;
                requirePurchaseButtonPress = false;
            }

            /// <summary>
            /// Fills the highlighted cell's upgrade button over 0.5 seconds. The fill is elapsed
            /// time divided by 0.5, so a hold of 0.25 s gives 0.5. Once 0.5 s is reached, the
            /// cell's upgrade button is selected, its fill is cleared and a new press is required.
            /// Nothing happens if the hold is not armed, nothing is highlighted, the highlight is
            /// not a hero perk cell, or that cell's upgrade button is disabled.
            /// </summary>
            void OnPurchaseButtonHeld()
            {
                if (requirePurchaseButtonPress)
                    return;

                NavigableButton highlightedButton = mapController.heroPerkPurchasePanel.ButtonGroup.HighlightedButton;

                if (highlightedButton == null)
                    return;

                if (highlightedButton is HeroPerkPurchasePanelCell)
                {
                    HeroPerkPurchasePanelCell cell = highlightedButton as HeroPerkPurchasePanelCell;
                    if (!cell.IsUpgradeButtonEnabled)
                        return;
                    float elapsedDuration = Time.time - purchaseButtonPressedStartTime;
                    float targetDuration = 0.5f;
                    cell.SetUpgradeFillAmount(elapsedDuration / targetDuration);
                    if (elapsedDuration >= targetDuration)
                    {
                        cell.SelectUpgradeButton();
                        cell.SetUpgradeFillAmount(0f);
                        requirePurchaseButtonPress = true;
                    }
                }
            }

            /// <summary>
            /// Releasing clears the fill on every cell, so an unfinished hold leaves no partial
            /// fill behind.
            /// </summary>
            void OnPurchaseButtonUp()
            {
                mapController.heroPerkPurchasePanel.SetAllCellUpgradeButtonFills(0f);
            }

            /// <summary>
            /// The unlock animation plays only when the cell has perk data and the game reports
            /// that the purchase went through. A failed purchase changes nothing on screen.
            /// </summary>
            void OnCellUpgradeButtonSelected(HeroPerkPurchasePanelCell cell)
            {
                if (cell.HeroPerkData != null && mapController.Game.PurchaseHeroPerk(cell.HeroPerkData))
                {
                    mapController.StartCoroutine(PlayUnlockAnimation(cell));
                }
            }

            /// <summary>
            /// Turns off map input and UI input while the upgrade animation plays, so nothing can
            /// be bought or navigated mid-animation. Afterwards it turns them back on and redraws
            /// the current unit class so the new perk shows.
            /// </summary>
            IEnumerator PlayUnlockAnimation(HeroPerkPurchasePanelCell cell)
            {
                mapController.GameController.ToggleMapInputListener(false);
                mapController.inputListener.IsUIActive = false;
                yield return cell.DoPlayUpgradeAnimation();
                mapController.GameController.ToggleMapInputListener(true);
                mapController.inputListener.IsUIActive = true;
                mapController.heroPerkPurchasePanel.UpdateViewForUnitClass(mapController.heroPerkPurchasePanel.UnitClassID);
            }

            /// <summary>
            /// Redraws the panel for the tab's unit class id.
            /// </summary>
            void OnTabSelected(string unitClassID)
            {
                mapController.heroPerkPurchasePanel.UpdateViewForUnitClass(unitClassID);
            }

            /// <summary>
            /// Deselects the button first so it is not left selected the next time the panel opens,
            /// then takes the same back path as the Back input.
            /// </summary>
            void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select(false);
                    OnBack();
                }
            }

            #endregion Private Methods and Accessors
        }

        /// <summary>
        /// Meta unlock purchase screen. It uses the same hold-to-buy flow as the hero perk screen,
        /// but also cancels a hold when the highlight moves, and it can play a unit recruitment
        /// after an unlock.
        /// </summary>
        public class RebelBasePurchaseMetaUnlockState : MapState
        {
            #region Public Methods and Accessors

            public RebelBasePurchaseMetaUnlockState(MapController mapController) : base(mapController) { }

            /// <summary>
            /// Same entry order as the other purchase states. The panel is drawn with UpdateView
            /// instead of tab selection, and the highlight-change event is also hooked so that
            /// moving away cancels a hold.
            /// </summary>
            public override void OnEnter()
            {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.InputListener.RevertDirectionalInputSettings();
                mapController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                mapController.InputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                mapController.InputListener.OnBack += OnBack;
                mapController.InputListener.OnPurchaseButtonDown += OnPurchaseButtonDown;
                mapController.InputListener.OnPurchaseButtonHeld += OnPurchaseButtonHeld;
                mapController.InputListener.OnPurchaseButtonUp += OnPurchaseButtonUp;
                mapController.metaPurchaseUnlockPanel.OnCellUnlockButtonSelected += OnCellUnlockButtonSelected;
                mapController.metaPurchaseUnlockPanel.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
                mapController.metaPurchaseUnlockPanel.ButtonGroup.OnHighlightedButtonChanged +=
                    ButtonGroup_OnHighlightedButtonChanged;
                mapController.metaPurchaseUnlockPanel.SetVisible(true);
                mapController.metaPurchaseUnlockPanel.UpdateView();
                mapController.playerResourcePanel.SetVisible(true);
                mapController.playerResourcePanel.OnlyShowResourcesOfUIType(ResourceType.UIType.Core);
                OnInputSchemeChanged(mapController.InputListener.CurrentInputScheme);
            }

            /// <summary>
            /// Undoes every subscription made in OnEnter, including the highlight-change handler,
            /// and stops any fill in progress so it does not carry over to the next visit.
            /// </summary>
            public override void OnExit()
            {
                mapController.GameController.ToggleMapInputListener(false);
                mapController.InputListener.SetMapMovementDirectionalInputSettings();
                mapController.InputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                mapController.InputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                mapController.InputListener.OnBack -= OnBack;
                mapController.InputListener.OnPurchaseButtonDown -= OnPurchaseButtonDown;
                mapController.InputListener.OnPurchaseButtonHeld -= OnPurchaseButtonHeld;
                mapController.InputListener.OnPurchaseButtonUp -= OnPurchaseButtonUp;
                mapController.metaPurchaseUnlockPanel.OnCellUnlockButtonSelected -= OnCellUnlockButtonSelected;
                mapController.metaPurchaseUnlockPanel.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
                mapController.metaPurchaseUnlockPanel.ButtonGroup.OnHighlightedButtonChanged -=
                    ButtonGroup_OnHighlightedButtonChanged;
                mapController.metaPurchaseUnlockPanel.SetVisible(false);
                mapController.metaPurchaseUnlockPanel.StopAllFillToSelectButtons();
                mapController.buttonInfoBar.SetVisible(false);
                mapController.playerResourcePanel.SetVisible(false);
            }

            /// <summary>
            /// Keeps the camera on the base actor on every fixed step while this panel is open.
            /// </summary>
            public override void FixedUpdate(float deltaTime)
            {
                // Re-center camera on the player.
                mapController.SetCameraFocalPoint(mapController.rebelBaseMapActor.Position);
            }

            #endregion Public Methods and Accessors

            #region Private Methods and Accessors

            /// <summary>
            /// Rebuilds the non-mouse info bar from scratch and shows the mouse back button only
            /// for keyboard and mouse. The confirm cell uses the same buy label as the squad perk
            /// screen.
            /// </summary>
            private void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
            {
                mapController.buttonInfoBar.SetVisible(inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
                mapController.metaPurchaseUnlockPanel.MouseBackButton.SetVisible(inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);

                if (inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    mapController.buttonInfoBar.Configure(mapController.InputListener);
                    mapController.buttonInfoBar.RemoveAllCells();
                    mapController.buttonInfoBar.AddCell("UICyclePrevious",
                                                        null,
                                                        ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UICycleNext",
                                                        mapController.Game.GetUIString("bibCycleTabs"),
                                                        ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UIConfirm",
                                                        mapController.Game.GetUIString("bibSquadPerkPurchasePanelBuy"),
                                                        ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UIBack",
                                                        mapController.Game.GetUIString("bibBack"),
                                                        ButtonInfoBar.AnchorPosition.Right);
                }
            }

            /// <summary>
            /// Directional input navigates the meta unlock panel's button group.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 input)
            {
                mapController.metaPurchaseUnlockPanel.ButtonGroup.NavigateTowards(input);
            }

            /// <summary>
            /// Plays the cancel sound and returns to a new map state with both flags false.
            /// </summary>
            void OnBack()
            {
                mapController.AudioController.Play(mapController.AudioController.DefaultBackOrCancelClip,
                                                   1f,
                                                   false,
                                                   AudioController.MixerGroup.UI);
                mapController.State = new RebelBaseMapState(mapController, false, false);
            }

            /// <summary>
            /// Same hold-to-buy fields as in the hero perk state. Highlight changes here also set
            /// requirePurchaseButtonPress back to true.
            /// </summary>
            float purchaseButtonPressedStartTime;
            bool requirePurchaseButtonPress = true;
            void OnPurchaseButtonDown()
            {
                purchaseButtonPressedStartTime = Time.time;
                requirePurchaseButtonPress = false;
            }

            /// <summary>
            /// Fills the highlighted cell's unlock button as elapsed time over 0.5 s. For example,
            /// 0.1 s gives a fill of 0.2. At 0.5 s or more it selects the unlock button, clears the
            /// fill and requires a new press. Non-cells and cells with a disabled unlock button are
            /// ignored.
            /// </summary>
            void OnPurchaseButtonHeld()
            {
                if (requirePurchaseButtonPress)
                    return;

                NavigableButton highlightedButton = mapController.metaPurchaseUnlockPanel.ButtonGroup.HighlightedButton;

                if (highlightedButton == null)
                    return;

                if (highlightedButton is MetaPurchaseUnlockPanelCell)
                {
                    MetaPurchaseUnlockPanelCell cell = highlightedButton as MetaPurchaseUnlockPanelCell;
                    if (!cell.IsUnlockButtonEnabled)
                        return;
                    float elapsedDuration = Time.time - purchaseButtonPressedStartTime;
                    float targetDuration = 0.5f;
                    cell.SetUnlockFillAmount(elapsedDuration / targetDuration);
                    if (elapsedDuration >= targetDuration)
                    {
                        cell.SelectUnlockButton();
                        cell.SetUnlockFillAmount(0f);
                        requirePurchaseButtonPress = true;
                    }
                }
            }

            /// <summary>
            /// Releasing the button stops every fill-to-select button on the panel instead of
            /// setting fills to zero.
            /// </summary>
            void OnPurchaseButtonUp()
            {
                mapController.metaPurchaseUnlockPanel.StopAllFillToSelectButtons();
            }

            /// <summary>
            /// Moving the highlight disarms the hold and stops all fills, so a hold begun on one
            /// cell can never finish on another. The player must press again on the new cell.
            /// </summary>
            void ButtonGroup_OnHighlightedButtonChanged(
                NavigableButtonGroup group,
                NavigableButton oldHighlight,
                NavigableButton currentHighlight
            )
            {
                requirePurchaseButtonPress = true;
                mapController.metaPurchaseUnlockPanel.StopAllFillToSelectButtons();
            }

            /// <summary>
            /// Runs the unlock animation only when the cell has unlock data and the game accepts
            /// the purchase.
            /// </summary>
            void OnCellUnlockButtonSelected(MetaPurchaseUnlockPanelCell cell)
            {
                if (cell.MetaPurchasedUnlockData != null && mapController.Game.PurchaseMetaUnlock(cell.MetaPurchasedUnlockData))
                {
                    mapController.StartCoroutine(PlayUnlockAnimation(cell));
                }
            }

            /// <summary>
            /// Turns off map and UI input, plays the cell's unlock animation, then may play a
            /// recruitment, and only after that turns input back on and redraws the panel.
            /// </summary>
            IEnumerator PlayUnlockAnimation(MetaPurchaseUnlockPanelCell cell)
            {
                mapController.GameController.ToggleMapInputListener(false);
                mapController.inputListener.IsUIActive = false;
                yield return cell.DoPlayUnlockAnimation();

                // Play unit recruitment sequence
                if (cell.MetaPurchasedUnlockData.unlockUnits.Length > 0)
                {
                    // Plays a recruitment for the first unit id that resolves to UnitData, then
                    // stops. Ids with no data are skipped. For example, with ["x", "y"] where only
                    // "y" has data, only "y" is shown, and an empty list plays nothing.
                    foreach (string unitID in cell.MetaPurchasedUnlockData.unlockUnits)
                    {
                        UnitData unitData = mapController.Game.GetUnitData(unitID);
                        if (unitData != null)
                        {
                            yield return mapController.unitLevelUpPanel.PlayRecruitment(unitData);
                            break;
                        }
                    }
                }

                // Input is restored only after every yielded animation has finished.
                mapController.GameController.ToggleMapInputListener(true);
                mapController.inputListener.IsUIActive = true;
                mapController.metaPurchaseUnlockPanel.UpdateView();
            }

            void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select(false);
                    OnBack();
                }
            }

            #endregion Private Methods and Accessors
        }

        public partial class RebelBasePurchaseSquadPerkState : MapState
        {
            #region Public Methods and Accessors

            /// <summary>
            /// Squad perk purchase screen. It follows the hero perk state's pattern of tabs,
            /// directional navigation and hold-to-buy, but works on the squad perk panel and its
            /// unlock buttons.
            /// </summary>
            public RebelBasePurchaseSquadPerkState(MapController mapController) : base(mapController) { }

            /// <summary>
            /// Turns on the map input listener and restores the default directional settings, then
            /// subscribes to input and panel events, shows the panel and selects the starting tab.
            /// OnInputSchemeChanged is called once to set up the info bar for the current scheme.
            /// </summary>
            public override void OnEnter()
            {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.InputListener.RevertDirectionalInputSettings();
                mapController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                mapController.InputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                mapController.InputListener.OnBack += OnBack;
                mapController.InputListener.OnCycleNext += OnCycleNext;
                mapController.InputListener.OnCyclePrevious += OnCyclePrevious;
                mapController.InputListener.OnPurchaseButtonDown += OnPurchaseButtonDown;
                mapController.InputListener.OnPurchaseButtonHeld += OnPurchaseButtonHeld;
                mapController.InputListener.OnPurchaseButtonUp += OnPurchaseButtonUp;
                mapController.squadPerkPurchasePanel.OnCellUnlockButtonSelected += OnCellUnlockButtonSelected;
                mapController.squadPerkPurchasePanel.OnTabSelected += OnTabSelected;
                mapController.squadPerkPurchasePanel.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
                mapController.squadPerkPurchasePanel.SetVisible(true);
                mapController.squadPerkPurchasePanel.TabButtonGroup.UnhighlightAllButtons(false);
                mapController.squadPerkPurchasePanel.SelectStartingTab();
                mapController.playerResourcePanel.SetVisible(true);
                mapController.playerResourcePanel.OnlyShowResourcesOfUIType(ResourceType.UIType.Core);
                OnInputSchemeChanged(mapController.InputListener.CurrentInputScheme);
            }

            /// <summary>
            /// Removes every subscription made in OnEnter and resets all cell unlock fills to zero
            /// so no partial hold is shown the next time the panel opens.
            /// </summary>
            public override void OnExit()
            {
                mapController.GameController.ToggleMapInputListener(false);
                mapController.InputListener.SetMapMovementDirectionalInputSettings();
                mapController.InputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                mapController.InputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                mapController.InputListener.OnBack -= OnBack;
                mapController.InputListener.OnCycleNext -= OnCycleNext;
                mapController.InputListener.OnCyclePrevious -= OnCyclePrevious;
                mapController.InputListener.OnPurchaseButtonDown -= OnPurchaseButtonDown;
                mapController.InputListener.OnPurchaseButtonHeld -= OnPurchaseButtonHeld;
                mapController.InputListener.OnPurchaseButtonUp -= OnPurchaseButtonUp;
                mapController.squadPerkPurchasePanel.OnCellUnlockButtonSelected -= OnCellUnlockButtonSelected;
                mapController.squadPerkPurchasePanel.OnTabSelected -= OnTabSelected;
                mapController.squadPerkPurchasePanel.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
                mapController.squadPerkPurchasePanel.SetVisible(false);
                mapController.squadPerkPurchasePanel.SetAllCellUnlockButtonFills(0f);
                mapController.buttonInfoBar.SetVisible(false);
                mapController.playerResourcePanel.SetVisible(false);
            }

            /// <summary>
            /// Keeps the camera on the base actor on every fixed step while the panel is open.
            /// </summary>
            public override void FixedUpdate(float deltaTime)
            {
                // Re-center camera on the player.
                mapController.SetCameraFocalPoint(mapController.rebelBaseMapActor.Position);
            }

            #endregion Public Methods and Accessors

            #region Private Methods and Accessors

            /// <summary>
            /// Shows the info bar only for non-mouse schemes and the mouse back button only for
            /// keyboard and mouse, clearing the cells before adding them so repeated calls do not
            /// duplicate them.
            /// </summary>
            private void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
            {
                mapController.buttonInfoBar.SetVisible(inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
                mapController.squadPerkPurchasePanel.MouseBackButton.SetVisible(inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);

                if (inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    mapController.buttonInfoBar.Configure(mapController.InputListener);
                    mapController.buttonInfoBar.RemoveAllCells();
                    mapController.buttonInfoBar.AddCell("UICyclePrevious",
                                                        null,
                                                        ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UICycleNext",
                                                        mapController.Game.GetUIString("bibCycleTabs"),
                                                        ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UIConfirm",
                                                        mapController.Game.GetUIString("bibSquadPerkPurchasePanelBuy"),
                                                        ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UIBack",
                                                        mapController.Game.GetUIString("bibBack"),
                                                        ButtonInfoBar.AnchorPosition.Right);
                }
            }

            /// <summary>
            /// Directional input moves the highlight within the squad perk panel's button group.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 input)
            {
                mapController.squadPerkPurchasePanel.ButtonGroup.NavigateTowards(input);
            }

            /// <summary>
            /// Plays the cancel sound and returns to a new map state with both flags false, the
            /// same as the other purchase screens.
            /// </summary>
            void OnBack()
            {
                mapController.AudioController.Play(mapController.AudioController.DefaultBackOrCancelClip,
                                                   1f,
                                                   false,
                                                   AudioController.MixerGroup.UI);
                mapController.State = new RebelBaseMapState(mapController, false, false);
            }

            /// <summary>
            /// Cycling moves between the squad perk panel's tabs.
            /// </summary>
            private void OnCyclePrevious()
            {
                mapController.squadPerkPurchasePanel.CyclePreviousTab();
            }

            private void OnCycleNext()
            {
                mapController.squadPerkPurchasePanel.CycleNextTab();
            }

            /// <summary>
            /// The hold timer starts on button down. requirePurchaseButtonPress starts true and is
            /// cleared here, which arms the hold for the press that follows.
            /// </summary>
            float purchaseButtonPressedStartTime;
            bool requirePurchaseButtonPress = true;
            void OnPurchaseButtonDown()
            {
                purchaseButtonPressedStartTime = Time.time;
                requirePurchaseButtonPress = false;
            }

            #endregion Private Methods and Accessors
        }
    }
}
