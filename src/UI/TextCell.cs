/*
 * Wraps a TextMeshPro label in an animating panel, exposing its current text and letting callers
 * replace it.
 */
using UnityEngine;
using TMPro;

namespace Peltetix.SRRW.UI
{
    public  class TextCell : AnimatingPanel
    {
        // Fields - Serialized
        #region Fields - Serialized
        [Header("Text Cell")]
        [SerializeField] private TextMeshProUGUI text;
        #endregion

        public string Text
        {
            get
            {
                return this.text != null ? text.text : string.Empty;
            }
        }

        public void SetText(string text) 
        {
            // SetText may run before the panel has initialized. It calls Init first, then silently
            // does nothing if no label is assigned.
            if (!this.isInitialized) { this.Init(); }
            if (this.text == null) { return; }
            this.text.text = text;
        }
    }
}
