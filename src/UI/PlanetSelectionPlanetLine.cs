/*
 * A line graphic that can be recoloured and stretched; both setters initialize lazily.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class PlanetSelectionPlanetLine : AnimatingPanel
    {
        [Header("Planet Line")]
        [SerializeField] private Image lineImage;

        public void SetColour(Color colour)
        {
            if (isInitialized == false)
            {
                Init();
            }

            lineImage.color = colour;
        }

        public void SetLength(float length)
        {
            if (isInitialized == false)
            {
                Init();
            }

            // Only the width changes and the height is kept; the caller rotates the line to point
            // at its target.
            RectTransform.sizeDelta = new Vector2(length, RectTransform.sizeDelta.y);
        }
    }
}
