/*
 * Labels a blocking map task with its title, a colour for its state and an optional description.
 * Configure stores the task and positions the panel, and Refresh reads the task's current values.
 */
using DG.Tweening;
using static Peltetix.SRRW.Engine.Map;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class MapTaskBlockingPanel : AnimatingPanel
	{
		[Header("Map Task Block Panel")]
		[SerializeField]
		private TextMeshProUGUI titleText;

		[SerializeField]
		private TextMeshProUGUI descriptionText;

		[SerializeField]
		private GameObject adversaryIndicator;

		[Space(8f)]
		[SerializeField]
		private Image statusImage;

		[SerializeField]
		private Color activatedColour;

		[SerializeField]
		private Color deactivatedColour;

		[SerializeField]
		private Color destroyedColour;

		[SerializeField]
		private Color removedColour;

		public MapTask MapTask { get; private set; }

		public void Configure(MapTask mapTask, Vector3 position)
		{
			MapTask = mapTask;
			SetPosition(position, 0f, isLocalSpace: false, Ease.OutQuad);
			Refresh();
		}

		public void Refresh()
		{
			if (MapTask != null) {
				titleText.text = MapTask.Label;
				// Activated, Deactivated and Destroyed each have their own colour; any other state
				// falls back to removedColour.
				statusImage.color = ((MapTask.State == MapTask.TaskState.Activated) ? activatedColour : ((MapTask.State == MapTask.TaskState.Deactivated) ? deactivatedColour : ((MapTask.State == MapTask.TaskState.Destroyed) ? destroyedColour : removedColour)));
				// An empty description hides the text object instead of showing a blank line.
				if (!string.IsNullOrEmpty(MapTask.BlockPanelDescription)) {
					descriptionText.gameObject.SetActive(value: true);
					descriptionText.text = MapTask.BlockPanelDescription;
				} else {
					descriptionText.gameObject.SetActive(value: false);
				}
			}
		}
	}
}
