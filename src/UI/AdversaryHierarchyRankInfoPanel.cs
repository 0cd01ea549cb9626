/*
 * Shows one rank slot of the adversary hierarchy at a given position: the holder's portrait and
 * name, the rank name and a view button. Configure stores the rank and looks up the holder's
 * current squad. The three Update methods then read those properties to choose between an empty
 * rank, an unrevealed holder and a revealed one.
 */
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class AdversaryHierarchyRankInfoPanel : AnimatingPanel
    {
        [Header("Rank Info Panel")]
        [SerializeField] private GameObject portraitRoot = null;
        [SerializeField] private AdversaryUnitPortrait unitPortrait = null;
        [SerializeField] private TextMeshProUGUI adversaryNameText = null;
        [SerializeField] private TextMeshProUGUI rankNameText = null;
        [SerializeField] private NavigableButton viewButton = null;


        public NavigableButton ViewButton
        {
            get
            {
                return viewButton;
            }
        }

        public IAdversaryHierarchyRank Rank { get; private set; }
        public Squad AdversarySquad { get; private set; }


        protected override void Init()
        {
            viewButton.ConfigureInputIcon(MapController.InputListener, "UIConfirm");

            base.Init();
        }

        public void Configure(IAdversaryHierarchyRank rank, Vector3 position)
        {
            if(!isInitialized)
            {
                Init();
            }

            Rank = rank;
            // Null-conditional chain: a null rank or a rank with no holder leaves AdversarySquad
            // null.
            AdversarySquad = Rank?.Adversary?.GetCurrentSquad(false);

            // Zero duration places the panel immediately, so the ease has no visible effect.
            SetPosition(position, 0, false, Ease.OutQuad);

            UpdatePortrait();
            UpdateAdversaryText();
            UpdateViewButton();
        }

        private void UpdatePortrait()
        {
            if(Rank != null && Rank.Adversary != null && Rank.Adversary.Revealed)
            {
                portraitRoot.SetActive(true);
                unitPortrait.SetPortrait(Rank.Adversary, AdversarySquad);
            }
            else
            {
                portraitRoot.SetActive(false);
            }
        }

        private void UpdateAdversaryText()
        {
            // Example: a rank whose holder is not yet revealed shows "???" beside the rank name,
            // while a rank with no holder shows "---"; in both cases the portrait is hidden.
            if(Rank != null && Rank.Adversary != null)
            {
                if(Rank.Adversary.Revealed)
                {
                    adversaryNameText.text = $"{Rank.Adversary.FirstName} {Rank.Adversary.LastName}";
                }
                else
                {
                    adversaryNameText.text = "???";
                }
            }
            else
            {
                adversaryNameText.text = "---";
            }

            rankNameText.text = Rank != null ? Rank.Name : string.Empty;
        }

        private void UpdateViewButton()
        {
            // The button is shown only for a revealed holder, and only when the current scheme is
            // not keyboard and mouse.
            viewButton.SetVisible(MapController.InputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse
                                  && Rank != null
                                  && Rank.Adversary != null
                                  && Rank.Adversary.Revealed);
        }
    }
}
