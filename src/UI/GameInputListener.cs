/*
 * Base for components that read game input from the first player of the input library each frame
 * and pass it to a subclass through UpdateInput. Each frame it first works out which controller
 * was used last and turns that into an input scheme; a change of scheme switches the cursor and
 * raises OnInputSchemeChanged. It also picks prompt sprites for actions by the active controller
 * and its bindings, and tests mouse hover against the UI event system. Init is retried lazily from
 * every public entry point and Update until both an event system and the player are available.
 */
using Rewired;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW.UI
{
    public abstract class GameInputListener : GameMonoBehaviour
    {
        /// <summary>
        /// Starts with an empty handler so the setter can raise it without a null check.
        /// </summary>
        public event Action<ControllerSupport.GameInputScheme> OnInputSchemeChanged = delegate (ControllerSupport.GameInputScheme newScheme) {};

        /// <summary>
        /// Set only once both the event system and the player exist, so Init keeps retrying on
        /// later calls until then.
        /// </summary>
        private bool isInitialized;

        private Player player;
        private EventSystem cachedEventSystem;

        private Controller activeController;
        private ControllerSupport.GameInputScheme gameInputScheme;
        /// <summary>
        /// Reused across hover tests so each raycast does not allocate a new list.
        /// </summary>
        private List<RaycastResult> raycastResults = new List<RaycastResult>();

        private ControllerSupport controllerSupport;

        /// <summary>
        /// Called once per frame from Update after the scheme has been refreshed, unless the hover
        /// rule skips the frame.
        /// </summary>
        protected abstract void UpdateInput(Player player);

        /// <summary>
        /// Turning the event system off stops UI input; with no cached event system this reads
        /// false and setting it does nothing.
        /// </summary>
        public bool IsUIActive
        {
            get
            {
                return cachedEventSystem != null && cachedEventSystem.enabled;
            }
            set
            {
                if (cachedEventSystem != null)
                {
                    cachedEventSystem.enabled = value;
                }
            }
        }

        public ControllerSupport.GameInputScheme CurrentInputScheme
        {
            get
            {
                if (!isInitialized)
                {
                    Init();
                }

                // Refreshing on every read makes the scheme follow the latest controller even
                // between frames.
                RefreshInputScheme();

                return gameInputScheme;
            }
            private set
            {
                // Work happens only on a real change: the cursor is on only for keyboard and
                // mouse, its state is reset, then listeners are told.
                if (gameInputScheme != value)
                {
                    gameInputScheme = value;
                    CursorController?.EnableCursor(gameInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);
                    CursorController?.SetState(CursorController.State.SystemDefault);
                    this.OnInputSchemeChanged(gameInputScheme);
                }
            }
        }

        public ControllerSupport ControllerSupport
        {
            get
            {
                // Taken lazily from the game controller the first time it is read, unless one was
                // set first.
                if (controllerSupport == null)
                {
                    controllerSupport = GameController.ControllerSupport;
                }
                return controllerSupport;
            }
            set
            {
                controllerSupport = value;
            }
        }

        /// <summary>
        /// When true, frames where the mouse was used last and the pointer is over a UI object skip
        /// UpdateInput.
        /// </summary>
        public bool DisableInputWhenMouseHoveringOverGameObject { get; set; }

        private void Init()
        {
            if (!isInitialized)
            {
                if (cachedEventSystem == null)
                {
                    cachedEventSystem = EventSystem.current;
                }

                // The player can only be fetched once the input library is ready; before that Init
                // leaves isInitialized false.
                if (ReInput.isReady && player == null)
                {
                    player = ReInput.players.GetPlayer(0);
                }

                if (cachedEventSystem != null && player != null)
                {
                    isInitialized = true;
                }
            }
        }

        /// <summary>
        /// Returns null for an empty name, a missing player, no active controller or an unknown
        /// action. Otherwise the checks run in order and the first sprite found wins.
        /// </summary>
        public Sprite GetPlatformSpriteForInputAction(string actionName, bool forceMouseIcon = false)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (string.IsNullOrEmpty(actionName) || player == null)
            {
                return null;
            }

            InputAction inputAction = ReInput.mapping.GetAction(actionName);
            if (activeController != null && inputAction != null)
            {
                string activeControllerName = activeController.name;
                // The first binding of the action on the active controller; the later branches may
                // replace it.
                ActionElementMap firstElementMapWithAction = player.controllers.maps.GetFirstElementMapWithAction(activeController, inputAction.id, true);

                // Keyboard and mouse users always see the left mouse button for confirm, whatever
                // it is bound to.
                if (activeController.type == ControllerType.Mouse || activeController.type == ControllerType.Keyboard)
                {
                    if (actionName.Equals("UIConfirm"))
                    {
                        return GameController.UIAtlasController.GetInputSprite("Mouse", "Left Mouse Button");
                    }
                }

                // A right mouse button icon for back is given only when the mouse is active and
                // the caller asks for mouse icons.
                if (activeController.type == ControllerType.Mouse && forceMouseIcon && actionName.Equals("UIBack"))
                {
                    return GameController.UIAtlasController.GetInputSprite("Mouse", "Right Mouse Button");
                }

                // Without forceMouseIcon a mouse user sees the keyboard binding first, and the
                // mouse binding only if the keyboard has none. For an action bound only to a mouse
                // button, the keyboard lookup gives null and the mouse lookup supplies the sprite.
                if (activeController.type == ControllerType.Mouse && !forceMouseIcon)
                {
                    firstElementMapWithAction = player.controllers.maps.GetFirstElementMapWithAction(ControllerType.Keyboard, inputAction.id, true);
                    if (firstElementMapWithAction != null)
                    {
                        string elementIdentifier = firstElementMapWithAction.elementIdentifierName;
                        return GameController.UIAtlasController.GetInputSprite("Keyboard", elementIdentifier);
                    }

                    firstElementMapWithAction = player.controllers.maps.GetFirstElementMapWithAction(ControllerType.Mouse, inputAction.id, true);
                    if (firstElementMapWithAction != null)
                    {
                        string elementIdentifier = firstElementMapWithAction.elementIdentifierName;
                        return GameController.UIAtlasController.GetInputSprite("Mouse", elementIdentifier);
                    }
                }

                // The controller's own name is the atlas key, so a joystick prompt shows only if
                // the atlas has an entry for that device name.
                if (firstElementMapWithAction != null)
                {
                    string elementIdentifier = firstElementMapWithAction.elementIdentifierName;
                    return GameController.UIAtlasController.GetInputSprite(activeControllerName, elementIdentifier);
                }

                // Reached when the active device has no binding: a keyboard falls back to the
                // mouse binding, and a mouse with forceMouseIcon falls back to the keyboard
                // binding.
                if (activeController.type == ControllerType.Mouse)
                {
                    firstElementMapWithAction = player.controllers.maps.GetFirstElementMapWithAction(ControllerType.Keyboard, inputAction.id, true);
                    if (firstElementMapWithAction != null)
                    {
                        string elementIdentifier = firstElementMapWithAction.elementIdentifierName;
                        return GameController.UIAtlasController.GetInputSprite("Keyboard", elementIdentifier);
                    }
                }
                else if (activeController.type == ControllerType.Keyboard)
                {
                    firstElementMapWithAction = player.controllers.maps.GetFirstElementMapWithAction(ControllerType.Mouse, inputAction.id, true);
                    if (firstElementMapWithAction != null)
                    {
                        string elementIdentifier = firstElementMapWithAction.elementIdentifierName;
                        return GameController.UIAtlasController.GetInputSprite("Mouse", elementIdentifier);
                    }
                }
            }
            return null;
        }

        public Sprite GetPlatformSpriteForBasicNavigation(bool alternate)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (player == null)
            {
                return null;
            }

            if (activeController != null)
            {
                string activeControllerName = activeController.name;
                // The alternate flag picks which of two navigation icons is looked up for the
                // active controller; with no active controller or no atlas entry, null is
                // returned.
                Sprite navigationSprite = GameController.UIAtlasController.GetInputSprite(activeControllerName, alternate ? "Alternate Navigation Icon" : "Generic Navigation Icon");
                if (navigationSprite != null)
                {
                    return navigationSprite;
                }
            }

            return null;
        }

        public Sprite GetMouseWheelSprite()
        {
            if (!isInitialized)
            {
                Init();
            }

            // Looked up for the mouse regardless of which controller is active.
            Sprite sprite = GameController.UIAtlasController.GetInputSprite("Mouse", "Scroll Wheel");
            if (sprite != null)
            {
                return sprite;
            }

            return null;
        }

        public bool IsGameObjectHoveredByMouse(GameObject go)
        {
            if (!isInitialized)
            {
                Init();
            }

            // With the cursor hidden the mouse counts as hovering nothing. Only an exact match
            // with a raycast hit counts, so hits on a child of the object do not.
            if (cachedEventSystem != null && Cursor.visible)
            {
                UpdateRaycastResults();
                for (int i = 0, count = raycastResults.Count; i < count; ++i)
                {
                    if (raycastResults[i].gameObject == go)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool IsUIObjectHoveredByMouse()
        {
            if (!isInitialized)
            {
                Init();
            }

            // Unlike IsGameObjectHoveredByMouse, this is true over any UI object and ignores
            // cursor visibility.
            return cachedEventSystem != null && cachedEventSystem.IsPointerOverGameObject();
        }

        private void Update()
        {
            if (!isInitialized)
            {
                Init();
            }

            if (player == null)
            {
                return;
            }

            // Refreshed before the hover check so that check sees the controller used this frame.
            RefreshInputScheme();

            if (activeController?.type == ControllerType.Mouse && DisableInputWhenMouseHoveringOverGameObject)
            {
                if (cachedEventSystem != null)
                {
                    if (cachedEventSystem.IsPointerOverGameObject())
                    {
                        return;
                    }
                }
            }

            UpdateInput(player);
        }

        private void RefreshInputScheme()
        {
            Controller lastController = ReInput.controllers.GetLastActiveController();
            // Only a change of controller does anything, and keyboard and mouse map to the same
            // scheme, so switching between them raises no event.
            if (activeController != lastController)
            {
                activeController = lastController;

                switch (activeController.type)
                {
                    case ControllerType.Keyboard:
                    case ControllerType.Mouse:
                        CurrentInputScheme = ControllerSupport.GameInputScheme.KeyboardMouse;
                        break;
                    case ControllerType.Joystick:
                        Joystick joystick = activeController as Joystick;
                        // Gamepads get their scheme from ControllerSupport by device.
                        CurrentInputScheme = ControllerSupport.GetInputScheme(joystick);
                        break;
                    default:
                        // The controller is still stored, so the error is logged once per change
                        // and the previous scheme stays in force.
                        Debug.LogError("Unknown controller type detected.");
                        break;
                }
            }
        }

        private void UpdateRaycastResults()
        {
            // Cleared first because RaycastAll adds to the list rather than replacing it.
            raycastResults.Clear();
            PointerEventData pointerEventData = new PointerEventData(cachedEventSystem);
            // The pointer is placed at the current mouse position, so hover tests use the mouse
            // even when another controller was used last.
            pointerEventData.position = Input.mousePosition;
            cachedEventSystem.RaycastAll(pointerEventData, raycastResults);
        }
    }
}
