/*
 * Shows one line of the adversary-hierarchy activity log: text is set, then replayed with a pop-in
 * and a delayed colour fade.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class AdversaryHierarchyActivityLogCell : AnimatingPanel
    {
        [Header("Activity Log Cell")]
        [SerializeField] private TextMeshProUGUI textMesh = null;
        [SerializeField] private AnimatingPanel textAnimatingPanel = null;
        [SerializeField] private Color startingColour = Color.white;
        [SerializeField] private Color targetColour = Color.white;

        public void SetText(string text)
        {
            if(!isInitialized)
            {
                Init();
            }

            textMesh.text = text;
        }

        public void PlayTextAnimation()
        {
            if(!isInitialized)
            {
                Init();
            }

            // Stops any fade left from an earlier use, so a reused cell restarts from
            // startingColour.
            textMesh.DOKill();
            textMesh.color = startingColour;

            // Hiding instantly first makes the pop-in replay even when the panel is already
            // visible.
            textAnimatingPanel.SetVisible(false, 0);
            textAnimatingPanel.SetVisible(true);

            textMesh.DOColor(targetColour, 2f).SetDelay(3);
        }
    }
}
