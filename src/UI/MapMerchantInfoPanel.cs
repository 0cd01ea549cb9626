/*
 * Shows a merchant's name label at a world position on the map and opens that merchant's screen
 * when the player confirms. Configure sets the merchant, free-look flag and position, and
 * initialises lazily on first use. Show subscribes to the map input listener's confirm event and
 * Hide unsubscribes, so the two have to stay paired. Both the controller confirm and selecting the
 * on-screen button go through OnConfirm. OnConfirm does nothing in free-look mode or without a
 * merchant.
 */
using Peltetix.SRRW.Engine;
using UnityEngine;
using TMPro;
using System;

namespace Peltetix.SRRW.UI
{
    public class MapMerchantInfoPanel : BaseMapInfoPanel
    {
        [SerializeField] private RectTransform cachedRectTransform;
        [SerializeField] private TextMeshProUGUI merchantLabelText;
        [SerializeField] private NavigableButton button;

        /// <summary>
        /// Guards Init so the button's OnSelected handler is attached only once, however many times
        /// Configure is called.
        /// </summary>
        private bool isInitialized;
        private Merchant merchant;
        private bool isFreeLookMode;

        public event Action OnShowMerchantScreen = () => { };

        private void Init()
        {
            button.ConfigureInputIcon(MapController.InputListener, "UIConfirm");
            button.OnSelected += Button_OnSelected;
            isInitialized = true;
        }

        public void Configure(Merchant merchant, Vector3 position, bool isFreeLookMode = false)
        {
            if(!isInitialized)
            {
                Init();
            }
            this.merchant = merchant;
            this.isFreeLookMode = isFreeLookMode;
            cachedRectTransform.position = position;
            // Refresh reads merchant.Name, so Configure needs a non-null merchant.
            Refresh();
        }

        public void Refresh()
        {
            merchantLabelText.text = merchant.Name;

            button.SetEnabled(!isFreeLookMode);
            // Confirm is bound to a controller or keyboard input, so the prompt button is shown
            // for every input scheme except keyboard and mouse.
            button.SetVisible(MapController.InputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
        }

        protected override void ShowInternal()
        {
            // Subscribing here without unsubscribing first means a second Show before Hide would
            // add OnConfirm twice, and one confirm would then open the merchant screen twice.
            MapController.InputListener.OnConfirm += OnConfirm;
            gameObject.SetActive(true);
        }

        protected override void HideInternal()
        {
            if(MapController != null && MapController.InputListener != null)
            {
                MapController.InputListener.OnConfirm -= OnConfirm;
            }
            // Unsubscribing runs even for a destroyed panel, and only the SetActive call is
            // skipped, so the listener is not left holding this panel's handler.
            if(isDestroyed)
            {
                return;
            }
            gameObject.SetActive(false);
        }

        private void Button_OnSelected(NavigableButton button, bool isSelected)
        {
            if(isSelected)
            {
                OnConfirm();
                // Deselecting right away returns the button to its unselected state, so the next
                // click raises OnSelected with true again.
                button.Select(false);
            }
        }

        private void OnConfirm()
        {
            if(isFreeLookMode || merchant == null)
            {
                return;
            }
            // The merchant is handed over before the event fires, so handlers that open the
            // merchant screen find it already set.
            GameMenuController.SetMerchant(merchant);
            OnShowMerchantScreen();
        }
    }
}
