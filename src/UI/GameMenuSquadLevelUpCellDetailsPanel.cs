/*
 * Builds the details for one unit's level-up. The caller sets a unit and its level-upgrade info,
 * and UpdateView then refills one object pool with power panels and another with camaraderie
 * cards. Each refresh clears both pools first, so only the latest info is shown, and a missing
 * unit or missing info leaves both pools empty.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// This panel shows power and camaraderie card info for a level up cell.
	/// </summary>
	public class GameMenuSquadLevelUpCellDetailsPanel : AnimatingPanel
	{
		#region Editor Properties

		[Header("Squad Level Up Cell Details Panel")]

		[SerializeField]
		private ObjectPool powerPanelPool;

		[SerializeField]
		private ObjectPool camaraderieCardPool;

		[SerializeField]
		private NavigableButton mouseBackButton;
		#endregion

		#region Public Properties

		public Unit Unit
		{
			get;
			private set;
		}

		public Unit.LevelUpgradeInfo LevelUpgradeInfo
		{
			get;
			private set;
		}

		public NavigableButton MouseBackButton
		{
			get
			{
				return mouseBackButton;
			}
		}
		#endregion

		#region Unity Methods

		protected override void Init()
		{
			// Clears both pools so no leftover pooled objects show before the first UpdateView.
			powerPanelPool.Clear<PowerInfoPanels>();
			camaraderieCardPool.Clear<CamaraderieCard>();
			base.Init();
		}

		#endregion

		#region Public Methods

		public void SetUnit(Unit unit)
		{
			if (!isInitialized)
				Init();

			Unit = unit;
		}

		public void SetLevelUpInfo(Unit.LevelUpgradeInfo levelUpgradeInfo)
		{
			if (!isInitialized)
				Init();

			LevelUpgradeInfo = levelUpgradeInfo;
		}

		public void UpdateView()
		{
			if (!isInitialized)
				Init();

			UpdatePowers();
			UpdateCards();
		}

		#endregion

		#region Private Methods

		private void UpdatePowers()
		{
			powerPanelPool.Clear<PowerInfoPanels>();

			// Returns after the clear, so a null unit or null info shows an empty list instead of
			// stale entries.
			if (Unit == null || LevelUpgradeInfo == null)
				return;

			foreach (Power power in LevelUpgradeInfo.powers)
			{
				// Powers flagged hideFromUI get no panel. Each power that is shown is wrapped in a
				// UnitPower paired with the current Unit.
				if (power.PowerData.hideFromUI)
					continue;

				PowerInfoPanels powerInfoPanels = powerPanelPool.Obtain<PowerInfoPanels>();
				powerInfoPanels.SetPower(new UnitPower(Unit, power));
				powerInfoPanels.UpdateView();
			}
		}

		private void UpdateCards()
		{
			camaraderieCardPool.Clear<CamaraderieCard>();

			if (Unit == null || LevelUpgradeInfo == null)
				return;

			foreach (Engine.Camaraderie.ICard card in LevelUpgradeInfo.camaraderieCards)
			{
				// Hidden cards and quirk cards are skipped. Highlighting effects are turned off
				// before Configure on each card that is shown.
				if (card.Hidden || card.IsQuirk)
					continue;

				CamaraderieCard camaraderieCard = camaraderieCardPool.Obtain<CamaraderieCard>();
				camaraderieCard.EnableHighlightingEffects(false);
				camaraderieCard.Configure(card);
			}
		}

		#endregion
	}
}
