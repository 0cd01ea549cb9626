/*
 * A targeting button for one combat position. It forwards select, highlight and alternate-select
 * to its CombatPositionTargetingController, keyed by its Position. An optional cancel-power button
 * appears only while this cell is highlighted and flagged to show it. A pointer press on the cell
 * starts that button's 0.5 s fill-to-select, and a release stops it. When the button becomes
 * selected, the controller is asked to cancel the power at this position.
 */
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW.UI
{
  public class CombatPositionTargetingCellController : NavigableButton, IPointerDownHandler, IPointerUpHandler
  {
    public Position Position { get; private set; }
    public bool ShouldShowCancelPowerButton { get; private set; }

    [Header("Mouse")]
    [SerializeField] private NavigableButton cancelPowerButton = null;

    private CombatPositionTargetingController controller = null;

    protected override void Init()
    {
      // Every cancel-button path checks for null, so cells without one behave as plain targeting
      // buttons.
      if (cancelPowerButton != null)
      {
        cancelPowerButton.SetVisible(false);
        // The cancel must be held for 0.5 s before it selects.
        cancelPowerButton.FillToSelectTime = 0.5f;
        cancelPowerButton.OnSelected += CancelPowerButton_OnSelected;
      }

      base.Init();
    }

    public void Configure(CombatPositionTargetingController controller, Position position)
    {
      if (!isInitialized)
      {
        Init();
      }

      this.controller = controller;
      Position = position;
    }

    public void ShowCancelPowerButton(bool doShow)
    {
      if (!isInitialized)
      {
        Init();
      }

      ShouldShowCancelPowerButton = doShow;
      UpdateCancelPowerButtonState();
    }

    public override void Select(bool doSelect)
    {
      base.Select(doSelect);

      // Only a selection, not a deselection, is forwarded, and only once the cell is selectable
      // and configured with a controller. The base class handles the button's own state first.
      if (doSelect
        && IsSelectable
        && controller != null)
      {
        controller.Select(Position, doSelect);
      }
    }

    public override void Highlight(bool doHighlight)
    {
      base.Highlight(doHighlight);

      // Both highlight and unhighlight are forwarded. The cancel button is refreshed on every
      // change because its visibility depends on IsHighlighted.
      if (IsHighlightable && controller != null)
      {
        controller.Highlight(Position, doHighlight);
      }

      UpdateCancelPowerButtonState();
    }

    public override void AlternateSelect()
    {
      base.AlternateSelect();

      if(controller != null)
      {
        controller.Inspect(Position);
      }
    }

    private void UpdateCancelPowerButtonState()
    {
      if (cancelPowerButton != null)
      {
        // The fill is stopped before visibility changes, so a fill in progress does not carry over
        // into the new state.
        cancelPowerButton.StopFillToSelect();
        cancelPowerButton.SetVisible(IsHighlighted && ShouldShowCancelPowerButton);
        // The cancel button is highlighted whenever it is visible.
        cancelPowerButton.Highlight(cancelPowerButton.IsVisible);
      }
    }

    private void CancelPowerButton_OnSelected(NavigableButton button, bool isSelected)
    {
      if (isSelected)
      {
        if (controller != null)
        {
          controller.CancelPower(Position);
        }

        // After the cancel is forwarded, the button is put back to unselected.
        button.Select(false);
      }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
      // A press starts the fill only while the cancel button is visible.
      if (cancelPowerButton != null && cancelPowerButton.IsVisible)
      {
        cancelPowerButton.StartFillToSelect();
      }
    }
    
    public void OnPointerUp(PointerEventData eventData)
    {
      // A release always stops the fill, even if no fill was started.
      if (cancelPowerButton != null)
      {
        cancelPowerButton.StopFillToSelect();
      }
    }
  }
}
