/*
 * One navigable planet node: the list gives it a planet and a state, then UpdateView applies that
 * state's colour and localized label, shows the difficulty text when there is one, and starts
 * loading the planet's animated sprite. IsPlanetAssetLoaded goes false on each UpdateView and true
 * when the load callback runs, and the list polls it before showing its lines.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class PlanetSelectionPlanetListCell : NavigableButton
    {
        public enum State
        {
            Available,
            Locked,
            Liberated,
            Lost,
        }

        [Header("Planet Selection Cell")]
        [SerializeField] private Image planetNode;
        [SerializeField] private TextMeshProUGUI planetNameText;
        [SerializeField] private TextMeshProUGUI planetStateText;
        [SerializeField] private TextMeshProUGUI planetDifficultyText;
        [SerializeField] private AnimatingPanel planetImageRoot;
        [SerializeField] private Image planetImage;
        [SerializeField] private ImageSpriteAnimator spriteAnimator;

        [SerializeField] private Color normalColour;
        [SerializeField] private Color liberatedColour;
        [SerializeField] private Color lockedColour;
        [SerializeField] private Color lostColour;
        /// <summary>
        /// Tint for the planet image in the Locked and Lost states; all other states use white.
        /// </summary>
        [SerializeField] private Color spriteLockedColour;

        [SerializeField] private RectTransform highlightRectTrans;
        [SerializeField] private RectTransform onSelectedRectTrans;

        [Space(8.0f)]
        [SerializeField] private PlanetSelectSpriteAnimationLoader loader;

        /// <summary>
        /// Null until SetPlanet is called; UpdateView does nothing without it.
        /// </summary>
        public Planet Planet { get; private set; }
        public State CurrentState { get; private set; }
        public bool IsPlanetAssetLoaded { get; private set; }

        public void SetPlanet(Planet planet)
        {
            if(isInitialized == false)
            {
                Init();
            }

            Planet = planet;
        }

        public void SetState(State state)
        {
            if(isInitialized == false)
            {
                Init();
            }

            CurrentState = state;
        }

        public void UpdateView()
        {
            if(isInitialized == false)
            {
                Init();
            }

            if (Planet == null)
            {
                return;
            }

            planetNameText.text = Planet.Name;

            Color planetColour = Color.white;
            // Available has no label, so its state text stays empty.
            string stateString = string.Empty;

            switch (CurrentState)
            {
                case State.Available:
                    planetColour = normalColour;
                    break;
                case State.Locked:
                    planetColour = lockedColour;
                    // Each non-available state takes its label from a localized UI string.
                    stateString = Game.GetUIString("planetSelectPlanetStateLocked");
                    break;
                case State.Liberated:
                    planetColour = liberatedColour;
                    stateString = Game.GetUIString("planetSelectPlanetStateLiberated");
                    break;
                case State.Lost:
                    planetColour = lostColour;
                    stateString = Game.GetUIString("planetSelectPlanetStateLost");
                    break;
            }

            planetStateText.text = stateString;
            planetNameText.color = planetColour;
            planetNode.color = planetColour;
            planetStateText.color = planetColour;

            // The difficulty text is hidden when the description is null or empty, but its text is
            // still assigned.
            planetDifficultyText.gameObject.SetActive(!string.IsNullOrEmpty(Planet.DifficultyDescription));
            planetDifficultyText.text = Planet.DifficultyDescription;

            planetImage.color = CurrentState == State.Locked || CurrentState == State.Lost ?
                spriteLockedColour : Color.white;

            // Reset before each load so the list waits for this cell again; the image stays hidden
            // until a sprite arrives.
            IsPlanetAssetLoaded = false;
            planetImageRoot.SetVisible(false, 0.0f);

            loader.Load(Planet.PlanetData.sprite, OnPlanetSpriteLoaded);
        }

        private void OnPlanetSpriteLoaded(SpriteAnimationAsset asset)
        {
            if(asset != null)
            {
                spriteAnimator.PlaySpriteAnimation(asset);
                spriteAnimator.SetImageToNativeSize();

                Vector2 sizeDelta = spriteAnimator.GetImageSizeDelta();
                // The highlight and selected frames are three times the native sprite size, so
                // 64×48 gives 192×144.
                highlightRectTrans.sizeDelta = sizeDelta * 3.0f;
                onSelectedRectTrans.sizeDelta = sizeDelta * 3.0f;
                planetImageRoot.SetVisible(true);
            }

            // Set even for a null asset so the list's wait loop can finish; in that case the image
            // root stays hidden.
            IsPlanetAssetLoaded = true;
        }
    }
}
