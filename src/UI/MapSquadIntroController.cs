/*
 * Shows a dismissible intro message on the map in one of three layouts: a squad leader with the
 * squad's intro text, full-width text with an optional image, or any unit with text and an
 * optional image. Each Show activates the object, sets IsShowing and animates in. Hide animates
 * out, and IsShowing clears only when the hide animation ends. The caller forwards directional and
 * confirm input to the button group, and dismissing raises OnDismiss.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class MapSquadIntroController : AnimatingPanel
    {
        [Header("Map Squad Intro")]
        [SerializeField] private GameObject unitContainer = null;
        [SerializeField] private UnitPortrait unitPortrait = null;
        [SerializeField] private TextMeshProUGUI unitName = null;
        [SerializeField] private TextMeshProUGUI messageHalfWidthText = null;
        [SerializeField] private TextMeshProUGUI messageFullWidthText = null;
        [SerializeField] private Image contextImage = null;
        [SerializeField] private NavigableButtonGroup buttonGroup = null;
        [SerializeField] private NavigableButton dismissButton = null;

        public event Action OnDismiss = () => { };

        /// <summary>
        /// True from any Show until OnHideEnd, so it stays true while the hide animation plays.
        /// </summary>
        public bool IsShowing { get; private set; } = false;

        protected override void Init()
        {
            // Subscribed once in Init, which every public entry point runs first when needed.
            dismissButton.OnSelected += OnDismissSelected;

            base.Init();
        }

        public void Show(Squad squad)
        {
            if (!isInitialized)
            {
                Init();
            }

            gameObject.SetActive(true);

            IsShowing = true;
            unitPortrait.SetPortrait(squad.Leader);
            // The name is built by passing the leader's localized first and last names into the
            // localized format string.
            unitName.text = string.Format(Game.GetUIString("unitLocalizedNameFormat"), squad.Leader.UnitData.GetLocalizedFirstName(Game), squad.Leader.UnitData.GetLocalizedLastName(Game));
            unitContainer.SetActive(true);
            messageHalfWidthText.text = squad.IntroText;
            messageHalfWidthText.gameObject.SetActive(true);
            // The squad layout never shows a context image and always uses the half-width text
            // beside the portrait.
            messageFullWidthText.gameObject.SetActive(false);
            contextImage.gameObject.SetActive(false);
            SetVisible(true);
        }

        public void Show(string text, string image)
        {
            if (!isInitialized)
            {
                Init();
            }

            gameObject.SetActive(true);

            IsShowing = true;

            // The text-only layout hides the unit portrait block and uses the full-width text
            // field instead.
            unitContainer.SetActive(false);
            messageFullWidthText.text = text;
            messageFullWidthText.gameObject.SetActive(true);
            messageHalfWidthText.gameObject.SetActive(false);

            // A null or empty image name hides the context image; otherwise the sprite is looked
            // up by name in the general UI atlas.
            if (!string.IsNullOrEmpty(image))
            {
                contextImage.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(image);
                contextImage.gameObject.SetActive(true);
            }
            else
            {
                contextImage.gameObject.SetActive(false);
            }

            SetVisible(true);
        }

        public void Show(Unit unit, string text, string image)
        {
            if (!isInitialized)
            {
                Init();
            }

            gameObject.SetActive(true);

            IsShowing = true;
            unitPortrait.SetPortrait(unit);
            unitName.text = unit.FullName;
            unitContainer.SetActive(true);
            messageHalfWidthText.text = text;
            messageHalfWidthText.gameObject.SetActive(true);
            messageFullWidthText.gameObject.SetActive(false);

            if (!string.IsNullOrEmpty(image))
            {
                contextImage.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(image);
                contextImage.gameObject.SetActive(true);
            }
            else
            {
                contextImage.gameObject.SetActive(false);
            }

            SetVisible(true);
        }

        public void Hide()
        {
            if (!isInitialized)
            {
                Init();
            }

            SetVisible(false);
        }

        public void OnDirectionalInput(Vector2 direction)
        {
            buttonGroup.NavigateTowards(direction);
        }

        public void OnConfirmButtonPressed()
        {
            buttonGroup.SelectHighlightedButton();
        }

        protected override void OnShowEnd()
        {
            // Once the show animation ends, the default button is highlighted, so a confirm press
            // selects it without any prior navigation.
            buttonGroup.NavigateToDefaultButton();
        }

        protected override void OnHideEnd()
        {
            IsShowing = false;
        }

        private void OnDismissSelected(NavigableButton button, bool selected)
        {
            // The panel hides only on selection, but OnDismiss is raised for deselection events as
            // well.
            if (selected)
            {
                Hide();
            }
            OnDismiss();
        }
    }
}
