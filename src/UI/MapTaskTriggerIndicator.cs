/*
 * Shows a map marker for a mission trigger, either as a reinforcements countdown or as a default
 * view with a name, a progress bar or a turn counter. Configure stores the trigger and task,
 * places the panel, subscribes Refresh to the trigger's update event, draws once and fades in.
 * Each later trigger update re-runs Refresh, which picks the view from the trigger's UI tags.
 * Remove unsubscribes and hides with a flag set so that OnHideEnd destroys the object when the
 * hide finishes. Configure has to run before Remove, because Remove reads the stored trigger.
 */
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using DG.Tweening;
using TMPro;

namespace Peltetix.SRRW.UI
{
    public class MapTaskTriggerIndicator : AnimatingPanel
    {
        [Header("Default Trigger Indicator")]
        [SerializeField] private GameObject defaultRoot = null;
        [SerializeField] private TextMeshProUGUI nameText = null;
        [SerializeField] private TextMeshProUGUI infoText = null;

        [SerializeField] private GameObject progressContainer = null;
        [SerializeField] private RectTransform progressRectTransform = null;
        [SerializeField] private Image progressFillImage = null;
        [SerializeField] private Slider progressSlider = null;

        [SerializeField] private GameObject countdownRoot = null;
        [SerializeField] private TextMeshProUGUI countdownText = null;

        [Header("Reinforcements Trigger Indicator")]
        [SerializeField] private AnimatingPanel reinforcementsRoot = null;
        [SerializeField] private TextMeshProUGUI reinforcementsCountdownText = null;
        [SerializeField] private SpriteAnimationAsset reinforcementsCountdownAnimation3 = default;
        [SerializeField] private SpriteAnimationAsset reinforcementsCountdownAnimation2 = default;
        [SerializeField] private SpriteAnimationAsset reinforcementsCountdownAnimation1 = default;

        private MissionTrigger missionTrigger;
        private Engine.Map.MapTask task;
        /// <summary>
        /// Set only by Remove and read by OnHideEnd, so that an ordinary hide keeps the object
        /// while a removal destroys it.
        /// </summary>
        private bool doDestroyOnHide;

        public void Configure(MissionTrigger missionTrigger, Engine.Map.MapTask task, UnityEngine.Vector3 position)
        {
            this.missionTrigger = missionTrigger;
            this.task = task;
            SetPosition(position, 0f, false, Ease.OutQuad);
            // Refresh is subscribed and then called directly, so the first view is drawn now
            // instead of on the trigger's next update.
            missionTrigger.OnMissionTriggerUpdated += Refresh;
            Refresh(missionTrigger);

            SetVisible(true);
        }

        public void Remove()
        {
            // Unsubscribing comes before the destroyed check, so even a destroyed indicator stops
            // receiving the trigger's updates.
            missionTrigger.OnMissionTriggerUpdated -= Refresh;
            
            // An already destroyed indicator has nothing left to hide.
            if (isDestroyed)
            {
                return;
            }

            doDestroyOnHide = true;
            SetVisible(false);
        }

        private void Refresh(MissionTrigger missionTrigger)
        {
            // Updates can still arrive after the object has been destroyed, so they are ignored
            // here.
            if (isDestroyed)
            {
                return;
            }

            // The reinforcements tag takes precedence over every other tag, so a trigger that has
            // it never shows the default view.
            if (missionTrigger.UITags.Contains(UITags.REINFORCEMENTS))
            {
                RefreshForReinforcementsView();
                return;
            }

            RefreshForDefaultView();
        }

        private void RefreshForReinforcementsView()
        {
            defaultRoot.SetActive(false);
            // The root is shown first and then hidden again further down when the counter is above
            // 5.
            reinforcementsRoot.SetVisible(true);

            // X is read as the countdown. Above 5 the reinforcements root hides. At 5 or below,
            // the number is shown, and at 3, 2 and 1 the task's actor also switches to the
            // matching animation. For example, X = 2 shows "2" and sets
            // reinforcementsCountdownAnimation2, while X = 5 or 4 leaves the actor's animation
            // unchanged.
            int counterValue = missionTrigger.X;
            if (counterValue <= 5)
            {
                reinforcementsCountdownText.text = Tools.GetPooledStringFromInt(counterValue);

                // The task may have no actor on the map, so the animation swap is skipped when the
                // lookup returns null.
                TaskMapActor taskActor = MapController.GetTaskActor(task);
                if (taskActor != null)
                {
                    switch (counterValue)
                    {
                        case 3:
                            taskActor.Animation = reinforcementsCountdownAnimation3;
                            break;
                        case 2:
                            taskActor.Animation = reinforcementsCountdownAnimation2;
                            break;
                        case 1:
                            taskActor.Animation = reinforcementsCountdownAnimation1;
                            break;
                    }
                }

                reinforcementsRoot.SetVisible(true);
            }
            else
            {
                reinforcementsRoot.SetVisible(false);
            }
        }

        private void RefreshForDefaultView()
        {
            defaultRoot.SetActive(true);
            reinforcementsRoot.SetVisible(false, 0f);
            nameText.gameObject.SetActive(true);
            nameText.text = missionTrigger.Name;
            nameText.color = missionTrigger.GetColor(nameText.color);

            // A name-only trigger shows just its name, with no info text and no progress bar.
            if (missionTrigger.UITags.Contains(UITags.NAME_ONLY))
            {
                infoText.gameObject.SetActive(false);
                progressContainer.gameObject.SetActive(false);
            }
            else
            {
                // Collect checks TURN_COUNTER first and Countdown checks VALUE_COUNTER first. A
                // trigger tagged with both therefore gets a turn counter when it is Collect and a
                // progress bar when it is Countdown. Other types, or triggers with no counter tag,
                // change only the name and the roots.
                switch (missionTrigger.Type)
                {
                    case MissionTrigger.TriggerType.Collect:
                    {
                        if (missionTrigger.UITags.Contains(UITags.TURN_COUNTER))
                        {
                            ShowTurnBasedCounter(missionTrigger.X);
                        }
                        else if (missionTrigger.UITags.Contains(UITags.VALUE_COUNTER))
                        {
                            // X is the current value, Y the maximum, and the minimum is always 0.
                            ShowValueBasedCounter(0, missionTrigger.Y, missionTrigger.X);
                        }
                        break;
                    }
                    case MissionTrigger.TriggerType.Countdown:
                    {
                        if (missionTrigger.UITags.Contains(UITags.VALUE_COUNTER))
                        {
                            ShowValueBasedCounter(0, missionTrigger.Y, missionTrigger.X);
                        }
                        else if (missionTrigger.UITags.Contains(UITags.TURN_COUNTER))
                        {
                            ShowTurnBasedCounter(missionTrigger.X);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Hides the name, info and progress bar so that only the remaining-turn number shows.
        /// </summary>
        private void ShowTurnBasedCounter(int turnsRemaining)
        {
            nameText.gameObject.SetActive(false);
            infoText.gameObject.SetActive(false);
            progressContainer.gameObject.SetActive(false);
            countdownRoot.SetActive(true);
            countdownText.text = Tools.GetPooledStringFromInt(turnsRemaining);
        }

        private void ShowValueBasedCounter(int min, int max, int current)
        {
            nameText.gameObject.SetActive(false);
            infoText.gameObject.SetActive(false);
            countdownRoot.SetActive(false);
            progressContainer.gameObject.SetActive(true);
            progressSlider.minValue = min;
            progressSlider.maxValue = max;
            progressSlider.value = current;
            // The bar width is one fill-sprite texture width per unit of the maximum, and the
            // height is kept. For example, an 8 px wide texture with Y = 5 gives a width of 40.
            progressRectTransform.sizeDelta = new Vector2(progressFillImage.sprite.texture.width * progressSlider.maxValue, progressRectTransform.sizeDelta.y);
        }

        private void RefreshWithInfo(string text)
        {
            progressContainer.gameObject.SetActive(false);
            countdownRoot.SetActive(false);
            infoText.gameObject.SetActive(true);
            infoText.color = missionTrigger.GetColor(infoText.color);
            infoText.text = text;
        }
        
        /// <summary>
        /// The object is destroyed only when the hide was started by Remove.
        /// </summary>
        protected override void OnHideEnd()
        {
            if (doDestroyOnHide)
            {
                Tools.SafeDestroy(gameObject);
            }
        }
    }
}
