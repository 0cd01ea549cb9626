/*
 * Holds the filter mode and optional equipment slot of one tab in the armory filter bar, and shows
 * slot artwork only for tabs that filter by slot.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
    public class ArmoryPanelFilterTab : NavigableButton
    {
        /// <summary>
        /// Assigned only through SetEquipmentSlot, so it stays null for tabs that never receive a
        /// slot.
        /// </summary>
        public EquipmentSlotData EquipmentSlotData { get; private set; }
        public FilterMode CurrentFilterMode { get; private set; }


        #region Properties (view)
        [Header("Filter Tab")]
        [SerializeField] private Image mainImage;
        [SerializeField] private Image highlightedImage;
        #endregion

        public void SetEquipmentSlot(EquipmentSlotData slotData)
        {
            if (!isInitialized) Init();
            EquipmentSlotData = slotData;
        }

        public void SetFilterMode(FilterMode mode)
        {
            if (!isInitialized) Init();
            CurrentFilterMode = mode;
        }

        /// <summary>
        /// Callers set the mode and slot before calling this; changing them later does not refresh
        /// the images until this method is called again.
        /// </summary>
        public void UpdateView()
        {
            if (!isInitialized) Init();
            UpdateImages();
        }

        #region Helpers
        void UpdateImages()
        {
            // Both conditions are required, so a slot-mode tab with a null slot has its images
            // hidden like the fixed tabs.
            if (CurrentFilterMode == FilterMode.EquipmentSlot && 
                EquipmentSlotData != null)
            {
                // The images are optional, so a tab prefab without them still works.
                if (mainImage != null)
                {
                    mainImage.sprite = UIAtlasController.GetEquipmentSlotSprite(EquipmentSlotData.sprite);
                    mainImage.enabled = true;
                }

                if (highlightedImage != null)
                {
                    // The highlight sprite is looked up from the same slot sprite name as the main
                    // image.
                    highlightedImage.sprite = UIAtlasController.GetEquipmentSlotHighlightSprite(EquipmentSlotData.sprite);
                    highlightedImage.enabled = true;
                }
            }
            else
            {
                // Disabling the images rather than clearing their sprites leaves any prefab
                // artwork in place for the fixed tabs.
                if (mainImage != null)
                {
                    mainImage.enabled = false;
                }

                if (highlightedImage != null)
                {
                    highlightedImage.enabled = false;
                }
            }
        }
        #endregion

        #region Data Types
        public enum FilterMode
        {
            All,
            PromotionsOnly,
            DemotionsOnly,
            EquipmentSlot,
            PurchasedOnly
        }
        #endregion
    }
}
