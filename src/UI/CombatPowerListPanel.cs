/*
 * Lists a combat unit's powers as pooled cells and forwards each cell's highlight and select
 * callbacks as this panel's events. SetCombatUnit stores the unit. ShowAllPowers hides every cell,
 * copies the unit's powers and sorts them by descending radial index, then fills a pooled cell for
 * each one. It records the last cell filled as the navigation target and recaches the layout.
 * ShowCellsThatMatchPower narrows the shown cells to those holding one power. A hidden cell is
 * reused when the pool has one; otherwise a new cell is cloned from the template, given this panel
 * as its controller and added to the navigation button group.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class CombatPowerListPanel : AnimatingPanel, ICombatPowerCellController
	{
		[Header("Combat Power List")]
		[SerializeField]
		private CanvasGroup rootCanvasGroup = null;
		[SerializeField]
		private SimpleLayoutGroup layoutGroup = null;
		[SerializeField]
		private CombatPowerCell powerCellTemplate = null;
		[SerializeField]
		private Transform powersLeftColumnRoot = null;
		[SerializeField]
		private Transform powersRightColumnRoot = null;
		[SerializeField]
		private NavigableButtonGroup buttonGroup = null;

		[Header("Mouse")]
		[SerializeField]
		private NavigableButton returnToListButton = null;

		/// <summary>
		/// Both events start with an empty handler, so they can be raised without a null check.
		/// </summary>
		public event System.Action<CombatPowerCell,bool> OnPowerHighlighted = ( cell, state ) => { };
		public event System.Action<CombatPowerCell,bool> OnPowerSelected    = ( cell, state ) => { };

		/// <summary>
		/// Working copy of the unit's powers, cleared, refilled and re-sorted on each
		/// ShowAllPowers.
		/// </summary>
		private List<CombatUnitPower> powers = new List<CombatUnitPower>();

		// All panels, used for updating view
		private List<CombatPowerCell> allPowerCells = new List<CombatPowerCell>();

		// List of left and right panels for pooling
		private List<CombatPowerCell> leftPowerCells  = new List<CombatPowerCell>();
		private List<CombatPowerCell> rightPowerCells = new List<CombatPowerCell>();

		// Top panel (for navigation)
		CombatPowerCell topMostCell = null;


		/// <summary>
		/// Null when nothing is highlighted or when the highlighted button is not a power cell.
		/// </summary>
		public CombatPowerCell HighlightedCell
		{
			get
			{
				NavigableButton but = ButtonGroup.HighlightedButton;
				if ( but != null && but is CombatPowerCell )
				{
					return but as CombatPowerCell;
				}

				return null;
			}
		}

		public CombatUnit CombatUnit { get; private set; } = null;
		public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }
		public NavigableButton ReturnToListButton => returnToListButton;

		protected override void Init()
		{
			// Hides the template before base initialisation so it never shows as a power cell of
			// its own.
			powerCellTemplate.VisibilityControlPanel.SetVisible( false, 0 );
			base.Init();
		}

		public void SetBlocksRaycasts( bool blocksRaycasts )
		{
			if ( !isInitialized )
			{
				Init();
			}

			rootCanvasGroup.blocksRaycasts = blocksRaycasts;
		}

		public void SetCombatUnit( CombatUnit combatUnit )
		{
			if ( !isInitialized )
			{
				Init();
			}

			CombatUnit = combatUnit;
		}

		public void ShowAllPowers()
		{
			if ( !isInitialized )
			{
				Init();
			}

			if ( CombatUnit == null )
			{
				return;
			}

			// Hides every existing cell before refilling, so cells left over from a unit with more
			// powers stay hidden.
			EnableAllPowerCells( false );

			powers.Clear();
			powers.AddRange(CombatUnit.Powers);

			topMostCell = null;

			// The negated comparison sorts in descending order; for example, radial indices 1, 3,
			// 2 become 3, 2, 1, so the cell with the lowest index is filled last.
			powers.Sort((CombatUnitPower x, CombatUnitPower y) =>
			{
				return -x.Power.Power.PowerData.radialIndex.CompareTo( y.Power.Power.PowerData.radialIndex );
			} );

			int numPowers = powers.Count;
			for ( int i = 0; i < numPowers; i++ )
			{
				// Every power is placed in the left column here; the right column list is not
				// filled by this method.
				CombatPowerCell cell = GetPooledPowerCell( true);
				cell.SetVisible( true );
				cell.UpdateView( powers[ i ] );

				// The last cell filled is the navigation target; with no powers, topMostCell stays
				// null.
				if ( i == (numPowers - 1) )
				{
					topMostCell = cell;
				}
			}

			// Recaches positions after the visibility changes above so the layout matches the
			// shown cells.
			layoutGroup.UpdateCachedChildPositions();
		}

		public void ShowCellsThatMatchPower( CombatUnitPower power )
		{
			if ( !isInitialized )
			{
				Init();
			}

			int totalCells = allPowerCells.Count;
			for ( int i = 0; i < totalCells; i++ )
			{
				// Only cells already shown are considered, so hidden pooled cells stay hidden; a
				// match is reference equality on the cell's CombatUnitPower.
				if ( allPowerCells[ i ].IsVisible )
				{
					allPowerCells[ i ].VisibilityControlPanel.SetVisible( (allPowerCells[ i ].CombatUnitPower == power), 0 );
				}
			}

			layoutGroup.UpdateCachedChildPositions();
		}

		public void NavigateToTopButton()
		{
			if ( !isInitialized )
			{
				Init();
			}
			// Relies on topMostCell from the last ShowAllPowers; before that call it is null.
			buttonGroup.NavigateTo( topMostCell );
		}

		/// <summary>
		/// Controller callbacks from the cells, forwarded unchanged to the events above.
		/// </summary>
		public void HighlightAction( CombatPowerCell cell, bool doHighlight )
		{
			OnPowerHighlighted( cell, doHighlight );
		}

		public void SelectAction( CombatPowerCell cell, bool doSelect )
		{
			OnPowerSelected( cell, doSelect );
		}

		private void EnableAllPowerCells( bool doEnable )
		{
			int totalCells = allPowerCells.Count;
			for ( int i = 0; i < totalCells; i++ )
			{
				allPowerCells[ i ].VisibilityControlPanel.SetVisible( doEnable, 0 );
			}
		}

		/// <summary>
		/// Returns the first hidden cell of the requested column; only when none is free does it
		/// clone the template under that column's root.
		/// </summary>
		private CombatPowerCell GetPooledPowerCell( bool isLeftColumn )
		{
			// Grab a pooled cell, or make a new one
			List<CombatPowerCell> cells = isLeftColumn ? leftPowerCells : rightPowerCells;
			int cellsCount = cells.Count;
			for ( int i = 0; i < cellsCount; i++ )
			{
				if ( cells[ i ].IsVisible == false )
				{
					return cells[ i ];
				}
			}

			// Generate a new one if not available
			Transform root          = isLeftColumn ? powersLeftColumnRoot : powersRightColumnRoot;
			CombatPowerCell newCell   = GameObject.Instantiate( powerCellTemplate, root );
			newCell.SetController( this );
			cells.Add( newCell );

			allPowerCells.Add( newCell );
			// Refreshes the button list so keyboard and controller navigation includes the new
			// cell.
			buttonGroup.RefreshButtonList();

			return newCell;
		}
	}
}
