using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.Graphics;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Places an affection meter on each other unit's actor UI. Every value is measured from
    /// ReferenceUnit to that unit.
    /// </summary>
    public class CamaraderieUnitAffectionMetersController : GameMonoBehaviour
    {

        #region Properties

        public Unit ReferenceUnit { get; private set; }
        public IReadOnlyList<IHand> Hands { get; private set; }

        #endregion

        #region Private Fields

        [SerializeField] private List<Vector3> diningOffsetsByPosition;

        private CamaraderieWorldView worldView;
        private Dictionary<Unit, CamaraderieUnitAffectionMeter> affectionMetersByUnit = new Dictionary<Unit, CamaraderieUnitAffectionMeter>();

        #endregion

        public void SetWorldView(CamaraderieWorldView worldView)
        {
            this.worldView = worldView;
        }

        public void Configure(Unit referenceUnit, IReadOnlyList<IHand> hands, bool isDiningRoom)
        {
            // referenceUnit is the unit that must be PC, hands is list of params.Units

            ReferenceUnit = referenceUnit;
            Hands = hands;

            // The previous configuration's meters are hidden before the map is cleared. After
            // Clear they could no longer be reached to hide.
            ShowAllMeters(false);

            affectionMetersByUnit.Clear();
            // For each main character (actual PC, not mercenary), find their actor UI, and turn on/off the UI pointers
            foreach (IHand hand in hands)
            {
                // The reference unit never gets a meter of its own.
                if (hand.Unit == referenceUnit)
                {
                    continue;
                }

                UnitActorUI actorUI = worldView.GetUnitActorUI(hand.Unit);
                // A unit with no actor UI gets no meter. Later previews and animations then skip
                // it, because they only look up units in affectionMetersByUnit.
                if (actorUI == null)
                {
                    continue;
                }

                // Set the position offset to kind of above their head area. 
                // Only do this if this is the mess hall, I don't like it as much in the break area
                int positionOfHandUnit = Game.PlayerSquad.GetIndexOfUnit(hand.Unit);
                // The offset list is indexed by squad slot. A unit outside the squad (index below
                // zero), a slot beyond the list, or a unit with no neighbour falls back to a zero
                // offset with no pointer. A zero entry in the list also hides the pointer.
                if (isDiningRoom
                 && positionOfHandUnit >= 0
                 && positionOfHandUnit < diningOffsetsByPosition.Count
                 && Game.PlayerSquad.DoesUnitHaveNeighbour(hand.Unit))
                {
                    actorUI.SetRootOffset(diningOffsetsByPosition[positionOfHandUnit]);
                    actorUI.ShowUIToUnitPointer(diningOffsetsByPosition[positionOfHandUnit] != Vector3.zero);
                }
                else
                {
                    actorUI.SetRootOffset(Vector3.zero);
                    actorUI.ShowUIToUnitPointer(false);
                }

                // Display their Affection meter around their feet/on the ground and show the deck of cards it should have
                // it also has its relationship status, like "Close Alliance" or "Strained Relations"
                CamaraderieUnitAffectionMeter meter = actorUI.AffectionMeter;
                meter.Unit = hand.Unit;
                affectionMetersByUnit[hand.Unit] = meter;

                meter.SetVisible(true);
                meter.ShowRelationshipStatus(true);
                meter.ShowDeck(true, hand.Cards);

                meter.ConfigureAchievements(true, Game.GetAffectionAchievementIntervals(referenceUnit, hand.Unit), Game.GetMaximumPossibleAffection(referenceUnit, hand.Unit));
                meter.UpdateView(Game.GetAffection(referenceUnit, hand.Unit), Game.GetMaximumPossibleAffection(referenceUnit, hand.Unit));
            }
        }

        /// <summary>
        /// Called while choosing which card to play; if visible, shows progress animation for all the meters
        /// to animate towards the potential values
        /// </summary>
        public void ShowPreviewOfAffectionChange(bool doShow, ICardResults potentialResults = null, IReadOnlyList<ICardResults> potentialReactions = null)
        {
            // Hide all the previews first, so that the ones below that turned to "hidden" can be hidden.
            foreach (CamaraderieUnitAffectionMeter meter in affectionMetersByUnit.Values)
            {
                // Every preview is reset first. Meters not targeted by the results below then drop
                // back to their plain value.
                meter.EnablePreview(false, 0.0f, 0.0f);
            }

            // If we're previewing potential card results...
            if (doShow)
            {
                // For each piece of results in the card results...
                foreach (ITargetedResult result in potentialResults.Results)
                {
                    // If the result targets a unit other than the ref unit, and the result is an affection change, then...
                    if (result.Target != ReferenceUnit && result.AffectionChange != null && affectionMetersByUnit.ContainsKey(result.Target))
                    {
                        // Show a preview of the end relationship of the results of this result amount applied to the current relationship.
                        CamaraderieUnitAffectionMeter meter = affectionMetersByUnit[result.Target];
                        int currentRelationship = Game.GetAffection(ReferenceUnit, result.Target);
                        // The preview is the stored affection plus this one change, for example 40
                        // + 15 = 55. It is not added to earlier results in the same call. A later
                        // result for the same unit is computed again from 40 and passed on its
                        // own.
                        meter.EnablePreview(true, currentRelationship + result.AffectionChange.Amount, meter.MaxAffection);
                    }
                }

                // For each piece of potential card reactions...
                foreach (ICardResults reactionResult in potentialReactions)
                {
                    // For each result in said card reaction...
                    foreach (ITargetedResult result in reactionResult.Results)
                    {
                        // If the result targets a unit other than the ref unit, and the result is an affection change, then...
                        if (result.Target != ReferenceUnit && result.AffectionChange != null && affectionMetersByUnit.ContainsKey(result.Target))
                        {
                            // Show a preview of the end relationship of the results of this result amount applied to the current relationship.
                            CamaraderieUnitAffectionMeter meter = affectionMetersByUnit[result.Target];
                            int currentRelationship = Game.GetAffection(ReferenceUnit, result.Target);
                            meter.EnablePreview(true, currentRelationship + result.AffectionChange.Amount, meter.MaxAffection);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For a unit with no meter, this yields nothing, so a caller waiting on it continues
        /// immediately.
        /// </summary>
        public System.Collections.IEnumerator AnimateMeterToCurrentValue(Unit unit, float animationTime)
        {
            if (affectionMetersByUnit.ContainsKey(unit))
            {
                yield return affectionMetersByUnit[unit].AnimateProgressToPreviewProgressAmount(animationTime);
            }
        }

        /// <summary>
        /// Only meters registered by the latest Configure are affected.
        /// </summary>
        public void ShowAllMeters(bool doShow)
        {
            foreach (CamaraderieUnitAffectionMeter meter in affectionMetersByUnit.Values)
            {
                meter.SetVisible(doShow);
            }
        }

    }
}
