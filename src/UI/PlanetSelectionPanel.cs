/*
 * Drives the planet selection screen: it gathers the planet sets by following the chain from the
 * root set, hands them to the planet list, and passes the list's highlight and select events on to
 * its own subscribers. A highlighted cell becomes the panel's current planet, which enables or
 * disables the select button and feeds the name, description, boss details and quest lines that
 * UpdateForHighlightedPlanet shows. SelectHighlightedPlanet then selects that same cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class PlanetSelectionPanel : AnimatingPanel
    {
        public List<PlanetSet> PlanetSets { get; private set; } = new List<PlanetSet>();
        /// <summary>
        /// Set only when a cell reports being highlighted and never cleared on un-highlight, so it
        /// keeps the last highlighted cell.
        /// </summary>
        public PlanetSelectionPlanetListCell HighlightedPlanetCell { get; private set; }
        public Planet HighlightedPlanet => HighlightedPlanetCell != null ? HighlightedPlanetCell.Planet : null;

        public event Action<PlanetSelectionPlanetListCell, bool> OnCellHighlighted = delegate { };
        public event Action<PlanetSelectionPlanetListCell, bool> OnCellSelected = delegate { };

        [Header("Planet Selection Panel")]
        [SerializeField] private TextMeshProUGUI eraText;
        [SerializeField] private TextMeshProUGUI highlightedPlanetNameText;
        [SerializeField] private TextMeshProUGUI highlightedPlanetDescriptionText;
        [SerializeField] private TextMeshProUGUI questsText;
        [SerializeField] private TextMeshProUGUI bossNameText;
        [SerializeField] private UnitActorUI bossUnitActorUI;
        [SerializeField] private PlanetSelectionPlanetList planetSelectList;
        [SerializeField] private NavigableButton selectPlanetButton;

        public NavigableButton SelectPlanetButton
        {
            get { return selectPlanetButton; }
        }

        public PlanetSelectionPlanetList PlanetSelectList
        {
            get { return planetSelectList; }
        }

        protected override void Init()
        {
            // Listening to the list lets highlight changes update HighlightedPlanetCell and the
            // select button, and both events are then passed on.
            planetSelectList.OnCellHighlighted += PlanetSelectList_OnCellHighlighted;
            planetSelectList.OnCellSelected += PlanetSelectList_OnCellSelected;

            selectPlanetButton.ConfigureInputIcon(MissionSelectionController.InputListener,
                "UIConfirm");

            base.Init();
        }

        public void SetInitialState()
        {
            if(isInitialized == false)
            {
                Init();
            }

            // Rebuilt on each call; the do-while adds the root before testing it, so
            // Game.RootPlanetSet must be non-null, and the walk ends after the first set whose
            // NextPlanetSet is null.
            PlanetSets.Clear();

            PlanetSet currentSet = Game.RootPlanetSet;
            do
            {
                PlanetSets.Add(currentSet);
                currentSet = currentSet.NextPlanetSet;
            }
            while (currentSet != null);

            planetSelectList.SetPlanetSets(PlanetSets);
            planetSelectList.UpdateView();

            if (eraText != null)
            {
                eraText.text = Game.GetEraString(Game.GetCurrentEra().name);
            }
        }

        public void UpdateForHighlightedPlanet()
        {
            if(isInitialized == false)
            {
                Init();
            }

            if(HighlightedPlanet == null)
            {
                return;
            }

            highlightedPlanetNameText.text = HighlightedPlanet.Name;
            highlightedPlanetDescriptionText.text = HighlightedPlanet.Description;

            // The boss squad's leader supplies both the shown name, first and last joined by a
            // space, and the class sprite loaded in its idle combat pose.
            UnitData bossData = Game.GetUnitData(HighlightedPlanet.BossSquad.leaderID);
            bossNameText.text = string.Format("{0} {1}", bossData.GetLocalizedFirstName(Game), bossData.GetLocalizedLastName(Game));

            UnitClassData unitClassData = Game.GetUnitClassDataForUnit(HighlightedPlanet.BossSquad.leaderID);
            bossUnitActorUI.LoadUnitAsset(unitClassData.sprite, UnitActorUI.TargetAnimation.Idle,
                UnitAssetLoader.SubAsset.Combat);

            UpdateQuestInfo();
        }

        public void SelectHighlightedPlanet()
        {
            if(isInitialized == false)
            {
                Init();
            }

            if (HighlightedPlanet == null)
            {
                return;
            }

            HighlightedPlanetCell.Select(true);
        }

        private void UpdateQuestInfo()
        {
            if (HighlightedPlanet == null)
            {
                return;
            }

            List<Quest> activeQuests = Game.GetActiveQuestsOnPlanet(HighlightedPlanet);

            // If every active quest's current step is hidden, the text ends up empty rather than
            // showing the none-available string.
            if (activeQuests.Count > 0)
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

                foreach (Quest quest in activeQuests)
                {
                    Quest.QuestStep currentQuestStep = quest.GetCurrentStep();

                    if (currentQuestStep.step.hidden)
                    {
                        continue;
                    }

                    List<QuestStepData> steps = Game.GetQuestSteps(quest.ID);
                    // The format string receives the quest's mission name, the current step number
                    // and the total step count, so step 2 of a 5-step quest passes (name, 2, 5);
                    // each quest takes its own line.
                    stringBuilder.Append(string.Format(Game.GetUIString("missionSelectQuests"),
                        Game.GetMissionString(quest.QuestData.name), currentQuestStep.step.step, steps.Count));
                    stringBuilder.Append("\n");
                }
                questsText.text = stringBuilder.ToString();
            }
            else
            {
                questsText.text = Game.GetUIString("missionSelectQuestsNoneAvailable");
            }
        }

        private void PlanetSelectList_OnCellHighlighted(PlanetSelectionPlanetListCell cell,
            bool isHighlighted)
        {
            // Un-highlight events and null cells still reach subscribers but leave the current
            // planet and the button unchanged.
            if(cell != null && isHighlighted == true)
            {
                HighlightedPlanetCell = cell;
                selectPlanetButton.SetEnabled(cell.IsEnabled);
            }

            OnCellHighlighted(cell, isHighlighted);
        }

        private void PlanetSelectList_OnCellSelected(PlanetSelectionPlanetListCell cell,
            bool isSelected)
        {
            OnCellSelected(cell, isSelected);
        }
    }
}
