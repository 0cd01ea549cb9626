/*
 * Holds a tutorial takeover panel and a button info bar. SetStartingState initializes the view if
 * needed, then shows the panel at once and hides the bar; Controller is stored for callers.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class TutorialTakeoverView : AnimatingPanel
	{
		[Header("Tutorial Takeover View")]
		[SerializeField] private TutorialTakeoverPanel tutorialTakeoverPanel = null;
		[SerializeField] private ButtonInfoBar buttonInfoBar = null;

		public TutorialTakeoverController Controller { get; set; }
		public TutorialTakeoverPanel TutorialTakeoverPanel { get { return tutorialTakeoverPanel; } }
		public ButtonInfoBar ButtonInfoBar { get { return buttonInfoBar; } }

		public void SetStartingState()
		{
			if (!isInitialized) { Init(); }

			tutorialTakeoverPanel.SetVisible(true, 0f);
			buttonInfoBar.SetVisible(false, 0f);
		}
	}
}
