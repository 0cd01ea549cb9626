/*
 * Base for the combat action menus. It shows or hides a canvas group with a fade-and-scale tween,
 * and runs the subclass's OnInit lazily before the first Configure or UpdateControllerScheme.
 * Highlight and select calls from its buttons become events that listeners subscribe to. Configure
 * stores the unit, clears highlights, lets the subclass rebuild its cells, and then refreshes the
 * navigable button group so that navigation sees the new buttons.
 */
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.UI;

using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
	public abstract class CombatActionSelector : GameMonoBehaviour
	{
		/// <summary>
		/// Each event starts with an empty handler, so raising it needs no null check even when
		/// nothing has subscribed.
		/// </summary>
		public event Action<CombatUnitPower> OnPowerHighlighted = (a) => { };
		public event Action OnWaitHighlighted = () => { };
		public event Action<CombatUnitPower> OnPowerSelected = (a) => { };
		public event Action OnWaitSelected = () => { };
		public event Action OnShowHideAnimationBegin = () => { };
		public event Action OnShowHideAnimationComplete = () => { };

		[SerializeField] private CanvasGroup canvasGroup;
		[SerializeField] private NavigableButtonGroup buttonGroup;

		protected CombatUnit unit;
		protected ControllerSupport.GameInputScheme inputScheme;
		private bool isInitialized;

		protected abstract void OnInit();
		protected abstract void OnConfigure(CombatUnit unit);
		protected abstract void OnUpdateInputScheme(ControllerSupport.GameInputScheme inputScheme);

		private void Init()
		{
			OnInit();
			isInitialized = true;
		}

		public void SetVisible(bool visible, float time = 0f)
		{
			OnShowHideAnimationBegin();

			// The object is activated even when hiding so the tween can run on it.
			// OnShowHideTweenComplete deactivates it at the end if it is hidden.
			gameObject.SetActive(true);
			// Running tweens are killed without completing, so an earlier show or hide cannot fire
			// its completion after this one.
			canvasGroup.DOKill(false);
			canvasGroup.transform.DOKill(false);

			if (time <= 0f)
			{
				OnShowHideTweenComplete(visible);
				return;
			}

			// Showing starts at 1.15 scale and shrinks to 1. Hiding shrinks from 1 to 0.85 while
			// it fades out.
			Vector3 targetScale = visible ? Vector3.one : Vector3.one * 0.85f;

			canvasGroup.transform.localScale = visible ? (Vector3.one * 1.15f) : Vector3.one;

			canvasGroup.DOFade(visible ? 1f : 0f, time).OnComplete(() => { OnShowHideTweenComplete(visible); });
			canvasGroup.transform.DOScale(targetScale, time);
		}

		public void Configure(CombatUnit unit)
		{
			if (!isInitialized)
			{
				Init();
			}

			this.unit = unit;

			buttonGroup.UnhighlightAllButtons(false);

			OnConfigure(unit);

			// force update
			buttonGroup.RefreshButtonList();
		}

		public void UpdateControllerScheme(ControllerSupport.GameInputScheme inputScheme)
		{
			if (!isInitialized)
			{
				Init();
			}

			this.inputScheme = inputScheme;

			OnUpdateInputScheme(this.inputScheme);
		}

		public bool SelectHighlightedAction()
		{
			return buttonGroup.SelectHighlightedButton();
		}

		public void HighlightAction(CombatUnitPower power)
		{
			OnPowerHighlighted(power);
		}

		public void HighlightWaitAction()
		{
			OnWaitHighlighted();
		}

		public void SelectAction(CombatUnitPower power)
        {
			if (power == null || !power.IsUsable())
            {
				// no power to select
				return;
            }

			OnPowerSelected(power);
        }

		public void SelectWaitAction()
        {
			OnWaitSelected();
        }

		public void UpdateJoystickInput(Vector2 input)
		{
			buttonGroup.NavigateTowards(input);
		}

		private void OnShowHideTweenComplete(bool visible)
		{
			canvasGroup.alpha = visible ? 1f : 0f;
			canvasGroup.interactable = visible;
			canvasGroup.blocksRaycasts = visible;

			canvasGroup.transform.localScale = Vector3.one;

			gameObject.SetActive(visible);

			OnShowHideAnimationComplete();
		}
	}
}
