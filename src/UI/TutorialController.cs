/*
 * Shows a tutorial text panel and remembers which tutorial and position it was opened for. Calling
 * Toggle with doShow and no tutorial reopens the last one. Hiding keeps CurrentTutorial, and the
 * panel only appears once some tutorial has been given.
 */
using Peltetix.SRRW.Data;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// The combat tutorial popup: shows the text of the most important pending tutorial.
    /// </summary>
    public class TutorialController : AnimatingPanel
    {
        [Header("Tutorial")]
        [SerializeField] private TextMeshProUGUI tutorialText = null;

        public TutorialData CurrentTutorial { get; private set; }
        public Engine.Combat.Position CurrentPosition { get; private set; }

        public void Toggle(bool doShow, TutorialData tutorial = null, Engine.Combat.Position position = Engine.Combat.Position.A1)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (doShow && tutorial != null)
            {
                CurrentTutorial = tutorial;
                CurrentPosition = position;
                // The data's text field is resolved through Game.GetTutorialString before display
                // rather than shown raw.
                tutorialText.text = Game.GetTutorialString(tutorial.text);
            }

            SetVisible(doShow && CurrentTutorial != null);
        }
    }
}
