using System;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// This is the root for the top "Mission End" menu screen as a history of score cards.
	/// The mission end panel holds the following children panels:
	/// * MissionEndView (this is the same panel that is shown at the end of a round, but it acts as a history)
	/// * TMPro TextMeshProUGUI (shows which score card you are viewing, e.g. 1 of 3)
	/// * NavigableButton (see the previous score card, go to the next score card)
	/// </summary>
	public class GameMenuScoreCardHistoryPanel : AnimatingPanel
	{
		#region Editor Properties

		[Header("Score Card History Panel")]

		[SerializeField]
		private MissionEndView missionEndView;

		[SerializeField]
		private TextMeshProUGUI pageNumberText;

		[SerializeField]
		private NavigableButton cyclePreviousButton;

		[SerializeField]
		private NavigableButton cycleNextButton;

		#endregion

		#region Public Properties

		public GameResults CurrentGameResults
		{
			get;
			private set;
		}

		public List<GameResults> AllGameResults
		{
			get;
			private set;
		} = new List<GameResults>();

		public GameResults InProgressGameResults
		{
			get;
			private set;
		}

		public int CurrentGameResultIndex
		{
			get;
			private set;
		}

		public NavigableButton CyclePreviousButton
		{
			get
			{
				return cyclePreviousButton;
			}
		}

		public NavigableButton CycleNextButton
		{
			get
			{
				return cycleNextButton;
			}
		}
		#endregion

		#region Unity Methods

		protected override void Init()
		{
			// This view only browses past results here, so its continue button is kept hidden.
			missionEndView.ContinueButton.SetVisible(false);
			base.Init();
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Replaces the list with a copy. InProgressGameResults is not cleared, so this must run
		/// before AddInProgressGameResults or the in-progress entry drops out of the list.
		/// </summary>
		public void SetAllGameResults(GameElementCollection<GameResults>.ReadOnlyCollection allGameResults)
		{
			if (!isInitialized)
				Init();

			AllGameResults.Clear();
			foreach (var gameResult in allGameResults)
			{
				AllGameResults.Add(gameResult);
			}
		}

		public void AddInProgressGameResults(GameResults gameResult)
		{
			if (!isInitialized)
				Init();

			InProgressGameResults = gameResult;
			// Appended last, so ShowMostRecentGameResult shows the in-progress result.
			AllGameResults.Add(gameResult);
		}

		public void UpdateView(GameResults gameResult)
		{
			if (!isInitialized)
				Init();

			CurrentGameResults = gameResult;
			// This is -1 for a result that is not in the list or is null. In that case Previous is
			// disabled, Next is enabled whenever the list is non-empty, and the counter shows 0.
			CurrentGameResultIndex = AllGameResults.IndexOf(gameResult);

			// The view is told whether it is showing the in-progress result, by equality with the
			// stored one.
			missionEndView.SetGameResults(gameResult, gameResult == InProgressGameResults);
			missionEndView.UpdateView();
			missionEndView.SetVisible(gameResult != null);

			// Paging controls appear only with two or more results. At index 1 of 3, both buttons
			// are enabled.
			bool showPageStuff = AllGameResults.Count > 1;

			cyclePreviousButton.SetVisible(showPageStuff);
			cyclePreviousButton.SetEnabled(CurrentGameResultIndex > 0);

			cycleNextButton.SetVisible(showPageStuff);
			cycleNextButton.SetEnabled(CurrentGameResultIndex < AllGameResults.Count - 1);

			pageNumberText.gameObject.SetActive(showPageStuff);
			// Receives the one-based position and the total, e.g. index 0 of 3 passes 1 and 3.
			pageNumberText.text = string.Format(Game.GetUIString("tutorialTakeoverPageCounter"), CurrentGameResultIndex + 1, AllGameResults.Count);
		}

		public void ShowNextGameResult()
		{
			if (!isInitialized)
				Init();

			// Does nothing on the last result. ShowPreviousGameResult likewise does nothing on the
			// first.
			if (AllGameResults.Count > 1 && CurrentGameResultIndex + 1 < AllGameResults.Count)
			{
				UpdateView(AllGameResults[CurrentGameResultIndex + 1]);
			}
		}

		public void ShowPreviousGameResult()
		{
			if (!isInitialized)
				Init();

			if (AllGameResults.Count > 1 && CurrentGameResultIndex - 1 >= 0)
			{
				UpdateView(AllGameResults[CurrentGameResultIndex - 1]);
			}
		}

		public void ShowFirstGameResult()
		{
			if (!isInitialized)
				Init();

			if (AllGameResults.Count > 0)
			{
				UpdateView(AllGameResults[0]);
			}
		}

		public void ShowMostRecentGameResult()
		{
			if (!isInitialized)
				Init();

			if (AllGameResults.Count > 0)
			{
				UpdateView(AllGameResults[AllGameResults.Count - 1]);
			}
		}

		#endregion
	}
}
