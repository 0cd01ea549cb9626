/*
 * Temporarily overrides a TextMeshPro label's font style, size and colour, and puts the original
 * values back when switched off. Init runs from Awake, or lazily from SetEnabled, and records the
 * label's starting style, size and colour. SetEnabled(true) applies only those overrides whose
 * flag is set. SetEnabled(false) writes the recorded values back. Without an assigned label, Init
 * never sets its flag and SetEnabled returns without doing anything.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    // TextMeshEffector
    // ======================================================================================>
    public class TextMeshEffector : MonoBehaviour
    {
        // Fields
        #region Fields
        [SerializeField] private TMPro.TextMeshProUGUI text;
        /// <summary>
        /// When set, the styles listed in fontStyle are merged into one value and replace the
        /// label's style.
        /// </summary>
        [Space(10f)] public bool setFontStyle;
        public List<TMPro.FontStyles> fontStyle;
        /// <summary>
        /// Applied only while setFontSize is true; the value is ignored otherwise.
        /// </summary>
        [Space(10f)] public float fontSize = 24f;
        [Space(10f)] public bool setFontSize;
        /// <summary>
        /// When set, colour replaces the label's colour, alpha included.
        /// </summary>
        [Space(10f)] public bool setColour;
        public Color colour = Color.white;
        #endregion

        // Fields - Non-Inspector
        #region Fields - Non-Inspecter
        private bool isInitialized;
        /// <summary>
        /// Captured once, at the first successful Init. Changes made to the label later, by other
        /// code, are overwritten by these values when the effector is disabled.
        /// </summary>
        private TMPro.FontStyles startingFontStyle;
        private float startingFontSize;
        private Color startingColour;
        #endregion

        // Accessors
        #region Accessors
        public bool IsEnabled { get; private set; }
        #endregion

        // MonoBehaviour
        #region MonoBehaviour
        private void Awake()
        {
            // Guarded because SetEnabled can already have initialized the component before Awake
            // runs.
            if (!this.isInitialized) { this.Init(); }
        }
        #endregion

        // Init
        #region Init
        private void Init()
        {
            // do not initialize without stuff
            if (this.text == null) { return; }
            // get original values
            this.GetStartingValues();
            // set flag
            this.isInitialized = true;
        }
        #endregion

        // SetEnabled
        #region SetEnabled
        public void SetEnabled(bool isEnabled)
        {
            // do not continue without stuff
            if (!this.isInitialized) { this.Init(); }
            // Reached when Init could not run because no label is assigned.
            if (this.text == null) { return; }
            // set new values if enabling, or old values if not
            if (isEnabled)
            {
                // set font styling
                if (this.setFontStyle)
                {
                    // FontStyles is a flag enum, so the listed styles are OR-ed together, e.g.
                    // Bold (1) and Italic (2) give 3. An empty list yields 0, which is Normal.
                    int finalFontStyleValue = 0;
                    for (int i = 0, length = this.fontStyle.Count; i < length; i++)
                    {
                        TMPro.FontStyles fontStyle = this.fontStyle[i];
                        // Listing the same style twice has no extra effect, since OR-ing a bit
                        // that is already set changes nothing.
                        finalFontStyleValue |= (int)fontStyle;
                    }
                    this.text.fontStyle = (TMPro.FontStyles)finalFontStyleValue;
                }
                // set font size
                if (this.setFontSize)
                {
                    this.text.fontSize = this.fontSize;
                }
                // set font colour
                if (this.setColour)
                {
                    this.text.color = this.colour;
                }
            }
            else
            {
                // Restores all three recorded values, even those whose override flag is off.
                this.ResetToStartingValues();
            }
            // Turning the label off and on runs its disable and enable handlers, so the new
            // properties are picked up. The label always ends up enabled, even if it was disabled
            // before this call.
            this.text.enabled = false;
            this.text.enabled = true;
            // Records the requested state even when no override flag is set.
            this.IsEnabled = isEnabled;
        }
        #endregion

        // GetStartingValues - Prior to initialization
        #region GetStartingValues
        private void GetStartingValues()
        {
            // do not get without stuff
            if (this.text == null) { return; }
            // get values
            this.startingFontStyle = this.text.fontStyle;
            this.startingFontSize = this.text.fontSize;
            this.startingColour = this.text.color;
        }
        #endregion 

        // ResetToStartingValues - To reset upon disabling
        #region ResetToStartingValues
        private void ResetToStartingValues()
        {
            // do not set without stuff
            if (this.text == null) { return; }
            // set values
            this.text.fontStyle = this.startingFontStyle;
            this.text.fontSize = this.startingFontSize;
            this.text.color = this.startingColour;
        }
        #endregion
    }
}
