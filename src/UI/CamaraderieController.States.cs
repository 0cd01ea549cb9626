/*
 * Runs the camaraderie screen as nested state classes that the controller switches between with
 * GoToState. Each state's Enter coroutine sets up views and subscribes to input, and its Exit
 * coroutine undoes both. A session usually runs hidden, confirm-opening, opening, unit-selected,
 * select-target, then execute-card-results. It loops back to unit-selected while points or
 * zero-cost cards remain, and ends through closing and then hidden; the exit-early prompt branches
 * off unit-selected. States drive the engine's camaraderie game through its awaiting-action,
 * selecting-target and executing-card interfaces, re-reading CamaraderieGame.CurrentState after
 * calls that advance it. The shared base class holds input wiring, the relationship-matrix toggle
 * and DoProcessResults, which plays card results as text, meter and speech-bubble animations.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
	public partial class CamaraderieController
	{
		/// <summary>
		/// Ends a session: it ends the engine game and plays any autoplayed cards it returns. It
		/// then puts the targeting overlay back into the combat context, returns the scene to the
		/// map or the game scene, and finally moves to the hidden state.
		/// </summary>
		private class CamaraderieClosingState : CamaraderieState
		{
			public CamaraderieClosingState(CamaraderieController controller) : base(controller)
			{
			}

			public override IEnumerator Enter()
			{
				// UI input stays off for the whole close sequence and is turned back on in Exit.
				controller.inputListener.IsUIActive = false;
				// EndGame runs before the views hide, so the autoplayed cards it returns can be
				// animated below; an empty list skips that step.
				IReadOnlyList<IAutoplayedCard> autoplayCards = controller.CamaraderieGame.EndGame();

				controller.view.SetVisible(false);
				controller.view.UnitHandPanel.SetVisible(false);
				// Waits for the 2D views to finish animating out before any autoplayed results
				// play.
				yield return Tools.GetPooledWaitForSeconds(controller.view.DefaultAnimateOutTime);
				if (autoplayCards.Count > 0)
				{
					yield return DoProcessAutoPlayCards(autoplayCards);
				}

				// Undoes the camping position context and visible targeting that PrepareForCamping
				// switched on.
				controller.WorldContextController?.TargetingController.ClearAllReticles();
				controller.WorldContextController?.TargetingController.SetPositionContext(PositionContext.Combat);
				controller.WorldContextController?.TargetingController.SetVisible(false);
				controller.worldView.SetVisible(false);
				controller.worldView.HideAll();
				yield return Tools.GetPooledWaitForSeconds(controller.view.DefaultAnimateOutTime);

				if (controller.MapController != null)
				{ // map scene (Day 5)
					// The transition in covers reopening the map and resetting the world state.
					// Night is set only when the open map is the active mission's map, and the
					// same check later plays the change back to daytime after the transition out.
					yield return controller.GameController.ScreenTransitionController.TransitionFromCampingToMapIn(1.0f);
					controller.MapController.Open();
					if (controller.MapController.CurrentMap == controller.Game.ActiveMission.Map)
					{
						controller.MapController.SetToNighttime();
					}
					yield return controller.WorldController.EnterDefaultState();
					yield return Tools.GetPooledWaitForSeconds(0.1f); // fudge some time in for the TravelManager to calculate startData
					yield return controller.GameController.ScreenTransitionController.TransitionFromCampingToMapOut(0.5f);
					if (controller.MapController.CurrentMap == controller.Game.ActiveMission.Map)
					{
						yield return controller.MapController.TransitionToDaytime();
					}
				}
				else if (controller.MissionSelectCamaraderieController != null && controller.Game.SkipMissionSelection)
				{ // dining scene (non-Day 5)
					// Without a map controller, the game scene is entered only when a dining-scene
					// controller exists and mission selection is skipped; otherwise the scene is
					// left as it is.
					controller.GameController.TransitionToGameScene(1.0f);
				}
				// Every branch ends in the hidden state, after the awaited transitions above;
				// TransitionToGameScene is started but not awaited.
				controller.GoToState(new CamaraderieHiddenState(controller));
				yield return null;
			}

			public override IEnumerator Exit()
			{
				// Restores the UI input turned off in Enter, once the hidden state takes over.
				controller.inputListener.IsUIActive = true;
				yield return null;
			}

			/// <summary>
			/// Plays each autoplayed card's results, starting each 0.2 s after the previous one.
			/// All but the last run as independent coroutines, and only the last is awaited. With
			/// three cards, they start at 0 s, 0.2 s and 0.4 s, and the method returns when the
			/// third card's results finish. A null or empty list returns at once.
			/// </summary>
			private IEnumerator DoProcessAutoPlayCards(IReadOnlyList<IAutoplayedCard> autoPlayedCards)
			{
				if (autoPlayedCards == null || autoPlayedCards.Count == 0)
				{
					yield break;
				}

				int i = 0, imax = autoPlayedCards.Count;
				while (i < imax)
				{
					controller.worldView.ShowMiniHUDPreviews(autoPlayedCards[i].Results);
					controller.worldView.HideAllMiniHUDPreviews();
					if (i == imax - 1)
					{
						yield return DoProcessResults(autoPlayedCards[i].Results);
					}
					else
					{
						controller.StartCoroutine(DoProcessResults(autoPlayedCards[i].Results));
						yield return Tools.GetPooledWaitForSeconds(0.2f);
					}
					++i;
				}
			}
		}

		/// <summary>
		/// Asks the player to confirm entering camping: Begin starts the engine game and opens
		/// camaraderie, and Cancel hides the popup and returns to the hidden state.
		/// </summary>
		private class CamaraderieConfirmOpeningState : CamaraderieState
		{
			public CamaraderieConfirmOpeningState(CamaraderieController controller) : base(controller)
			{
			}

			public override IEnumerator Enter()
			{
				ConnectToStandardNavigationEvents();
				controller.view.DialogPopup.OnOption1Selected += DialogPopup_OnOption1Selected;
				controller.view.DialogPopup.OnOption2Selected += DialogPopup_OnOption2Selected;
				controller.view.DialogPopup.HideSelfOnSelectionMade = false; // configure this so it doesn't auto-hide

				string title = controller.Game.GetUIString("camaraderieCampingEnterWarningTitle");
				string message = controller.Game.GetUIString("camaraderieCampingEnterWarningMessage");
				string buttonText1 = controller.Game.GetUIString("camaraderieCampingEnterWarningButtonBegin");
				string buttonText2 = controller.Game.GetUIString("camaraderieCampingEnterWarningButtonCancel");
				controller.view.DialogPopup.ConfigureAndShow(title, message, buttonText1, buttonText2);
				// For controller and other non-mouse schemes, the right (Cancel) button is
				// highlighted first, so an immediate confirm press selects Cancel.
				if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
				{
					controller.view.DialogPopup.HighlightRightButton();
				}
				yield return null;
			}

			public override IEnumerator Exit()
			{
				DisconnectFromStandardNavigationEvents();
				controller.view.DialogPopup.OnOption1Selected -= DialogPopup_OnOption1Selected;
				controller.view.DialogPopup.OnOption2Selected -= DialogPopup_OnOption2Selected;
				controller.view.DialogPopup.HideSelfOnSelectionMade = true; // reconfigure - go back to default
				yield return null;
			}

			protected override void OnDirectionalInput(Vector2 input)
			{
				controller.view.DialogPopup.ButtonGroup.NavigateTowards(input);
			}

			protected override void OnConfirm()
			{
				controller.view.DialogPopup.ButtonGroup.SelectHighlightedButton();
			}

			protected override void OnBack()
			{
				// Back acts exactly like choosing Cancel.
				controller.view.DialogPopup.SelectRightButton();
			}

			private void DialogPopup_OnOption1Selected()
			{
				// The engine game is started, with a null argument, before the opening state runs,
				// because that state reads CamaraderieGame.CurrentState when it finishes.
				controller.Game.StartCamaraderieGame(null);
				controller.GoToState(new CamaraderieOpeningState(controller));
			}

			private void DialogPopup_OnOption2Selected()
			{
				// The popup is hidden by hand here because auto-hide was turned off in Enter.
				controller.view.DialogPopup.SetVisible(false, 0.3f);
				controller.GoToState(new CamaraderieHiddenState(controller));
			}
		}

		/// <summary>
		/// Plays out a chosen card in order: it burns the card into the fire and animates its
		/// results and any reactions. It then finishes the engine step and shows any queued
		/// unlocks. Finally it either returns to unit selection or closes camaraderie.
		/// </summary>
		private class CamaraderieExecuteCardResultsState : CamaraderieState
		{
			private IExecutingCardState							gameState			= null;
			private CamaraderieCard								selectedCard		= null;

			/// <summary>
			/// Target units of the card's own results, used to place the burn animation when the
			/// level has no fire position.
			/// </summary>
			private List<Unit>									mainUnits			= new List<Unit>();
			private List<Unit>									reactionUnits		= new List<Unit>();
			/// <summary>
			/// Unlocks raised by the game while this state is subscribed; they are shown one at a
			/// time after Finish.
			/// </summary>
			private Queue<ICamaraderieUnlock>					unlocks				= new Queue<ICamaraderieUnlock>();
			/// <summary>
			/// Polled by the unlock panel wait, which keeps the panel up while either flag is true.
			/// </summary>
			private bool										isWaitingForUnlockSelection = false;
			private bool										isWaitingForExitSelection	= false;

			public CamaraderieExecuteCardResultsState(CamaraderieController controller, IExecutingCardState gameState, CamaraderieCard selectedCard) : base(controller)
			{
				this.gameState = gameState;
				this.selectedCard = selectedCard;
				foreach (ITargetedResult resultData in gameState.Results.Results)
				{
					mainUnits.Add(resultData.Target);
				}
				foreach (ICardResults results in gameState.Reactions)
				{
					foreach (ITargetedResult resultData in results.Results)
					{
						reactionUnits.Add(resultData.Target);
					}
				}
			}

			public override IEnumerator Enter()
			{
				// Subscribed first, so any unlock raised anywhere below lands in the queue.
				controller.Game.OnCamaraderieUnlock += Game_OnCamaraderieUnlock;

				// The points deduction animates alongside the card animation instead of before it.
				controller.StartCoroutine(controller.view.PointsPanel.RemovePoints(gameState.PointsConsumed));
				controller.AudioController.Play(controller.cardUsedAudio);
				// Screen and world targets both come from the fire position or, failing that, the
				// average target position; the particle prefab may be null.
				yield return selectedCard.PlayCardUsedAnimation(GetTargetPositionInScreenSpace(), GetTargetPositionInWorldSpace(), GetLevelParticleSystemPrefab(), 0.5f);
				controller.AudioController.Play(controller.cardBurnsAudio);

				yield return DoProcessResults(gameState.Results);

				// Reaction groups play after the main results, one after another, flagged so
				// DoProcessResults shows reaction announcements first.
				if (gameState.Reactions != null && gameState.Reactions.Count > 0)
				{
					foreach (ICardResults results in gameState.Reactions)
					{
						yield return DoProcessResults(results, true);
					}
				}

				// Finish is called only after every animation above has completed.
				gameState.Finish();

				// Drains the queue, showing each unlock fully before the next.
				while (unlocks.Count > 0)
				{
					yield return AchievementUnlockedSubState(unlocks.Dequeue());
				}

				// Play continues while points remain or a zero-cost card is available. At 0 points
				// with no zero-cost cards, the hand and world views hide and, after 1 s,
				// Toggle(false) moves to the closing state.
				if (controller.CamaraderieGame.PointsRemaining > 0 || controller.CamaraderieGame.ZeroCostCardsCount > 0)
				{ // wrap back around to the unit selected station
					controller.GoToState(new CamaraderieUnitSelectedState(controller, controller.CamaraderieGame.CurrentState as IAwaitingActionState));
				}
				else
				{ // close Camaraderie
					controller.view.UnitHandPanel.SetVisible(false);
					controller.worldView.HideAll();
					yield return Tools.GetPooledWaitForSeconds(1.0f);
					controller.Toggle(false);
				}
			}

			public override IEnumerator Exit()
			{
				controller.Game.OnCamaraderieUnlock -= Game_OnCamaraderieUnlock;
				// Mini HUDs are refreshed on exit so they show values after this card's results.
				controller.worldView.UpdateAllMiniHUDs();
				yield return null;
			}

			private void Game_OnCamaraderieUnlock(ICamaraderieUnlock unlock)
			{
				unlocks.Enqueue(unlock);
			}

			/// <summary>
			/// Projects the world target through the event camera, removes half the gap between
			/// screen and camera viewport, then scales to the canvas reference resolution. With a
			/// 1920x1080 screen, a 1600x900 viewport and a 1920x1080 reference, screen x 960
			/// becomes 960 - 160 = 800, then 800 x 1.2 = 960. Screen y 540 becomes 540 - 90 = 450,
			/// then 450 x 1.2 = 540.
			/// </summary>
			private Vector3 GetTargetPositionInScreenSpace()
			{
				Vector3 worldPosition = GetTargetPositionInWorldSpace();
				Vector3 cameraSpacePosition = controller.worldView.EventCamera.WorldToScreenPoint(worldPosition);

				Vector3 returnValue = new Vector3(cameraSpacePosition.x - ((Screen.width - controller.worldView.EventCamera.pixelWidth) * 0.5f),
					cameraSpacePosition.y - ((Screen.height - controller.worldView.EventCamera.pixelHeight) * 0.5f));

				float scaleX = controller.view.CanvasScaler.referenceResolution.x / controller.worldView.EventCamera.pixelWidth;
				float scaleY = controller.view.CanvasScaler.referenceResolution.y / controller.worldView.EventCamera.pixelHeight;

				return new Vector3(returnValue.x * scaleX, returnValue.y * scaleY);
			}

			/// <summary>
			/// Uses the level's camping fire transform if there is one. Otherwise it averages the
			/// camping positions of the main targets, skipping any that come back as Vector3.zero,
			/// which also covers a missing world context. Targets at (2,0,0), (4,0,2) and one at
			/// zero give (6,0,2) / 2 = (3,0,1); if none count, the result is Vector3.zero.
			/// </summary>
			private Vector3 GetTargetPositionInWorldSpace()
			{
				Graphics.LevelComposition levelComposition = null;
				if (controller.WorldContextController != null)
				{
					levelComposition = controller.WorldContextController.LevelComposition;
				}

				if (levelComposition != null && levelComposition.CampingFirePosition != null)
				{
					return levelComposition.CampingFirePosition.position;
				}
				else
				{
					Vector3 worldPosition = Vector3.zero;
					int addends = 0;
					foreach (Unit unit in mainUnits) // should most likely only apply to the Self targeting rule, but whatever
					{
						Vector3 unitPosition = controller.WorldContextController?.GetWorldPosition(PositionContext.Camping, unit) ?? Vector3.zero;
						if (unitPosition != Vector3.zero)
						{
							worldPosition += unitPosition;
							addends++;
						}
					}
					if (addends > 0)
					{
						return worldPosition / addends;
					}
					return Vector3.zero;
				}
			}

			/// <summary>
			/// Returns the level's fire-entry effect, or null when there is no world context, level
			/// composition or effect.
			/// </summary>
			private GameObject GetLevelParticleSystemPrefab()
			{
				Graphics.LevelComposition levelComposition = null;
				if (controller.WorldContextController != null)
				{
					levelComposition = controller.WorldContextController.LevelComposition;
				}

				if (levelComposition != null && levelComposition.CampingCardEntersFireEffect != null)
				{
					return levelComposition.CampingCardEntersFireEffect;
				}
				else return null;
			}

			/// <summary>
			/// Shows one unlock. It hides the hand, info bar and world overlays and plays the
			/// unlock's dialogues in order. It then opens the unlock panel with level-up audio and
			/// waits for the panel to be dismissed. Finally it removes its input handlers and waits
			/// for the panel's animate-out.
			/// </summary>
			private IEnumerator AchievementUnlockedSubState(ICamaraderieUnlock unlock)
			{
				controller.view.UnitHandPanel.SetVisible(false);
				controller.view.ButtonInfoBar.SetVisible(false);
				controller.worldView.HideAll();
				controller.WorldContextController?.TargetingController.ClearAllReticles();

				// dialogues
				if (unlock.Dialogues.Count > 0)
				{
					// Confirm input goes to the dialogue popup only while dialogues play, and is
					// unsubscribed before the panel's own confirm handler is attached.
					controller.inputListener.OnConfirm += InputListener_OnDialoguePopupConfirm;
					controller.dialoguePopup.SetVisible(true);
					for (int i = 0, imax = unlock.Dialogues.Count; i < imax; ++i)
					{
						controller.dialoguePopup.Configure(unlock.Dialogues[i]);
						// Each dialogue waits until the popup reports Confirmed before the next
						// one is configured.
						yield return new WaitWhile(() => { return !controller.dialoguePopup.Confirmed; });
					}
					controller.dialoguePopup.SetVisible(false);
					controller.inputListener.OnConfirm -= InputListener_OnDialoguePopupConfirm;
				}
				// With the unlock flag cleared here, the panel wait below ends once confirm input
				// or the mouse close button clears the exit flag.
				isWaitingForUnlockSelection = false;
				isWaitingForExitSelection = true;

				// combos
				if (unlock.Combos.Count > 0)
				{
					// The first combo is selected up front, so a choice is recorded even if the
					// player closes the panel without picking an option.
					controller.Game.SelectCamaraderieUnlockCombo(unlock.Combos[0]);
				}
				controller.view.UnlockPanel.SetVisible(true);
				controller.view.UnlockPanel.Configure(unlock);
				controller.view.UnlockPanel.SetInputListener(controller.inputListener);

				// audio
				controller.AudioController.Play(controller.relationshipLevelUpAudio, mixerGroup: AudioController.MixerGroup.UIDucking);

				// wait until user has dismissed the panel
				controller.inputListener.OnConfirm += InputListener_OnConfirm;
				controller.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
				controller.view.UnlockPanel.MouseCloseButton.OnSelected += MouseCloseButton_OnSelected;
				controller.view.UnlockPanel.ButtonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;
				controller.view.UnlockPanel.ButtonGroup.OnFirstSelectedButtonChanged += ButtonGroup_OnFirstSelectedButtonChanged;
				if (isWaitingForUnlockSelection && controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
				{
					controller.view.UnlockPanel.ButtonGroup.NavigateToDefaultButton();
				}
				yield return new WaitWhile(() => { return isWaitingForUnlockSelection || isWaitingForExitSelection; });

				// finished - close the panel
				controller.view.UnlockPanel.SetVisible(false);
				controller.inputListener.OnConfirm -= InputListener_OnConfirm;
				controller.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
				controller.view.UnlockPanel.MouseCloseButton.OnSelected -= MouseCloseButton_OnSelected;
				controller.view.UnlockPanel.ButtonGroup.OnHighlightedButtonChanged -= ButtonGroup_OnHighlightedButtonChanged;
				controller.view.UnlockPanel.ButtonGroup.OnFirstSelectedButtonChanged -= ButtonGroup_OnFirstSelectedButtonChanged;
				// Waits out the panel's animate-out so the next unlock or state change starts
				// after it is gone.
				yield return Tools.GetPooledWaitForSeconds(controller.view.UnlockPanel.DefaultAnimateOutTime);
			}

			private void InputListener_OnDialoguePopupConfirm()
			{
				controller.dialoguePopup.SelectConfirm();
			}

			private void InputListener_OnDirectionalInput(Vector2 input)
			{
				controller.view.UnlockPanel.ButtonGroup.NavigateTowards(input);
			}

			/// <summary>
			/// Confirm selects the highlighted option while a choice is pending; otherwise it
			/// closes the panel.
			/// </summary>
			private void InputListener_OnConfirm()
			{
				if (isWaitingForUnlockSelection)
				{
					controller.view.UnlockPanel.ButtonGroup.SelectHighlightedButton();
				}
				else
				{
					isWaitingForExitSelection = false;
				}
			}

			/// <summary>
			/// The close button deselects itself and ends the panel wait.
			/// </summary>
			private void MouseCloseButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					button.Select(false);
					isWaitingForExitSelection = false;
				}
			}

			/// <summary>
			/// Picking an option cell records its combo with the game and clears the pending-choice
			/// flag; other buttons, and a null selection, are ignored.
			/// </summary>
			private void ButtonGroup_OnFirstSelectedButtonChanged(NavigableButtonGroup buttonGrouop, NavigableButton oldSelection, NavigableButton newSelection)
			{
				if (newSelection != null)
				{
					CamaraderieUnlockPanelOptionCell unlockOption = newSelection as CamaraderieUnlockPanelOptionCell;
					if (unlockOption != null)
					{ // player has chosen a combo from the options
						controller.Game.SelectCamaraderieUnlockCombo(unlockOption.Combo);
						isWaitingForUnlockSelection = false;
					}
				}
			}

			private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup buttonGroup, NavigableButton oldHighlight, NavigableButton newHighlight)
			{
			}
		}

		/// <summary>
		/// Warns that points remain before leaving: Leave closes camaraderie, and Stay returns to
		/// unit selection with the game's current awaiting-action state.
		/// </summary>
		private class CamaraderieExitEarlyState : CamaraderieState
		{
			public CamaraderieExitEarlyState(CamaraderieController controller) : base(controller)
			{
			}

			public override IEnumerator Enter()
			{
				ConnectToStandardNavigationEvents();
				controller.view.DialogPopup.OnOption1Selected += DialogPopup_OnOption1Selected;
				controller.view.DialogPopup.OnOption2Selected += DialogPopup_OnOption2Selected;

				string title = controller.Game.GetUIString("camaraderieCampingExitWarningTitle");
				// PointsRemaining is inserted into the localized message through string.Format.
				string message = string.Format(controller.Game.GetUIString("camaraderieCampingExitWarningMessagePointsRemain"), 
					controller.CamaraderieGame.PointsRemaining);
				string buttonText1 = controller.Game.GetUIString("camaraderieCampingExitWarningButtonLeave");
				string buttonText2 = controller.Game.GetUIString("camaraderieCampingExitWarningButtonStay");
				controller.view.DialogPopup.ConfigureAndShow(title, message, buttonText1, buttonText2);
				if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
				{
					controller.view.DialogPopup.HighlightRightButton();
				}
				yield return null;
			}

			public override IEnumerator Exit()
			{
				DisconnectFromStandardNavigationEvents();
				controller.view.DialogPopup.OnOption1Selected -= DialogPopup_OnOption1Selected;
				controller.view.DialogPopup.OnOption2Selected -= DialogPopup_OnOption2Selected;
				// The popup hides on exit whichever option was chosen; auto-hide is left at its
				// default here.
				controller.view.DialogPopup.SetVisible(false, 0.3f);
				yield return null;
			}

			protected override void OnDirectionalInput(Vector2 input)
			{
				controller.view.DialogPopup.ButtonGroup.NavigateTowards(input);
			}

			protected override void OnConfirm()
			{
				controller.view.DialogPopup.ButtonGroup.SelectHighlightedButton();
			}

			protected override void OnBack()
			{
				controller.view.DialogPopup.SelectRightButton();
			}

			private void DialogPopup_OnOption1Selected()
			{
				// Leaving goes through Toggle(false), so OnToggled is raised and the closing state
				// runs.
				controller.Toggle(false);
			}

			private void DialogPopup_OnOption2Selected()
			{
				controller.GoToState(new CamaraderieUnitSelectedState(controller, controller.CamaraderieGame.CurrentState as IAwaitingActionState));
			}
		}

		/// <summary>
		/// Idle state while camaraderie is off. It turns the camaraderie input listener off on
		/// entry and back on when left, and it is the only state that reacts to a newly started
		/// engine game.
		/// </summary>
		private class CamaraderieHiddenState : CamaraderieState
		{
			public CamaraderieHiddenState(CamaraderieController controller) : base(controller)
			{
			}

			public override IEnumerator Enter()
			{
				controller.GameController.ToggleCamaraderieInputListener(false);
				controller.worldView.ConfigureMiniHUDs(true);
				yield break;
			}

			public override IEnumerator Exit()
			{
				controller.GameController.ToggleCamaraderieInputListener(true);
				yield break;
			}

			public override void OnCamaraderieGameStarted(ICamaraderieGame camaraderieGame)
			{
				// A game started while hidden opens directly, without the confirmation prompt.
				controller.GoToState(new CamaraderieOpeningState(controller));
			}
		}

		/// <summary>
		/// End-of-points state: the panels are hidden and the exit prompt appears only when Back is
		/// pressed. Leave closes camaraderie; Stay just hides the prompt and stays in this state.
		/// </summary>
		private class CamaraderieNoMorePointsState : CamaraderieState
		{
			public CamaraderieNoMorePointsState(CamaraderieController controller) : base(controller)
			{
			}

			public override IEnumerator Enter()
			{
				ConnectToStandardNavigationEvents();
				controller.view.DialogPopup.OnOption1Selected += DialogPopup_OnOption1Selected;
				controller.view.DialogPopup.OnOption2Selected += DialogPopup_OnOption2Selected;

				controller.view.UnitHandPanel.SetVisible(false);
				controller.worldView.HideAll();
				yield return null;
			}

			public override IEnumerator Exit()
			{
				DisconnectFromStandardNavigationEvents();
				controller.view.DialogPopup.OnOption1Selected -= DialogPopup_OnOption1Selected;
				controller.view.DialogPopup.OnOption2Selected -= DialogPopup_OnOption2Selected;
				yield return null;
			}

			protected override void OnDirectionalInput(Vector2 input)
			{
				controller.view.DialogPopup.ButtonGroup.NavigateTowards(input);
			}

			protected override void OnConfirm()
			{
				controller.view.DialogPopup.ButtonGroup.SelectHighlightedButton();
			}

			protected override void OnBack()
			{
				// The first Back opens the prompt; a Back press while it is showing chooses the
				// right (Stay) button.
				if (!controller.view.DialogPopup.IsShowing)
				{
					string title = controller.Game.GetUIString("camaraderieCampingExitWarningTitle");
					string message = controller.Game.GetUIString("camaraderieCampingExitWarningMessagePointsGone"); 
					string buttonText1 = controller.Game.GetUIString("camaraderieCampingExitWarningButtonLeave");
					string buttonText2 = controller.Game.GetUIString("camaraderieCampingExitWarningButtonStay");
					controller.view.DialogPopup.ConfigureAndShow(title, message, buttonText1, buttonText2);
					if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
					{
						controller.view.DialogPopup.HighlightRightButton();
					}
				}
				else
				{
					controller.view.DialogPopup.SelectRightButton();
				}
			}

			protected override void ConfigureButtonInfoBar()
			{
				controller.view.ButtonInfoBar.SetVisible(true);
				controller.view.ButtonInfoBar.Configure(controller.inputListener);
				controller.view.ButtonInfoBar.RemoveAllCells();
				controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibExit"), ButtonInfoBar.AnchorPosition.Right);
			}

			private void DialogPopup_OnOption1Selected()
			{
				controller.view.DialogPopup.SetVisible(false, 0.3f);
				controller.Toggle(false);
			}

			private void DialogPopup_OnOption2Selected()
			{
				controller.view.DialogPopup.SetVisible(false, 0.3f);
			}
		}

		/// <summary>
		/// Brings camaraderie up: it closes the map if there is one, prepares the camping or dining
		/// scene, shows the views, then hands off to unit selection.
		/// </summary>
		private class CamaraderieOpeningState : CamaraderieState
		{
			/// <summary>
			/// Set at the end of PrepareForCamping; Enter polls it, so the transition into this
			/// state does not complete until the scene is ready.
			/// </summary>
			private bool										finishedCampingPreparations			= false;

			public CamaraderieOpeningState(CamaraderieController controller) : base(controller)
			{
			}

			public override IEnumerator Enter()
			{
				if (controller.MapController != null)
				{ // in a map
					// Preparation waits for the map to finish closing; the handler unsubscribes
					// itself, so it runs once per opening.
					controller.MapController.OnFinishedClosing += MapController_OnFinishedClosing;
					controller.MapController.Close();
				}
				else
				{ // non-map scenes
					// Run on the controller rather than yielded, so both paths end by setting the
					// flag that Enter waits on.
					controller.StartCoroutine(PrepareForCamping());
				}
				while (!finishedCampingPreparations)
				{
					yield return null;
				}
			}

			private void MapController_OnFinishedClosing()
			{
				controller.MapController.OnFinishedClosing -= MapController_OnFinishedClosing;
				controller.StartCoroutine(PrepareForCamping());
			}

			private IEnumerator PrepareForCamping()
			{
				if (controller.MapController != null)
				{ // in a map
					// If both a map controller and a dining controller exist, both branches run
					// and IsDiningScene ends true.
					controller.IsDiningScene = false;
					yield return controller.WorldController.EnterCampingState();
				}
				if (controller.MissionSelectCamaraderieController != null)
				{ // in the mission select dining scene (non-Day 5)
					controller.IsDiningScene = true;
					controller.MissionSelectCamaraderieController.ConfigureUnitActors(controller.Game.PlayerSquad);
					// Polls each frame until the unit actors finish loading, then sets the scene
					// for camping.
					while (!controller.MissionSelectCamaraderieController.IsFinishedLoadingUnitActors())
					{
						yield return null;
					}
					controller.MissionSelectCamaraderieController.SetSceneForCamping();
				}

				controller.view.SetStartingState();
				controller.worldView.SetSquad(controller.Game.PlayerSquad);
				controller.worldView.SetStartingState();
				// Targeting switches to the camping context here; the closing state switches it
				// back to combat.
				controller.WorldContextController?.TargetingController.SetPositionContext(PositionContext.Camping);
				controller.WorldContextController?.TargetingController.SetVisible(true);
				if (controller.MapController != null)
				{ // in a map
					// The map path waits 0.7 s and then awaits the camera transition; the dining
					// path starts its camera transition and waits a fixed 1 s.
					yield return Tools.GetPooledWaitForSeconds(0.7f);
					yield return controller.WorldController.TransitionToCamaraderieCamera();
				}
				else if (controller.MissionSelectCamaraderieController != null)
				{ // in the mission select dining scene (non-Day 5)
					controller.MissionSelectionController.TransitionToCamaraderieCamera();
					yield return Tools.GetPooledWaitForSeconds(1.0f);
				}
				controller.view.SetVisible(true);
				controller.worldView.SetVisible(true);
				yield return Tools.GetPooledWaitForSeconds(controller.view.DefaultAnimateInTime);

				// trigger tutorial if this is the first time camaraderie is being played
				controller.Game.TriggerTutorial(controller.Game.Rules.tutorialCamaraderieGame);

				// Unit selection is built from the game's awaiting-action state once the views
				// have animated in and the tutorial trigger has run.
				controller.GoToState(new CamaraderieUnitSelectedState(controller, controller.CamaraderieGame.CurrentState as IAwaitingActionState));
				finishedCampingPreparations = true;
			}
		}

		/// <summary>
		/// Lets the player aim a chosen card: the card is lifted out of the hand, results and
		/// reactions are previewed for the highlighted target, and confirming a target runs the
		/// card.
		/// </summary>
		private class CamaraderieSelectTargetState : CamaraderieState
		{
			private ISelectingTargetState						gameState = null;
			private CamaraderieCard								selectedCard = null;

			public CamaraderieSelectTargetState(CamaraderieController controller, ISelectingTargetState gameState, CamaraderieCard selectedCard ) : base(controller)
			{
				this.gameState = gameState;
				this.selectedCard = selectedCard;
			}

			public override IEnumerator Enter()
			{
				// The card is shown raised and highlighted, and the rest of the hand animates out
				// over 0.2 s before targeting appears.
				selectedCard.Highlight(true);
				selectedCard.ShowShadow(false);
				selectedCard.EnableHighlightingEffects(false);
				selectedCard.SetInSelectedPosition(true);
				controller.view.UnitHandPanel.AnimateCardsOut(0.2f, new List<CamaraderieCard>() { selectedCard });
				yield return Tools.GetPooledWaitForSeconds(0.2f);
				
				UpdateViewForCurrentTarget();
				controller.worldView.TargetingController.SetVisible(true);
				controller.worldView.TargetingController.NavigateButtonGroupToTarget(gameState.CurrentTarget);
				// disable the unit actor shaders for all non-relevant unit actors
				List<Unit> unitActorsToKeepDisabled = new List<Unit>();
				foreach (ITargetGroup targetGroup in gameState.PotentialTargets)
				{
					foreach (Unit unit in targetGroup.Units)
					{
						if (!unitActorsToKeepDisabled.Contains(unit))
						{
							unitActorsToKeepDisabled.Add(unit);
						}
					}
				}
				if (!unitActorsToKeepDisabled.Contains(gameState.CurrentHand.Unit))
				{
					unitActorsToKeepDisabled.Add(gameState.CurrentHand.Unit);
				}
				controller.worldView.SetAllUnitActorDisabledTints(true, unitActorsToKeepDisabled);
				// preview the removal of points
				controller.view.PointsPanel.PreviewRemovingPoints(gameState.SelectedCard.Cost);

				// Input is wired only after the 0.2 s wait above, so presses during the card
				// animation are not handled by this state.
				ConnectToStandardNavigationEvents();
				ConnectToCamaraderieInspectionModeEvents();
				controller.worldView.TargetingController.OnNewTargetHighlighted += OnTargetHighlighted;
				controller.worldView.TargetingController.ButtonGroup.OnFirstSelectedButtonChanged += OnTargetSelected;
			}

			public override IEnumerator Exit()
			{
				// Clears every preview layer, tint and targeted reticle that Enter or
				// UpdateViewForCurrentTarget turned on.
				selectedCard.EnableHighlightingEffects(true);
				selectedCard.Highlight(false);
				selectedCard.SetInSelectedPosition(false);

				DisconnectFromStandardNavigationEvents();
				DisconnectFromCamaraderieInspectionModeEvents();
				controller.worldView.TargetingController.OnNewTargetHighlighted -= OnTargetHighlighted;
				controller.worldView.TargetingController.ButtonGroup.OnFirstSelectedButtonChanged -= OnTargetSelected;
				controller.worldView.TargetingController.SetVisible(false);

				controller.worldView.AffectionMetersController.ShowPreviewOfAffectionChange(false);
				controller.worldView.HideAllReactions();
				controller.worldView.HideAllAffectionReactions();
				controller.worldView.HideAllMiniHUDPreviews();
				controller.worldView.SetAllUnitActorDisabledTints(false);
				controller.view.PointsPanel.StopAllPreviews();
				controller.WorldContextController?.TargetingController.EnableAllTargetedReticles(false);
				yield break;
			}

			protected override void OnBack()
			{
				controller.AudioController.Play(controller.AudioController.DefaultBackOrCancelClip);
				// The engine's target selection is cancelled before CurrentState is read, which
				// the next state expects to be awaiting an action.
				gameState.Cancel();
				controller.GoToState(new CamaraderieUnitSelectedState(controller, controller.CamaraderieGame.CurrentState as IAwaitingActionState));
			}

			protected override void OnDirectionalInput(Vector2 input)
			{
				controller.worldView.TargetingController.ButtonGroup.NavigateTowards(input);
			}

			protected override void OnConfirm()
			{
				controller.worldView.TargetingController.ButtonGroup.SelectHighlightedButton();
			}

			protected override void ConfigureButtonInfoBar()
			{
				controller.view.ButtonInfoBar.SetVisible(true);
				controller.view.ButtonInfoBar.Configure(controller.inputListener);
				controller.view.ButtonInfoBar.RemoveAllCells();
				controller.view.ButtonInfoBar.AddGenericNavigationCell(controller.Game.GetUIString("bibGenericNavigation"));
				controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.Game.GetUIString("bibSelect"));
				controller.view.ButtonInfoBar.AddCell("EngageCamaraderieMatrix", controller.Game.GetUIString("bibCamaraderieShowRelationshipMatrix"));
				controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
			}

			private void OnTargetHighlighted(ITargetGroup target)
			{
				if (target != null)
				{
					gameState.HighlightTarget(target);
					// The reference is refreshed from the game's current state before the view is
					// updated.
					gameState = controller.CamaraderieGame.CurrentState as ISelectingTargetState;
					UpdateViewForCurrentTarget();
				}
			}

			private void OnTargetSelected(NavigableButtonGroup buttonGroup, NavigableButton lastSelection, NavigableButton currentSelection)
			{
				if (currentSelection != null)
				{
					// SelectTarget advances the engine, and the executing state is then read from
					// the game for the next state.
					gameState.SelectTarget();
					controller.GoToState(new CamaraderieExecuteCardResultsState(controller, controller.CamaraderieGame.CurrentState as IExecutingCardState, selectedCard));
				}
			}

			/// <summary>
			/// Each preview layer is hidden before it is shown again, so nothing from the previous
			/// target remains. Outlines mark the acting unit as Self and every unit of the current
			/// target as AllyTarget.
			/// </summary>
			private void UpdateViewForCurrentTarget()
			{
				controller.worldView.TargetingController.ConfigureForSelectingTargetState(gameState);
				controller.worldView.AffectionMetersController.ShowPreviewOfAffectionChange(true, gameState.PotentialResults, gameState.PotentialReactions);
				controller.worldView.HideAllReactions();
				controller.worldView.ShowReactions(gameState.PotentialReactions);
				controller.worldView.HideAllAffectionReactions();
				controller.worldView.ShowAffectionReactions(gameState);
				controller.worldView.HideAllMiniHUDPreviews();
				controller.worldView.ShowMiniHUDPreviews(gameState.PotentialResults);
				controller.WorldContextController?.TargetingController.SetTargetedReticles(gameState.CurrentHand.Unit, gameState.CurrentTarget);
				controller.worldView.HideAllOutlines();
				controller.worldView.EnableOutline(true, gameState.CurrentHand.Unit, UnitActor.OutlineType.Self);
				foreach (Unit unit in gameState.CurrentTarget.Units)
				{
					controller.worldView.EnableOutline(true, unit, UnitActor.OutlineType.AllyTarget);
				}
			}
		}

		/// <summary>
		/// Base for every camaraderie state: the controller runs its Enter and Exit coroutines, and
		/// subclasses override only the input hooks they need. Hooks that are not overridden do
		/// nothing.
		/// </summary>
		private abstract class CamaraderieState
		{
			protected CamaraderieController						controller			= null;
			/// <summary>
			/// Captured from the controller's current hand when the state is built, so it does not
			/// follow later hand changes inside this state.
			/// </summary>
			protected Unit										currentHandUnit		= null;
			/// <summary>
			/// Filled from the squad when the inspection events are connected, and passed to the
			/// relationship matrix.
			/// </summary>
			private List<Unit>									units				= null;

			public CamaraderieState(CamaraderieController controller)
			{
				this.controller = controller;
				currentHandUnit = (controller.CurrentHand != null) ? controller.CurrentHand.Unit : null;
			}

			public virtual IEnumerator Enter()
			{
				yield break;
			}

			public virtual IEnumerator Exit()
			{
				yield break;
			}

			public virtual string GetStateDebugInfo()
			{
				return GetType().Name;
			}

			/// <summary>
			/// Every handler subscribed here must be removed by
			/// DisconnectFromStandardNavigationEvents in Exit; otherwise a state that has been left
			/// would keep reacting to input after the next one takes over.
			/// </summary>
			protected void ConnectToStandardNavigationEvents()
			{
				controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
				controller.inputListener.OnConfirm += OnConfirm;
				controller.inputListener.OnBack += OnBack;
				controller.inputListener.OnDirectionalInput += OnDirectionalInput;
				controller.inputListener.OnAltDirectionalInput += OnAltDirectionalInput;
				controller.inputListener.OnCycleNext += OnCycleNext;
				controller.inputListener.OnCyclePrevious += OnCyclePrevious;
				controller.inputListener.OnAltCycleNext += OnAltCycleNext;
				controller.inputListener.OnAltCyclePrevious += OnAltCyclePrevious;

				// Called once directly, so the button info bar matches the current scheme at once.
				OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);
			}

			protected void DisconnectFromStandardNavigationEvents()
			{
				controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
				controller.inputListener.OnConfirm -= OnConfirm;
				controller.inputListener.OnBack -= OnBack;
				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
				controller.inputListener.OnAltDirectionalInput -= OnAltDirectionalInput;
				controller.inputListener.OnCycleNext -= OnCycleNext;
				controller.inputListener.OnCyclePrevious -= OnCyclePrevious;
				controller.inputListener.OnAltCycleNext -= OnAltCycleNext;
				controller.inputListener.OnAltCyclePrevious -= OnAltCyclePrevious;
			}

			// input listening

			private void OnInputSchemeChanged(ControllerSupport.GameInputScheme currentScheme)
			{
				ConfigureButtonInfoBar();
			}

			private void OnExit()
			{
			}

			protected virtual void OnConfirm()
			{
			}

			protected virtual void OnBack()
			{
			}

			protected virtual void OnDirectionalInput(Vector2 input)
			{
			}

			protected virtual void OnAltDirectionalInput(Vector2 input)
			{
			}

			protected virtual void OnCycleNext()
			{
			}

			protected virtual void OnCyclePrevious()
			{
			}

			protected virtual void OnAltCycleNext()
			{
			}

			protected virtual void OnAltCyclePrevious()
			{
			}

			protected virtual void ConfigureButtonInfoBar()
			{
			}

			public virtual void OnCamaraderieGameStarted(ICamaraderieGame camaraderieGame)
			{
			}

			// helpers

			protected void ConnectToCamaraderieInspectionModeEvents()
			{
				// The unit list is refreshed on every connect, so the matrix uses the squad as it
				// is when the state is entered.
				controller.Game.PlayerSquad.GetListOfUnits(ref units, true);
				controller.inputListener.OnEnterCamaraderieInspectionMode += InputListener_OnEnterCamaraderieInspectionMode;
				controller.inputListener.OnExitCamaraderieInspectionMode += InputListener_OnExitCamaraderieInspectionMode;
			}

			protected void DisconnectFromCamaraderieInspectionModeEvents()
			{
				controller.inputListener.OnEnterCamaraderieInspectionMode -= InputListener_OnEnterCamaraderieInspectionMode;
				controller.inputListener.OnExitCamaraderieInspectionMode -= InputListener_OnExitCamaraderieInspectionMode;
			}

			private void InputListener_OnEnterCamaraderieInspectionMode()
			{
				controller.view.CamaraderieMatrix.SetVisible(true);
				// The matrix is reconfigured each time it opens, with the hand unit captured at
				// construction.
				controller.view.CamaraderieMatrix.Configure(units, currentHandUnit);
			}

			private void InputListener_OnExitCamaraderieInspectionMode()
			{
				controller.view.CamaraderieMatrix.SetVisible(false);
			}

			/// <summary>
			/// Plays one set of card results in order. It plays buff audio and, for reactions, an
			/// announcement per target. It then shows floating text per gain or loss, animates each
			/// affected meter, and pauses if text was shown. Last comes an optional round of
			/// thank-you speech bubbles.
			/// </summary>
			protected IEnumerator DoProcessResults(ICardResults results, bool areReactions = false)
			{
				// Null results or an empty list play nothing, not even audio.
				if (results?.Results != null)
				{
					if (results.Results.Count == 0)
					{
						yield break;
					}
					// With instant animations on, reaction announcements, every wait and the
					// thank-you lines are skipped, and meters animate with zero duration; the buff
					// audio and floating text still play.
					bool instantCampingAnimations = PlayerProfile.GetInstantCampingAnimations();

					// gives buff audio and player reacts to card
					controller.AudioController.Play(controller.cardGivesBuffAudio);
					if (areReactions && !instantCampingAnimations)
					{
						foreach (ITargetedResult resultData in results.Results)
						{
							controller.worldView.TextController.ShowCardReactionAnnouncement(controller.worldView.GetUnitActor(resultData.Target), results.ReactionData);
						}
						yield return Tools.GetPooledWaitForSeconds(0.3f);
					}

					// friendlies gain shields / armor / heal / cards / traits
					bool didShowText = false;
					// One result can show several texts, e.g. a target gaining 2 shields and
					// healing 3 health shows both; didShowText decides whether the 0.6 s wait
					// runs.
					foreach (ITargetedResult resultData in results.Results)
					{
						if (resultData.GainShields > 0) // gain shields
						{
							controller.worldView.TextController.ShowShieldGain(controller.worldView.GetUnitActor(resultData.Target), resultData.GainShields);
							didShowText = true;
						}
						if (resultData.HealHealth > 0) // heal
						{
							controller.worldView.TextController.ShowHeal(controller.worldView.GetUnitActor(resultData.Target), resultData.HealHealth);
							didShowText = true;
						}
						if (resultData.RepairArmor > 0) // repair armor
						{
							controller.worldView.TextController.ShowArmorGain(controller.worldView.GetUnitActor(resultData.Target), resultData.RepairArmor);
							didShowText = true;
						}
						// Card gains and losses appear over the unit of the hand that gained or
						// lost the card, which need not be the result's target.
						if (resultData.SpawnCards != null && resultData.SpawnCards.Count > 0) // gain cards
						{
							foreach (ISpawnCard spawn in resultData.SpawnCards)
							{
								controller.worldView.TextController.ShowCardGained(controller.worldView.GetUnitActor(spawn.Hand.Unit), spawn.Card.Name);
								didShowText = true;
							}
						}
						if (resultData.Discards != null && resultData.Discards.Count > 0) // lose cards
						{
							foreach (IDiscard discard in resultData.Discards)
							{
								controller.worldView.TextController.ShowCardLost(controller.worldView.GetUnitActor(discard.Hand.Unit), discard.Card.Name);
								didShowText = true;
							}
						}
						if (resultData.AddTraits != null && resultData.AddTraits.Count > 0) // add quirks
						{
							foreach (Trait quirk in resultData.AddTraits)
							{
								controller.worldView.TextController.ShowTrait(controller.worldView.GetUnitActor(resultData.Target), quirk.Name, true);
								didShowText = true;
							}
						}
						// Affection text is skipped for the card's source and for zero changes.
						if (results.Source != resultData.Target && resultData.AffectionChange != null && resultData.AffectionChange.Amount != 0) // change affection (user sees)
						{
							controller.worldView.TextController.ShowAffection(controller.worldView.GetUnitActor(resultData.Target), resultData.AffectionChange.Amount, controller.IsDiningScene);
							didShowText = true;
						}
					}
					
					// friendlies get their affection meter animated to the new value
					foreach (ITargetedResult resultData in results.Results)
					{
						float animateDuration = instantCampingAnimations ? 0 : 0.3f;
						// Meters are animated one target after another, each awaited, so two
						// targets run two 0.3 s animations in sequence.
						yield return controller.worldView.AffectionMetersController.AnimateMeterToCurrentValue(resultData.Target, animateDuration);
					}
					
					// wait for text to disappear (if user sees it)
					if (didShowText && !instantCampingAnimations)
					{
						yield return Tools.GetPooledWaitForSeconds(0.6f);
					}

					// target may say a win/loss dialogue if the affection change was great enough
					// it's possible for a unit to receive (for example) "relationship gain" when they aren't getting a higher relationship rank; however,
					//		units can possibly make a positive remark to themselves at low affection ('Guess he still appreciates me :)'), in which case
					//		they should so long as their affection delta value is increasing
					if (!instantCampingAnimations)
					{
						didShowText = false;
						foreach (ITargetedResult resultData in results.Results)
						{
							// Only non-source targets with a non-empty random line and an existing
							// unit-actor UI get a bubble; if any did, all bubbles hide after 1 s,
							// followed by a 0.3 s pause.
							if (results.Source != resultData.Target)
							{
								string line = resultData.Target.UnitClassData.GetRandomLocalizedCamaraderieThankYouDialogue(controller.Game);
								if (!string.IsNullOrEmpty(line))
								{
									UnitActorUI ui = controller.worldView.GetUnitActorUI(resultData.Target);
									if (ui != null)
									{
										ui.SpeechBubble.SetVisible(true);
										ui.SpeechBubble.SetText(line);
										didShowText = true;
									}
								}
							}
						}
						if (didShowText)
						{
							yield return Tools.GetPooledWaitForSeconds(1.0f);
							controller.worldView.HideAllSpeechBubbles();
							yield return Tools.GetPooledWaitForSeconds(0.3f);
						}
					}
				}
			}
		}

		/// <summary>
		/// Main hand view for one unit: it shows that unit's cards and quirks and lets the player
		/// pick a card. The player can also cycle or click to another unit's hand, or press Back
		/// for the exit prompt.
		/// </summary>
		private class CamaraderieUnitSelectedState : CamaraderieState
		{
			private IAwaitingActionState						gameState			= null;
			/// <summary>
			/// Index into gameState.Hands of the hand on show; it stays 0 when the current hand is
			/// not found in the list.
			/// </summary>
			private int											currentHandIndex	= 0;

			/// <summary>
			/// Set once the events are removed, so Exit after ResetState does not remove them
			/// again; it is never reset, since each visit builds a new instance.
			/// </summary>
			private bool										areEventsDisconnected = false;

			public CamaraderieUnitSelectedState(CamaraderieController controller, IAwaitingActionState gameState) : base(controller)
			{
				this.gameState = gameState;
				// Finds the current hand's position so cycling continues from it.
				for (int i = 0, imax = gameState.Hands.Count; i < imax; ++i)
				{
					if (gameState.CurrentHand == gameState.Hands[i])
					{
						currentHandIndex = i;
						break;
					}
				}
			}

			public override IEnumerator Enter()
			{
				controller.worldView.ShowAllMiniHUDs(true);
				// Affection meters are configured around the acting unit across all hands.
				controller.worldView.AffectionMetersController.Configure(gameState.CurrentHand.Unit, gameState.Hands, controller.IsDiningScene);
				controller.worldView.HideAllOutlines();
				controller.worldView.EnableOutline(true, gameState.CurrentHand.Unit, UnitActor.OutlineType.Self);
				controller.WorldContextController?.TargetingController.ClearAllReticles();
				// The reticle position is the acting unit's index in the squad, cast to a combat
				// position.
				controller.WorldContextController?.TargetingController.SetHighlightedUnitReticle((Engine.Combat.Position)controller.Game.PlayerSquad.GetIndexOfUnit(gameState.CurrentHand.Unit));
				controller.view.UnitHandPanel.SetVisible(true);
				controller.view.UnitHandPanel.Configure(controller.CurrentHand);
				controller.view.UnitHandPanel.ShowCanBePlayedIndicators(gameState);
				controller.view.UnitHandPanel.AnimateCardsIn(0.2f);
				controller.view.UnitHandPanel.AnimateQuirksIn(0.2f);
				controller.view.UnitHandPanel.AnimateUnitPortraitIn(0.2f);
				// One frame passes between configuring the hand panel and resetting its scroll
				// position.
				yield return null;
				controller.view.UnitHandPanel.NavigableScrollRect.ResetScrollPosition();
				yield return Tools.GetPooledWaitForSeconds(0.2f);
				controller.worldView.TargetingController.SetVisible(true);
				controller.worldView.TargetingController.ConfigureForAwaitingActionState(gameState);

				// Input is connected only after the 0.2 s intro, so presses during it are ignored.
				ConnectToStandardNavigationEvents();
				ConnectToCamaraderieInspectionModeEvents();
				controller.view.UnitHandPanel.ButtonGroup.OnSelectedButtonsChanged += OnCardSelected;
				controller.worldView.TargetingController.ButtonGroup.OnHighlightedButtonChanged += OnTargetHighlighted;
				controller.worldView.TargetingController.ButtonGroup.OnFirstSelectedButtonChanged += OnTargetSelected;
				// For non-mouse schemes with nothing highlighted, the first card gets the
				// highlight; an empty hand leaves nothing highlighted.
				if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse && controller.view.UnitHandPanel.ButtonGroup.HighlightedButton == null)
				{
					if (controller.view.UnitHandPanel.CurrentCards.Count > 0)
					{
						controller.view.UnitHandPanel.ButtonGroup.NavigateTo(controller.view.UnitHandPanel.CurrentCards[0]);
					}
				}
			}

			/// <summary> Closes down this state. </summary>
			public override IEnumerator Exit()
			{
				DisconnectEvents();
				// Only the targeting overlay is hidden here; outlines and the hand panel are left
				// for the next state to set.
				controller.worldView.TargetingController.SetVisible(false);
				yield break;
			}

			private void DisconnectEvents()
			{
				if (areEventsDisconnected) return;
				DisconnectFromStandardNavigationEvents();
				DisconnectFromCamaraderieInspectionModeEvents();
				controller.view.UnitHandPanel.ButtonGroup.OnSelectedButtonsChanged -= OnCardSelected;
				controller.worldView.TargetingController.ButtonGroup.OnHighlightedButtonChanged -= OnTargetHighlighted;
				controller.worldView.TargetingController.ButtonGroup.OnFirstSelectedButtonChanged -= OnTargetSelected;
				areEventsDisconnected = true;
			}

			/// <summary>
			/// Used when the viewed hand changes. Events are removed first, so input during the 0.2
			/// s outro is ignored, then a fresh instance is built from the game's current
			/// awaiting-action state.
			/// </summary>
			private IEnumerator ResetState()
			{
				DisconnectEvents();
				controller.worldView.HideAllOutlines();
				controller.view.UnitHandPanel.ButtonGroup.UnhighlightAllButtons(false);
				controller.view.UnitHandPanel.AnimateCardsOut(0.2f);
				controller.view.UnitHandPanel.AnimateQuirksOut(0.2f);
				controller.view.UnitHandPanel.AnimateUnitPortraitOut(0.2f);
				yield return Tools.GetPooledWaitForSeconds(0.2f);
				controller.GoToState(new CamaraderieUnitSelectedState(controller, controller.CamaraderieGame.CurrentState as IAwaitingActionState));
			}

			protected override void OnBack()
			{
				controller.GoToState(new CamaraderieExitEarlyState(controller));
			}

			protected override void OnDirectionalInput(Vector2 input)
			{
				controller.view.UnitHandPanel.ButtonGroup.NavigateTowards(input);
			}

			protected override void OnAltDirectionalInput(Vector2 input)
			{
				controller.view.UnitHandPanel.NavigableScrollRect.NavigateTowards(input);
			}

			protected override void OnConfirm()
			{
				controller.view.UnitHandPanel.ButtonGroup.SelectHighlightedButton();
			}

			protected override void OnCycleNext()
			{
				currentHandIndex++;
				// Wraps around: with 3 hands, index 2 becomes 3 and then 0.
				if (currentHandIndex >= gameState.Hands.Count)
				{
					currentHandIndex = 0;
				}
				gameState.ViewHand(gameState.Hands[currentHandIndex]);

				controller.StartCoroutine(ResetState());
			}

			protected override void OnCyclePrevious()
			{
				currentHandIndex--;
				// Wraps around: with 3 hands, index 0 becomes -1 and then 2.
				if (currentHandIndex < 0)
				{
					currentHandIndex = gameState.Hands.Count - 1;
				}
				gameState.ViewHand(gameState.Hands[currentHandIndex]);

				controller.StartCoroutine(ResetState());
			}

			protected override void ConfigureButtonInfoBar()
			{
				controller.view.ButtonInfoBar.SetVisible(true);
				controller.view.ButtonInfoBar.Configure(controller.inputListener);
				controller.view.ButtonInfoBar.RemoveAllCells();
				controller.view.ButtonInfoBar.AddGenericNavigationCell(controller.Game.GetUIString("bibGenericNavigation"));
				controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.Game.GetUIString("bibSelect"));
				controller.view.ButtonInfoBar.AddCell("UICyclePrevious");
				controller.view.ButtonInfoBar.AddCell("UICycleNext", controller.Game.GetUIString("bibCombatCycleUnits"));
				controller.view.ButtonInfoBar.AddAlternateNavigationCell(controller.Game.GetUIString("bibCamaraderieScrollQuirksPanel"));
				controller.view.ButtonInfoBar.AddCell("EngageCamaraderieMatrix", controller.Game.GetUIString("bibCamaraderieShowRelationshipMatrix"));
				controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibExit"), ButtonInfoBar.AnchorPosition.Right);
			}

			private void OnCardSelected(NavigableButtonGroup buttonGroup, NavigableButton button, bool isSelected, int concurrentSelections, bool isMaxReached)
			{
				if (isSelected)
				{
					CamaraderieCard card = button as CamaraderieCard;
					if (card != null)
					{
						// A card passing CanSelectCard moves to target selection; any other reason
						// deselects the card again so it does not stay selected.
						if (gameState.CanSelectCard(card.Card) == CanSelectCardReason.CanSelect)
						{
							gameState.SelectCard(card.Card);
							controller.GoToState(new CamaraderieSelectTargetState(controller, controller.CamaraderieGame.CurrentState as ISelectingTargetState, card));
						}
						else
						{ // can't be selected because of validation error
							card.Select(false);
						}
					}
				}
			}

			private void OnTargetHighlighted(NavigableButtonGroup group, NavigableButton oldHighlight, NavigableButton currentHighlight)
			{
				if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
				{
					return; // we only want to highlight them when selecting with the mouse
				}
				// The hovered cell gets a hover outline. The previous cell gets its Self outline
				// back if it is the acting unit captured at construction; otherwise its Self
				// outline is switched off.
				if (currentHighlight != null && currentHighlight is CamaraderieUnitTargetingCell)
				{
					CamaraderieUnitTargetingCell button = currentHighlight as CamaraderieUnitTargetingCell;
					if (button.Unit != null)
					{
						controller.worldView.EnableOutline(true, button.Unit, UnitActor.OutlineType.MouseHover);
					}
				}
				if (oldHighlight != null && oldHighlight is CamaraderieUnitTargetingCell)
				{
					CamaraderieUnitTargetingCell button = oldHighlight as CamaraderieUnitTargetingCell;
					if (button.Unit != null)
					{
						controller.worldView.EnableOutline(button.Unit == currentHandUnit, button.Unit, UnitActor.OutlineType.Self);
					}
				}
			}

			private void OnTargetSelected(NavigableButtonGroup buttonGroup, NavigableButton lastSelection, NavigableButton currentSelection)
			{
				// Clicking another unit's targeting cell switches to that unit's hand; the acting
				// unit's own cell, or a unit with no hand, does nothing.
				if (currentSelection != null && currentSelection is CamaraderieUnitTargetingCell)
				{
					CamaraderieUnitTargetingCell button = currentSelection as CamaraderieUnitTargetingCell;
					if (button.Unit != null && gameState.CurrentHand.Unit != button.Unit)
					{
						foreach (IHand hand in gameState.Hands)
						{
							if (hand.Unit == button.Unit)
							{
								gameState.ViewHand(hand);
								controller.StartCoroutine(ResetState());
								break;
							}
						}
					}
				}
			}
		}
	}
}
