/*
 * A navigable button that holds a tutorial key and fills its name text with Game.GetTutorialString
 * for that key.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI {
    public class GameMenuTutorialListCell : NavigableButton
    {
        [Header("Tutorial List Cell")]
        [SerializeField] private TextMeshProUGUI nameText;
        
        public string TutorialAddress { get; private set; }
        /// <summary>
        /// Starts true, and nothing in this class changes it.
        /// </summary>
        public bool IsRevealed { get; private set; } = true;

        
        public void SetTutorialAddress(string address)
        {
            // Lazy Init lets the key be set on a cell whose own initialisation has not run yet.
            if(!isInitialized) Init();
            TutorialAddress = address;
        }

        public void UpdateView()
        {
            if(!isInitialized) Init();
            nameText.text = Game.GetTutorialString(TutorialAddress);
        }
    }
}
