/*
 * Shows a floating info panel for a building or dialogue point on the base map, with a name, a
 * description and an enter button. Configure stores the point and moves the panel there at once,
 * and UpdateView fills the texts and unlock state from the point's building type. The enter button
 * is hidden under keyboard and mouse input and for completed dialogues. This is applied again each
 * time the input listener reports a scheme change.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Graphics;
using static Peltetix.SRRW.UI.ControllerSupport;
using DG.Tweening;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI 
{ 
    public class MapBuildingPanel : BaseAnimatingMapInfoPanel
    {
        [Header("Map Building Panel")]
        [SerializeField]
        private TextMeshProUGUI buildingName;
        [SerializeField]
        private TextMeshProUGUI buildingDescription;
        [SerializeField]
        private NavigableButton enterBuildingButton;
        [SerializeField]
        private GameObject lockedElements;
        [SerializeField]
        private GameObject unlockedElements;

        private GameInputListener inputListener;

        public MapTaskPoint MapTaskPoint { get; private set; }

        public NavigableButton EnterBuildingButton => enterBuildingButton;

        protected override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Unsubscribes from any previous listener before subscribing to the new one, so the
        /// handler is never attached twice. The current scheme is then applied at once. Passing
        /// null detaches the old listener without subscribing.
        /// </summary>
        public void SetInputListener(GameInputListener inputListener, string executeAction)
        {
            enterBuildingButton.ConfigureInputIcon(inputListener, executeAction);
            if (this.inputListener != null)
            {
                this.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
            }
            this.inputListener = inputListener;
            if (this.inputListener != null)
            {
                this.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
            }
        }

        public void Configure(MapTaskPoint mapTaskPoint, Vector3 position)
        {
            MapTaskPoint = mapTaskPoint;
            // Zero time moves the panel instantly.
            SetPosition(position, 0f, false, Ease.OutQuad);
        }

        public void UpdateView()
        {
            if (MapTaskPoint == null)
            {
                return;
            }

            // Reads inputListener directly, so SetInputListener must already have been given a
            // listener before this runs with a point set.
            OnInputSchemeChanged(inputListener.CurrentInputScheme);

            if (MapTaskPoint.BuildingType == RebelBuildingData.UIBuildingType.Dialogue)
            {
                var unit = Game.GetUnitData(MapTaskPoint.Dialogue.unitID);
                buildingName.text = string.Format(Game.GetUIString("unitLocalizedNameFormat"), unit.GetLocalizedFirstName(Game), unit.GetLocalizedLastName(Game));
                buildingDescription.text = "";
                enterBuildingButton.SetText(Game.GetUIString("rebelBaseBuildingButtonStartDialogue"));
            }
            else if (MapTaskPoint.BuildingType == RebelBuildingData.UIBuildingType.DialogueComplete)
            {
                // Shows the same name as a dialogue point, but the button text is left as it was,
                // since OnInputSchemeChanged hides the button for this type.
                var unit = Game.GetUnitData(MapTaskPoint.Dialogue.unitID);
                buildingName.text = string.Format(Game.GetUIString("unitLocalizedNameFormat"), unit.GetLocalizedFirstName(Game), unit.GetLocalizedLastName(Game));
                buildingDescription.text = "";
            }
            else
            {
                // Text keys are built from the enum name of the building type, and the unlock
                // check below uses the same name in lower case.
                buildingName.text = Game.GetUIString($"rebelBaseBuildingName{MapTaskPoint.BuildingType}");
                buildingDescription.text = Game.GetUIString($"rebelBaseBuildingDescription{MapTaskPoint.BuildingType}");
                enterBuildingButton.SetText(Game.GetUIString("rebelBaseBuildingButtonEnterBuilding"));
            }

            var isUnlocked = Game.IsRebelBuildingUnlocked(MapTaskPoint.BuildingType.ToString().ToLower());
            enterBuildingButton.SetEnabled(isUnlocked);

            unlockedElements.SetActive(isUnlocked);
            lockedElements.SetActive(!isUnlocked);
        }

        protected override void ShowInternal(float time = -1)
        {
            SetVisible(true, time);
        }

        protected override void HideInternal(float time = -1)
        {
            SetVisible(false, time);
        }

        private void OnInputSchemeChanged(GameInputScheme inputScheme)
        {
            if (MapTaskPoint != null)
            {
                // Reads the listener's current scheme rather than the passed one. The button is
                // shown only for input other than keyboard and mouse, and never for a completed
                // dialogue.
                enterBuildingButton.SetVisible(inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse && MapTaskPoint.BuildingType != RebelBuildingData.UIBuildingType.DialogueComplete);
            }
            else
            {
                enterBuildingButton.SetVisible(inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse);
            }
        }
    }
}
