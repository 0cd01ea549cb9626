/*
 * Drives a mission status overlay: Show binds the panel to one Mission, subscribes to its clock
 * and trigger events, and builds a detail row for each qualifying trigger, while Hide detaches
 * those handlers and hides the panel. Rows are made from one of four prefabs and placed under
 * either a main or a non-main container. Each row is tracked by trigger ID in a dictionary and
 * also in one list per container, so removals can find it and sorting can reorder it. Each
 * container is shown only while its list has rows, and the turn counter is rewritten on every
 * clock update.
 */
using Peltetix.SRRW.Engine;
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MissionHUDController : AnimatingPanel
    {
        [Header("Clock")]
        [SerializeField] private TextMeshProUGUI dayValue;
        [SerializeField] private TextMeshProUGUI hourValue;
        [SerializeField] private TextMeshProUGUI minuteValue;

        [Header("Objectives")]
        [SerializeField] private TextMeshProUGUI turnCountText;
        [SerializeField] private TextMeshProUGUI missionNameText;
        [SerializeField] private GameObject mainMissionTriggerContainer;
        [SerializeField] private GameObject nonMainMissionTriggerContainer;
        /// <summary>
        /// Prefabs for trigger rows; which one a trigger gets depends on its type and on its data's
        /// mode, as worked out in OnMissionTriggerAdded.
        /// </summary>
        [SerializeField] private GameObject timedEventPrefab;
        [SerializeField] private GameObject countdownPrefab;
        [SerializeField] private GameObject collectPrefab;
        [SerializeField] private GameObject genericPrefab;

        private float startingFontSize;
        private Sequence dayChangeSequence;

        private float currentMinutes;
        /// <summary>
        /// Maps trigger ID to its row so OnMissionTriggerRemoved can find and destroy it; each row
        /// added is also put in one of the two lists below, matching the container it was parented
        /// to.
        /// </summary>
        private Dictionary<string, MissionTriggerDetailController> missionTriggerDetails = new Dictionary<string, MissionTriggerDetailController>();
        private List<MissionTriggerDetailController> mainMissionTriggerControllers = new List<MissionTriggerDetailController>();
        private List<MissionTriggerDetailController> nonMainMissionTriggerControllers = new List<MissionTriggerDetailController>();

        /// <summary>
        /// The mission currently bound; Hide reads it to unsubscribe, so it has to be the object
        /// Show subscribed to.
        /// </summary>
        public Mission Mission { get; private set; }

        protected override void Init()
        {
            startingFontSize = dayValue.fontSize;
            base.Init();
        }

        public void Show(Mission mission)
        {
            // Lazy initialisation lets Show be called before the panel has initialised itself.
            if (!isInitialized)
            {
                Init();
            }

            Mission = mission;
            // A null mission leaves Mission null and returns before clearing rows, subscribing or
            // making the panel visible.
            if (mission == null)
            {
                return;
            }

            // Destroys rows from any previous mission so the ID map and lists start empty before
            // rows are rebuilt.
            ClearAll();

            missionNameText.text = mission.Name;
            // The turn number is one-based hours since the clock started: day 1, hour 5 gives 1*24
            // + 5 + 1 = 30.
            turnCountText.text = Tools.GetPooledStringFromInt(
                (mission.Clock.ClockDay * 24) + mission.Clock.ClockHour + 1);

            // These subscriptions are undone in Hide; without that, the mission would keep calling
            // into this panel after it is hidden.
            mission.Clock.OnClockUpdate += OnClockUpdate;
            mission.OnMissionTriggerAdded += OnMissionTriggerAdded;
            mission.OnMissionTriggerRemoved += OnMissionTriggerRemoved;

            // Catches up on triggers that were already active before subscribing; only those whose
            // Task is null get a row here, while triggers reported later through the event are not
            // filtered on Task.
            for (int i = 0, len = mission.ActiveTriggers.Count; i < len; i++)
            {
                if (mission.ActiveTriggers[i].Task == null)
                {
                    OnMissionTriggerAdded(mission.ActiveTriggers[i]);
                }
            }

            SetVisible(true);
        }

        public void Hide()
        {
            if (!isInitialized)
            {
                Init();
            }

            // Handlers are detached before the isDestroyed check, so a panel torn down while a
            // mission is still bound stops receiving its events.
            if (Mission != null)
            {
                Mission.Clock.OnClockUpdate -= OnClockUpdate;
                Mission.OnMissionTriggerAdded -= OnMissionTriggerAdded;
                Mission.OnMissionTriggerRemoved -= OnMissionTriggerRemoved;
            }
            Mission = null;

            // Once destroyed, the panel only detaches handlers and leaves visibility alone.
            if (isDestroyed)
            {
                return;
            }

            SetVisible(false);
        }

        /// <summary>
        /// Empties both containers and all three lookups together so they stay in step.
        /// </summary>
        private void ClearAll()
        {
            Tools.DestroyChildren(mainMissionTriggerContainer);
            Tools.DestroyChildren(nonMainMissionTriggerContainer);
            missionTriggerDetails.Clear();
            mainMissionTriggerControllers.Clear();
            nonMainMissionTriggerControllers.Clear();
        }

        private void OnClockUpdate(int previousDay, int previousHour, int currentDay,
                                   int currentHour, int hoursElapsed)
        {
            // Same one-based turn formula as Show, using the new day and hour; the other arguments
            // are not used.
            turnCountText.text = Tools.GetPooledStringFromInt((currentDay * 24) + currentHour + 1);
        }

        private void OnMissionTriggerAdded(MissionTrigger missionTrigger)
        {
            // Hidden triggers and those tagged bossArrival or rebelPower get no row; other tags
            // make no difference.
            if (missionTrigger.Hidden
                || missionTrigger.UITags.Contains("bossArrival")
                || missionTrigger.UITags.Contains("rebelPower"))
            {
                return;
            }

            GameObject prefab = null;
            // TimedEvent and TimeElapsed share a prefab. For Countdown and Collect, a mode of 1 or
            // less keeps the matching prefab and a higher mode swaps them, so a Countdown with
            // mode 2 gets collectPrefab. Any other type gets no row.
            switch (missionTrigger.Type)
            {
                case MissionTrigger.TriggerType.TimedEvent:
                    prefab = timedEventPrefab;
                    break;
                case MissionTrigger.TriggerType.TimeElapsed:
                    prefab = timedEventPrefab;
                    break;
                case MissionTrigger.TriggerType.Countdown:
                    prefab = missionTrigger.MissionTriggerData.mode <= 1 ? countdownPrefab : collectPrefab;
                    break;
                case MissionTrigger.TriggerType.Collect:
                    prefab = missionTrigger.MissionTriggerData.mode <= 1 ? collectPrefab : countdownPrefab;
                    break;
                default:
                    return;
            }

            // Mode 3 overrides the choice above, so a Collect with mode 3 uses genericPrefab
            // rather than countdownPrefab.
            if (missionTrigger.MissionTriggerData.mode == 3)
            {
                prefab = genericPrefab;
            }

            MissionTriggerDetailController controller = null;
            // mainMission picks both the parent container and the list that tracks the row, and is
            // passed on to Configure so the row can size its text.
            if (missionTrigger.MissionTriggerData.mainMission)
            {
                controller = Tools.AddChild<MissionTriggerDetailController>(
                    mainMissionTriggerContainer, prefab, missionTrigger.ID, true);
                mainMissionTriggerControllers.Add(controller);
            }
            else
            {
                controller = Tools.AddChild<MissionTriggerDetailController>(
                    nonMainMissionTriggerContainer, prefab, missionTrigger.ID, true);
                nonMainMissionTriggerControllers.Add(controller);
            }

            // Indexer assignment rather than Add, so a repeated ID replaces the stored entry
            // instead of throwing.
            missionTriggerDetails[missionTrigger.ID] = controller;
            controller.Configure(missionTrigger, missionTrigger.MissionTriggerData.mainMission);

            // Both lists are re-sorted after each add so the sibling order under each container
            // follows uiSortOrder.
            SortMissionTriggers(mainMissionTriggerControllers);
            SortMissionTriggers(nonMainMissionTriggerControllers);

            // A container with no rows is hidden.
            mainMissionTriggerContainer.SetActive(mainMissionTriggerControllers.Count > 0);
            nonMainMissionTriggerContainer.SetActive(nonMainMissionTriggerControllers.Count > 0);
        }

        private void OnMissionTriggerRemoved(MissionTrigger missionTrigger)
        {
            // IDs with no row, such as triggers filtered out when they were added, are ignored.
            if (!missionTriggerDetails.ContainsKey(missionTrigger.ID))
            {
                return;
            }

            MissionTriggerDetailController controller = missionTriggerDetails[missionTrigger.ID];
            // A row is in only one list, so the else-if stops after the first match.
            if (mainMissionTriggerControllers.Contains(controller))
            {
                mainMissionTriggerControllers.Remove(controller);
            }
            else if (nonMainMissionTriggerControllers.Contains(controller))
            {
                nonMainMissionTriggerControllers.Remove(controller);
            }

            // The lookups drop the row along with its GameObject; no re-sort is needed because
            // removing a row keeps the rest in order.
            Tools.SafeDestroy(controller.gameObject);
            missionTriggerDetails.Remove(missionTrigger.ID);

            mainMissionTriggerContainer.SetActive(mainMissionTriggerControllers.Count > 0);
            nonMainMissionTriggerContainer.SetActive(nonMainMissionTriggerControllers.Count > 0);
        }

        /// <summary>
        /// Orders rows ascending by uiSortOrder, then moves each to the end of its parent in that
        /// order so the sibling order follows the list: orders 5, 1, 3 end up as 1, 3, 5. List.Sort
        /// is not stable, so rows with equal uiSortOrder can swap places.
        /// </summary>
        private void SortMissionTriggers(List<MissionTriggerDetailController> controller)
        {
            if (controller == null || controller.Count == 0)
            {
                return;
            }

            controller.Sort((x, y) =>
                x.MissionTrigger.MissionTriggerData.uiSortOrder.CompareTo(
                    y.MissionTrigger.MissionTriggerData.uiSortOrder));

            for (int i = 0, len = controller.Count; i < len; i++)
            {
                controller[i].transform.SetAsLastSibling();
            }
        }

        private void TimeTweenSetter(float minutes)
        {
            currentMinutes = minutes;

            int days = (int)(minutes / 60f / 24f);
            int hours = ((int)(minutes / 60f)) % 24;
            int mins = (int)minutes - (days * 24 * 60) - (hours * 60);

            string dayString = Tools.GetPooledStringFromTimeInt(days);
            if (!dayValue.text.Equals(dayString))
            {
                float startingSize = startingFontSize;
                dayChangeSequence?.Kill();
                dayChangeSequence = DOTween.Sequence();
                dayChangeSequence.Append(DOTween.To(
                    () => startingSize,
                    (x) => dayValue.fontSize = x,
                    startingSize * 2, 0.5f)
                    .SetEase(Ease.InQuint));
                dayChangeSequence.AppendInterval(0.4f);
                dayChangeSequence.Append(DOTween.To(
                    () => dayValue.fontSize,
                    (x) => dayValue.fontSize = x,
                    startingSize, 0.5f)
                    .SetEase(Ease.InQuint));
            }

            dayValue.text = dayString;
            hourValue.text = Tools.GetPooledStringFromTimeInt(hours);
            minuteValue.text = Tools.GetPooledStringFromTimeInt(mins);
        }
    }
}
