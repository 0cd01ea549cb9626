/*
 * Single row of the camaraderie list, showing a unit's map-idle actor and an affection meter. Init
 * sets the meter to show the relationship status without a deck or progress text. The setters pass
 * the intervals and the progress straight to the meter, running Init first if needed.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class UnitCamaraderieListCell : AnimatingPanel
    {
        #region PROPERTIES
        public Peltetix.SRRW.Engine.Unit Unit { get; private set; }
        #endregion


        #region FIELDS
        [Header("Camaraderie List Cell")]
        [SerializeField] private UnitActorUI unitActorUI;
        [SerializeField] private CamaraderieUnitAffectionMeter affectionMeter;
        #endregion


        #region ABSTRACT && OVERRIDES
        protected override void Init()
        {
            affectionMeter.ShowDeck(false, null);
            affectionMeter.ShowProgressText(UnitStatsList.TextMode.HideAll);
            affectionMeter.ShowRelationshipStatus(true);

            base.Init();
        }
        #endregion


        #region API
        public void SetUnit(Peltetix.SRRW.Engine.Unit unit)
        {
            if(!isInitialized) Init();

            Unit = unit;

            // The actor is reloaded only for a non-null unit; passing null keeps the previous
            // actor on screen.
            if(unitActorUI != null && Unit != null)
            {
                unitActorUI.LoadUnitAsset(Unit, UnitActorUI.TargetAnimation.MapIdle, Peltetix.SRRW.Data.UnitAssetLoader.SubAsset.Map);
            }
        }

        public void SetCamaraderieAffectionIntervals(float[] intervals, float maxAffectionAmount)
        {
            if(!isInitialized) Init();

            affectionMeter.ConfigureAchievements(false, intervals, maxAffectionAmount);
        }

        public void SetCamaraderieProgress(float currentAmount, float maxAmount)
        {
            if(!isInitialized) Init();

            affectionMeter.UpdateView(currentAmount, maxAmount);
        }
        #endregion
    }
}
