/*
 * Shows one world-positioned label for the effect an operation event option would have on a single
 * map task or enemy squad. Configure stores the target and preview state and places the panel,
 * then Refresh fills the title, adversary rank and description and picks a status colour. A task
 * takes priority over a squad when both are set. The label type chooses whether the option's
 * squad-effect or task-effect text is shown.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.Combat.CombatUnitPower;

namespace Peltetix.SRRW.UI
{
    public class MapOperationEventPanel : AnimatingPanel
    {
        /// <summary>
        /// Selects which of the event option's two effect labels Refresh shows as the description.
        /// </summary>
        public enum LabelType
        {
            TaskStateChangeLabel,
            SquadEffectLabel
        }

        [Header("Map Operation Event Panel")]
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI descriptionText;
        [SerializeField] private GameObject adversaryIndicator;
        [SerializeField] private TextMeshProUGUI adversaryRankText;
        [Space(8f)]
        [SerializeField] private Image statusImage;

        /// <summary>
        /// Refresh chooses among these four colours from the preview state and whether the target
        /// is already destroyed.
        /// </summary>
        [SerializeField] private Color activatedColour;
        [SerializeField] private Color deactivatedColour;
        [SerializeField] private Color destroyedColour;
        [SerializeField] private Color removedColour;

        public EventOption EventOption { get; private set; }
        public LabelType CurrentLabelType { get; private set; }
        public Squad Squad { get; private set; }
        public MapTask MapTask { get; private set; }
        public string PreviewState { get; private set; }

        public void Configure(EventOption eventOption, LabelType labelType, Vector3 position, Squad squad, MapTask mapTask, string previewState)
        {
            EventOption = eventOption;
            CurrentLabelType = labelType;
            Squad = squad;
            MapTask = mapTask;
            PreviewState = previewState;
            // Position is set before Refresh, and all properties are stored first because Refresh
            // reads them.
            SetPosition(position, 0f);
            Refresh();
        }

        public void Refresh()
        {
            if(EventOption == null)
            {
                return;
            }

            // Stays false if neither a task nor a squad with a leader is set, so in that case the
            // colour depends on the preview state alone.
            bool destroy = false;
            if(MapTask != null)
            {
                titleText.text = MapTask.Label;
                adversaryRankText.gameObject.SetActive(false);
                destroy = MapTask.State == MapTask.TaskState.Destroyed;
            }
            else if(Squad != null && Squad.Leader != null)
            {
                var unit = Squad.Leader;
                // For example, a level 3 leader named Ash shows as "Ash [3]".
                titleText.text = string.Format("{0} [{1}]", unit.FullName, unit.CurrentLevel);
                var hasAdversary = Squad.Adversary != null;
                adversaryIndicator.SetActive(hasAdversary);
                adversaryRankText.gameObject.SetActive(hasAdversary);
                if(hasAdversary)
                {
                    adversaryRankText.text = Squad.Adversary.Rank.Name;
                }
                // The squad counts as destroyed once its leader's health is zero or below,
                // whatever the other units' health is.
                destroy = unit.CurrentHealth <= 0f;
            }
            // The checks run in this order. "black" always gives the removed colour, even for a
            // destroyed target. If not black, a destroyed target or "red" gives the destroyed
            // colour. "orange" gives the deactivated colour, and anything else gives the activated
            // colour. PreviewState must not be null because Equals is called on it.
            statusImage.color = (destroy || PreviewState.Equals("red")) && !PreviewState.Equals("black")  ? destroyedColour : PreviewState.Equals("black") ? removedColour : PreviewState.Equals("orange") ? deactivatedColour : activatedColour;

            var labelText = CurrentLabelType == LabelType.SquadEffectLabel ? EventOption.OperationSquadEffectLabel : EventOption.OperationTaskEffectLabel;

            // An empty or null label hides the description object entirely instead of showing a
            // blank line.
            if(!string.IsNullOrEmpty(labelText))
            {
                descriptionText.gameObject.SetActive(true);
                descriptionText.text = labelText;
            }
            else
            {
                descriptionText.gameObject.SetActive(false);
            }
        }
    }
}
