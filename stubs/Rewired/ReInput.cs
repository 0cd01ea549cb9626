// Stand-in for Rewired's ReInput, Player and controllers: one player whose buttons and axes are the actions the host feeds to UnityEngine.StandIn; a keyboard is the active controller until the host connects a gamepad (a joystick, then the active controller while enabled).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick, Custom }

    public abstract class Controller
    {
        public string name { get; internal set; }
        public ControllerType type { get; internal set; }
        public bool enabled { get; set; } = true;
    }

    public class Keyboard : Controller { internal Keyboard() { name = "Keyboard"; type = ControllerType.Keyboard; } }
    public class Mouse : Controller { internal Mouse() { name = "Mouse"; type = ControllerType.Mouse; } }
    public class Joystick : Controller
    {
        public Guid hardwareTypeGuid { get; internal set; }
        internal Joystick() { type = ControllerType.Joystick; }
    }

    public interface IControllerTemplate { }
    public interface IControllerTemplateAxis { }

    public class InputAction
    {
        public int id { get; internal set; }
        public string name { get; internal set; }
    }

    public class ActionElementMap
    {
        public int actionId { get; internal set; }
        public string elementIdentifierName { get; internal set; }
    }

    public static class ReInput
    {
        /// <summary>
        /// Always true in this stub; in Rewired it stays false until an Input Manager has been
        /// initialized.
        /// </summary>
        public static bool isReady => true;
        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly ControllerHelper controllers = new ControllerHelper();
        public static readonly MappingHelper mapping = new MappingHelper();

        public sealed class PlayerHelper
        {
            readonly List<Player> all = new List<Player> { new Player(0, "Player0") };
            public IList<Player> Players => all;
            public Player GetPlayer(int playerId) => playerId >= 0 && playerId < all.Count ? all[playerId] : null;
        }

        public sealed class ControllerHelper
        {
            public readonly Keyboard Keyboard = new Keyboard();
            public readonly Mouse Mouse = new Mouse();
            public IList<Joystick> Joysticks { get; } = new List<Joystick>();
            public int joystickCount => Joysticks.Count;
            /// <summary>
            /// Unlike Rewired, which reports the controller that last gave input, this returns the
            /// first joystick while it is enabled and otherwise the keyboard, whether or not
            /// anything was pressed; the mouse is never returned.
            /// </summary>
            public Controller GetLastActiveController() => Joysticks.Count > 0 && Joysticks[0].enabled ? Joysticks[0] : Keyboard;
        }

        /// <summary>The actions, known by name: an action gets its id the first time it is asked for.</summary>
        public sealed class MappingHelper
        {
            readonly Dictionary<string, InputAction> byName = new Dictionary<string, InputAction>();
            readonly List<InputAction> actions = new List<InputAction>();
            public IList<InputAction> Actions => actions;
            /// <summary>
            /// Rewired returns null for a name that no action in the Input Manager has; this stub
            /// instead makes a new action with the next id for any non-empty name.
            /// </summary>
            public InputAction GetAction(string actionName)
            {
                if (string.IsNullOrEmpty(actionName)) return null;
                if (!byName.TryGetValue(actionName, out var action))
                {
                    action = new InputAction { id = actions.Count, name = actionName };
                    byName[actionName] = action;
                    actions.Add(action);
                }
                return action;
            }
        }
    }

    /// <summary>A Rewired player. Buttons: StandIn.IsActionDown/IsActionHeld/IsActionUp of the action's name; an axis is 1 while the action of its name is held, -1 while "name-" is.</summary>
    public class Player
    {
        public int id { get; }
        public string name { get; }
        public bool isPlaying { get; set; } = true;
        public readonly ControllerHelper controllers;

        internal Player(int id, string name) { this.id = id; this.name = name; controllers = new ControllerHelper(); }

        bool Active => isPlaying && controllers.maps.enabled;

        static bool Known(string action) => ReInput.mapping.GetAction(action) != null;

        public bool GetButton(string actionName) => Active && Known(actionName) && StandIn.IsActionHeld(actionName);
        public bool GetButtonDown(string actionName) => Active && Known(actionName) && StandIn.IsActionDown(actionName);
        public bool GetButtonUp(string actionName) => Active && Known(actionName) && StandIn.IsActionUp(actionName);

        public bool GetAnyButtonDown() => Active && StandIn.AnyActionDown();   // every action the host feeds is one of the game's

        public float GetAxis(string actionName)
        {
            if (!Active || !Known(actionName)) return 0f;
            // Only -1, 0 or 1 here, where Rewired gives analog values in that range; with both
            // actions held the result is 1.
            return StandIn.IsActionHeld(actionName) ? 1f : StandIn.IsActionHeld(actionName + "-") ? -1f : 0f;
        }
        public Vector2 GetAxis2D(string xAxisActionName, string yAxisActionName) => new Vector2(GetAxis(xAxisActionName), GetAxis(yAxisActionName));
        /// <summary>
        /// The same values as GetAxis2D in this stub; in Rewired the raw form skips dead zones and
        /// calibration.
        /// </summary>
        public Vector2 GetAxis2DRaw(string xAxisActionName, string yAxisActionName) => GetAxis2D(xAxisActionName, yAxisActionName);

        public sealed class ControllerHelper
        {
            public readonly MapHelper maps = new MapHelper();
            public IList<Joystick> Joysticks => ReInput.controllers.Joysticks;

            /// <summary>No controller maps are loaded: enabling/disabling them gates all input of the player.</summary>
            public sealed class MapHelper
            {
                internal bool enabled = true;
                public void SetAllMapsEnabled(bool state) => enabled = state;
                /// <summary>
                /// The category name is ignored, so every map of the player is switched, where
                /// Rewired switches only the maps of that category.
                /// </summary>
                public void SetMapsEnabled(bool state, string categoryName) => enabled = state;
                /// <summary>
                /// Always null here, where Rewired gives the first element mapped to the action.
                /// </summary>
                public ActionElementMap GetFirstElementMapWithAction(Controller controller, int actionId, bool skipDisabledMaps) => null;
                public ActionElementMap GetFirstElementMapWithAction(ControllerType controllerType, int actionId, bool skipDisabledMaps) => null;
            }
        }
    }
}
