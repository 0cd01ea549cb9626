/*
 * Shows progress toward the next rebel influence tier and the rewards that tier grants, and
 * animates the bar across tier boundaries. A caller sets the unlock data and the acquired points,
 * then calls UpdateView, which picks the normal layout or, when the data is null, the max-tier
 * layout. AnimateBarToTarget is a coroutine that moves the bar toward
 * Game.TotalAcquiredMetaPoints. At each tier-up it swaps in the next tier's data, raises
 * OnTierComplete with the finished tier, and waits until ResumeAnimateBarToTarget is called. The
 * reward cell classes fill the rows of the reward list from separate pools.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Peltetix.SRRW.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace Peltetix.SRRW.UI
{
    public class RebelInfluencePanel : AnimatingPanel
    {
        #region Public Properties

        /// <summary>
        /// The <see cref="MetaProgressionUnlockData"/> currently being referenced.
        ///
        /// Can be null when <see cref="IsMaxTier"/> is true.
        /// </summary>
        public MetaProgressionUnlockData MetaProgressionUnlockData
        {
            get;
            private set;
        }

        /// <summary>
        /// The current tier number for <see cref="MetaProgressionUnlockData"/>.
        /// </summary>
        public int TierNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Whether the current tier is the max tier for the game. If this is true
        /// <see cref="MetaProgressionUnlockData"/> will always be null.
        /// </summary>
        public bool IsMaxTier
        {
            get;
            private set;
        }

        /// <summary>
        /// Absolute point total the view is drawn at. The bar and counter show it relative to the
        /// current tier's minimum, and AnimateBarToTarget advances it one tier at a time.
        /// </summary>
        public int CurrentAcquiredPoints
        {
            get;
            private set;
        }

        /// <summary>
        /// Set by AnimateBarToTarget after each tier-up and cleared only by
        /// ResumeAnimateBarToTarget; while it is true the coroutine waits.
        /// </summary>
        public bool IsAnimationPaused
        {
            get;
            private set;
        }

        #endregion

        #region Inspector Variables

        [Header("Rebel Influence Panel")]

        [SerializeField]
        private TextMeshProUGUI tierNumberText;

        [SerializeField]
        private GameObject prestigeAmountRoot;

        [SerializeField]
        private TextMeshProUGUI currentPrestigeText;

        [SerializeField]
        private TextMeshProUGUI targetPrestigeText;

        [SerializeField]
        private Slider slider;

        [SerializeField]
        private TextMeshProUGUI tierRewardsTitleText;

        [SerializeField]
        private TextMeshProUGUI tierDescriptionText;

        [SerializeField]
        private GameObject rewardRoot;

        /// <summary>
        /// Shared by planet, mission and squad perk rewards, which all use the plain text cell. The
        /// other three pools each hold one specialised cell type.
        /// </summary>
        [SerializeField]
        private ObjectPool rewardCellPool;

        [SerializeField]
        private ObjectPool rewardEquipmentCellPool;

        [SerializeField]
        private ObjectPool rewardUnitCellPool;

        [SerializeField]
        private ObjectPool rewardHeroPerkCellPool;

        /// <summary>
        /// The items in disableOnMaxItems are shown in the normal layout and hidden at max tier.
        /// </summary>
        [Space(8)]

        [SerializeField]
        private List<GameObject> disableOnMaxItems;

        /// <summary>
        /// Hidden in the normal layout and shown at max tier, the reverse of disableOnMaxItems.
        /// </summary>
        [SerializeField]
        private List<GameObject> enableOnMaxItems;

        /// <summary>
        /// tierUpAnimation is activated during each tier-up in AnimateBarToTarget for about one
        /// second, then deactivated.
        /// </summary>
        [Space(8)]

        [SerializeField]
        private GameObject tierUpAnimation;

        /// <summary>
        /// Played while each bar segment tweens, and stopped once the slider tween completes.
        /// </summary>
        [SerializeField]
        private AudioClip barAnimatingAudio;

        #endregion

        #region Initialization

        protected override void Init()
        {
            base.Init();
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Only stores the data; nothing is redrawn until UpdateView is called. Passing null makes
        /// the next UpdateView show the max-tier layout.
        /// </summary>
        public void SetMetaProgressionUnlockData(MetaProgressionUnlockData metaProgressionUnlockData)
        {
            if (!isInitialized)
            {
                Init();
            }

            MetaProgressionUnlockData = metaProgressionUnlockData;
        }

        /// <summary>
        /// Stores the absolute point total. Call it before UpdateView or AnimateBarToTarget, since
        /// both read it as the starting position.
        /// </summary>
        public void SetCurrentAcquiredPoints(int points)
        {
            if (!isInitialized)
            {
                Init();
            }

            CurrentAcquiredPoints = points;
        }

        /// <summary>
        /// Update's the Views state to showcase the <see cref="MetaProgressionUnlockData"/>.
        /// </summary>
        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            // A null unlock data is the only max-tier signal, so the flag is recomputed on every
            // call from whatever SetMetaProgressionUnlockData last stored.
            IsMaxTier = (MetaProgressionUnlockData == null);

            if (IsMaxTier)
            {
                UpdateForMax();
                return;
            }

            UpdateForNormal();
        }

        /// <summary>
        /// Releases the wait at the end of each tier-up in AnimateBarToTarget; without this call
        /// the coroutine stays suspended.
        /// </summary>
        public void ResumeAnimateBarToTarget()
        {
            if (!isInitialized)
            {
                Init();
            }

            IsAnimationPaused = false;
        }

        #endregion
        #region Sequences

        /// <summary>
        /// Runs one pass per tier until the points catch up with the total or no next tier exists.
        /// Example: with tier min 50, required 100, current 60 and total 130, the counter tweens 10
        /// to 50, the bar goes to 1, and the panel moves to the next tier with points 100 and
        /// pauses. If that tier has min 100 and required 200, the counter tweens 0 to 30, the bar
        /// goes to 0.3 and points become 130, ending the loop.
        /// </summary>
        public IEnumerator AnimateBarToTarget()
        {
            // Read once, so points gained while the coroutine runs are not picked up by this run.
            int actualTotalMetaPoints = Game.TotalAcquiredMetaPoints;

            while (CurrentAcquiredPoints < actualTotalMetaPoints &&
                MetaProgressionUnlockData != null)
            {
                int currentTierMax = MetaProgressionUnlockData.requiredPoints;
                int currentTierMin = Game.GetMetaProgressionMinPointValue(MetaProgressionUnlockData);

                // True when the total reaches or passes this tier's requirement, so this segment
                // fills the bar to the end instead of stopping partway.
                bool willTierUp = (actualTotalMetaPoints >= currentTierMax);

                string audioID = AudioController.Play(barAnimatingAudio,
                    1f, true, AudioController.MixerGroup.UI);

                // The counter tween runs alongside the slider tween with the same one second
                // duration; only the slider tween is waited on.
                DOTween.To(() => CurrentAcquiredPoints - currentTierMin,
                    (x) => currentPrestigeText.text = Tools.GetPooledStringFromInt(x),
                    willTierUp ? currentTierMax - currentTierMin : actualTotalMetaPoints - currentTierMin, 1);

                // The bar target is 1 on a tier-up, otherwise the fraction of the tier covered by
                // the total, e.g. (130 - 100) / (200 - 100) = 0.3.
                yield return slider.DOValue(willTierUp ? 1 : ((float)actualTotalMetaPoints - currentTierMin) / (currentTierMax - currentTierMin), 1).WaitForCompletion();

                AudioController.Stop(audioID, 0.1f);

                if (willTierUp)
                {
                    // Kept so OnTierComplete reports the tier just finished, after the property
                    // has moved on to the next one.
                    MetaProgressionUnlockData lastAnimationTierUpData = MetaProgressionUnlockData;

                    tierUpAnimation.SetActive(true);

                    // One frame passes with the tier-up object active before the view switches to
                    // the next tier.
                    yield return null;

                    // The next tier is looked up from the finished tier's requirement. If it comes
                    // back null, UpdateView shows the max-tier layout and the while condition ends
                    // the loop.
                    SetMetaProgressionUnlockData(Game.GetMetaProgressionTarget(currentTierMax));

                    // Points are set to the tier boundary rather than the total, so the next pass
                    // starts from the new tier's beginning.
                    CurrentAcquiredPoints = currentTierMax;
                    UpdateView();

                    yield return Tools.GetPooledWaitForSeconds(1);

                    tierUpAnimation.SetActive(false);

                    OnTierComplete(lastAnimationTierUpData);

                    IsAnimationPaused = true;

                    // Blocks until ResumeAnimateBarToTarget clears the flag, so the next tier's
                    // segment does not start until the caller resumes.
                    yield return new WaitWhile(() => IsAnimationPaused);
                }
                else
                {
                    // Last partial segment: points now equal the total, which ends the loop.
                    CurrentAcquiredPoints = actualTotalMetaPoints;
                }
            }

            yield return null;
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Redraws a non-max tier: tier number, points within the tier, the bar and the reward
        /// list. Returns early on null data, which UpdateView already routes to UpdateForMax.
        /// </summary>
        private void UpdateForNormal()
        {
            if (MetaProgressionUnlockData == null)
            {
                return;
            }

            TierNumber = Game.GetMetaProgressionTierNumber(MetaProgressionUnlockData);

            foreach (GameObject toDisable in disableOnMaxItems)
            {
                toDisable.SetActive(true);
            }

            foreach (GameObject toEnable in enableOnMaxItems)
            {
                toEnable.SetActive(false);
            }

            prestigeAmountRoot.SetActive(true);

            int minimum = Game.GetMetaProgressionMinPointValue(MetaProgressionUnlockData);
            // The requirement is clamped to at least 1.
            int maximum = Mathf.Max(MetaProgressionUnlockData.requiredPoints, 1);

            tierNumberText.text = Tools.GetPooledStringFromInt(TierNumber);
            currentPrestigeText.text = Tools.GetPooledStringFromInt(CurrentAcquiredPoints - minimum);
            targetPrestigeText.text = Tools.GetPooledStringFromInt(maximum - minimum);
            // Bar and counters are relative to the tier. With minimum 50, maximum 100 and 60
            // points, the counter reads 10 of 50 and the bar sits at 0.2.
            slider.value = (float)(CurrentAcquiredPoints - minimum) / (maximum - minimum);

            // The localised title is a format string that receives the tier number as its
            // argument.
            tierRewardsTitleText.text = string.Format(Game.GetUIString("rebelInfluencePanelTierRewardsTitle"), TierNumber);
            tierDescriptionText.text = Game.GetMetaUnlockString(MetaProgressionUnlockData.description);

            // Every pool is cleared before any cell is obtained, so the list shows only the
            // current tier's rewards.
            rewardCellPool.Clear<RebelInfluencePanelRewardCell>();
            rewardEquipmentCellPool.Clear<RebelInfluencePanelEquipmentRewardCell>();
            rewardUnitCellPool.Clear<RebelInfluencePanelUnitRewardCell>();
            rewardHeroPerkCellPool.Clear<RebelInfluencePanelHeroPerkRewardCell>();

            // Tracks whether any reward cell was obtained; the reward section is hidden when none
            // were.
            bool hasRewards = false;

            // Planets, missions and squad perks all render as plain text cells with no sprite. IDs
            // whose data lookup returns null are skipped.
            foreach (string unlockPlanet in MetaProgressionUnlockData.unlockPlanets)
            {
                PlanetData planetData = Game.GetPlanetData(unlockPlanet);

                if (planetData != null)
                {
                    RebelInfluencePanelRewardCell rewardCell = rewardCellPool.Obtain<RebelInfluencePanelRewardCell>();

                    rewardCell.SetSprite(null);
                    rewardCell.SetText(Game.GetUIString("rebelInfluencePanelPlanetRewardType"), Game.GetMissionString(planetData.name));
                    rewardCell.SetVisible(true);

                    hasRewards = true;
                }
            }

            foreach (string unlockMission in MetaProgressionUnlockData.unlockMissions)
            {
                MissionData missionData = Game.GetMissionData(unlockMission);

                if (missionData != null)
                {
                    RebelInfluencePanelRewardCell rewardCell = rewardCellPool.Obtain<RebelInfluencePanelRewardCell>();

                    rewardCell.SetSprite(null);
                    rewardCell.SetText(Game.GetUIString("rebelInfluencePanelMissionRewardType"), Game.GetMissionString(missionData.name));
                    rewardCell.SetVisible(true);

                    hasRewards = true;
                }
            }

            foreach (string squadPerk in MetaProgressionUnlockData.unlockSquadPerks)
            {
                SquadPerkData squadPerkData = Game.GetSquadPerkData(squadPerk);

                if (squadPerkData != null)
                {
                    RebelInfluencePanelRewardCell rewardCell = rewardCellPool.Obtain<RebelInfluencePanelRewardCell>();

                    rewardCell.SetSprite(null);
                    rewardCell.SetText(Game.GetUIString("rebelInfluencePanelRewardTypeSquadPerk"), Game.GetSquadPerkString(squadPerkData.name));
                    rewardCell.SetVisible(true);

                    hasRewards = true;
                }
            }

            foreach (string heroPerk in MetaProgressionUnlockData.unlockHeroPerks)
            {
                HeroPerkData heroPerkData = Game.GetHeroPerkData(heroPerk);

                if (heroPerkData != null)
                {
                    RebelInfluencePanelHeroPerkRewardCell heroPerkCell = rewardHeroPerkCellPool.Obtain<RebelInfluencePanelHeroPerkRewardCell>();

                    heroPerkCell.SetHeroPerk(heroPerkData);
                    heroPerkCell.UpdateView();

                    hasRewards = true;
                }
            }

            // Only the first equipment entry gets a cell, however many the tier lists.
            if (MetaProgressionUnlockData.unlockEquipment.Length > 0)
            {
                RebelInfluencePanelEquipmentRewardCell equipmentCell = rewardEquipmentCellPool.Obtain<RebelInfluencePanelEquipmentRewardCell>();

                equipmentCell.SetEquipment(MetaProgressionUnlockData.unlockEquipment[0]);
                equipmentCell.UpdateView();

                hasRewards = true;
            }

            // Unit IDs get a cell without a data lookup here; the cell itself resolves the ID when
            // it updates.
            foreach (string unitID in MetaProgressionUnlockData.unlockUnits)
            {
                RebelInfluencePanelUnitRewardCell unitCell = rewardUnitCellPool.Obtain<RebelInfluencePanelUnitRewardCell>();

                unitCell.SetUnit(unitID);
                unitCell.UpdateView();

                hasRewards = true;
            }

            // Purchased unlocks contribute only their units, each shown as a unit cell. Unknown
            // IDs and unlocks with no units add nothing.
            foreach (string unlockPurchasedUnlocks in MetaProgressionUnlockData.unlockMetaPurchasedUnlocks)
            {
                MetaPurchasedUnlockData metaPurchasedData = Game.GetMetaPurchasedUnlock(unlockPurchasedUnlocks);

                if (metaPurchasedData != null && metaPurchasedData.unlockUnits.Length > 0)
                {
                    foreach (string item in metaPurchasedData.unlockUnits)
                    {
                        RebelInfluencePanelUnitRewardCell unitCell = rewardUnitCellPool.Obtain<RebelInfluencePanelUnitRewardCell>();

                        unitCell.SetUnit(item);
                        unitCell.UpdateView();

                        hasRewards = true;
                    }
                }
            }

            rewardRoot.SetActive(hasRewards);
        }

        /// <summary>
        /// Max-tier layout: the visibility groups are flipped, the point counters are hidden, the
        /// bar is shown full, and all reward pools are cleared with no cells obtained.
        /// </summary>
        private void UpdateForMax()
        {
            foreach (GameObject toDisable in disableOnMaxItems)
            {
                toDisable.SetActive(false);
            }

            foreach (GameObject toEnable in enableOnMaxItems)
            {
                toEnable.SetActive(true);
            }

            prestigeAmountRoot.SetActive(false);
            slider.value = slider.maxValue;

            rewardCellPool.Clear<RebelInfluencePanelRewardCell>();
            rewardEquipmentCellPool.Clear<RebelInfluencePanelEquipmentRewardCell>();
            rewardUnitCellPool.Clear<RebelInfluencePanelUnitRewardCell>();
            rewardHeroPerkCellPool.Clear<RebelInfluencePanelHeroPerkRewardCell>();
        }

        #endregion

        /// <summary>
        /// Raised once per tier-up in AnimateBarToTarget with the tier just completed. The empty
        /// default handler lets it be invoked with no subscribers.
        /// </summary>
        public event Action<MetaProgressionUnlockData> OnTierComplete = (a) => { };
    }
}
