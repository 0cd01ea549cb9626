/*
 * Holds the tutorial list and the tutorial takeover panel, and reports whether either of them or
 * this panel is animating. SetStartingState shows the list and hides the takeover panel, passing 0
 * as the second SetVisible argument to both. When this panel finishes hiding, the takeover panel's
 * pages are cleared.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI {
    public class GameMenuTutorialsPanel : AnimatingPanel
    {
        [Header("Tutorials Panel")]
        [SerializeField] private GameMenuTutorialList tutorialList;
        [SerializeField] private TutorialTakeoverPanel tutorialTakeoverPanel;
        public GameMenuTutorialList TutorialList => tutorialList;
        public TutorialTakeoverPanel TutorialTakeoverPanel => tutorialTakeoverPanel;

        
        
        public bool IsAPanelAnimating()
        {
            if (IsAnimatingInOrOut) return true;
            if (TutorialList.IsAnimatingInOrOut) return true;
            if (TutorialTakeoverPanel.IsAnimatingInOrOut) return true;
            return false;
        }

        public void SetStartingState()
        {
            tutorialList.SetVisible(true, 0);
            tutorialTakeoverPanel.SetVisible(false, 0);
        }


        protected override void OnHideEnd()
        {
            // Clearing happens only after the hide completes, so the takeover content stays in
            // place while this panel animates out.
            tutorialTakeoverPanel.ClearAllPages();
        }
    }
}
