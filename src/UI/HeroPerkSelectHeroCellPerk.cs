/*
 * A navigable button that shows one hero perk: its icon, its group name, its rank description in
 * brackets, and a longer description that is visible only while the button is highlighted.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
    public class HeroPerkSelectHeroCellPerk : NavigableButton
    {
        [Header("Hero Perk")]

        [SerializeField] private Image icon = null;
        [SerializeField] private TextMeshProUGUI nameText = null;
        [SerializeField] private TextMeshProUGUI rankText = null;
        [SerializeField] private GameObject verboseDescriptionRoot = null;
        [SerializeField] private TextMeshProUGUI verboseDescriptionText = null;

        public HeroPerkData HeroPerkData { get; private set; }

        protected override void Init()
        {
            // The verbose description starts hidden; Highlight shows it again.
            verboseDescriptionRoot.SetActive(false);
            base.Init();
        }
        public void SetHeroPerkData(HeroPerkData heroPerkData)
        {
            if (isInitialized == false)
            {
                Init();
            }

            this.HeroPerkData = heroPerkData;
        }

        public void UpdateView()
        {
            if (isInitialized == false)
            {
                Init();
            }

            if (HeroPerkData == null)
            {
                return;
            }

            icon.sprite = this.GameController.UIAtlasController.GetHeroPerkSprite(HeroPerkData.icon);
            nameText.text = Game.GetHeroPerkString(HeroPerkData.group);
            // The looked-up description text T is shown as "[T]".
            rankText.text = string.Format("[{0}]", Game.GetHeroPerkString(HeroPerkData.description));
            verboseDescriptionText.text = Game.GetHeroPerkString(HeroPerkData.verboseDescription);
        }

        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);
            // Reads IsHighlighted after base.Highlight rather than using the argument, so the
            // description follows whatever state the base class set.
            verboseDescriptionRoot.SetActive(IsHighlighted);
        }
    }
}
