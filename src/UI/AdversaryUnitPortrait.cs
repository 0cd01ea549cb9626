/*
 * Shows an adversary's portrait with one tier frame picked from its hierarchy stage, and that
 * frame shows the adversary's level. The three SetPortrait overloads take a live adversary with
 * its squad, a stored results record, or a plain unit. Each one initializes on first use and hands
 * the picture to unitPortrait. It then hides every tier frame and shows only the frame that
 * GetFrameForHierarchyStage returns. The first two overloads return early on null input, and the
 * plain unit overload always uses stage 0.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class AdversaryUnitPortrait : AnimatingPanel
    {
        [Header("Adversary Unit Portrait")]
        [SerializeField]
        private UnitPortrait unitPortrait;
        [SerializeField]
        private List<AdversaryUnitPortraitFrame> tierFrames;

        /// <summary>
        /// Starts with every tier frame hidden, so none shows until a SetPortrait call chooses one.
        /// </summary>
        protected override void Init()
        {
            foreach (var frame in tierFrames)
            {
                frame.SetVisible(false);
            }
            base.Init();
        }

        public void SetPortrait(Engine.Adversary.IAdversary adversary, Squad adversarySquad)
        {
            if (!isInitialized)
            {
                Init();
            }
            // A null adversary returns after initialization, leaving the portrait and frames from
            // the previous call in place.
            if (adversary == null)
                return;

            unitPortrait.SetPortrait(adversary, adversarySquad);
            // Clearing every frame first means at most one frame is visible when moving from one
            // adversary's stage to another's.
            foreach (var frame in tierFrames)
            {
                frame.SetVisible(false);
            }
            AdversaryUnitPortraitFrame frameForStage = GetFrameForHierarchyStage(adversary.HierarchyStage);
            if (frameForStage != null)
            {
                // The level is 0 when the squad or its adversary unit is missing.
                frameForStage.SetLevel(adversarySquad != null
                    && adversarySquad.AdversaryUnit != null
                     ? adversarySquad.AdversaryUnit.CurrentLevel : 0);
                frameForStage.SetVisible(true);
            }
        }

        public void SetPortrait(GameResults.AdversaryInfo adversaryInfo)
        {
            if (!isInitialized)
            {
                Init();
            }
            if (adversaryInfo == null)
                return;

            unitPortrait.SetPortrait(adversaryInfo);
            foreach (var frame in tierFrames)
            {
                frame.SetVisible(false);
            }
            AdversaryUnitPortraitFrame frameForStat = GetFrameForHierarchyStage(adversaryInfo.hierarchyStage);
            if (frameForStat != null)
            {
                frameForStat.SetLevel(adversaryInfo.level);
                frameForStat.SetVisible(true);
            }
        }

        public void SetPortrait(Unit unit)
        {
            if (!isInitialized)
            {
                Init();
            }
            unitPortrait.SetPortrait(unit, null);
            foreach (var frame in tierFrames)
            {
                frame.SetVisible(false);
            }
            // Stage 0 maps to the fourth frame (index 3), the same frame used for stages 7 and 8.
            AdversaryUnitPortraitFrame frameForStat = GetFrameForHierarchyStage(0);
            if (frameForStat != null)
            {
                frameForStat.SetLevel(unit.CurrentLevel);
                frameForStat.SetVisible(true);
            }
        }

        /// <summary>
        /// Maps stages in pairs onto the list: 1–2 to index 0, 3–4 to 1, 5–6 to 2, and 0, 7 and 8
        /// to 3. Any other stage, such as 9 or -1, falls back to index 0. If the list is too short
        /// for the chosen index the result is null, so with two frames stage 5 shows no frame at
        /// all.
        /// </summary>
        private AdversaryUnitPortraitFrame GetFrameForHierarchyStage(int stage)
        {
            switch (stage)
            {
                case 1:
                case 2:
                    if (tierFrames.Count > 0)
                    {
                        return tierFrames[0];
                    }
                    break;
                case 3:
                case 4:
                    if (tierFrames.Count > 1)
                    {
                        return tierFrames[1];
                    }
                    break;
                case 5:
                case 6:
                    if (tierFrames.Count > 2)
                    {
                        return tierFrames[2];
                    }
                    break;
                case 0:
                case 7:
                case 8:
                    if (tierFrames.Count > 3)
                    {
                        return tierFrames[3];
                    }
                    break;
                default:
                    if (tierFrames.Count > 0)
                    {
                        return tierFrames[0];
                    }
                    break;
            }
            return null;
        }
    }
}
