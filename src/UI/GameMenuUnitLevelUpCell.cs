/*
 * Shows one unit in a level-up menu: portrait, name, class, level, stat bars with previews of
 * next-level changes, and lists of the powers, traits and cards the next level would grant.
 * SetUnit is the entry point. It stores the unit, works out the level-up cost and CanLevelUp, then
 * runs the Update methods, which read CanLevelUp and nextLevelInfo, so those two must be set
 * first. Button presses and highlight or select changes go to the IUnitLevelUpCellController given
 * to SetController, and each button is deselected right after forwarding. Each public setup method
 * calls Init first if the cell is not yet initialized. Power and trait rows are cloned from hidden
 * templates, kept in lists and reused whenever they are hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using System.IO;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class GameMenuUnitLevelUpCell : NavigableButton
    {
        /// <summary>
        /// Rows for new powers, grown on demand by GetPooledPowerCell. A row counts as free while
        /// it is not visible, and rows are hidden for reuse rather than destroyed.
        /// </summary>
        private List<GameMenuUnitLevelUpNewPowerAndTraitCell> powerCells = new List<GameMenuUnitLevelUpNewPowerAndTraitCell>();
        /// <summary>
        /// Rows for new traits, kept the same way as powerCells by GetPooledTraitCell.
        /// </summary>
        private List<GameMenuUnitLevelUpNewPowerAndTraitCell> traitCells = new List<GameMenuUnitLevelUpNewPowerAndTraitCell>();

        //--------------------------------------------------------------------------
        // INSPECTOR PROPERTIES 
        [Header("Unit Level Up Cell")]
        [SerializeField] private RectTransform contentRoot = default;
        [SerializeField] private UnitPortrait unitPortrait = default;
        [SerializeField] private TextMeshProUGUI unitName = default;
        [SerializeField] private TextMeshProUGUI unitClass = default;
        [SerializeField] private TextMeshProUGUI unitLevel = default;
        [SerializeField] private GameObject deadIndicator = default;

        [Header("Unit Stats")]
        [SerializeField] private UnitStatBars unitStatBars = default;
        [SerializeField] private UnitPowerStatsPanel unitPowerStatsPanel = default;

        [Header("New Powers")]
        [SerializeField] private GameObject upgradesTitleRoot = default;
        [SerializeField] private NavigableButton viewUpgradesButton = default;
        [SerializeField] private GameObject newPowersListRoot = default;
        [SerializeField] private GameMenuUnitLevelUpNewPowerAndTraitCell newPowerCellTemplate = default;

        [Header("New Traits")]
        [SerializeField] private GameObject newTraitsListRoot = default;
        [SerializeField] private GameMenuUnitLevelUpNewPowerAndTraitCell newTraitCellTemplate = default;
        
        [Header("New Cards")]
        [SerializeField] private GameObject newCardsListRoot = default;
        [SerializeField] private ObjectPool newCardsCellPool = default;

        [Header("Level Up Button")]
        [SerializeField] private NavigableButton levelUpButton = default;
        [SerializeField] private TextMeshProUGUI levelUpButtonText = default;
        [SerializeField] private TextMeshProUGUI nextLevelCost = default;
        [SerializeField] private Image nextLevelResourceIcon = default;
        [SerializeField] private GameObject maxLevelHeader = default;
        [SerializeField] private Image levelUpButtonFill = default;

        [Header("Revive Button")]
        [SerializeField] private NavigableButton reviveButton = default;
        [SerializeField] private TextMeshProUGUI reviveCostText = default;
        [SerializeField] private Image reviveResourceIcon = default;
        [SerializeField] private Image reviveButtonFill = default;

        [Header("Scrolling")]
        [SerializeField] private NavigableScrollRect navigableScrollRect = default;

        [Header("Level Up")]
        [SerializeField] private AnimatingPanel levelUpPanel = default;
        [SerializeField] private Transform levelBadgeRoot = default;
        [SerializeField] private Image levelBadgeFlash = default;
        [SerializeField] private List<GameObject> canLevelUpIndicators = default;
        [SerializeField] private AudioClip levelUpAudio = default;
        [SerializeField] private AudioClip holdToLevelUpAudio = default;

        [Header("Skill Tree")]
        [SerializeField] private NavigableButton viewSkillTreeButton = default;

        //--------------------------------------------------------------------------
        // PUBLIC PROPERTIES
        public Unit Unit { get; private set; } = null;
        public bool IsEmpty { get { return Unit == null; } }
        public NavigableScrollRect NavigableScrollRect { get { return navigableScrollRect; } }

        //--------------------------------------------------------------------------
        // PRIVATE PROPERTIES
        private IUnitLevelUpCellController controller = null;
        /// <summary>
        /// Set by SetUnit from Unit.GetUpgradeInfoForNextLevel and may be null. Every reader checks
        /// for null before using it.
        /// </summary>
        private Unit.LevelUpgradeInfo nextLevelInfo = null;
        /// <summary>
        /// Empty when no hold sound is playing. Otherwise it holds the ID returned by
        /// AudioController.Play, which is needed to stop that sound.
        /// </summary>
        private string holdToLevelUpAudioID = string.Empty;

        //--------------------------------------------------------------------------
        // PUBLIC METHODS
        protected override void Init()
        {
            // Unit is still null here, so this hides the dead indicator until a unit is set.
            UpdateDeadIndicator();

            // The templates stay inactive and only serve as sources for clones, which are placed
            // under the template's own parent.
            newPowerCellTemplate.gameObject.SetActive(false);
            newTraitCellTemplate.gameObject.SetActive(false);

            levelUpPanel.SetVisible(false, 0f);
            // Sets the badge flash alpha to zero, so PlayLevelUpAnimation fades it in from
            // invisible.
            levelBadgeFlash.color = new Color(levelBadgeFlash.color.r, levelBadgeFlash.color.g, levelBadgeFlash.color.b, 0f);

            // The button handlers are subscribed here. Each public entry point calls Init only
            // while isInitialized is false.
            levelUpButton.OnSelected += LevelUpButton_OnSelected;
            reviveButton.OnSelected += ReviveButton_OnSelected;
            viewUpgradesButton.OnSelected += ViewUpgradesButton_OnSelected;
            viewSkillTreeButton.OnSelected += ViewSkillTreeButton_OnSelected;

            base.Init();
        }

        /// <summary>
        /// Until a controller is set, every handler and override below drops its event, because
        /// each one checks that controller is not null.
        /// </summary>
        public void SetController(IUnitLevelUpCellController controller)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.controller = controller;
        }

        /// <summary>
        /// Shows the input icon for the given action on the level-up button. The cell is
        /// initialized first if needed.
        /// </summary>
        public void ConfigureLevelUpButton(GameInputListener inputListener, string action)
        {
            if (!isInitialized)
            {
                Init();
            }

            levelUpButton.ConfigureInputIcon(inputListener, action);
        }

        public void ConfigureInspectIcon(GameInputListener inputListener, string action)
        {
            if (!isInitialized)
            {
                Init();
            }

            viewUpgradesButton.ConfigureInputIcon(inputListener, action);
        }

        public void ConfigureViewSkillTreeIcon(GameInputListener inputListener, string action)
        {
            if (!isInitialized)
            {
                Init();
            }

            viewSkillTreeButton.ConfigureInputIcon(inputListener, action);
        }

        /// <summary>
        /// A null unit empties and disables the cell. Otherwise every view part is rebuilt. For
        /// example, with a cost of 3 skill resource, 5 owned and level 4 of a maximum of 10,
        /// CanLevelUp is true. With only 2 owned, or at level 10 of 10, it is false.
        /// </summary>
        public void SetUnit(Unit unit)
        {
            if (!isInitialized)
            {
                Init();
            }

            Unit = unit;

            if (Unit == null)
            {
                SetEnabled(false);
                contentRoot.gameObject.SetActive(false);
                // Clears the values read by other code so they don't still describe the previous
                // unit.
                LevelUpCostValue = 0;
                CanLevelUp = false;
            }
            else
            {
                SetEnabled(true);
                contentRoot.gameObject.SetActive(true);
                // Hidden first because UpdateNewPowers, UpdateNewTraits and UpdateNewCards only
                // ever switch it on. It ends up visible only if at least one of those lists has
                // entries.
                upgradesTitleRoot.SetActive(false);

                // Must come before the Update calls below, which all read nextLevelInfo.
                nextLevelInfo = Unit.GetUpgradeInfoForNextLevel();

                ResourceCollection cost = Game.GetResourceCostForUnitLevelUp(Unit);
                ResourceType resourceType = Game.SkillResourceType;

                // Only the skill resource amount in the cost is compared with the player's stock.
                // Any other resource in the collection is ignored here.
                LevelUpCostValue = cost[resourceType];
                int resourcesAreAvailable = Game.PlayerResources[resourceType];
                CanLevelUp = resourcesAreAvailable >= LevelUpCostValue && !IsMaxLevel;

                // These run after CanLevelUp is set because UpdateStats, UpdateNewPowers,
                // UpdateNewTraits, UpdateNewCards, UpdateDNAButtons and UpdateCanLevelUp all read
                // it.
                UpdatePortrait();
                UpdateBasicText();
                UpdateStats();
                UpdateNewPowers();
                UpdateNewTraits();
                UpdateNewCards();
                UpdateDeadIndicator();
                UpdateDNAButtons();
                UpdateCanLevelUp();
            }
        }

        /// <summary>
        /// Sets both button fills to current / max, so current 0.5 with max 2 gives a fill of 0.25.
        /// A max of 0 is treated as 0 out of 1, which avoids division by zero and also stops the
        /// hold sound.
        /// </summary>
        public void SetLevelUpAndReviveButtonFills(float current, float max)
        {
            if (max == 0)
            {
                current = 0;
                max = 1f;
            }

            levelUpButtonFill.fillAmount = current / max;
            reviveButtonFill.fillAmount = current / max;

            // The hold sound starts only when filling begins and none is playing, so repeated
            // calls with a nonzero value don't start a second copy. It stops with a 0.1 second
            // fade when the fill returns to zero.
            if (current != 0 && string.IsNullOrEmpty(holdToLevelUpAudioID))
            {
                holdToLevelUpAudioID = AudioController.Play(holdToLevelUpAudio, 1f, false, AudioController.MixerGroup.UI);
            }
            else if (current == 0 && !string.IsNullOrEmpty(holdToLevelUpAudioID))
            {
                AudioController.Stop(holdToLevelUpAudioID, 0.1f);
                holdToLevelUpAudioID = string.Empty;
            }
        }

        /// <summary>
        /// Plays the level-up sound and shows the panel, then waits for the panel's animate-in
        /// time. Next it starts a DOTween sequence that flashes the badge. The sequence runs on its
        /// own: the coroutine hides the panel straight after creating it, then waits only the
        /// panel's animate-out time.
        /// </summary>
        public IEnumerator PlayLevelUpAnimation()
        {
            AudioController.Play(levelUpAudio, 1f, false, AudioController.MixerGroup.UIDucking);

            levelUpPanel.SetVisible(true, 0f);
            yield return Tools.GetPooledWaitForSeconds(levelUpPanel.DefaultAnimateInTime);
            
            Sequence tweenSequence = DOTween.Sequence();

            // Join on an empty sequence places the 0.1 second fade-in at its start.
            tweenSequence.Join(levelBadgeFlash.DOFade(1f, 0.1f).SetEase(Ease.OutQuad));
            // Runs after the fade-in, while the flash fully covers the badge. It reads
            // Unit.CurrentLevel at that moment, so the new number appears under the flash.
            tweenSequence.AppendCallback( () => {
                unitLevel.text = Tools.GetPooledStringFromInt(Unit.CurrentLevel);
            });
            tweenSequence.Append(levelBadgeFlash.DOFade(0f, 0.1f).SetEase(Ease.InQuad));

            levelUpPanel.SetVisible(false);
            yield return Tools.GetPooledWaitForSeconds(levelUpPanel.DefaultAnimateOutTime);
        }

        /// <summary>
        /// Called by NavigableNode when it becomes highlighted or unhighlighted
        /// </summary>
        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);
            // The controller is told about highlight changes only while the cell is highlightable.
            if (controller != null && IsHighlightable)
            {
                controller.UnitSelectCellHighlighted(this, doHighlight);
            }
        }

        /// <summary>
        /// Called by NavigableNode when it becomes selected or unselected
        /// </summary>
        public override void Select(bool doSelect)
        {
            base.Select(doSelect);
            // The controller is told about select changes only while the cell is selectable.
            if (controller != null && IsSelectable)
            {
                controller.UnitSelectCellSelected(this, doSelect);
            }
        }

        //--------------------------------------------------------------------------
        // PRIVATE METHODS
        private void ReviveButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // Only a selection (isSelected true) is forwarded. The button is then deselected at
            // once so it acts as a one-shot press and can be chosen again. The false event that
            // deselection may raise is ignored by this same check.
            if (controller != null && isSelected)
            {
                controller.UnitSelectCellReviveButtonSelected(this, isSelected);
                reviveButton.Select(false);
            }
        }

        private void LevelUpButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // Forwarded and reset the same way as the revive button.
            if (controller != null && isSelected)
            {
                controller.UnitSelectCellLevelUpButtonSelected(this, isSelected);
                levelUpButton.Select(false);
            }
        }

        private void ViewUpgradesButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null && isSelected)
            {
                controller.UnitSelectCellViewUpgradeButtonSelected(this, isSelected);
                viewUpgradesButton.Select(false);
            }
        }

        private void ViewSkillTreeButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null && isSelected)
            {
                controller.UnitSelectCellViewSkillTreeButtonSelected(this, isSelected);
                viewSkillTreeButton.Select(false);
            }
        }

        private void UpdatePortrait()
        {
            unitPortrait.SetLevelUpPortrait(Unit);
        }

        private void UpdateBasicText()
        {
            unitName.text = Unit.FullName;
            unitClass.text = Unit.UnitClassName;
            unitLevel.text = Tools.GetPooledStringFromInt(Unit.CurrentLevel);
        }

        private void UpdateStats()
        {
            unitStatBars.SetUnit(Unit);
            unitStatBars.UpdateView();
            unitStatBars.ShowText(UnitStatsList.TextMode.RemainingAndMax);

            unitPowerStatsPanel.SetUnit(Unit);
            unitPowerStatsPanel.UpdateView();

            // With no next-level info, every delta and the power preview are switched off.
            if (nextLevelInfo != null)
            {
                // A delta is shown only when the unit can level up and the change is nonzero. The
                // int cast drops fractions, so 2.7 shows as 2.
                unitStatBars.ShowShieldDelta(CanLevelUp && nextLevelInfo.shieldUpgrade != 0, (int)nextLevelInfo.shieldUpgrade);
                unitStatBars.ShowHealthDelta(CanLevelUp && nextLevelInfo.healthUpgrade != 0, (int)nextLevelInfo.healthUpgrade);
                unitStatBars.ShowArmorDelta(CanLevelUp && nextLevelInfo.armorUpgrade != 0, (int)nextLevelInfo.armorUpgrade);
                unitStatBars.ShowEnergyDelta(CanLevelUp && nextLevelInfo.energyUpgrade != 0, (int)nextLevelInfo.energyUpgrade);
            
                // Only the three damage fields are filled. The other fields of the new struct keep
                // their defaults.
                Unit.UnitStatValues upgradeValues = new Unit.UnitStatValues();
                upgradeValues.damagePower = (int)nextLevelInfo.damagePowerUpgrade;
                upgradeValues.armorDamagePower = (int)nextLevelInfo.armorDamagePowerUpgrade;
                upgradeValues.timeDamagePower = (int)nextLevelInfo.timeDamagePowerUpgrade;

                unitPowerStatsPanel.EnablePreview(CanLevelUp, upgradeValues);
            }
            else
            {
                unitStatBars.ShowShieldDelta(false, 0);
                unitStatBars.ShowHealthDelta(false, 0);
                unitStatBars.ShowArmorDelta(false, 0);
                unitStatBars.ShowEnergyDelta(false, 0);

                unitPowerStatsPanel.EnablePreview(false, new Unit.UnitStatValues());
            }
        }

        private void UpdateNewPowers()
        {
            // Every power row is hidden first so GetPooledPowerCell treats them all as free. Rows
            // beyond the new count stay hidden.
            EnableAllPowerCells(false);
            bool showPanel = CanLevelUp && nextLevelInfo != null && nextLevelInfo.powers != null && nextLevelInfo.powers.Count > 0;

            if (showPanel)
            {
                upgradesTitleRoot.SetActive(true);
            }

            newPowersListRoot.SetActive(showPanel);

            if (showPanel)
            {
                int count = nextLevelInfo.powers.Count;
                for (int i = 0; i < count; ++i)
                {
                    // Reuses a free row, or clones a new one only when the list has fewer rows
                    // than there are powers.
                    GameMenuUnitLevelUpNewPowerAndTraitCell cell = GetPooledPowerCell();
                    cell.SetView(nextLevelInfo.powers[i]);
                    cell.SetVisible(true, 0f);
                }
            }
        }

        private void UpdateNewTraits()
        {
            EnableAllTraitCells(false);
            bool showPanel = false;

            if (CanLevelUp && nextLevelInfo != null && nextLevelInfo.traits != null && nextLevelInfo.traits.Count > 0)
            {
                int count = nextLevelInfo.traits.Count;
                for (int i = 0; i < count; ++i)
                {
                    // Traits marked hidden get no row. With traits [hidden, hidden], showPanel
                    // stays false and both the title and the list stay off.
                    if (!nextLevelInfo.traits[i].TraitData.hidden)
                    {
                        GameMenuUnitLevelUpNewPowerAndTraitCell cell = GetPooledTraitCell();
                        cell.SetView(nextLevelInfo.traits[i]);
                        cell.SetVisible(true, 0f);

                        showPanel = true;
                    }
                }
            }

            if (showPanel)
            {
                upgradesTitleRoot.SetActive(showPanel);
            }

            newTraitsListRoot.SetActive(showPanel);
        }

        private void UpdateNewCards()
        {
            // Returns all card cells to the pool before they are rebuilt.
            newCardsCellPool.Clear<BasicInfoCell>();

            bool showPanel = CanLevelUp && nextLevelInfo != null && nextLevelInfo.camaraderieCards != null && nextLevelInfo.camaraderieCards.Count > 0;

            if (showPanel)
            {
                upgradesTitleRoot.SetActive(true);
            }

            newCardsListRoot.SetActive(showPanel);

            if (showPanel)
            {
                int count = nextLevelInfo.camaraderieCards.Count;
                for (int i = 0; i < count; ++i)
                {
                    Engine.Camaraderie.ICard card = nextLevelInfo.camaraderieCards[i];
                    BasicInfoCell cardCell = newCardsCellPool.Obtain<BasicInfoCell>();
                    // The card image is loaded from Resources by joining the card images folder
                    // with card.Image.
                    cardCell.SetView(card.Name, card.Description, Resources.Load<Sprite>(Path.Combine(UIResourcePaths.CAMARADERIE_CARD_IMAGES, card.Image)), "#FFFFFF");
                }
            }
        }

        private void UpdateDeadIndicator()
        {
            // Shown only for a unit with health of 0 or less. A null unit hides it.
            deadIndicator.SetActive(Unit != null && Unit.CurrentHealth <= 0);
        }

        /// <summary>
        /// Does nothing while the cell is empty. Dead units get no level-up button, and the revive
        /// button is hidden whenever a unit is set.
        /// </summary>
        private void UpdateDNAButtons()
        {
            if (Unit == null)
            {
                return;
            }

            levelUpButton.SetVisible(IsUnitAlive);

            if (IsUnitAlive)
            {
                nextLevelCost.text = Tools.GetPooledStringFromInt(LevelUpCostValue);
                nextLevelResourceIcon.sprite = GameController.UIAtlasController.GetResourceSprite(Game.SkillResourceType.Icon);
                nextLevelResourceIcon.color = Game.SkillResourceType.Colour;

                levelUpButton.SetEnabled(CanLevelUp);
                // The label says whether the unit can level up. At max level the label is hidden
                // and maxLevelHeader is shown in its place.
                levelUpButtonText.text = CanLevelUp ? Game.GetUIString("rosterUnitInfoPanelLevelButtonTitle") : Game.GetUIString("rosterUnitInfoPanelCannotLevelButtonTitle");
                levelUpButtonText.gameObject.SetActive(!IsMaxLevel);
                maxLevelHeader.SetActive(IsMaxLevel);
            }

            reviveButton.SetVisible(false);
        }

        private void UpdateCanLevelUp()
        {
            if (Unit == null)
            {
                return;
            }

            // Null entries in the list are skipped.
            foreach (GameObject obj in canLevelUpIndicators)
            {
                if (obj != null)
                {
                    obj.SetActive(CanLevelUp && IsUnitAlive);
                }
            }

            // The view-upgrades button is shown under the same condition as the indicators.
            viewUpgradesButton.SetVisible(CanLevelUp && IsUnitAlive);
        }

        /// <summary>
        /// True only when the button is both enabled and visible.
        /// </summary>
        public bool IsLevelUpButtonActive { get { return levelUpButton.IsEnabled && levelUpButton.IsVisible; } }
        public bool IsReviveButtonActive { get { return reviveButton.IsEnabled && reviveButton.IsVisible; } }
        public int LevelUpCostValue { get; private set; }
        public bool CanLevelUp { get; private set; }
        /// <summary>
        /// Uses &gt;=, so a level above the maximum also counts as max level.
        /// </summary>
        public bool IsMaxLevel { get { return Unit != null && Unit.CurrentLevel >= Unit.MaximumLevel; } }
        public bool IsUnitAlive { get { return Unit != null && Unit.CurrentHealth > 0; } }

        /// <summary>
        /// Passing false frees every row for reuse by GetPooledPowerCell.
        /// </summary>
        private void EnableAllPowerCells(bool doEnable)
        {
            int count = powerCells.Count;
            for (int i = 0; i < count; ++i)
            {
                powerCells[i].SetVisible(doEnable, 0f);
            }
        }

        /// <summary>
        /// Returns the first hidden row. If none is hidden, it clones the template under the
        /// template's parent, hides the clone and appends it. The caller is expected to show the
        /// returned row.
        /// </summary>
        private GameMenuUnitLevelUpNewPowerAndTraitCell GetPooledPowerCell()
        {
            int count = powerCells.Count;
            for (int i = 0; i < count; ++i)
            {
                if (!powerCells[i].IsVisible)
                {
                    return powerCells[i];
                }
            }

            GameMenuUnitLevelUpNewPowerAndTraitCell newCell = Instantiate<GameMenuUnitLevelUpNewPowerAndTraitCell>(newPowerCellTemplate, newPowerCellTemplate.transform.parent);
            newCell.SetVisible(false, 0f);
            powerCells.Add(newCell);

            return newCell;
        }

        private void EnableAllTraitCells(bool doEnable)
        {
            int count = traitCells.Count;
            for (int i = 0; i < count; ++i)
            {
                traitCells[i].SetVisible(doEnable, 0f);
            }
        }

        /// <summary>
        /// Works the same way as GetPooledPowerCell, using traitCells and the trait template.
        /// </summary>
        private GameMenuUnitLevelUpNewPowerAndTraitCell GetPooledTraitCell()
        {
            int count = traitCells.Count;
            for (int i = 0; i < count; ++i)
            {
                if (!traitCells[i].IsVisible)
                {
                    return traitCells[i];
                }
            }

            GameMenuUnitLevelUpNewPowerAndTraitCell newCell = Instantiate<GameMenuUnitLevelUpNewPowerAndTraitCell>(newTraitCellTemplate, newTraitCellTemplate.transform.parent);
            newCell.SetVisible(false, 0f);
            traitCells.Add(newCell);

            return newCell;
        }
    }
}
