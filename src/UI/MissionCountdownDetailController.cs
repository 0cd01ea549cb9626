/*
 * Shows a mission trigger as a coloured name label over a progress bar whose range and on-screen
 * width follow the trigger's target count Y.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class MissionCountdownDetailController : MissionTriggerDetailController
    {
        [SerializeField]
        private TextMeshProUGUI labelText = null;

        [SerializeField]
        private Slider progressSlider = null;

        [SerializeField]
        private RectTransform progressRectTransform = null;

        [SerializeField]
        private Image progressBackgroundImage = null;

        [SerializeField]
        private Image progressFillImage = null;

        protected override void SetAsMainMission(bool isMainMission)
        {
            labelText.fontSize = isMainMission ? 21 : 18;
        }

        protected override void Refresh(MissionTrigger missionTrigger)
        {
            labelText.text = missionTrigger.Name;

            labelText.color = missionTrigger.GetColor(labelText.color);

            progressSlider.minValue = 0;

            progressSlider.maxValue = missionTrigger.Y;

            // For example, X = 4 with Y = 10 fills the slider to 40%, and Unity's Slider clamps
            // values outside 0..Y.
            progressSlider.value = missionTrigger.X;

            // The bar's width is the fill sprite's texture width times Y, for example 8 pixels ×
            // 10 = 80, and its height is kept.
            progressRectTransform.sizeDelta = new Vector2(progressFillImage.sprite.texture.width * progressSlider.maxValue, progressRectTransform.sizeDelta.y);
        }
    }
}
