/*
 * Shows a squad's six formation slots in a fixed list of UnitDetailsBar cells, front row then back
 * row, each top to bottom. SetSquad only stores the squad, and UpdateView writes the units into
 * the cells and refreshes them.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// This is part of the squad level up panel. It's the little panel that shows up to 6 chibis in the squad.
	/// </summary>
	public class GameMenuSquadPreviewController : AnimatingPanel
	{
		#region Editor Properties

		[SerializeField]
		private List<UnitDetailsBar> cells;

		#endregion

		#region Public Properties

		public Squad Squad
		{
			get;
			private set;
		}

		#endregion

		#region Unity Methods

		protected override void Init()
		{
			// Clears every cell so none shows a unit before the first UpdateView.
			foreach (UnitDetailsBar cell in cells)
			{
				cell.SetUnit((Unit)null);
				cell.RefreshView();
			}
			base.Init();
		}

		#endregion

		#region Public Methods

		public void SetSquad(Squad squad)
		{
			if (!isInitialized)
				Init();

			Squad = squad;
		}

		public void UpdateView()
		{
			if (!isInitialized)
				Init();

			// A null squad leaves the cells as they were.
			if (Squad == null) return;

			// The index guards allow fewer than six cells; any cell past the sixth is never
			// written.
			if(cells.Count > 0)
			{
				cells[0].SetUnit(Squad.FrontTopUnit);
				cells[0].RefreshView();
			}
			if (cells.Count > 1)
			{
				cells[1].SetUnit(Squad.FrontMiddleUnit);
				cells[1].RefreshView();
			}
			if (cells.Count > 2)
			{
				cells[2].SetUnit(Squad.FrontBottomUnit);
				cells[2].RefreshView();
			}
			if (cells.Count > 3)
			{
				cells[3].SetUnit(Squad.BackTopUnit);
				cells[3].RefreshView();
			}
			if (cells.Count > 4)
			{
				cells[4].SetUnit(Squad.BackMiddleUnit);
				cells[4].RefreshView();
			}
			if (cells.Count > 5)
			{
				cells[5].SetUnit(Squad.BackBottomUnit);
				cells[5].RefreshView();
			}
		}

		#endregion
	}
}
