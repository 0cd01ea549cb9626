/*
 * Reveals a TextMeshPro label gradually, one character, word or line at a time. It does this by
 * raising the label's visibility limit for the chosen mode at a fixed interval. RevealText can
 * hide the text first, then starts a coroutine that waits one frame and reads the unit count from
 * the label's text info. The coroutine steps the limit from 1 up to that count, then raises
 * OnRevealComplete and clears IsAnimating. HideAll and RevealTextInstantly stop running coroutines
 * and set the current mode's limit to 0 or int.MaxValue.
 */
using System.Collections;
using UnityEngine;
using TMPro;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Each reveal path touches only the visibility limit that matches the current mode.
    /// </summary>
    public class TextMeshTextRevealAnimator : GameMonoBehaviour
    {
        // Enums
        #region Enums

        public enum RevealMode { CharacterReveal, WordReveal, LineReveal }

        #endregion

        // Events
        #region Events

        public event System.Action OnRevealComplete = () => { };
        
        #endregion
        
        // Fields - Serialized
        #region Fields - Serialized

        [SerializeField] private TextMeshProUGUI text;
        /// <summary>
        /// Chooses which limit is driven: maxVisibleCharacters, maxVisibleWords or maxVisibleLines.
        /// </summary>
        [SerializeField] private RevealMode mode;
        /// <summary>
        /// Seconds between steps. For example, 20 characters at 0.05 take about one second after
        /// the initial frame.
        /// </summary>
        [SerializeField] private float revealSpacingTime = 0.05f;
        /// <summary>
        /// When true, every time the object becomes active the text is hidden and revealed again
        /// from the start.
        /// </summary>
        [SerializeField] private bool revealOnEnable = true;
        
        #endregion

        // Accessors
        #region Accessors

        public bool IsAnimating { get; private set; }
        /// <summary>
        /// Only stored here; nothing in this class reads it.
        /// </summary>
        public int TextVoicePitch { get; private set; }
        
        #endregion


        // MonoBehaviour    
        #region MonoBehaviour

        private void OnEnable()
        {
            // Passing true hides the text before the coroutine starts, so a re-enabled object does
            // not flash its full text.
            if (this.revealOnEnable) { this.RevealText(true); }
        }

        #endregion

        // SetTextVoicePitch
        #region SetTextVoicePitch

        public void SetTextVoicePitch(int pitch)
        {
            this.TextVoicePitch = pitch;
        }
        
        #endregion

        // HideAll
        #region HideAll

        public void HideAll()
        {
            // do not animate without text
            if (this.text == null) { return; }
            // stop coroutines
            this.StopAllCoroutines();
            // hide text at 0
            if (this.mode == RevealMode.CharacterReveal) { this.text.maxVisibleCharacters = 0; }
            else if (this.mode == RevealMode.WordReveal) { this.text.maxVisibleWords = 0; }
            else if (this.mode == RevealMode.LineReveal) { this.text.maxVisibleLines = 0; }
            // flag data
            this.IsAnimating = false;
        }

        #endregion

        // RevealTextInstantly
        #region RevealTextInstantly

        public void RevealTextInstantly()
        {
            // do not animate without text
            if(this.text == null) { return; }
            // stop coroutines
            this.StopAllCoroutines();
            // show instantly by max needs
            if (this.mode == RevealMode.CharacterReveal) { this.text.maxVisibleCharacters = int.MaxValue; }
            else if(this.mode == RevealMode.WordReveal) { this.text.maxVisibleWords = int.MaxValue; }
            else if (this.mode == RevealMode.LineReveal) { this.text.maxVisibleLines = int.MaxValue; }
            // clear flag
            this.IsAnimating = false;
        }

        #endregion

        // Reveal 
        #region Reveal 

        public void RevealText(bool ensureHiddenToStart = true)
        {
            // do not animate without text
            if (this.text == null || !this.gameObject.activeInHierarchy) { return; }
            // hide first if wanting to ensure prior to animation
            if (ensureHiddenToStart) { this.HideAll(); }
            // handle coroutine
            this.StartCoroutine(this.DoRevealText());
        }

        #endregion

        // DoReveal - Coroutine to do stuff
        #region DoRevealText

        private IEnumerator DoRevealText()
        {
            // do not animate without text
            if (this.text == null) { yield break; }
            // flag data
            this.IsAnimating = true;
            // time
            yield return null;
            // prepare reveal
            int totalVisibleCharacters;
            // reveal by mode
            if(this.mode == RevealMode.CharacterReveal)
            {
                // start timeline
                totalVisibleCharacters = this.text.textInfo.characterCount;
                // The count is read after the coroutine's one-frame wait, not when RevealText is
                // called. Counting from 1 shows the first unit right away. A count of 0 skips the
                // loop, and completion fires after that single frame.
                for (int i = 1; i <= totalVisibleCharacters; i++)
                {
                    // Each step also waits after the last unit, so completion comes one spacing
                    // after the text is fully shown. For example, 3 characters at 0.05 appear at
                    // 0, 0.05 and 0.1 seconds, and the event fires at 0.15.
                    this.text.maxVisibleCharacters = i;
                    yield return Tools.GetPooledWaitForSeconds(this.revealSpacingTime);
                }
            }
            else if(this.mode == RevealMode.WordReveal)
            {
                // start timeline
                totalVisibleCharacters = this.text.textInfo.wordCount;
                // Same stepping as the character path, but driven by the word count and
                // maxVisibleWords.
                for (int i = 1; i <= totalVisibleCharacters; i++)
                {
                    this.text.maxVisibleWords = i;
                    yield return Tools.GetPooledWaitForSeconds(this.revealSpacingTime);
                }
            }
            else if (this.mode == RevealMode.LineReveal)
            {
                // start timeline
                totalVisibleCharacters = this.text.textInfo.lineCount;
                // Same stepping again, driven by the line count and maxVisibleLines.
                for (int i = 1; i <= totalVisibleCharacters; i++)
                {
                    this.text.maxVisibleLines = i;
                    yield return Tools.GetPooledWaitForSeconds(this.revealSpacingTime);
                }
            }
            // completed, end
            this.OnRevealComplete();
            // Cleared after the event is raised, so OnRevealComplete handlers still see
            // IsAnimating as true.
            this.IsAnimating = false;
        }
        #endregion
    }
}
