using UnityEngine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// When players pause their game, they are shown this menu.
	/// </summary>
	public class GameMenuTopMenuButtons : AnimatingPanel
	{
		#region Editor Properties

		[SerializeField]
		private NavigableButton resumeButton; // puts the game back in play

		[SerializeField]
		private NavigableButton squadButton; // goes to the squad level up panel

		[SerializeField]
		private NavigableButton equipmentButton; // goes to the equipment panel

		[SerializeField]
		private NavigableButton formationButton; // goes to the formation selection panel

		[SerializeField]
		private NavigableButton imperiumButton; // goes to imperium upgrades selection

		[SerializeField]
		private NavigableButton tutorialsButton; // goes to a tutorials menu panel

		[SerializeField]
		private NavigableButton scoreCardsButton; // goes to score card panel

		[SerializeField]
		private NavigableButton optionsButton; // goes to options menu panel

		[SerializeField]
		private NavigableButton rewindRoundButton; // rewinds to the start of the round

		[SerializeField]
		private NavigableButton abandonMissionButton; // abandons the mission and shows results

		[SerializeField]
		private NavigableButton exitGameButton; // exits the game

		[SerializeField]
		private NavigableButton pcExitToDesktopButton; // exits the application

		[SerializeField]
		private NavigableButtonGroup buttonGroup;

		#endregion

		#region Public Properties

		/// <summary>
		/// These properties only expose the inspector references. This class attaches no click
		/// handlers, so whatever reads these buttons decides what each one does.
		/// </summary>
		public NavigableButton ResumeButton
		{
			get
			{
				return resumeButton;
			}
		}

		public NavigableButton SquadButton
		{
			get
			{
				return squadButton;
			}
		}

		public NavigableButton EquipmentButton
		{
			get
			{
				return equipmentButton;
			}
		}

		public NavigableButton FormationButton
		{
			get
			{
				return formationButton;
			}
		}

		public NavigableButton ImperiumButton
		{
			get
			{
				return imperiumButton;
			}
		}

		public NavigableButton TutorialsButton
		{
			get
			{
				return tutorialsButton;
			}
		}

		public NavigableButton ScoreCardsButton
		{
			get
			{
				return scoreCardsButton;
			}
		}

		public NavigableButton OptionsButton
		{
			get
			{
				return optionsButton;
			}
		}

		public NavigableButton RewindRoundButton
		{
			get
			{
				return rewindRoundButton;
			}
		}

		public NavigableButton AbandonMissionButton
		{
			get
			{
				return abandonMissionButton;
			}
		}

		public NavigableButton ExitGameButton
		{
			get
			{
				return exitGameButton;                                      
			}
		}

		public NavigableButton PCExitToDesktopButton
		{
			get
			{
				return pcExitToDesktopButton;
			}
		}

		public NavigableButtonGroup ButtonGroup
		{
			get
			{
				return buttonGroup;
			}
		}

		#endregion
	}
}
