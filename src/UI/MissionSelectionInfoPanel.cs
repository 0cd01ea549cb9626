/*
 * Fills the mission details panel for one mission: name, map region and picture, prestige reward,
 * difficulty, bonus equipment and resources, adversary, primary objective, active quests and a
 * restricted notice. SetMissionData stores the mission. When the mission is not null, it resolves
 * the planet, the map assembly and the map data. UpdateView then runs five update steps that read
 * those properties. Both methods initialize the panel on first use, and the view-adversary
 * button's selection is passed on through OnViewAdversaryButtonSelected.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class MissionSelectionInfoPanel : AnimatingPanel
    {
        [Header("Mission Selection Info Panel")]

        [SerializeField]
        private TextMeshProUGUI nameText;


        [Space(8)]

        [SerializeField]
        private UnitPortrait adversaryPortrait;

        [SerializeField]
        private TextMeshProUGUI adversaryNameText;

        [SerializeField]
        private TextMeshProUGUI adversaryLevelText;

        [SerializeField]
        private TextMeshProUGUI adversaryRankText;

        [SerializeField]
        private TextMeshProUGUI adversaryClassText;


        [SerializeField]
        private NavigableButton viewAdversaryButton;

        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event System.Action<NavigableButton, bool> OnViewAdversaryButtonSelected = (a, b) => { };


        [Space(8)]

        [SerializeField]
        private TextMeshProUGUI objectiveText;


        [Space(8)]

        [SerializeField]
        private TextMeshProUGUI regionText;

        [SerializeField]
        private Image regionImage;


        [SerializeField]
        private TextMeshProUGUI prestigeText;

        [SerializeField]
        private TextMeshProUGUI difficultyText;

        [SerializeField]
        private GameObject equipmentRewardSection;

        [SerializeField]
        private TextMeshProUGUI equipmentRewardText;

        [SerializeField]
        private GameObject resourceRewardSection;

        [SerializeField]
        private TextMeshProUGUI resourceRewardText;


        [Space(8)]

        [SerializeField]
        private TextMeshProUGUI questsText;


        [Header("Restricted")]
        [SerializeField]
        private GameObject restrictedRoot;

        [SerializeField]
        private TextMeshProUGUI restrictedText;


        public MissionData MissionData { get; private set; }

        public Planet Planet { get; private set; }

        public MapAssemblyData MapAssemblyData { get; private set; }

        public MapData MapData { get; private set; }


        /// <summary>
        /// False while no planet or no mission is set; otherwise the planet decides.
        /// </summary>
        public bool IsMissionRestricted
        {
            get
            {
                return (this.Planet != null && this.MissionData != null && this.Planet.IsMissionRestricted(this.MissionData));
            }
        }


        protected override void Init()
        {
            this.viewAdversaryButton.OnSelected += ViewAdversaryButton_OnSelected;
            // The button shows the icon bound to the shared listener's ViewAdversary action.
            this.viewAdversaryButton.ConfigureInputIcon(MissionSelectionController.InputListener, MissionSelectionInputListener.VIEW_ADVERSARY_ACTION);

            base.Init();
        }

        public void SetMissionData(MissionData missionData)
        {
            if (this.isInitialized == false) this.Init();

            this.MissionData = missionData;

            // A null mission leaves Planet, MapAssemblyData and MapData holding their earlier
            // values. UpdateView returns early for a null mission, so those values are not drawn.
            if (this.MissionData != null)
            {
                // The planet is read from the game's current selection rather than passed in, so
                // the planet has to be selected before the mission is set.
                this.Planet = Game.CurrentPlanetSet.SelectedPlanet;
                this.MapAssemblyData = this.Planet.GetMapForMission(this.MissionData);
                this.MapData = Game.GetMapData(this.MapAssemblyData.map);
            }
        }

        public void UpdateView()
        {
            if (this.isInitialized == false) this.Init();
            // Every update step dereferences MissionData, so nothing is drawn until a mission is
            // set.
            if (this.MissionData == null) return;

            this.UpdateRegionInfo();
            this.UpdateAdversaryInfo();
            this.UpdateObjectiveInfo();
            this.UpdateQuestInfo();
            this.UpdateRestricted();
        }


        private void UpdateRegionInfo()
        {
            this.nameText.text = Game.GetMissionString(this.MissionData.name);

            this.regionText.text = Game.GetMapString(this.MapData.name);

            Engine.ResourceCollection rewardResources;
            List<UnitData> rewardUnits;
            List<EquipmentData> rewardEquipment;
            Dictionary<SRRWGame.UnlockType, List<string>> rewardUnlockData;
            Game.GetRewards(this.MissionData.rewards, out rewardResources, out rewardUnits, out rewardEquipment, out rewardUnlockData, false);

            this.regionImage.sprite = this.UIAtlasController.GetMapSprite(this.MapData.sprite);

            // The prestige figure is the reward amount of the game's
            // MetaPurchasedUnlockResourceType resource.
            int prestigeReward = rewardResources[Game.MetaPurchasedUnlockResourceType];
            this.prestigeText.text = Tools.GetPooledStringFromInt(prestigeReward);

            Color difficultyTextColour = Color.white;
            // Difficulties other than Easy, Medium and Hard keep white text.
            switch (this.MissionData.Difficulty)
            {
                case Mission.Difficulty.Easy: difficultyTextColour = UIColours.EASY_COLOUR; break;
                case Mission.Difficulty.Medium: difficultyTextColour = UIColours.MEDIUM_COLOUR; break;
                case Mission.Difficulty.Hard: difficultyTextColour = UIColours.HARD_COLOUR; break;
            }

            this.difficultyText.text = Game.GetMissionString(this.MissionData.difficulty);
            this.difficultyText.color = difficultyTextColour;

            // Each bonus section is shown only when the selected planet returns a bonus for this
            // mission. Otherwise it is hidden, so the previous mission's bonus does not linger.
            Equipment equipmentReward = Game.CurrentPlanetSet.SelectedPlanet.GetEquipmentRewardForMission(this.MissionData);
            if (equipmentReward != null)
            {
                this.equipmentRewardSection.SetActive(true);
                this.equipmentRewardText.text = equipmentReward.Name;
            }
            else
            {
                this.equipmentRewardSection.SetActive(false);
            }

            Engine.ResourceCollection bonusResources = Game.CurrentPlanetSet.SelectedPlanet.GetResourceRewardForMission(this.MissionData);
            if (bonusResources.IsZero == false)
            {
                this.resourceRewardSection.SetActive(true);

                string rewardString = "";
                // Writes one line per resource type with a positive bonus, in the order
                // Game.GetAllResourceTypes returns them: for example "25 ", then the localized
                // name and a newline. Zero and negative amounts are skipped.
                foreach (ResourceType type in Game.GetAllResourceTypes())
                {
                    if (bonusResources[type] > 0)
                    {
                        rewardString += bonusResources[type] + " " + type.GetLocalizedName(Game) + "\n";
                    }
                }

                this.resourceRewardText.text = rewardString;
            }
            else
            {
                this.resourceRewardSection.SetActive(false);
            }
        }

        private void UpdateAdversaryInfo()
        {
            Engine.Adversary.IAdversary adversary = Game.GetAdversaryForMission(this.MissionData);
            this.adversaryPortrait.SetPortrait(adversary, null);
            this.adversaryNameText.text = adversary.FullName;

            UnitClassData adversaryClass = Game.GetUnitClassData(adversary.AdversaryData.unitClass);
            this.adversaryClassText.text = adversaryClass.GetLocalizedName(Game);
        }

        private void UpdateObjectiveInfo()
        {
            MissionObjectiveData missionObjectiveData = Game.GetMissionObjectiveData(this.MissionData.primaryObjective);
            // When no objective data is found, the objective text is left as it was.
            if (missionObjectiveData != null)
            {
                this.objectiveText.text = Game.GetMissionString(missionObjectiveData.description);
            }
        }

        private void UpdateQuestInfo()
        {
            // Uses the Planet stored by SetMissionData.
            List<Quest> quests = Game.GetActiveQuestsInMission(Planet, this.MissionData);

            if (quests.Count > 0)
            {
                System.Text.StringBuilder str = new System.Text.StringBuilder();

                foreach (Quest quest in quests)
                {
                    Quest.QuestStep currentStep = quest.GetCurrentStep();

                    // Quests whose current step is hidden are skipped. If every active quest is
                    // hidden, the text ends up empty rather than showing the none-available
                    // string.
                    if (currentStep.step.hidden == false)
                    {
                        List<QuestStepData> questSteps = Game.GetQuestSteps(quest.ID);

                        // The missionSelectQuests string gets three arguments: the quest name, the
                        // current step number and the quest's step count. Step 2 of a five-step
                        // quest passes 2 and 5.
                        str.Append(string.Format(Game.GetUIString("missionSelectQuests"), Game.GetMissionString(quest.QuestData.name), currentStep.step.step, questSteps.Count));
                        str.Append("\n");
                    }
                }

                this.questsText.text = str.ToString();
            }
            else
            {
                this.questsText.text = Game.GetUIString("missionSelectQuestsNoneAvailable");
            }
        }

        private void UpdateRestricted()
        {
            // Returns when either restricted reference is unassigned, so a panel without the
            // restricted UI skips this step.
            if (this.restrictedRoot == null || this.restrictedText == null) return;

            this.restrictedRoot.SetActive(this.IsMissionRestricted);

            // Without a restricted description the text keeps what it held before, but the root is
            // still toggled.
            if (string.IsNullOrEmpty(this.MissionData.restrictedDescription) == false)
            {
                this.restrictedText.text = Game.GetMissionString(this.MissionData.restrictedDescription);
            }
        }


        private void ViewAdversaryButton_OnSelected(NavigableButton button, bool isSelected)
        {
            this.OnViewAdversaryButtonSelected(button, isSelected);
        }
    }
}
