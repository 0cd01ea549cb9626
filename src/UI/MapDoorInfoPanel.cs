/*
 * Floating info panel for a map door. Configure sets it up with the door, destination area and
 * destination door, and Refresh sets the door icon and the input prompt. Pressing confirm or
 * clicking the door button plays a sound, then performs the door's task if it has one and travels
 * through the door if not. ShowInternal and HideInternal add and remove the input handlers
 * together and show or hide an area-entry preview for taskless doors. Refresh reads inputListener,
 * so SetInputListener must run before Configure.
 */
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.Squad;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI {
    public class MapDoorInfoPanel : BaseAnimatingMapInfoPanel {
        [Header("Area Door")]

        [SerializeField] private GameObject areaDoorRoot = null;
        [SerializeField] private NavigableButton areaDoorButton = null;
        [SerializeField] private GameObject openDoorRoot = null;
        [SerializeField] private GameObject closedDoorRoot = null;
        [SerializeField] private GameObject lockedDoorRoot = null;
        [SerializeField] private GameObject gatedDoorRoot = null;
        [SerializeField] private GameObject timeCostRoot = null;
        [SerializeField] private TextMeshProUGUI timeCostText = null;

        [SerializeField] private Image inputButton = null;

        [Header("[OBSOLETE] Zone Door")]

        [SerializeField] private GameObject zoneDoorRoot = null;
        [SerializeField] private NavigableButton zoneDoorButton = null;
        [SerializeField] private GameObject zoneImageRoot = null;
        [SerializeField] private Image zoneImage = null;
        [SerializeField] private TextMeshProUGUI zoneName = null;
        [SerializeField] private TextMeshProUGUI zoneSubtitle = null;
        [SerializeField] private TextMeshProUGUI zoneDescription = null;

        [SerializeField] private GameObject zoneTimeCostRoot = null;
        [SerializeField] private TextMeshProUGUI zoneTimeCostText = null;
        [SerializeField] private Image zoneInputButton = null;

        [Header("Audio")]

        [SerializeField] private AudioClip interactWithDoorAudio = null;

        /// <summary>
        /// Door context set by Configure and read by Refresh and PerformTask.
        /// </summary>
        private MapDoor door = null;
        private MapArea destination = null;
        private MapDoor destinationDoor = null;

        private GameInputListener inputListener = null;

        /// <summary>
        /// Action name used to look up the platform sprite for the input prompt.
        /// </summary>
        private string executeAction = null;

        private bool isZoneDoor = false;
        /// <summary>
        /// Free-look mode hides the prompt, disables the door button and blocks confirm.
        /// </summary>
        private bool isFreeLookMode = false;

        /// <summary>
        /// Detaches the previous listener before attaching the new one, so only one listener drives
        /// the prompt. The current scheme is applied at once. Passing null just detaches.
        /// </summary>
        public void SetInputListener(GameInputListener inputListener, string executeAction) {
            if (this.inputListener != null) {
                this.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
            }

            this.inputListener = inputListener;
            this.executeAction = executeAction;

            if (this.inputListener != null) {
                this.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
            }
        }

        /// <summary>
        /// Stores the door context and moves the panel, then calls Refresh, which uses both doors
        /// and the input listener.
        /// </summary>
        public void Configure(MapDoor door, Vector3 position, MapArea destination, MapDoor destinationDoor, bool isFreeLookMode = false) {
            this.door = door;
            this.destination = destination;
            this.destinationDoor = destinationDoor;
            this.isFreeLookMode = isFreeLookMode;
            SetPosition(position, 0f, false, Ease.OutQuad);
            Refresh();
        }

        public void Refresh() {
            AreaDoorRefresh();
        }

        /// <summary>
        /// Does nothing while the map is busy or no door is set. A door task always takes priority:
        /// a door with a task never falls through to travel, even when the player cannot perform
        /// that task.
        /// </summary>
        public void PerformTask() {
            if (MapController.IsBusy || door == null) {
                return;
            }

            MapTask task = door.GetTaskToPerform();
            if (task != null) {
                if (Game.CanPlayerPerformTask(task)) {
                    Game.PerformTask(task);
                }

                return;
            }

            if (Game.CanPlayerTravelThroughDoor(door, destination, destinationDoor)) {
                Game.TravelThroughDoor(door, destination, destinationDoor, DoorTravelType.Normal);
            }
        }

        /// <summary>
        /// The zone image sprite is released with Resources.UnloadAsset and the reference cleared,
        /// so the same asset is not unloaded twice.
        /// </summary>
        protected override void OnHideEnd() {
            if (zoneImage.sprite != null) {
                Resources.UnloadAsset(zoneImage.sprite);
                zoneImage.sprite = null;
            }
        }

        protected override void ShowInternal(float time = -1f) {
            MapController.InputListener.OnConfirm += OnConfirm;
            areaDoorButton.OnSelected += OnDoorButtonSelected;
            zoneDoorButton.OnSelected += OnDoorButtonSelected;

            // A negative time (the default) shows the panel with SetVisible's own default; any
            // other value is passed as the duration.
            if (time < 0f) {
                SetVisible(true);
            }
            else {
                SetVisible(true, time);
            }

            // The area-entry preview appears only for taskless doors in the player's current area,
            // using the door's time cost.
            if (door != null && door.DoorTask == null && door.MapArea == Game.PlayerSquad.CurrentArea) {
                MapController.ShowPlayerEntersAreaPreview(door.TimeCost, destination, door);
            }
        }

        protected override void HideInternal(float time = -1f) {
            MapController.InputListener.OnConfirm -= OnConfirm;
            areaDoorButton.OnSelected -= OnDoorButtonSelected;
            zoneDoorButton.OnSelected -= OnDoorButtonSelected;

            if (time < 0f) {
                SetVisible(false);
            }
            else {
                SetVisible(false, time);
            }

            // The preview is hidden for a null or taskless door, the same doors ShowInternal may
            // preview.
            if (door == null || door.DoorTask == null) {
                MapController.HidePreview(MapSquadPreviewController.PreviewType.PlayerEntersArea);
            }
        }

        /// <summary>
        /// Always switches to the area-door layout. A door with a task shows the gated icon with no
        /// prompt and a disabled button. A taskless door shows the open icon when both doors are on
        /// the same map and the gated icon when they are not.
        /// </summary>
        private void AreaDoorRefresh() {
            zoneDoorRoot.SetActive(false);
            areaDoorRoot.SetActive(true);

            timeCostText.text = Tools.GetPooledStringFromInt(door.TimeCost);

            if (door.DoorTask != null) {
                ActivateOneDoorRoot(gatedDoorRoot);
                timeCostRoot.gameObject.SetActive(false);
                inputButton.gameObject.SetActive(false);
                areaDoorButton.SetEnabled(false);
            }
            else {
                if (door.MapArea.Map == destinationDoor.MapArea.Map) {
                    ActivateOneDoorRoot(openDoorRoot);
                }
                else {
                    ActivateOneDoorRoot(gatedDoorRoot);
                }

                timeCostRoot.gameObject.SetActive(false);
                // The prompt needs a sprite, no free look and a non-keyboard scheme.
                inputButton.gameObject.SetActive(inputButton.sprite != null && !isFreeLookMode && inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
                areaDoorButton.SetEnabled(!isFreeLookMode);
            }
        }

        /// <summary>
        /// Leaves exactly the passed root active; passing any other object deactivates all four.
        /// </summary>
        private void ActivateOneDoorRoot(GameObject doorRoot) {
            openDoorRoot.SetActive(openDoorRoot == doorRoot);
            gatedDoorRoot.SetActive(gatedDoorRoot == doorRoot);
            closedDoorRoot.SetActive(closedDoorRoot == doorRoot);
            lockedDoorRoot.SetActive(lockedDoorRoot == doorRoot);
        }

        private void OnDoorButtonSelected(NavigableButton button, bool isSelected) {
            if (isSelected) {
                // Resets the button, then takes the same OnConfirm path as the confirm input, so
                // clicks get the busy and free-look checks too.
                button.Select(false);
                OnConfirm();
            }
        }

        private void OnConfirm() {
            // The checks come before the sound, so a blocked confirm is silent.
            if (MapController.IsBusy || isFreeLookMode) {
                return;
            }

            AudioController.Play(interactWithDoorAudio, 1f, false, AudioController.MixerGroup.UI);

            PerformTask();
        }

        /// <summary>
        /// Fetches the prompt sprite once and shares it with the zone prompt. The zone prompt,
        /// unlike the area prompt, shows under keyboard/mouse as well.
        /// </summary>
        private void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme) {
            inputButton.sprite = inputListener.GetPlatformSpriteForInputAction(executeAction, false);
            zoneInputButton.sprite = inputButton.sprite;
            inputButton.gameObject.SetActive(inputButton.sprite != null && !isFreeLookMode && inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            zoneInputButton.gameObject.SetActive(zoneInputButton.sprite != null && !isFreeLookMode);
        }
    }
}
