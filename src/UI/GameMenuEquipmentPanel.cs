/*
 * Routes callbacks from equipment cells to subscribers through separate events, picking the event
 * by which view holds the cell: the player inventory view or the merchant inventory view. Init
 * gives both views the game menu's shared input listener before base initialization. The panel
 * also exposes its child panels and popups to outside code and stores the current merchant. It
 * switches the inventory rect between a normal height and a smaller merchant-view height.
 */
using System;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// This is the root for the top "Equipment" menu screen.
	/// The equipment panel holds the following children panels:
	/// * EquipmentInventoryView (left panel)
	/// * EquipmentInfoPanel (info panel for the currently selected equipment cell)
	/// * UnitDetailsBar (details about the unit the equipment is equipped to)
	/// * ChibiSquadDisplay (chibis displayed in the "center" of the screen)
	/// </summary>
	public class GameMenuEquipmentPanel : AnimatingPanel, IEquipmentCellController
	{
		#region Constants

		/// <summary>
		/// Height in UI units that SetInventoryHeightForNormalView writes to inventoryRect; only
		/// the y of sizeDelta changes.
		/// </summary>
		private const float GameMenuEquipmentPanelNormalHeight = 760f;

		/// <summary>
		/// Height for the merchant view, 460 units less than the normal 760.
		/// </summary>
		private const float GameMenuEquipmentPanelSmallHeight = 300f;

		#endregion

		#region Editor Fields

		[Header("Equipment Panel")]

		[SerializeField]
		private EquipmentInventoryView inventoryView;

		/// <summary>
		/// The rect whose height the two SetInventoryHeight methods change; its width is left as it
		/// is.
		/// </summary>
		[SerializeField]
		private RectTransform inventoryRect;

		[SerializeField]
		private EquipmentInventoryView merchantInventoryView;

		[SerializeField]
		private EquipmentInfoPanel equipmentInfoPanelInventory;

		[SerializeField]
		private EquipmentInfoPanel equipmentInfoPanelMerchant;

		[SerializeField]
		private EquipmentInfoPanel equipmentInfoPanelUnit;

		[SerializeField]
		private UnitDetailsBar unitDetailsBar;

		[SerializeField]
		private ChibiSquadDisplay chibiSquad;

		[Space(8)]
		[SerializeField]
		private NavigableButtonGroupCollection buttonCollection;

		[SerializeField]
		private AnimatingPanel noUnitCanEquipPanel;

		[SerializeField]
		private AnimatingPanel equippedPopup;

		[SerializeField]
		private AnimatingPanel purchasedPopup;

		[SerializeField]
		private AnimatingPanel soldPopup;

		#endregion

		#region Public Properties

		public EquipmentInfoPanel EquipmentInfoPanelInventory
		{
			get
			{
				return equipmentInfoPanelInventory;
			}
		}

		public EquipmentInfoPanel EquipmentInfoPanelMerchant
		{
			get
			{
				return equipmentInfoPanelMerchant;
			}
		}

		public EquipmentInfoPanel EquipmentInfoPanelUnit
		{
			get
			{
				return equipmentInfoPanelUnit;
			}
		}

		public EquipmentInventoryView InventoryView
		{
			get
			{
				return inventoryView;
			}
		}

		public EquipmentInventoryView MerchantInventoryView
		{
			get
			{
				return merchantInventoryView;
			}
		}

		public UnitDetailsBar UnitDetailsBar
		{
			get
			{
				return unitDetailsBar;
			}
		}

		public ChibiSquadDisplay ChibiSquad
		{
			get
			{
				return chibiSquad;
			}
		}

		public AnimatingPanel NoUnitCanEquipPanel
		{
			get
			{
				return noUnitCanEquipPanel;
			}
		}

		public AnimatingPanel EquippedPopup
		{
			get
			{
				return equippedPopup;
			}
		}

		public AnimatingPanel PurchasedPopup
		{
			get
			{
				return purchasedPopup;
			}
		}

		public AnimatingPanel SoldPopup
		{
			get
			{
				return soldPopup;
			}
		}

		public NavigableButtonGroupCollection ButtonCollection
		{
			get
			{
				return buttonCollection;
			}
		}

		/// <summary>
		/// Written only by SetMerchant and never read in this class, so it is kept for outside
		/// callers; null is accepted.
		/// </summary>
		public Merchant Merchant
		{
			get;
			private set;
		}

		#endregion

		#region Events

		/// <summary>
		/// Every event starts with an empty delegate, so raising one with no subscribers does not
		/// throw. The bool carries doHighlight or doSelect, while the buy and sell events always
		/// pass true.
		/// </summary>
		public event Action<EquipmentCell, bool> OnEquipmentCellHighlighted = delegate { };

		public event Action<EquipmentCell, bool> OnEquipmentCellSelected = delegate { };

		public event Action<EquipmentCell, bool> OnEquipmentCellSellButtonSelected = delegate { };

		public event Action<EquipmentCell, bool> OnMerchantEquipmentCellHighlighted = delegate { };

		public event Action<EquipmentCell, bool> OnMerchantEquipmentCellSelected = delegate { };

		public event Action<EquipmentCell, bool> OnMerchantEquipmentCellBuyButtonSelected = delegate { };

		#endregion

		#region Unity Methods

		protected override void Init()
		{
			// The null-conditional calls let either view be left unassigned in the inspector
			// without Init throwing.
			inventoryView?.SetInputListener(GameMenuController.InputListener);
			merchantInventoryView?.SetInputListener(GameMenuController.InputListener);
			base.Init();
		}

		#endregion

		#region Public Methods

		public void SetMerchant(Merchant merchant)
		{
			Merchant = merchant;
		}

		/// <summary>
		/// Returns true if a child panel is animating in or out.
		/// </summary>
		public bool IsAPanelAnimating()
		{
			// Only the two inventory views are checked; the info panels, popups and chibi display
			// do not count as animating here.
			if (InventoryView.IsAnimatingInOrOut)
				return true;

			if (MerchantInventoryView.IsAnimatingInOrOut)
				return true;

			return false;
		}

		public void SetInventoryHeightForNormalView()
		{
			// sizeDelta is a struct property, so a new Vector2 is built that keeps the current x
			// and replaces only y.
			inventoryRect.sizeDelta = new Vector2(inventoryRect.sizeDelta.x, GameMenuEquipmentPanelNormalHeight);
		}

		public void SetInventoryHeightForMerchantView()
		{
			inventoryRect.sizeDelta = new Vector2(inventoryRect.sizeDelta.x, GameMenuEquipmentPanelSmallHeight);
		}

		#endregion

		#region IEquipmentCellController Interface

		/// <summary>
		/// The cell is checked against the player inventory first. A cell in neither view raises
		/// nothing, and a null cell is ignored.
		/// </summary>
		public void EquipmentCellHighlighted(EquipmentCell cell, bool doHighlight)
		{
			if (cell != null)
			{
				if (inventoryView.Contains(cell))
				{
					OnEquipmentCellHighlighted(cell, doHighlight);
				}
				else if (merchantInventoryView.Contains(cell))
				{
					OnMerchantEquipmentCellHighlighted(cell, doHighlight);
				}
			}
		}

		/// <summary>
		/// Uses the same dispatch rule as highlighting: player inventory first, then merchant,
		/// otherwise nothing.
		/// </summary>
		public void EquipmentCellSelected(EquipmentCell cell, bool doSelect)
		{
			if (cell != null)
			{
				if (inventoryView.Contains(cell))
				{
					OnEquipmentCellSelected(cell, doSelect);
				}
				else if (merchantInventoryView.Contains(cell))
				{
					OnMerchantEquipmentCellSelected(cell, doSelect);
				}
			}
		}

		public void EquipmentCellAlternateSelected(EquipmentCell cell)
		{
		}

		/// <summary>
		/// Buying is raised only for cells that belong to the merchant's view; a cell from the
		/// player inventory is ignored.
		/// </summary>
		public void BuyFromEquipmentCell(EquipmentCell cell)
		{
			if (cell != null && merchantInventoryView.Contains(cell))
			{
				OnMerchantEquipmentCellBuyButtonSelected(cell, true);
			}
		}

		/// <summary>
		/// Selling is raised only for cells in the player's own inventory view; a merchant cell is
		/// ignored.
		/// </summary>
		public void SellFromEquipmentCell(EquipmentCell cell)
		{
			if (cell != null && inventoryView.Contains(cell))
			{
				OnEquipmentCellSellButtonSelected(cell, true);
			}
		}

		public void EquipFromEquipmentCell(EquipmentCell cell)
		{
		}

		public void UnequipFromEquipmentCell(EquipmentCell cell)
		{
		}

		#endregion
	}
}
