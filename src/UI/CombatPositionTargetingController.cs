/*
 * Coordinates targeting over combat positions through two sets of cells indexed by (int)Position:
 * screen-space cells created from a prefab under each container, used for button-group navigation,
 * and world-space cells placed at combat world positions, used with the mouse. Callers enable
 * targets by passing target groups (lists of positions). The cells call back Highlight, Select,
 * Inspect and CancelPower, which map a position to the index of the first group containing it and
 * raise the matching events. Initialize must run before any other call. The world-space root shows
 * only under the keyboard-mouse input scheme. With the mouse, highlighting remembers a group
 * index, and a separate select button reports that index.
 */
using System;
using System.Collections.Generic;
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW.UI
{
  public class CombatPositionTargetingController : GameMonoBehaviour
  {
    public enum ControllerState
    {
      Hidden,
      Active
    }

    /// <summary>
    /// Every event starts with an empty handler, so it can be raised without a null check.
    /// </summary>
    public event Action<int, bool> OnTargetHighlighted = (a, b) => { };
    public event Action<int, bool> OnTargetSelected = (a, b) => { };
    public event Action<Position, bool> OnTargetPositionSelected = (a, b) => { };
    public event Action<Position, bool> OnTargetPositionHighlighted = (a, b) => { };
    public event Action<CombatUnit> OnTargetInspected = (a) => { };
    public event Action<CombatUnit> OnTargetPowerCancelled = (a) => { };

    [Header("Screen Space - Controller")]
    [SerializeField] private GameObject root = null;
    [SerializeField] private List<GameObject> positionContainers = null;
    [SerializeField] private GameObject cellControllerPrefab = null;
    [SerializeField] private NavigableButtonGroup buttonGroup = null;

    [Header("World Space - Mouse")]
    [SerializeField] private GameObject worldSpaceRoot = null;
    [SerializeField] private List<CombatPositionTargetingCellController> worldSpacePositionControllers = null;
    [SerializeField] private NavigableButton worldSpaceMouseSelectActiveTargetButton = null;
    [SerializeField] private NavigableButtonGroup worldSpaceButtonGroup = null;

    public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }
    /// <summary>
    /// The setter applies visibility. Active shows the world-space root only for KeyboardMouse, or
    /// always when no input listener has been set yet.
    /// </summary>
    public ControllerState State
    {
      get { return state; }
      set
      {
        state = value;

        switch (state)
        {
          case ControllerState.Hidden:
            root.SetActive(false);
            worldSpaceRoot.SetActive(false);
            break;
          case ControllerState.Active:
            root.SetActive(true);
            worldSpaceRoot.SetActive(inputListener != null ? inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse : true);
            break;
        }
      }
    }

    private GameInputListener inputListener = null;
    private ControllerState state;
    private List<CombatPositionTargetingCellController> positionControllers = new List<CombatPositionTargetingCellController>();
    private List<CombatUnitPower.TargetGroup> validTargets = null;
    /// <summary>
    /// -1 means no group has been highlighted with the mouse since the select button was last
    /// enabled.
    /// </summary>
    private int currentValidTargetHighlightedIndexForMouse = -1;

    public void Initialize()
    {
      // Container i becomes Position i, so the container order must match the Position order;
      // every positionControllers[(int)position] lookup relies on this.
      for (int i = 0, count = positionContainers.Count; i < count; i++)
      {
        var positionController = Tools.AddChild<CombatPositionTargetingCellController>(positionContainers[i], cellControllerPrefab);
        positionController.Configure(this, (Position)i);
        positionControllers.Add(positionController);
      }

      // World-space cells follow the same index-to-Position rule and are moved to the world
      // position of their slot.
      for (int i = 0, count = worldSpacePositionControllers.Count; i < count; i++)
      {
        var positionController = worldSpacePositionControllers[i];
        positionController.Configure(this, (Position)i);
        positionController.Transform.position = WorldController.GetWorldPosition(PositionContext.Combat, (Position)i);
      }

      // Starts hidden, with both group lists refreshed to include the new cells, and with nothing
      // highlighted or enabled.
      State = ControllerState.Hidden;
      buttonGroup.RefreshButtonList();
      buttonGroup.UnhighlightAllButtons(false);
      worldSpaceButtonGroup.RefreshButtonList();
      worldSpaceButtonGroup.UnhighlightAllButtons(false);
      EnableAllButtons(false);
      EnableMouseSelectHighlightedTargetButton(false);
      worldSpaceMouseSelectActiveTargetButton.OnSelected += WorldSpaceMouseSelectActiveTargetButton_OnSelected;
    }

    public void SetInputListener(GameInputListener inputListener)
    {
      // The old listener is unsubscribed before it is replaced, so it no longer toggles the root.
      // The current scheme is then applied at once.
      if (this.inputListener != null)
      {
        this.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
      }

      this.inputListener = inputListener;

      if (this.inputListener != null)
      {
        this.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
        OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
      }
    }

    public void EnableButtonsForPotentialTargets(List<CombatUnitPower.TargetGroup> targetGroup)
    {
      // The list reference is kept as given; Highlight, Select and HighlightUnitButton read it
      // later.
      validTargets = targetGroup;
      // Everything is disabled first, so only positions in the new groups end up enabled. For
      // example, the groups {A} and {B, C} enable three positions, and highlighting C later
      // reports group 1. A position listed in several groups is simply enabled again.
      EnableAllButtons(false);

      for (int i = 0, count = validTargets.Count; i < count; i++)
      {
        for (int ii = 0, innerCount = validTargets[i].Count; ii < innerCount; ii++)
        {
          var position = validTargets[i][ii];
          positionControllers[(int)position].SetEnabled(true);
          worldSpacePositionControllers[(int)position].SetVisible(true);
        }
      }
    }

    public void EnableButtonsForPotentialTargets(CombatUnitPower power)
    {
      EnableButtonsForPotentialTargets(power.GetValidTargets());
    }

    public void EnableButtonsForUnitGroup(IEnumerable<CombatUnit> units)
    {
      // Each unit gets its own single-position group, so a group index equals the unit's order in
      // the sequence.
      var abilityGroups = new List<CombatUnitPower.TargetGroup>();

      foreach (var unit in units)
      {
        var abilityGroup = new CombatUnitPower.TargetGroup();
        abilityGroup.Add(unit.Position);
        abilityGroups.Add(abilityGroup);
      }

      EnableButtonsForPotentialTargets(abilityGroups);
    }

    public void EnableButtonsForAllLivingUnits()
    {
      var abilityGroups = new List<CombatUnitPower.TargetGroup>();
      // Enemies are added before players, so enemy groups get the lower indices. Dead units of
      // either side are skipped.
      var enemyUnits = CombatController.Combat.GetEnemyUnits();

      foreach (var unit in enemyUnits)
      {
        if (unit.State != CombatUnit.UnitState.Dead)
        {
          var abilityGroup = new CombatUnitPower.TargetGroup();
          abilityGroup.Add(unit.Position);
          abilityGroups.Add(abilityGroup);
        }
      }

      var playerUnits = CombatController.Combat.GetPlayerUnits();

      foreach (var unit in playerUnits)
      {
        if (unit.State != CombatUnit.UnitState.Dead)
        {
          var abilityGroup = new CombatUnitPower.TargetGroup();
          abilityGroup.Add(unit.Position);
          abilityGroups.Add(abilityGroup);
        }
      }

      EnableButtonsForPotentialTargets(abilityGroups);
    }

    public void EnableAllButtons(bool doEnable)
    {
      // Buttons are unhighlighted before being disabled, so none is left highlighted. World-space
      // buttons are shown or hidden rather than enabled.
      if (!doEnable)
      {
        buttonGroup.UnhighlightAllButtons(false);
      }

      buttonGroup.EnableAllButtons(doEnable);

      if (!doEnable)
      {
        worldSpaceButtonGroup.UnhighlightAllButtons(false);
      }

      worldSpaceButtonGroup.ShowAllButtons(doEnable);
    }

    public void EnableMouseSelectHighlightedTargetButton(bool doEnable)
    {
      if (doEnable)
      {
        // Enabling resets the remembered group, so a highlight from an earlier targeting pass
        // cannot be selected.
        currentValidTargetHighlightedIndexForMouse = -1;
      }

      worldSpaceMouseSelectActiveTargetButton.SetVisible(doEnable);
    }

    public void UpdateMouseCancelPowerButtons()
    {
      HideAllMouseCancelPowerButtons();

      // Needs an input listener set through SetInputListener. Under other schemes every cancel
      // button stays hidden.
      if (inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
      {
        return;
      }

      var playerUnits = CombatController.Combat.GetPlayerUnits();

      foreach (var unit in playerUnits)
      {
        // Only player units that are executing and have a current power execution get a cancel
        // button on their world-space cell.
        if (unit != null
          && unit.State == CombatUnit.UnitState.Executing
          && unit.CurrentPowerExecution != null)
        {
          worldSpacePositionControllers[(int)unit.Position].ShowCancelPowerButton(true);
        }
      }
    }

    public void HideAllMouseCancelPowerButtons()
    {
      foreach (var controller in worldSpacePositionControllers)
      {
        controller.ShowCancelPowerButton(false);
      }
    }

    public int GetHighlightedPosition()
    {
      // The screen-space group takes priority. The cast expects both groups to hold targeting
      // cells. The method returns -1 when neither group has a highlight.
      if (buttonGroup.HighlightedButton != null)
      {
        return (int)(buttonGroup.HighlightedButton as CombatPositionTargetingCellController).Position;
      }
      else if (worldSpaceButtonGroup.HighlightedButton != null)
      {
        return (int)(worldSpaceButtonGroup.HighlightedButton as CombatPositionTargetingCellController).Position;
      }

      return -1;
    }

    public CombatPositionTargetingCellController GetButtonAtPosition(Position position)
    {
      // A linear search over the screen-space cells by Position, returning null when none matches.
      for (int i = 0, count = positionControllers.Count; i < count; i++)
      {
        if (positionControllers[i].Position == position)
        {
          return positionControllers[i];
        }
      }

      return null;
    }

    /// <summary>
    /// These four navigation methods act only on the world-space group.
    /// </summary>
    public void HighlightNextPosition()
    {
      worldSpaceButtonGroup.HighlightNextButton();
    }

    public void HighlightPreviousPosition()
    {
      worldSpaceButtonGroup.HighlightPreviousButton();
    }

    public void SelectNextPosition()
    {
      worldSpaceButtonGroup.SelectNextButton();
    }

    public void SelectPreviousPosition()
    {
      worldSpaceButtonGroup.SelectPreviousButton();
    }

    public void Highlight(Position position, bool isHighlighted)
    {
      if (validTargets == null)
      {
        return;
      }

      // The first group containing the position wins. Its index is remembered only on highlight,
      // so an unhighlight leaves the last index in place. The position event still fires when the
      // position is in no group.
      for (int i = 0, count = validTargets.Count; i < count; i++)
      {
        if (validTargets[i].Contains(position))
        {
          if (isHighlighted)
          {
            currentValidTargetHighlightedIndexForMouse = i;
          }

          OnTargetHighlighted(i, isHighlighted);
          break;
        }
      }

      OnTargetPositionHighlighted(position, isHighlighted);
    }

    public void Select(Position position, bool isSelected)
    {
      if (validTargets == null)
      {
        return;
      }

      // Uses the same first-match rule as Highlight. The position event fires even when no group
      // matched.
      for (int i = 0, count = validTargets.Count; i < count; i++)
      {
        if (validTargets[i].Contains(position))
        {
          OnTargetSelected(i, isSelected);
          break;
        }
      }

      OnTargetPositionSelected(position, isSelected);
    }

    public void Inspect(Position position)
    {
      // Inspecting an empty position raises nothing.
      var inspectedUnit = CombatController.Combat.GetUnitAtPosition(position);

      if (inspectedUnit != null)
      {
        OnTargetInspected(inspectedUnit);
      }
    }

    public void CancelPower(Position position)
    {
      var unit = CombatController.Combat.GetUnitAtPosition(position);

      if (unit != null)
      {
        OnTargetPowerCancelled(unit);
      }
    }

    public void HighlightUnitButton(CombatUnit combatUnit)
    {
      if (validTargets == null || combatUnit == null)
      {
        return;
      }

      // Navigates the screen-space group to the unit's cell only when the unit's position is in
      // some valid group; otherwise nothing changes.
      for (int i = 0, count = validTargets.Count; i < count; i++)
      {
        if (validTargets[i].Contains(combatUnit.Position))
        {
          var button = positionControllers[(int)combatUnit.Position];
          buttonGroup.NavigateTo(button);
          return;
        }
      }
    }

    private void OnInputSchemeChanged(GameInputScheme inputScheme)
    {
      // Switching to keyboard-mouse shows the world-space root, and any other scheme hides it.
      worldSpaceRoot.SetActive(inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);
    }

    private void WorldSpaceMouseSelectActiveTargetButton_OnSelected(NavigableButton button, bool isSelected)
    {
      if (isSelected)
      {
        // The button is deselected first, then the remembered group is reported. Nothing is
        // reported if no group has been highlighted since the button was enabled.
        button.Select(false);

        if (currentValidTargetHighlightedIndexForMouse >= 0)
        {
          OnTargetSelected(currentValidTargetHighlightedIndexForMouse, isSelected);
        }
      }
    }
  }
}
