using System;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using Rewired;
using Rewired.Data.Mapping;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Mediator for dealing with controller support
	/// </summary>
	public partial class ControllerSupport : GameMonoBehaviour
	{
		#region Public Types

        /// <summary>
        /// Supported game input schemes
        /// </summary>
		public enum GameInputScheme
		{
			KeyboardMouse,
			SteamController,
			XboxController,
			PS3Controller,
			PS4Controller,
			SwitchController
		}

		#endregion Public Types

        #region

        /// <summary>
        /// Fetch input scheme for joystick; default is Xbox controller scheme.
        /// </summary>
        /// <param name="joystick"></param>
        /// <returns></returns>
        public GameInputScheme GetInputScheme(Joystick joystick)
		{
			// Compares the hardware GUID with each inspector-assigned map; every map reached must
			// be assigned, since its Guid is read without a null check.
			var joystickType = joystick.hardwareTypeGuid;
			if (joystickType == steam.Guid)
                return GameInputScheme.SteamController;
            // Xbox 360 and Xbox One share one scheme, as do the three Switch variants.
            if (joystickType == xbox360.Guid || (joystick.hardwareTypeGuid == xboxOne.Guid))
                return GameInputScheme.XboxController;
            if (joystickType == playstation3.Guid)
				return GameInputScheme.PS3Controller;
			if (joystickType == playstation4.Guid)
				return GameInputScheme.PS4Controller;
			if (joystickType == switchHandheld.Guid || joystickType == switchDualJoyCon.Guid || joystickType == switchPro.Guid)
				return GameInputScheme.SwitchController;

			// Debug
			Debug.LogWarningFormat("Unsupported joystick type detected. ({0}) Defaulting to Xbox controller scheme.", joystickType);

			// Default is XBox controller scheme
			return GameInputScheme.XboxController;
		}

        /// <summary>
        /// Enable or disable controller tracking for Rewired.
        /// </summary>
        /// <param name="enable"></param>
		public void EnableGamepadInput(bool enable)
        {
            // Does nothing until Rewired is ready, and affects only player 0's joysticks.
            if (ReInput.isReady)
            {
                IList<Joystick> joysticks = ReInput.players.GetPlayer(0).controllers.Joysticks;
                foreach (Joystick joystick in joysticks)
                    joystick.enabled = enable;
            }
        }

		#endregion

		#region Inspector Variables

		// Steam Controller
		[SerializeField]
		private HardwareJoystickMap steam;

		//Xbox 360 Controller
		[SerializeField]
		private HardwareJoystickMap xbox360;

		//Xbox One Controller
		[SerializeField]
		private HardwareJoystickMap xboxOne;

		//Playstation 3 Controller
		[SerializeField]
		private HardwareJoystickMap playstation3;

		//PlayStation 4 Controller
		[SerializeField]
		private HardwareJoystickMap playstation4;

		//Nintendo Switch
		[SerializeField]
		private HardwareJoystickMap switchHandheld;
		[SerializeField]
		private HardwareJoystickMap switchDualJoyCon;
		[SerializeField]
		private HardwareJoystickMap switchPro;
		
		#endregion Inspector Variables
	}
}
