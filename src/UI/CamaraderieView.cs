/*
 * Top-level camaraderie screen that holds references to its sub-panels and exposes them through
 * read-only properties, plus a settable controller reference. SetStartingState puts the screen
 * into its opening layout: only the points panel visible, showing the remaining points, and every
 * other panel hidden.
 */
using Peltetix.SRRW.Engine;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Inherits lazy initialization from AnimatingPanel; SetStartingState calls Init when
    /// isInitialized is false.
    /// </summary>
    public class CamaraderieView : AnimatingPanel
    {
        public CamaraderieController Controller { get; set; }

        #region Camaraderie View Variables
        [Header("Camaraderie View")]
        [SerializeField]
        private CanvasScaler canvasScaler;
        [SerializeField]
        private CamaraderiePointsPanel pointsPanel;
        [SerializeField]
        private CamaraderieUnitHandPanel unitHandPanel;
        [SerializeField]
        private CamaraderieDetailMatrixController camaraderieMatrix;
        [SerializeField]
        private CamaraderieUnlockPanel unlockPanel;
        [SerializeField]
        private SimpleDialogPopup dialogPopup;
        [SerializeField]
        private ButtonInfoBar buttonInfoBar;

        public CamaraderiePointsPanel PointsPanel
        {
            get { return pointsPanel; }
        }
        public CamaraderieUnitHandPanel UnitHandPanel
        {
            get { return unitHandPanel; }
        }
        public CamaraderieDetailMatrixController CamaraderieMatrix
        {
            get { return camaraderieMatrix; }
        }
        public CamaraderieUnlockPanel UnlockPanel
        {
            get { return unlockPanel; }
        }
        public SimpleDialogPopup DialogPopup
        {
            get { return dialogPopup; }
        }
        public ButtonInfoBar ButtonInfoBar
        {
            get { return buttonInfoBar; }
        }
        public CanvasScaler CanvasScaler
        {
            get { return canvasScaler; }
        }
        #endregion

        public void SetStartingState()
        {
            if(!isInitialized)
            {
                Init();
            }

            // Without a current camaraderie game nothing is reset, so the panels keep whatever
            // visibility they had.
            if(Game.CurrentCamaraderieGame == null)
            {
                return;
            }

            // The points label is set only here, so it shows PointsRemaining as it was when the
            // screen was reset.
            pointsPanel.SetVisible(true, 0f);
            pointsPanel.SetPoints(Game.CurrentCamaraderieGame.PointsRemaining);

            unitHandPanel.ShowAllCardsImmediately(false);
            unitHandPanel.SetVisible(false, 0f);

            camaraderieMatrix.SetVisible(false, 0f);

            unlockPanel.SetVisible(false, 0f);
            
            dialogPopup.SetVisible(false, 0f);

            buttonInfoBar.SetVisible(false, 0f);
        }
    }
}
