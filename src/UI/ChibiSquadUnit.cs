/*
 * One navigable button that shows a unit's map sprite and level, plus indicators for being active,
 * potentially active and able to equip. It can be set from a live unit, which also shows the
 * level, or from class data alone, which leaves Unit null and hides the level. The sprite is shown
 * only once the actor reports that its data loaded. Setting either source resets the cell to idle,
 * without the activated indicator, greyed and disabled, so callers must mark it potentially active
 * to make it usable again.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class ChibiSquadUnit : NavigableButton
    {
        /// <summary>
        /// Comes from the unit when one is set, or is given directly by SetUnitClassData.
        /// </summary>
        public UnitClassData UnitClassData { get; private set; }
        /// <summary>
        /// Null when the cell was set from class data alone.
        /// </summary>
        public Unit Unit { get; private set; }

        [Header("Chibi Unit")]
        [SerializeField]
        private UnitActorUI unitActorUI;
        [SerializeField]
        private AnimatingPanel canEquipIndicator;
        [SerializeField]
        private AnimatingPanel activatedIndicator;
        [SerializeField]
        private Color inactiveColour = Color.grey;
        [SerializeField]
        private TextMeshProUGUI unitLevelText;

        protected override void Init()
        {
            // The equip indicator starts hidden immediately; the activated indicator is left as it
            // is.
            canEquipIndicator.SetVisible(false, 0f);
            // Keeps the sprite hidden until loading succeeds, so a failed load shows nothing.
            unitActorUI.OnDataLoaded += UnitActorUI_OnDataLoaded;
            base.Init();
        }

        public void SetUnit(Unit unit)
        {
            if (!isInitialized)
            {
                Init();
            }

            Unit = unit;
            // A null unit gives null class data, and the method stops after resetting the colour,
            // leaving the previous sprite and level text in place.
            UnitClassData = unit?.UnitClassData;
            unitActorUI.SetColour(Color.white);

            if (UnitClassData == null)
            {
                return;
            }

            unitActorUI.LoadUnitAsset(Unit, UnitActorUI.TargetAnimation.MapIdle, UnitAssetLoader.SubAsset.Map);
            // These two calls leave the cell idle, greyed and disabled until a caller marks it
            // potentially active.
            ShowAsActiveUnit(false);
            ShowAsPotentialActiveUnit(false);

            // The UI string is a format with the level as argument {0}.
            unitLevelText.text = string.Format(Game.GetUIString("unitLevelShortForm"), Unit.CurrentLevel);
            unitLevelText.gameObject.SetActive(true);
        }

        public void SetUnitClassData(UnitClassData unitClassData)
        {
            if (!isInitialized)
            {
                Init();
            }

            Unit = null;
            UnitClassData = unitClassData;
            unitActorUI.SetColour(Color.white);

            if (UnitClassData == null)
            {
                return;
            }

            unitActorUI.LoadUnitAsset(UnitClassData.sprite, UnitActorUI.TargetAnimation.MapIdle, UnitAssetLoader.SubAsset.Map);
            ShowAsActiveUnit(false);
            ShowAsPotentialActiveUnit(false);
            // No unit means no level, so the text is hidden.
            unitLevelText.gameObject.SetActive(false);
        }

        public void ShowAsActiveUnit(bool isActive)
        {
            // Active units play the travel animation; inactive ones go back to idle.
            unitActorUI.PlayAnimation(isActive ? UnitActorUI.TargetAnimation.MapTravel : UnitActorUI.TargetAnimation.MapIdle);
            activatedIndicator.SetVisible(isActive);
        }

        public void ShowAsPotentialActiveUnit(bool isPotentiallyActive) {
            unitActorUI.SetColour(isPotentiallyActive ? Color.white : inactiveColour);
            // This both greys the sprite and blocks the button from being used.
            SetEnabled(isPotentiallyActive);
        }

        public void ShowCanEquipIndicator(bool doShow) {
            canEquipIndicator.SetVisible(doShow);
        }

        private void UnitActorUI_OnDataLoaded(bool isLoaded)
        {
            unitActorUI.SetVisible(isLoaded);
        }
    }
}
