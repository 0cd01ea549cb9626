/*
 * Holds a credits panel's back, Twitter and Discord buttons, its scroll view and its names text as
 * serialized references, and exposes the three buttons and the scroll view through read-only
 * properties; the names text has no accessor.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CreditsPanel : AnimatingPanel
    {
        [Header("Credits Panel")]

        [SerializeField]
        private NavigableButton backButton;

        [SerializeField]
        private NavigableScrollRect scrollRect;

        [SerializeField]
        private TextMeshProUGUI namesText;

        [SerializeField]
        private NavigableButton twitterButton;

        [SerializeField]
        private NavigableButton discordButton;

        public NavigableButton BackButton => backButton;
        public NavigableButton TwitterButton => twitterButton;
        public NavigableButton DiscordButton => discordButton;
        public NavigableScrollRect ScrollRect => scrollRect; 

        private void OnEnable()
        {
        }
    }
}
