/*
 * Places a unit's overlay UI by moving a single subcomponent root to the bound actor's anchor plus
 * an offset. It also sets the canvas's event camera and sorting order and shows or hides the
 * pointer. SetUnitActor and SetRootOffset each reposition at once, but the root does not follow a
 * moving actor by itself. UpdateSubcomponentTransforms has to be called again whenever the anchor
 * changes.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    // The overlay a combat unit actor carries above it: combat texts, mini HUD, speech bubble and camaraderie panels,
    // kept at the actor's anchor (plus an offset) and drawn by the world's unit UI camera.
    public partial class UnitActorUI
    {
        [Header("Unit Actor Overlay")]
        [SerializeField] private Canvas canvas = default;
        [SerializeField] private Transform subcomponentRoot = default;
        [SerializeField] private GameObject uiToUnitPointer = default;
        [SerializeField] private int normalSortingOrder = 0;
        [SerializeField] private int highSortingOrder = 1;

        [SerializeField] private CombatUnitTextController textController = default;
        [SerializeField] private CombatUnitHUDController miniCombatHUD = default;
        [SerializeField] private CamraderieUnitSpeechBubble speechBubble = default;
        [SerializeField] private CamaraderieUnitAffectionMeter affectionMeter = default;
        [SerializeField] private CamaraderieUnitReactionPanel camaraderieReactionPanel = default;
        [SerializeField] private CamaraderieUnitReactionPanel camaraderieAffectionReactionPanel = default;

        private Graphics.UnitActor unitActor;
        /// <summary>
        /// Added to the anchor on every reposition; it stays zero until SetRootOffset is called.
        /// </summary>
        private Vector3 rootOffset;

        public CombatUnitTextController TextController => textController;
        public CombatUnitHUDController MiniCombatHUD => miniCombatHUD;
        public CamraderieUnitSpeechBubble SpeechBubble => speechBubble;
        public CamaraderieUnitAffectionMeter AffectionMeter => affectionMeter;
        public CamaraderieUnitReactionPanel CamaraderieReactionPanel => camaraderieReactionPanel;
        public CamaraderieUnitReactionPanel CamaraderieAffectionReactionPanel => camaraderieAffectionReactionPanel;

        /// <summary>
        /// With no actor bound, both positions fall back to this object's own position.
        /// </summary>
        public Vector3 UnitAnchorPosition => unitActor != null ? unitActor.AnchorPosition : transform.position;
        public Vector3 UnitVisualCenterPosition => unitActor != null ? unitActor.VisualCenterPosition : transform.position;

        public void SetEventCamera(Camera eventCamera)
        {
            // For a world space canvas, this is the camera Unity uses to raycast pointer events
            // against it.
            canvas.worldCamera = eventCamera;
        }

        public void SetUnitActor(Graphics.UnitActor unitActor)
        {
            this.unitActor = unitActor;
            // The text controller is handed this overlay when the actor is bound. The root is then
            // moved at once so the overlay is not left at its previous place.
            textController.SetController(this);
            UpdateSubcomponentTransforms();
        }

        public void SetIsHighSortingPriority(bool isHighPriority)
        {
            // Within the same sorting layer, the higher order draws on top of other canvases.
            canvas.sortingOrder = isHighPriority ? highSortingOrder : normalSortingOrder;
        }

        public void SetRootOffset(Vector3 offset)
        {
            rootOffset = offset;
            UpdateSubcomponentTransforms();
        }

        public void ShowUIToUnitPointer(bool doShow)
        {
            uiToUnitPointer.SetActive(doShow);
        }

        public void UpdateSubcomponentTransforms()
        {
            // For example, anchor (2, 1, 0) and offset (0, 1.5, 0) put the root at (2, 2.5, 0).
            subcomponentRoot.position = UnitAnchorPosition + rootOffset;
        }
    }
}
