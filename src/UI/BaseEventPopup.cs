/*
 * Base for event popups built around one NavigableButtonGroup. Show and Hide initialise it lazily,
 * and navigation, confirm and back are forwarded to the group. Highlight changes in the group and
 * the end of the open and close animations are re-raised as events. Subclasses supply UpdateView
 * and may override the input handlers.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public abstract class BaseEventPopup : AnimatingPanel
    {
        [Header("Event Popup")]
        [SerializeField] protected NavigableButtonGroup navigableButtonGroup = null;

        /// <summary>
        /// Every event starts with an empty handler, so it can be invoked without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action OnOpenAnimationComplete = () => { };
        public event Action OnCloseAnimationComplete = () => { };
        public event Action<NavigableButton> OnEventOptionHighlighted = a => { };

        public abstract void UpdateView(Engine.EventStage eventStage);

        protected override void Init()
        {
            this.navigableButtonGroup.OnHighlightedButtonChanged += OnHighlightedButtonChanged;
            base.Init();
        }

        public void Show()
        {
            // Init runs only while isInitialized is false, so a popup that is shown before any
            // other setup still subscribes to its button group.
            if (!isInitialized)
            {
                Init();
            }

            SetVisible(true);
        }

        public void Hide()
        {
            if (!isInitialized)
            {
                Init();
            }

            SetVisible(false);
        }

        public virtual void HighlightDefaultButton()
        {
            this.navigableButtonGroup.NavigateToDefaultButton();
        }

        public virtual void UnhighlightAllButtons()
        {
            this.navigableButtonGroup.UnhighlightAllButtons(false);
        }

        public virtual void NavigateButtons(Vector2 direction)
        {
            this.navigableButtonGroup.NavigateTowards(direction);
        }

        public virtual void SelectHighlightedButton()
        {
            this.navigableButtonGroup.SelectHighlightedButton();
        }

        public virtual void NavigateToDefaultButton()
        {
            this.navigableButtonGroup.NavigateToDefaultButton();
        }

        /// <summary>
        /// By default, confirm and back both select the highlighted button; subclasses override
        /// these to behave differently.
        /// </summary>
        public virtual void OnConfirm()
        {
            this.SelectHighlightedButton();
        }

        public virtual void OnBack()
        {
            this.SelectHighlightedButton();
        }

        /// <summary>
        /// Empty by default, for subclasses whose icons depend on the input scheme.
        /// </summary>
        public virtual void OnInputSchemeChanged(ControllerSupport.GameInputScheme scheme)
        {

        }

        private void OnHighlightedButtonChanged(NavigableButtonGroup buttonGroup, NavigableButton oldHighlight, NavigableButton newHighlight)
        {
            // When a change leaves nothing highlighted, the new highlight is null and no event is
            // raised.
            if (newHighlight != null)
            {
                OnEventOptionHighlighted(newHighlight);
            }
        }

        /// <summary>
        /// These overrides turn the panel's show-end and hide-end hooks into the public open and
        /// close completion events.
        /// </summary>
        protected override void OnShowEnd()
        {
            OnOpenAnimationComplete();
        }

        protected override void OnHideEnd()
        {
            OnCloseAnimationComplete();
        }
    }
}
