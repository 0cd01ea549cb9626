/*
 * Shows an info panel for the task at a map point and lets the player carry it out. Configure
 * stores the area task, free-look flag and position, then Refresh picks the task to show (the area
 * task's layer task when it has one), loads event stage and option data, and builds one of three
 * layouts: reinforcements, a small basic panel, or the full normal panel. The requirement and
 * resource checks set areTaskRequirementsMet, which OnConfirm checks with its other guards before
 * performing the task. A change of input scheme reruns Refresh. The map controller's confirm input
 * is subscribed in ShowInternal and removed in HideInternal, and the on-screen buttons call the
 * same OnConfirm.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.EventStage;
using static Peltetix.SRRW.UI.AudioController;
using static Peltetix.SRRW.UI.MapController;
using static Peltetix.SRRW.UI.AnimatingPanel;

namespace Peltetix.SRRW.UI
{
    public class MapTaskInfoPanel : BaseAnimatingMapInfoPanel
    {
        #region SerializeFields
        [Header("Map Task Info Panel")]
        [SerializeField] private GameObject normalPanelRoot;

        [SerializeField] private TextMeshProUGUI taskNameText;
        [SerializeField] private TextMeshProUGUI stateDescription;
        [SerializeField] private TextMeshProUGUI eventDescription;

        [SerializeField] private GameObject eventOptionDetailsRoot;
        [SerializeField] private NavigableButton eventOptionButton;
        [SerializeField] private Image eventOptionButtonInputIcon;
        [SerializeField] private TextMeshProUGUI eventOptionText;
        [SerializeField] private TextMeshProUGUI eventOptionRequirementText;

        [SerializeField] private GameObject turnCostRoot;
        [SerializeField] private TextMeshProUGUI turnCostText;
        [SerializeField] private GameObject resourceCostRoot;
        [SerializeField] private HudViewPlayerResourceCell resourceCellTemplate;

        [SerializeField] private GameObject mapLinkOnlyRoot;
        [SerializeField] private NavigableButton mapLinkOnlyButton;
        [SerializeField] private Image mapLinkOnlyButtonInputIcon;

        [Header("LayerTask")]
        [SerializeField] private GameObject blockedTaskRoot;
        [SerializeField] private TextMeshProUGUI blockedTaskNameText;

        [Header("MissionTrigger")]
        [SerializeField] private GameObject missionTriggerRoot;
        [SerializeField] private TextMeshProUGUI missionTriggerLabel;
        [SerializeField] private GameObject turnBasedCounterRoot;
        [SerializeField] private TextMeshProUGUI turnBasedCounterText;
        [SerializeField] private GameObject valueBasedCounterRoot;
        [SerializeField] private Slider valueBasedCounterSlider;
        [SerializeField] private Image valueBasedCounterSliderImage;
        [SerializeField] private LayoutElement valueBasedCounterSliderLayoutElement;

        [Header("Basic Panel")]
        [SerializeField] private GameObject basicPanelRoot;
        [SerializeField] private NavigableButton basicPanelButton;
        [SerializeField] private TextMeshProUGUI basicPanelTurnCounterText;
        [SerializeField] private GameObject basicPanelResourceCostRoot;
        [SerializeField] private Image basicPanelButtonInputIcon;

        [Header("Pointer")]
        [SerializeField] private GameObject pointerRoot;

        [Header("Audio")]
        [SerializeField] private AudioClip interactWithTaskPointAudio;
        #endregion

        #region NonSerializedFields
        private GameInputListener inputListener;
        private string executeAction;

        private bool areTaskRequirementsMet;
        private bool isReinforcements;
        private bool isBasicPanel;
        private bool isFreeLookMode;
        private bool doesTaskHaveEvent;

        /// <summary>
        /// The task at the map point as passed to Configure. activeTask is what the panel
        /// describes: its LayerTask when one is set, otherwise the same object.
        /// </summary>
        private MapTask areaTask;
        private MapTask activeTask;
        private EventStageData eventStageData;
        private EventStage.EventType eventType;
        /// <summary>
        /// Every option for the current event, keyed by ID. eventOptionData is filled only when
        /// there is exactly one option; with several options it stays null.
        /// </summary>
        private Dictionary<string, EventOptionData> eventOptions;
        private EventOptionData eventOptionData;
        private MissionTrigger reinforcementsMissionTrigger;

        /// <summary>
        /// Pools of resource cost cells, one for each layout. Cells are cloned from
        /// resourceCellTemplate as needed and are never removed, only hidden.
        /// </summary>
        private List<HudViewPlayerResourceCell> resourceCells = new List<HudViewPlayerResourceCell>();
        private List<HudViewPlayerResourceCell> basicPanelResourceCells = new List<HudViewPlayerResourceCell>();
        #endregion

        #region Getters / Setters
        /// <summary>
        /// The panel may show only when there is a resolved task and that task is not hidden.
        /// ShowInternal checks this before animating in.
        /// </summary>
        public bool AllowUIToShow => activeTask != null && !activeTask.Hidden;
        public MapTask ActiveTask => activeTask;
        /// <summary>
        /// Set at the end of Refresh from the requirement and cost checks. The early return for a
        /// basic panel without an event leaves the previous value unchanged.
        /// </summary>
        public bool CanPlayerPerformTask { get; private set; }
        #endregion

        #region Methods
        /// <summary>
        /// The basic panel button shares the event option handler, so both confirm the same task.
        /// base.Init runs last, after the handlers are hooked and the template cell is hidden.
        /// </summary>
        protected override void Init()
        {
            // Subscribe to our buttons' OnSelected events
            eventOptionButton.OnSelected += EventOptionButton_OnSelected;
            mapLinkOnlyButton.OnSelected += MapLinkOnlyButton_OnSelected;
            basicPanelButton.OnSelected += EventOptionButton_OnSelected;

            // Hide the default resource cell
            resourceCellTemplate.SetVisible(false);

            // Initialize the animated panel
            base.Init();
        }

        /// <summary>
        /// Moves the scheme-change subscription from the old listener to the new one. It then calls
        /// the handler at once, so the button icons match the current scheme without waiting for a
        /// change. Passing null only detaches the old listener.
        /// </summary>
        public void SetInputListener(GameInputListener inputListener, string executeAction)
        {
            // Unsubscribe from old input listener events
            if (this.inputListener != null)
            {
                this.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
            }

            // Set our new state
            this.inputListener = inputListener;
            this.executeAction = executeAction;

            // Subscribe to new input listener events
            if (this.inputListener != null)
            {
                this.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                // Fires the handler once by hand. That runs Refresh, which fetches icons for
                // executeAction, so executeAction must be set before this line.
                OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
            }
        }

        /// <summary>
        /// The task and flag are stored before Refresh because Refresh reads them, not the
        /// arguments. Free-look mode disables every button and hides every input icon.
        /// </summary>
        public void Configure(MapTask areaTask, Vector3 position, bool isFreeLookMode = false)
        {
            this.areaTask = areaTask;
            this.isFreeLookMode = isFreeLookMode;
            SetPosition(position);
            Refresh();
        }

        /// <summary>
        /// Does nothing until Configure has given an area task. Each call first hides all three
        /// roots, then lets the chosen layout turn its own parts back on.
        /// </summary>
        public void Refresh()
        {
            if (areaTask == null)
            {
                return;
            }

            if (inputListener != null)
            {
                // Each button gets the platform icon for the execute action, and the icon shows
                // only when one exists and the panel is not in free-look mode.
                eventOptionButtonInputIcon.sprite = inputListener.GetPlatformSpriteForInputAction(executeAction);
                eventOptionButtonInputIcon.gameObject.SetActive(eventOptionButtonInputIcon.sprite != null && !isFreeLookMode);

                mapLinkOnlyButtonInputIcon.sprite = inputListener.GetPlatformSpriteForInputAction(executeAction);
                mapLinkOnlyButtonInputIcon.gameObject.SetActive(mapLinkOnlyButtonInputIcon.sprite != null && !isFreeLookMode);

                basicPanelButtonInputIcon.sprite = inputListener.GetPlatformSpriteForInputAction(executeAction);
                basicPanelButtonInputIcon.gameObject.SetActive(basicPanelButtonInputIcon.sprite != null && !isFreeLookMode);

                // With keyboard and mouse the on-screen buttons are hidden. Any other scheme shows
                // them.
                eventOptionButton.SetVisible(inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
                mapLinkOnlyButton.SetVisible(inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
                basicPanelButton.SetVisible(inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }

            // A reinforcements trigger wins over any event on the task. This branch skips the
            // event lookup and leaves isBasicPanel and doesTaskHaveEvent as they were.
            if (areaTask != null && areaTask.DoActiveTriggersContainUITag(UITags.REINFORCEMENTS))
            {
                isReinforcements = true;
                reinforcementsMissionTrigger = areaTask.GetMissionTriggerWithUITag(UITags.REINFORCEMENTS);
                activeTask = areaTask.LayerTask != null ? areaTask.LayerTask : areaTask;
            }
            else
            {
                isReinforcements = false;
                reinforcementsMissionTrigger = null;

                // The event fields are cleared first so that data from an earlier task cannot
                // carry over when the new task has no event or no options.
                eventStageData = null;
                eventOptions = null;
                eventOptionData = null;

                activeTask = areaTask.LayerTask != null ? areaTask.LayerTask : areaTask;
                string eventID = activeTask.EventIDForCurrentState;
                if (Game.HasEvent(eventID))
                {
                    doesTaskHaveEvent = true;
                    eventStageData = Game.GetEventStageData(eventID);
                    // When the string does not parse, TryParse still writes eventType, setting it
                    // to the enum's default value.
                    Enum.TryParse(eventStageData.eventType, out eventType);
                    if (Game.HasEventOptionData(eventID))
                    {
                        eventOptions = Game.GetAllEventOptionData(eventID);
                        // With a single option there is nothing to choose, so that option is taken
                        // straight from the dictionary's enumerator and shown inline.
                        if (eventOptions.Count == 1)
                        {
                            var optionIterator = eventOptions.GetEnumerator();
                            optionIterator.MoveNext();
                            eventOptionData = optionIterator.Current.Value;
                        }
                    }
                }
                else
                {
                    doesTaskHaveEvent = false;
                }

                // The basic layout is used when the task has no label or state description and
                // there is no event text or single-option text. The null-conditional operators
                // make missing data count as empty. For example, a task with an empty label and
                // description whose only event has blank texts gives true.
                isBasicPanel =
                    string.IsNullOrEmpty(activeTask?.Label) &&
                    string.IsNullOrEmpty(activeTask?.DescriptionForCurrentState) &&
                    string.IsNullOrEmpty(eventStageData?.eventText) &&
                    string.IsNullOrEmpty(eventOptionData?.optionText);
            }

            // Starts from "met" so that layouts which never run the requirement check,
            // reinforcements for example, still allow the task.
            areTaskRequirementsMet = true;
            normalPanelRoot.SetActive(false);
            basicPanelRoot.SetActive(false);
            pointerRoot.SetActive(false);

            if (isReinforcements)
            {
                ReinforcementsRefresh();
            }
            else if (isBasicPanel && doesTaskHaveEvent)
            {
                BasicTaskRefresh();
            }
            else if (isBasicPanel && !doesTaskHaveEvent)
            {
                // A basic panel with no event has nothing to show, so every root stays hidden and
                // CanPlayerPerformTask is not recomputed.
                return;
            }
            else
            {
                NormalTaskRefresh();
            }

            CanPlayerPerformTask = areaTask != null && areTaskRequirementsMet;
        }
        #endregion

        #region Show / Hide
        protected override void ShowInternal(float time = -1f)
        {
            if (AllowUIToShow)
            {
                // Animate the panel into view
                if (time < 0)
                {
                    SetVisible(true);
                }
                else
                {
                    SetVisible(true, time);
                }

                // Paired with the removal in HideInternal, so the confirm input acts on this panel
                // only while it has been shown.
                MapController.InputListener.OnConfirm += OnConfirm;
            }
        }

        protected override void HideInternal(float time = -1)
        {
            // Hide the panel
            if (time < 0)
            {
                SetVisible(false);
            }
            else
            {
                SetVisible(false, time);
            }

            // The unsubscribe runs only when MapController is set.
            if (MapController != null)
            {
                MapController.InputListener.OnConfirm -= OnConfirm;
            }
        }
        #endregion

        /// <summary>
        /// Hides every optional part first, then turns back on only those the current task, event
        /// and option data call for.
        /// </summary>
        private void NormalTaskRefresh()
        {
            normalPanelRoot.SetActive(true);
            pointerRoot.SetActive(true);

            eventDescription.gameObject.SetActive(false);
            eventOptionDetailsRoot.SetActive(false);
            eventOptionRequirementText.gameObject.SetActive(false);
            resourceCostRoot.SetActive(false);
            turnCostRoot.SetActive(false);
            stateDescription.gameObject.SetActive(false);
            blockedTaskRoot.SetActive(false);
            resourceCellTemplate.transform.parent.gameObject.SetActive(false);
            mapLinkOnlyRoot.SetActive(false);

            taskNameText.text = activeTask.Label;
            if (!string.IsNullOrEmpty(activeTask.DescriptionForCurrentState))
            {
                stateDescription.gameObject.SetActive(true);
                stateDescription.text = activeTask.DescriptionForCurrentState;
            }

            if (eventStageData != null)
            {
                eventDescription.gameObject.SetActive(true);
                eventDescription.text = Game.GetEventString(eventStageData.eventText);
                if (eventOptions != null)
                {
                    // The option details follow the same rule as the buttons: they are hidden with
                    // keyboard and mouse and shown for other schemes or when there is no listener.
                    eventOptionDetailsRoot.SetActive(inputListener != null ? inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse : true);
                    // With several options the panel offers a generic examine prompt and shows no
                    // cost or requirements. Those are shown only for a single option.
                    if (eventOptions.Count > 1)
                    {
                        eventOptionText.text = Game.GetUIString("mapTaskInfoPanelExamine");
                        eventOptionButtonInputIcon.gameObject.SetActive(!isFreeLookMode);
                        eventOptionButton.SetEnabled(!isFreeLookMode);
                    }
                    else if (eventOptions.Count == 1 && eventOptionData != null)
                    {
                        eventOptionText.text = Game.GetEventString(eventOptionData.optionText);
                        // The turn cost row shows only for a positive time cost. A cost of 0 hides
                        // it.
                        turnCostRoot.SetActive(eventOptionData.timeCost > 0);
                        turnCostText.text = Tools.GetPooledStringFromInt(eventOptionData.timeCost);
                        UpdateEventOptionRequirements(eventOptionData);
                    }
                }
            }
            else if (activeTask.HasMapLink)
            {
                mapLinkOnlyRoot.SetActive(true);
                mapLinkOnlyButton.SetEnabled(!isFreeLookMode);
                mapLinkOnlyButtonInputIcon.gameObject.SetActive(!isFreeLookMode);
            }

            // When a layer task blocks the area task, the blocked line names the outer area task.
            // The title above shows the layer task.
            if (areaTask.LayerTask != null)
            {
                blockedTaskRoot.SetActive(true);
                blockedTaskNameText.text = string.Format(Game.GetUIString("mapTaskInfoPanelBlockedTaskName"), areaTask.Label);
            }

            // Only the first active trigger of the shown task is displayed. With no triggers, null
            // hides the trigger section.
            RefreshMissionTrigger(activeTask.ActiveTriggers.Count > 0 ? activeTask.ActiveTriggers[0] : null);
        }

        private void BasicTaskRefresh()
        {
            basicPanelRoot.SetActive(true);
            basicPanelResourceCostRoot.SetActive(false);

            if (eventOptionData != null)
            {
                basicPanelTurnCounterText.text = Tools.GetPooledStringFromInt(eventOptionData.timeCost);
            }

            basicPanelButtonInputIcon.gameObject.SetActive(basicPanelButtonInputIcon.sprite != null && !isFreeLookMode);
            basicPanelButton.SetEnabled(!isFreeLookMode);

            UpdateEventOptionRequirements(eventOptionData);
        }

        /// <summary>
        /// A fixed layout built from UI strings. It never runs the requirement or cost check, so
        /// areTaskRequirementsMet keeps the true set in Refresh.
        /// </summary>
        private void ReinforcementsRefresh()
        {
            normalPanelRoot.SetActive(true);
            pointerRoot.SetActive(true);

            taskNameText.text = Game.GetUIString("mapTaskReinforcementsTitle");
            eventDescription.text = Game.GetUIString("mapTaskReinforcementsDescription");
            eventDescription.gameObject.SetActive(true);
            stateDescription.gameObject.SetActive(false);

            eventOptionText.text = Game.GetUIString("mapTaskReinforcementsCountdownDescription");

            turnCostRoot.SetActive(true);
            // The trigger's X value is shown as the countdown number in the turn cost row.
            turnCostText.text = Tools.GetPooledStringFromInt(reinforcementsMissionTrigger.X);

            eventOptionDetailsRoot.SetActive(true);
            eventOptionRequirementText.gameObject.SetActive(false);
            resourceCostRoot.SetActive(false);
            eventOptionButtonInputIcon.gameObject.SetActive(false);

            mapLinkOnlyRoot.SetActive(false);
            mapLinkOnlyButtonInputIcon.gameObject.SetActive(false);

            blockedTaskRoot.SetActive(false);
            missionTriggerRoot.SetActive(false);
        }

        /// <summary>
        /// Chooses at most one counter for a visible trigger. Both counters are hidden first, so a
        /// trigger that matches no case shows only its name.
        /// </summary>
        private void RefreshMissionTrigger(MissionTrigger missionTrigger)
        {
            // Hide the mission trigger root by default.
            if (missionTrigger == null || missionTrigger.Hidden)
            {
                missionTriggerRoot.SetActive(false);
                return;
            }

            // Update the root with the visibility and color of the trigger
            missionTriggerRoot.SetActive(true);
            missionTriggerLabel.text = missionTrigger.Name;
            // The label's current colour is passed in to GetColor.
            missionTriggerLabel.color = missionTrigger.GetColor(missionTriggerLabel.color);

            // Disable all default helpers
            turnBasedCounterRoot.SetActive(false);
            valueBasedCounterRoot.SetActive(false);

            // The NAME_ONLY marker prevents a counter (turn or otherwise) from showing
            if (missionTrigger.UITags.Contains(UITags.NAME_ONLY))
            {
                return;
            }

            // Show the proper helper (counter) based on the type of mission trigger
            switch (missionTrigger.Type)
            {
                // Timed-event and elapsed-time triggers show their name but no counter.
                case MissionTrigger.TriggerType.TimedEvent:
                case MissionTrigger.TriggerType.TimeElapsed:
                    break;
                case MissionTrigger.TriggerType.Countdown:
                    // A Countdown trigger shows a slider running from 0 to Y with X as the value
                    // when it has VALUE_COUNTER, which takes precedence over TURN_COUNTER. With
                    // only TURN_COUNTER it shows X as a number.
                    if (missionTrigger.UITags.Contains(UITags.VALUE_COUNTER))
                    {
                        ShowValueBasedCounter(Convert.ToInt32(0), Convert.ToInt32(missionTrigger.Y), Convert.ToInt32(missionTrigger.X));
                    }
                    else if (missionTrigger.UITags.Contains(UITags.TURN_COUNTER))
                    {
                        ShowTurnBasedCounter(Convert.ToInt32(missionTrigger.X));
                    }
                    break;
                case MissionTrigger.TriggerType.Collect:
                    // A Collect trigger gets the value slider only when it has VALUE_COUNTER and
                    // does not have TURN_COUNTER.
                    if (!missionTrigger.UITags.Contains(UITags.TURN_COUNTER) && missionTrigger.UITags.Contains(UITags.VALUE_COUNTER))
                    {
                        ShowValueBasedCounter(0, Convert.ToInt32(missionTrigger.Y), Convert.ToInt32(missionTrigger.X));
                    }
                    break;
                default:
                    break;
            }
        }

        private void ShowTurnBasedCounter(int turnsRemaining)
        {
            turnBasedCounterRoot.SetActive(true);
            turnBasedCounterText.text = Tools.GetPooledStringFromInt(turnsRemaining);
        }

        private void ShowValueBasedCounter(int min, int max, int current)
        {
            valueBasedCounterRoot.SetActive(true);
            valueBasedCounterSlider.minValue = min;
            valueBasedCounterSlider.maxValue = max;
            valueBasedCounterSlider.value = current;
            // The slider's width grows with its range: one sprite texture width per unit of
            // maxValue. For example, a 12-pixel texture and a max of 5 give a preferred width of
            // 60.
            valueBasedCounterSliderLayoutElement.preferredWidth = valueBasedCounterSliderImage.sprite.texture.width * valueBasedCounterSlider.maxValue;
        }

        /// <summary>
        /// Checks the option's five requirements and shows the first one that fails. It then lays
        /// out the resource cost cells and sets areTaskRequirementsMet along with the state of the
        /// matching button and icon. With no option data it returns and changes nothing.
        /// </summary>
        private void UpdateEventOptionRequirements(Data.EventOptionData eventOptionData)
        {
            if (eventOptionData == null)
            {
                return;
            }

            bool hasUnitIDs = Game.PlayerSquad.HasUnitIDs(eventOptionData.requiredUnitIDs);
            bool excludesIDs = Game.PlayerSquad.ExcludesUnitIDs(eventOptionData.forbiddenUnitIDs);
            bool hasUnitTags = Game.PlayerSquad.HasUnitWithTags(eventOptionData.requiredUnitTags);
            bool hasRequiredEquipment = Game.DoesPlayerHaveEquipment(eventOptionData.equipmentRequired);
            // Needing an empty squad position fails only when the option asks for one and the
            // squad is full.
            bool hasSlot = !eventOptionData.requiresEmptyPositionInSquad || !Game.PlayerSquad.IsSquadFull;
            bool requirementsFailed = !(hasUnitIDs && excludesIDs && hasUnitTags && hasRequiredEquipment && hasSlot);

            // The reason text appears only on the normal panel. The basic panel shows just the
            // disabled button.
            eventOptionRequirementText.gameObject.SetActive(requirementsFailed && !isBasicPanel);
            if (requirementsFailed && !isBasicPanel)
            {
                // Only one reason is reported, in this order: required unit, forbidden unit,
                // required tag, equipment, squad slot.
                if (!hasUnitIDs)
                {
                    // The set difference leaves the required IDs the squad lacks, and the first ID
                    // the enumerator yields is named. For example, required {a, b} minus squad {a}
                    // leaves b.
                    HashSet<string> missingUnitIDs = new HashSet<string>(eventOptionData.requiredUnitIDs);
                    HashSet<string> playerUnitIDs = Game.PlayerSquad.GetUnitIDHash();
                    missingUnitIDs.ExceptWith(playerUnitIDs);
                    var missingUnitIDIterator = missingUnitIDs.GetEnumerator();
                    missingUnitIDIterator.MoveNext();
                    var missingUnitID = missingUnitIDIterator.Current;
                    UnitData missingUnit = Game.GetUnitData(missingUnitID);
                    string missingUnitName = $"{missingUnit.GetLocalizedFirstName(Game)} {missingUnit.GetLocalizedLastName(Game)}";
                    eventOptionRequirementText.text = string.Format(Game.GetUIString("mapTaskInfoPanelRequiresUnit"), missingUnitName);
                }
                else if (!excludesIDs)
                {
                    HashSet<string> missingUnitSetIDs = new HashSet<string>(eventOptionData.forbiddenUnitIDs);
                    HashSet<string> playerUnitIDs = Game.PlayerSquad.GetUnitIDHash();
                    // The intersection leaves the forbidden IDs that are in the squad, and the
                    // first one is named as the unit to remove.
                    missingUnitSetIDs.IntersectWith(playerUnitIDs);
                    var missingUnitIDIterator = missingUnitSetIDs.GetEnumerator();
                    missingUnitIDIterator.MoveNext();
                    var missingUnitID = missingUnitIDIterator.Current;
                    UnitData missingUnit = Game.GetUnitData(missingUnitID);
                    string missingUnitName = $"{missingUnit.GetLocalizedFirstName(Game)} {missingUnit.GetLocalizedLastName(Game)}";
                    eventOptionRequirementText.text = string.Format(Game.GetUIString("mapTaskInfoPanelExcludesUnit"), missingUnitName);
                }
                else if (!hasUnitTags)
                {
                    HashSet<string> missingUnitTags = new HashSet<string>(eventOptionData.requiredUnitTags);
                    HashSet<string> playerUnitTags = Game.PlayerSquad.GetUnitTagHash();
                    missingUnitTags.ExceptWith(playerUnitTags);
                    HashSet<string>.Enumerator missingUnitTagsEnumerator = missingUnitTags.GetEnumerator();
                    missingUnitTagsEnumerator.MoveNext();
                    string missingTag = missingUnitTagsEnumerator.Current;
                    // The tag message is a fixed string with no tag name filled in.
                    eventOptionRequirementText.text = Game.GetUIString("mapTaskInfoPanelRequiresUnitTags");
                }
                else if (!hasRequiredEquipment)
                {
                    // The difference gives the required equipment the player lacks, and the first
                    // missing item's localized name fills the message.
                    HashSet<string> missingEquipment = new HashSet<string>(eventOptionData.equipmentRequired);
                    HashSet<string> playerEquipment = Game.GetPlayerEquipmentIDHash();
                    missingEquipment.ExceptWith(playerEquipment);
                    var missingEquipmentIterator = missingEquipment.GetEnumerator();
                    missingEquipmentIterator.MoveNext();
                    var missingEquipmentID = missingEquipmentIterator.Current;
                    EquipmentData missingEquipmentData = Game.GetEquipmentData(missingEquipmentID);
                    eventOptionRequirementText.text = string.Format(Game.GetUIString("mapTaskInfoPanelRequiresEquipment"), Game.GetEquipmentString(missingEquipmentData.name));

                }
                else if (!hasSlot)
                {
                    eventOptionRequirementText.text = Game.GetUIString("mapTaskInfoPanelRequiresUnitSlot");
                }
            }

            ResourceCollection resourceCost = new ResourceCollection(areaTask, eventOptionData.resourceCost);
            // The cost cells are shown in the layout that is being built. The basic panel uses its
            // own pool and root.
            List<HudViewPlayerResourceCell> resourceCellList = isBasicPanel ? basicPanelResourceCells : resourceCells;

            // Hide all existing resource cells.
            for (int i = 0; i < resourceCellList.Count; i++)
            {
                resourceCellList[i].SetVisible(false);
            }

            // Make sure we have enough resource cells to show all resources.
            GameObject resourceCostRootObj = isBasicPanel ? basicPanelResourceCostRoot : resourceCellTemplate.transform.parent.gameObject;
            // Grows the pool until it has one cell per cost entry. For example, a cost Size of 3
            // with 1 pooled cell clones 2 more. A smaller Size clones nothing.
            for (int i = 0, missingCellCount = resourceCost.Size - resourceCellList.Count; i < missingCellCount; i++)
            {
                HudViewPlayerResourceCell resourceCell = Instantiate(resourceCellTemplate, resourceCostRootObj.transform);
                resourceCell.SetVisible(false);
                resourceCellList.Add(resourceCell);
            }

            // Show those resources.
            resourceCostRootObj.SetActive(resourceCost.Size > 0);
            IEnumerable<ResourceType> resourceTypes = Game.GetAllResourceTypes();
            int resourceCellIndex = 0;
            // Cells are filled in the order Game lists the resource types, skipping types with no
            // cost. A cost the player cannot pay is shown in red, otherwise in white.
            foreach (ResourceType resourceType in resourceTypes)
            {
                if (resourceCost[resourceType] > 0 && resourceCellIndex < resourceCellList.Count)
                {
                    HudViewPlayerResourceCell cell = resourceCellList[resourceCellIndex];
                    cell.UpdateView(resourceType, resourceCost[resourceType]);
                    cell.SetVisible(true);
                    if (Game.PlayerResources[resourceType] >= resourceCost[resourceType])
                    {
                        cell.SetTextColour(Color.white);
                    }
                    else
                    {
                        cell.SetTextColour(Color.red);
                    }

                    resourceCellIndex++;
                }
            }

            // The task is allowed only when every requirement passes and the player can afford the
            // cost. Free-look mode also keeps the button and icon off.
            areTaskRequirementsMet = !requirementsFailed && Game.CanPlayerAfford(resourceCost.ReadOnly);
            (isBasicPanel ? basicPanelButtonInputIcon : eventOptionButtonInputIcon).gameObject.SetActive(areTaskRequirementsMet && !isFreeLookMode);
            (isBasicPanel ? basicPanelButton : eventOptionButton).SetEnabled(areTaskRequirementsMet && !isFreeLookMode);
        }

        /// <summary>
        /// Deselects the button at once and sends the press through OnConfirm, so a click meets the
        /// same guards as the confirm input.
        /// </summary>
        private void EventOptionButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected)
            {
                button.Select(false);
                OnConfirm();
            }
        }

        private void MapLinkOnlyButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected)
            {
                button.Select(false);
                OnConfirm();
            }
        }

        /// <summary>
        /// Returns unless the panel is fully visible, the map controller is idle, the requirements
        /// were met at the last refresh, the panel is not in free-look mode and no combat is
        /// running.
        /// </summary>
        private void OnConfirm()
        {
            if (State != PanelState.Visible
                || MapController.IsBusy
                || areaTask == null
                || !areTaskRequirementsMet
                || isFreeLookMode
                || Game.IsInCombat())
            {
                return;
            }

            // A layer task takes the place of the area task. The outer task is never performed
            // while a layer task is set, and the audio plays only when Game agrees the chosen task
            // can be performed.
            if (areaTask.LayerTask != null)
            {
                if (Game.CanPlayerPerformTask(areaTask.LayerTask))
                {
                    // Play the interaction audio
                    AudioController.Play(interactWithTaskPointAudio, mixerGroup: AudioController.MixerGroup.UI);

                    // Perform the task
                    Game.PerformTask(areaTask.LayerTask);
                }
                return;
            }
            else
            {
                if (Game.CanPlayerPerformTask(areaTask))
                {
                    // Play the interaction audio
                    AudioController.Play(interactWithTaskPointAudio, mixerGroup: AudioController.MixerGroup.UI);

                    // Perform the task
                    Game.PerformTask(areaTask);
                }
            }
        }

        /// <summary>
        /// A new scheme changes which icons and buttons appear, so the whole panel is rebuilt.
        /// </summary>
        private void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
        {
            Refresh();
        }
    }
}
