/*
 * Runs the mission-selection screen as a state machine with these states: opening, planet
 * selection, an optional camaraderie game, mission selection, game menu, closing and hidden. The
 * controller holds one current state object, and GoToState moves between states by calling Exit on
 * the old state and then Enter on the new one. States subscribe to view and input-listener events
 * when they enter and unsubscribe when they exit. Several states run their setup as coroutines
 * started on the controller. Picking a planet calls Game.SelectPlanet and then leads either to the
 * camaraderie state or straight to the game scene. Picking a mission calls Game.BeginMission and
 * loads the game scene.
 */
using System.Collections;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
  /// <summary>
  /// Owns the current state object and the serialized scene references. The nested state classes
  /// reach its private fields such as inputListener and view directly, because nested classes may
  /// access private members of the enclosing class.
  /// </summary>
  public class MissionSelectionController : GameMonoBehaviour
  {
    [SerializeField]
    private MissionSelectionInputListener inputListener;

    [SerializeField]
    private MissionSelectionView view;

    [Header("Warp Effect")]
    [SerializeField]
    private GameObject warpParticleSystem;

    [Header("Cameras")]
    [SerializeField]
    private WorldCameraController2DX planetSelectCamera;

    [SerializeField]
    private WorldCameraController2DX camaraderieGameCamera;

    [SerializeField]
    private WorldCameraController2DX missionSelectCamera;

    /// <summary>
    /// The single active state, which is null only after OnDestroy. Every change goes through
    /// GoToState, so that each Enter is paired with an Exit.
    /// </summary>
    private MissionSelectionState state;

    /// <summary>
    /// Starts as an empty lambda so OnToggled can be invoked without a null check even when nobody
    /// has subscribed.
    /// </summary>
    public event System.Action<bool> OnToggled = isEnabled => { };

    public MissionSelectionInputListener InputListener => inputListener;

    public MissionSelectionView View => view;

    /// <summary>
    /// Set by OnGameConnected. When true, the opening state moves to mission selection instead of
    /// planet selection once the show animation ends.
    /// </summary>
    public bool OpenToMissionSelect { get; private set; }

    /// <summary>
    /// True in the opening, planet, mission, camaraderie, menu and transition states, and false
    /// only while hidden or closing. Toggle relies on this to ignore requests that match the
    /// current status.
    /// </summary>
    public bool IsToggledOn => !(state is MissionSelectionHiddenState) && !(state is MissionSelectionClosingState);

    private void Awake()
    {
      // Starting hidden means the first Toggle(true) sees IsToggledOn as false and opens the
      // screen. The hidden state's Enter also turns the game's mission-selection input listener
      // off.
      GoToState(new MissionSelectionHiddenState(this));

      ConnectGameHandlers();
    }

    private void OnDestroy()
    {
      // Exits the current state with no successor, so that its subscriptions on the view and input
      // listener are removed before the object is destroyed.
      GoToState(null);

      DisconnectGameHandlers();
    }

    protected override void OnGameConnected(SRRWGame game)
    {
      // Opens the screen on connect. With no selected planet it opens to planet selection. With a
      // planet but no active mission it opens to mission selection. With both set, the screen
      // stays hidden.
      if (game.CurrentPlanetSet.SelectedPlanet == null)
      {
        OpenToMissionSelect = false;
        Toggle(true);
      }
      else if (game.ActiveMission == null)
      {
        OpenToMissionSelect = true;
        Toggle(true);
      }
    }

    protected override void OnGameDisconnected(SRRWGame game)
    {
    }

    /// <summary>
    /// A request that matches the current on/off status does nothing, so OnToggled fires once per
    /// real change. Turning off goes through the closing state, which reaches the hidden state only
    /// after the view's hide animation finishes.
    /// </summary>
    public void Toggle(bool enable)
    {
      if (enable && !IsToggledOn)
      {
        GoToState(new MissionSelectionOpeningState(this));

        OnToggled(true);
      }
      else if (!enable && IsToggledOn)
      {
        GoToState(new MissionSelectionClosingState(this));

        OnToggled(false);
      }
    }

    public void TransitionToCamaraderieCamera() => EnableOneCamera(camaraderieGameCamera);

    public void TransitionToPlanetSelectCamera() => EnableOneCamera(planetSelectCamera);

    public void TransitionToMissionSelectCamera() => EnableOneCamera(missionSelectCamera);

    /// <summary>
    /// Activates the GameObject of the given camera and deactivates the other two, so at most one
    /// of the three cameras is active at a time.
    /// </summary>
    private void EnableOneCamera(WorldCameraController2DX cam)
    {
      planetSelectCamera.gameObject.SetActive(planetSelectCamera == cam);
      camaraderieGameCamera.gameObject.SetActive(camaraderieGameCamera == cam);
      missionSelectCamera.gameObject.SetActive(missionSelectCamera == cam);
    }

    /// <summary>
    /// Wraps the target state in a transition state, so the switch waits until the view reports
    /// that no panel is animating.
    /// </summary>
    private void TransitionTo(MissionSelectionState next) => GoToState(new MissionSelectionTransitionState(this, next));

    /// <summary>
    /// Exit on the old state always runs before the field changes, and Enter runs afterwards.
    /// Either side may be null, which is how Awake starts the machine and OnDestroy ends it.
    /// </summary>
    private void GoToState(MissionSelectionState next)
    {
      if (state != null)
      {
        state.Exit();
      }

      state = next;

      if (state != null)
      {
        state.Enter();
      }
    }

    /// <summary>
    /// Runs between planet selection and mission selection when the game allows a camaraderie game.
    /// It hides the planet panel behind a loading fade, hands control to the camaraderie
    /// controller, and waits for that controller to toggle off.
    /// </summary>
    private class MissionSelectionCamaraderieGameState : MissionSelectionState
    {
      public MissionSelectionCamaraderieGameState(MissionSelectionController controller) : base(controller)
      {
      }

      public override void Enter()
      {
        // Mission-selection input is off while the camaraderie game has control, and Exit turns it
        // back on.
        controller.GameController.ToggleMissionSelectionInputListener(false);

        controller.StartCoroutine(DoWarpAnimation());

        controller.CamaraderieController.OnToggled += OnCamaraderieControllerToggled;
      }

      public override void Exit()
      {
        controller.GameController.ToggleMissionSelectionInputListener(true);

        controller.CamaraderieController.OnToggled -= OnCamaraderieControllerToggled;
      }

      private IEnumerator DoWarpAnimation()
      {
        yield return controller.GameController.ScreenTransitionController.FadeToLoadingScreenIn(0.5f);

        controller.TransitionToCamaraderieCamera();
        controller.view.PlanetSelectionPanel.SetVisible(false);
        controller.CamaraderieController.Toggle(true, false);

        // Keeps the loading screen up until the unit actors report that they have loaded, checking
        // once per frame.
        while (!controller.CamaraderieMissionSelectController.IsFinishedLoadingUnitActors())
        {
          yield return null;
        }

        yield return Tools.GetPooledWaitForSeconds(0.3f);
        yield return controller.GameController.ScreenTransitionController.FadeToLoadingScreenOut(0.5f, false);
      }

      private void OnCamaraderieControllerToggled(bool isEnabled)
      {
        // Only the disabling toggle matters here, because it marks the end of the camaraderie
        // game.
        if (!isEnabled)
        {
          controller.StartCoroutine(DoTransitionToMissionSelect());
        }
      }

      private IEnumerator DoTransitionToMissionSelect()
      {
        // A three-second fade to black covers the switch. The next state is built with
        // isComingFromCamaraderieGame set to true, so its setup goes on to the game scene.
        yield return controller.GameController.ScreenTransitionController.FadeToColourIn(3f, Color.black);

        controller.TransitionTo(new MissionSelectionMissionSelectState(controller, true));
      }
    }

    /// <summary>
    /// Hides the view and moves to the hidden state only once the view raises its
    /// hide-animation-complete event.
    /// </summary>
    private class MissionSelectionClosingState : MissionSelectionState
    {
      public MissionSelectionClosingState(MissionSelectionController controller) : base(controller)
      {
      }

      public override void Enter()
      {
        // Input is marked inactive while the hide animation plays.
        controller.inputListener.IsUIActive = false;
        controller.view.OnHideAnimationComplete += OnCloseAnimationComplete;
        controller.view.SetVisible(false);
      }

      public override void Exit()
      {
        controller.inputListener.IsUIActive = true;
        controller.view.OnHideAnimationComplete -= OnCloseAnimationComplete;
      }

      private void OnCloseAnimationComplete() => controller.GoToState(new MissionSelectionHiddenState(controller));
    }

    /// <summary>
    /// Holds the screen while the game menu is open. When the menu's background panel finishes
    /// hiding, it moves to a state that the caller built in advance.
    /// </summary>
    private class MissionSelectionGameMenuOpenedState : MissionSelectionState
    {
      /// <summary>
      /// A fresh instance created by whoever opens the menu. It is entered anew when the menu
      /// closes, rather than resuming the state that opened the menu.
      /// </summary>
      private MissionSelectionState returnState;
      private GameMenuController.PauseContext pauseContext;

      public MissionSelectionGameMenuOpenedState(MissionSelectionController controller, MissionSelectionState returnState, GameMenuController.PauseContext pauseContext) : base(controller)
      {
        this.returnState = returnState;
        this.pauseContext = pauseContext;
      }

      public override void Enter()
      {
        // Mission-selection input is turned off while the menu is open, so that only the menu
        // reacts to input.
        controller.GameController.ToggleMissionSelectionInputListener(false);
        controller.GameMenuController.Toggle(true, pauseContext, false, false);
        controller.GameMenuController.View.BackgroundPanel.OnHideAnimationComplete += OnGameMenuHideComplete;
      }

      public override void Exit()
      {
        controller.GameMenuController.View.BackgroundPanel.OnHideAnimationComplete -= OnGameMenuHideComplete;
        controller.GameController.ToggleMissionSelectionInputListener(true);
      }

      private void OnGameMenuHideComplete() => controller.GoToState(returnState);
    }

    /// <summary>
    /// The resting state: the mission-selection input listener is off while here and is turned back
    /// on when leaving.
    /// </summary>
    private class MissionSelectionHiddenState : MissionSelectionState
    {
      public MissionSelectionHiddenState(MissionSelectionController controller) : base(controller)
      {
      }

      public override void Enter() => controller.GameController.ToggleMissionSelectionInputListener(false);

      public override void Exit() => controller.GameController.ToggleMissionSelectionInputListener(true);
    }

    /// <summary>
    /// Shows the mission list for the selected planet and starts the mission the player picks.
    /// </summary>
    private class MissionSelectionMissionSelectState : MissionSelectionState
    {
      private bool isComingFromCamaraderieGame;
      /// <summary>
      /// Set just before opening the game menu, so that Exit leaves the mission panels visible
      /// behind the menu.
      /// </summary>
      private bool isTransitioningToGameMenu;

      public MissionSelectionMissionSelectState(MissionSelectionController controller, bool isComingFromCamaraderieGame = false) : base(controller)
      {
        this.isComingFromCamaraderieGame = isComingFromCamaraderieGame;
      }

      /// <summary>
      /// Setup runs as a coroutine, so input and view events are connected only after the fade and
      /// the frame waits in DoEnterSetup.
      /// </summary>
      public override void Enter() => controller.StartCoroutine(DoEnterSetup());

      public override void Exit()
      {
        // base.Exit removes the input-scheme and navigation subscriptions that base.Enter added.
        base.Exit();

        controller.view.MissionSelectionPanel.StartMissionButton.OnSelected -= StartMissionButton_OnSelected;
        controller.view.MissionSelectionPanel.MissionListPanel.OnCellHighlighted -= MissionListPanel_OnCellHighlighted;
        controller.view.MissionSelectionPanel.MissionInfoPanel.OnViewAdversaryButtonSelected -= MissionInfoPanel_OnViewAdversaryButtonSelected;

        // When the menu closes, a new mission-select state runs DoEnterSetup again, which shows
        // these panels once more.
        if (!isTransitioningToGameMenu)
        {
          controller.view.MissionSelectionPanel.SetVisible(false);
          controller.view.RebelInfluencePanel.SetVisible(false);
          controller.view.ResourcePanel.SetVisible(false);
          controller.view.MissionSelectBG.SetVisible(false);
        }
      }

      /// <summary>
      /// Confirm presses the start button, so the mission start goes through
      /// StartMissionButton_OnSelected.
      /// </summary>
      protected override void OnConfirm() => controller.view.MissionSelectionPanel.StartMissionButton.Select(true);

      protected override void OnShowMenu()
      {
        isTransitioningToGameMenu = true;
        // The return state uses the default isComingFromCamaraderieGame of false, so coming back
        // from the menu does not move on to the game scene.
        controller.GoToState(new MissionSelectionGameMenuOpenedState(controller, new MissionSelectionMissionSelectState(controller), GameMenuController.PauseContext.MissionSelect));
      }

      protected override void OnDirectionalInput(Vector2 input) => controller.view.MissionSelectionPanel.MissionListPanel.ButtonGroup.NavigateTowards(input);

      protected override void ConfigureButtonInfoBar()
      {
        controller.view.ButtonInfoBar.RemoveAllCells();

        controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);

        // The hint bar is hidden for keyboard and mouse and shown for any other input scheme.
        controller.view.ButtonInfoBar.SetVisible(controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
      }

      private IEnumerator DoEnterSetup()
      {
        yield return controller.GameController.ScreenTransitionController.FadeToColourIn(0.5f, Color.black);
        // Waits one frame after the fade before swapping the camera and the panels.
        yield return null;

        controller.TransitionToMissionSelectCamera();

        controller.view.PlanetSelectionPanel.SetVisible(false);
        controller.view.MissionSelectionPanel.SetVisible(true);
        controller.view.MissionSelectionPanel.SetPlanetData(controller.Game.CurrentPlanetSet.SelectedPlanet);
        controller.view.MissionSelectionPanel.UpdateView();
        controller.view.MissionSelectionPanel.StartMissionButton.SetEnabled(true);
        controller.view.MissionSelectBG.SetVisible(true);

        // The influence panel shows LastAcquiredMetaPoints together with the unlock target
        // computed from that same value.
        MetaProgressionUnlockData lastUnlockTarget = controller.Game.GetMetaProgressionTarget(controller.Game.LastAcquiredMetaPoints);
        controller.view.RebelInfluencePanel.SetVisible(true);
        controller.view.RebelInfluencePanel.SetMetaProgressionUnlockData(lastUnlockTarget);
        controller.view.RebelInfluencePanel.SetCurrentAcquiredPoints(controller.Game.LastAcquiredMetaPoints);
        controller.view.RebelInfluencePanel.UpdateView();

        controller.view.ResourcePanel.SetVisible(true);
        controller.view.ResourcePanel.ShowAllResources(true);
        controller.view.ResourcePanel.RefreshValues();

        // A second frame wait comes before the list's scroll position is reset.
        yield return null;

        controller.view.MissionSelectionPanel.MissionListPanel.ButtonGroup.ResetScrollPosition();

        // This applies only after the camaraderie game. With an active mission, the game-scene
        // transition starts and the setup below still runs. Without one, the error is logged,
        // recovery is requested, and the coroutine ends with no input or button events connected.
        if (isComingFromCamaraderieGame && controller.Game.IsOnMission())
        {
          controller.GameController.TransitionToGameScene(1f);
        }
        else if (isComingFromCamaraderieGame)
        {
          Debug.LogError("Something went wrong!");
          controller.GameController.RecoverFromError();
          yield break;
        }

        // Base Enter connects input-scheme and navigation events. It is called here rather than in
        // Enter, so input is handled only after the panels are set up.
        base.Enter();

        controller.view.MissionSelectionPanel.StartMissionButton.OnSelected += StartMissionButton_OnSelected;
        controller.view.MissionSelectionPanel.MissionListPanel.OnCellHighlighted += MissionListPanel_OnCellHighlighted;
        controller.view.MissionSelectionPanel.MissionInfoPanel.OnViewAdversaryButtonSelected += MissionInfoPanel_OnViewAdversaryButtonSelected;

        // Routes one upward step through the same handler that player input uses, so the list is
        // navigated once as soon as setup ends.
        OnDirectionalInput(Vector2.up);
      }

      /// <summary>
      /// Select(false) rejects the press when the shown mission is restricted or no mission is
      /// shown. Otherwise the mission begins and the game scene loads with a one-second transition.
      /// </summary>
      private void StartMissionButton_OnSelected(NavigableButton button, bool isSelected)
      {
        if (isSelected)
        {
          if (controller.view.MissionSelectionPanel.MissionInfoPanel.IsMissionRestricted)
          {
            button.Select(false);
          }
          else if (controller.view.MissionSelectionPanel.MissionInfoPanel.MissionData != null)
          {
            controller.Game.BeginMission(controller.view.MissionSelectionPanel.MissionInfoPanel.MissionData);
            controller.GameController.TransitionToGameScene(1f);
          }
          else
          {
            button.Select(false);
          }
        }
      }

      private void MissionListPanel_OnCellHighlighted(MissionSelectionListCell cell, bool isHighlighted)
      {
        if (isHighlighted)
        {
          controller.view.MissionSelectionPanel.MissionInfoPanel.SetMissionData(cell.MissionData);
          controller.view.MissionSelectionPanel.MissionInfoPanel.UpdateView();
        }

        // Runs on both highlight and unhighlight, and sets the start button from the info panel's
        // current restriction flag.
        controller.view.MissionSelectionPanel.StartMissionButton.SetEnabled(!controller.view.MissionSelectionPanel.MissionInfoPanel.IsMissionRestricted);
      }

      private void MissionInfoPanel_OnViewAdversaryButtonSelected(NavigableButton button, bool isSelected)
      {
      }
    }

    /// <summary>
    /// Shows the view and waits for its show animation, then moves on according to
    /// OpenToMissionSelect.
    /// </summary>
    private class MissionSelectionOpeningState : MissionSelectionState
    {
      public MissionSelectionOpeningState(MissionSelectionController controller) : base(controller)
      {
      }

      public override void Enter()
      {
        // Only input-scheme changes are connected here, not the standard navigation events, so
        // confirm and back presses are not handled while opening.
        ConnectToInputSchemeChanges();

        controller.view.OnShowAnimationComplete += OnViewShowAnimationComplete;

        controller.StartCoroutine(DoOpeningAnimation());
      }

      public override void Exit()
      {
        DisconnectFromInputSchemeChanges();

        controller.view.OnShowAnimationComplete -= OnViewShowAnimationComplete;
      }

      protected override void ConfigureButtonInfoBar()
      {
        controller.view.ButtonInfoBar.RemoveAllCells();

        controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);
        controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibExit"), ButtonInfoBar.AnchorPosition.Right);

        controller.view.ButtonInfoBar.SetVisible(controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
      }

      private IEnumerator DoOpeningAnimation()
      {
        // Everything before the final yield runs within the StartCoroutine call made from Enter.
        controller.view.ButtonInfoBar.Configure(controller.inputListener);
        controller.view.SetVisible(true);
        controller.view.SetStartingState();

        controller.Game.TriggerTutorial(controller.Game.Rules.tutorialMissionSelect);

        yield return null;
      }

      private void OnViewShowAnimationComplete()
      {
        // Reached once the show animation ends. The subscription is removed by this state's Exit
        // during the GoToState call.
        if (controller.OpenToMissionSelect)
          controller.GoToState(new MissionSelectionMissionSelectState(controller));
        else
          controller.GoToState(new MissionSelectionPlanetSelectState(controller));
      }
    }

    private class MissionSelectionPlanetSelectState : MissionSelectionState
    {
      private bool isTransitioningToGameMenu;
      /// <summary>
      /// Guards against subscribing or unsubscribing twice, since DoWaitThenGoToNextState
      /// disconnects first and Exit disconnects again.
      /// </summary>
      private bool isConnectedToEvents;
      /// <summary>
      /// True when returning from the game menu, so that the panel keeps its existing contents and
      /// highlighted planet instead of being rebuilt.
      /// </summary>
      bool skipSettingInitialState;

      public MissionSelectionPlanetSelectState(MissionSelectionController controller, bool skipSettingInitialState = false) : base(controller)
      {
        this.skipSettingInitialState = skipSettingInitialState;
      }

      public override void Enter() => controller.StartCoroutine(DoEnter());

      public override void Exit()
      {
        base.Exit();

        DisconnectFromEvents();
      }

      protected override void OnConfirm() => controller.view.PlanetSelectionPanel.SelectHighlightedPlanet();

      protected override void OnShowMenu()
      {
        isTransitioningToGameMenu = true;
        controller.GoToState(new MissionSelectionGameMenuOpenedState(controller, new MissionSelectionPlanetSelectState(controller, true), GameMenuController.PauseContext.PlanetSelect));
      }

      protected override void OnDirectionalInput(Vector2 input) => controller.view.PlanetSelectionPanel.PlanetSelectList.ButtonGroup.NavigateTowards(input);

      protected override void ConfigureButtonInfoBar()
      {
        controller.view.ButtonInfoBar.RemoveAllCells();

        controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);

        controller.view.ButtonInfoBar.SetVisible(controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
      }

      private IEnumerator DoEnter()
      {
        // A zero-length fade puts the loading screen up at once while the panel is prepared.
        yield return controller.GameController.ScreenTransitionController.FadeToLoadingScreenIn(0f);

        controller.view.PlanetSelectionPanel.SetVisible(true);

        if (!skipSettingInitialState)
        {
          controller.view.PlanetSelectionPanel.SetInitialState();
          // Waits frame by frame until the list reports that all planets are loaded.
          while (!controller.view.PlanetSelectionPanel.PlanetSelectList.AreAllPlanetsLoaded)
          {
            yield return null;
          }
        }

        base.Enter();

        ConnectToEvents();

        // With no highlight, it navigates to the first enabled planet. With a highlight kept from
        // before the menu, it calls the highlight handler by hand so the panel and the line
        // highlight refresh.
        if (controller.view.PlanetSelectionPanel.PlanetSelectList.ButtonGroup.HighlightedButton == null)
        {
          controller.view.PlanetSelectionPanel.PlanetSelectList.NavigateToFirstEnabledPlanet();
        }
        else
        {
          PlanetSelectionPanel_OnCellHighlighted(controller.view.PlanetSelectionPanel.PlanetSelectList.ButtonGroup.HighlightedButton as PlanetSelectionPlanetListCell, true);
        }

        controller.Game.TriggerTutorial(controller.Game.Rules.tutorialPlanetSelect);

        yield return controller.GameController.ScreenTransitionController.FadeToLoadingScreenOut(1f, false);
      }

      private void ConnectToEvents()
      {
        if (isConnectedToEvents)
        {
          return;
        }

        controller.view.PlanetSelectionPanel.OnCellHighlighted += PlanetSelectionPanel_OnCellHighlighted;
        controller.view.PlanetSelectionPanel.OnCellSelected += PlanetSelectionPanel_OnCellSelected;
        controller.view.PlanetSelectionPanel.SelectPlanetButton.OnSelected += SelectPlanetButton_OnSelected;

        isConnectedToEvents = true;
      }

      private void DisconnectFromEvents()
      {
        if (!isConnectedToEvents)
        {
          return;
        }

        controller.view.PlanetSelectionPanel.OnCellHighlighted -= PlanetSelectionPanel_OnCellHighlighted;
        controller.view.PlanetSelectionPanel.OnCellSelected -= PlanetSelectionPanel_OnCellSelected;
        controller.view.PlanetSelectionPanel.SelectPlanetButton.OnSelected -= SelectPlanetButton_OnSelected;

        isConnectedToEvents = false;
      }

      private void PlanetSelectionPanel_OnCellSelected(PlanetSelectionPlanetListCell cell, bool isSelected)
      {
        // Acts only when a non-null cell is reported as selected. The planet passed on is the
        // panel's highlighted planet, not cell.Planet.
        if (cell != null & isSelected)
        {
          controller.Game.SelectPlanet(controller.view.PlanetSelectionPanel.HighlightedPlanet, false, null);
          controller.StartCoroutine(DoWaitThenGoToNextState());
        }
      }

      private IEnumerator DoWaitThenGoToNextState()
      {
        // Events are disconnected first, so further presses during the half-second wait cannot
        // start a second coroutine or select again.
        DisconnectFromEvents();

        yield return Tools.GetPooledWaitForSeconds(0.5f);

        // When a camaraderie game is allowed, it goes there through a transition state. Otherwise
        // it loads the game scene directly.
        if (controller.Game.CanStartCamaraderieGame())
        {
          controller.TransitionTo(new MissionSelectionCamaraderieGameState(controller));
        }
        else
        {
          controller.GameController.TransitionToGameScene(1f);
        }
      }

      private void PlanetSelectionPanel_OnCellHighlighted(PlanetSelectionPlanetListCell cell, bool isHighlighted)
      {
        if (cell != null)
        {
          if (isHighlighted)
          {
            controller.view.PlanetSelectionPanel.UpdateForHighlightedPlanet();
          }

          // Draws or clears the line from the previous planet set's selected planet to this cell's
          // planet. The previous planet is null when there is no previous set.
          controller.view.PlanetSelectionPanel.PlanetSelectList.SetLineHighlight(controller.Game.CurrentPlanetSet.PreviousPlanetSet?.SelectedPlanet, cell.Planet, isHighlighted);
        }
      }

      private void SelectPlanetButton_OnSelected(NavigableButton button, bool isSelected)
      {
        if (isSelected)
        {
          controller.Game.SelectPlanet(controller.view.PlanetSelectionPanel.HighlightedPlanetCell.Planet, false, null);
          controller.StartCoroutine(DoWaitThenGoToNextState());
        }
      }
    }

    /// <summary>
    /// Base for every state. It holds the controller, its default Enter and Exit wire input-scheme
    /// and navigation events, and each state overrides only the empty handlers it needs.
    /// </summary>
    private abstract class MissionSelectionState
    {
      protected MissionSelectionController controller;

      public MissionSelectionState(MissionSelectionController controller) => this.controller = controller;

      public virtual void Enter()
      {
        ConnectToInputSchemeChanges();
        ConnectToStandardNavigationEvents();
      }

      public virtual void Exit()
      {
        DisconnectFromInputSchemeChanges();
        DisconnectFromStandardNavigationEvents();
      }

      public virtual string GetStateDebugInfo() => GetType().Name;

      protected void ConnectToInputSchemeChanges()
      {
        controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;

        // Calls the handler at once with the current scheme, so the button bar is configured on
        // connect and not only after a change.
        OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);
      }

      protected void DisconnectFromInputSchemeChanges() => controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;

      private void OnInputSchemeChanged(ControllerSupport.GameInputScheme currentScheme)
      {
        Debug.LogFormat("Input Scheme: {0}", currentScheme);
        ConfigureButtonInfoBar();
      }

      protected virtual void ConfigureButtonInfoBar()
      {
      }

      /// <summary>
      /// Each += here has a matching -= in DisconnectFromStandardNavigationEvents. Adding a
      /// subscription requires adding its removal too, or an exited state's handlers keep firing.
      /// </summary>
      protected void ConnectToStandardNavigationEvents()
      {
        controller.inputListener.OnShowMenu += OnExit;
        controller.inputListener.OnConfirm += OnConfirm;
        controller.inputListener.OnShowMenu += OnShowMenu;
        controller.inputListener.OnBack += OnBack;
        controller.inputListener.OnDirectionalInput += OnDirectionalInput;
        controller.inputListener.OnAltDirectionalInput += OnAltDirectionalInput;
        controller.inputListener.OnCycleNext += OnCycleNext;
        controller.inputListener.OnCyclePrevious += OnCyclePrevious;
      }

      protected void DisconnectFromStandardNavigationEvents()
      {
        controller.inputListener.OnShowMenu -= OnExit;
        controller.inputListener.OnConfirm -= OnConfirm;
        controller.inputListener.OnShowMenu -= OnShowMenu;
        controller.inputListener.OnBack -= OnBack;
        controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
        controller.inputListener.OnAltDirectionalInput -= OnAltDirectionalInput;
        controller.inputListener.OnCycleNext -= OnCycleNext;
        controller.inputListener.OnCyclePrevious -= OnCyclePrevious;
      }

      private void OnExit()
      {
      }

      protected virtual void OnConfirm()
      {
      }

      protected virtual void OnShowMenu()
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
    }

    /// <summary>
    /// An intermediate state that handles no input. It polls once per frame until
    /// view.IsAPanelAnimating returns false, then enters nextState.
    /// </summary>
    private class MissionSelectionTransitionState : MissionSelectionState
    {
      private MissionSelectionState nextState;

      public MissionSelectionTransitionState(MissionSelectionController controller, MissionSelectionState nextState) : base(controller) => this.nextState = nextState;

      public override void Enter() => controller.StartCoroutine(DoWaitForTransitionEnd());

      public override void Exit()
      {
      }

      private IEnumerator DoWaitForTransitionEnd()
      {
        while (controller.view.IsAPanelAnimating())
        {
          yield return null;
        }

        // GoToState calls this state's empty Exit and then nextState.Enter, so the wrapped state
        // starts exactly as if it had been entered directly.
        controller.GoToState(nextState);
      }
    }
  }
}
