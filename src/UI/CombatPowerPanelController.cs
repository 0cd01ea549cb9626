/*
 * Coordinates the combat power side panels: the power list, unit description, power description,
 * enables-power, effect descriptions and counter power. Three Configure methods store the unit and
 * the fixed power for each phase (choosing a power, choosing a target, watching a unit execute)
 * and then refresh the matching panels. When no power is fixed, the descriptions follow the list's
 * highlighted cell instead. Effect description cells are pooled from a template and filled from
 * the power's four effect collections. UpdateCounterPanel searches the unit's active effects and
 * then a reference power's effects for the first return-fire or overwatch power that is not hidden
 * from the UI.
 */
using UnityEngine;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
	public class CombatPowerPanelController : AnimatingPanel
	{
		[Header("Combat Power Panel Controller")]
		[SerializeField]
		private SimpleLayoutGroup horizontalGroup = null;
		[SerializeField]
		private CombatPowerListPanel powerListPanel = null;
		[SerializeField]
		private CombatUnitDescriptionCell unitDescriptionPanel = null;
		[SerializeField]
		private CombatPowerDescriptionCell powerDescriptionPanel = null;
		[SerializeField]
		private CombatEnablesPowerDescriptionCell enablesPowerDescriptionPanel = null;
		[SerializeField]
		private GameObject effectDescriptionPanelRoot = null;
		[SerializeField]
		private CombatEffectDescriptionCell effectDescriptionPanelTemplate = null;
		[SerializeField]
		private CombatPowerDescriptionCell counterPowerDescriptionPanel = null;

		public SimpleLayoutGroup RootLayoutGroup => horizontalGroup;

		public CombatUnitPower CombatUnitPower { get; private set; } = null;

		public CombatUnit CombatUnit { get; private set; } = null;

		public CombatPowerListPanel PowerList => powerListPanel;
		public CombatUnitDescriptionCell UnitDescriptionPanel => unitDescriptionPanel;
		public CombatPowerDescriptionCell PowerDescriptionPanel => powerDescriptionPanel;
		public CombatPowerDescriptionCell CounterPowerDescriptionPanel => counterPowerDescriptionPanel;

		/// <summary>
		/// Pool of effect description cells cloned from the template; hidden cells are reused
		/// before new ones are made.
		/// </summary>
		private List<CombatEffectDescriptionCell> effectPanels = new List<CombatEffectDescriptionCell>();

		protected override void Init()
		{
			// Hides the template so it never shows as an effect entry; clones are created beside
			// it under the same parent.
			effectDescriptionPanelTemplate.SetVisible( false, 0 );
			unitDescriptionPanel.ShowText( UnitStatsList.TextMode.RemainingAndMax );
			base.Init();
		}

		public void ConfigureForPowerSelection( CombatUnit unit )
		{
			if ( !isInitialized )
			{
				Init();
			}

			CombatUnit = unit;
			// Clearing the fixed power makes the power and effect descriptions follow the list's
			// highlighted cell when they are next updated.
			CombatUnitPower = null;

			// With a null unit, the stored values are cleared but the panels keep whatever they
			// last showed.
			if ( CombatUnit == null )
			{
				return;
			}

			if ( powerListPanel != null )
			{
				// Raycasts stay on here so cells can be pointed at; target selection turns them
				// off and leaves only the chosen power's cell shown.
				powerListPanel.SetBlocksRaycasts( true );
				powerListPanel.SetCombatUnit( unit );
				powerListPanel.SetVisible( true );
				powerListPanel.ShowAllPowers();
			}


			counterPowerDescriptionPanel?.SetVisible( false );
			UpdateUnitDescriptionPanel();
			// Power selection passes false here, while the executing-unit mode passes true.
			unitDescriptionPanel.ShowNoQueuedPower( false );
		}

		public void ConfigureForTargetSelection( CombatUnit unit, CombatUnitPower power )
		{
			if ( !isInitialized )
			{
				Init();
			}

			CombatUnit = unit;
			CombatUnitPower = power;

			if ( CombatUnit == null )
			{
				return;
			}

			if ( powerListPanel != null )
			{
				powerListPanel.SetVisible( true );
				powerListPanel.SetBlocksRaycasts( false );
				powerListPanel.ShowCellsThatMatchPower( power );
			}

			// Update the power panel
			UpdatePowerDescriptionPanel();
			UpdateEnablesPowerDescriptionPanel();
			UpdateEffectDescriptionPanels();
		}

		public void ConfigureForUnitExecutingPower( CombatUnit unit )
		{
			if ( !isInitialized )
			{
				Init();
			}

			CombatUnit = unit;

			if ( CombatUnit == null )
			{
				return;
			}

			// A power is fixed only while the unit is executing; otherwise, or when there is no
			// current execution, it is null.
			CombatUnitPower = (CombatUnit.State == CombatUnit.UnitState.Executing) ? unit.CurrentPowerExecution?.power : null;

			if ( powerListPanel != null )
			{
				powerListPanel.SetVisible( false );
				powerListPanel.SetBlocksRaycasts( false );
			}

			counterPowerDescriptionPanel?.SetVisible( false );
			UpdateUnitDescriptionPanel();
			unitDescriptionPanel.ShowNoQueuedPower( true );
			UpdatePowerDescriptionPanel();
			UpdateEnablesPowerDescriptionPanel();
			UpdateEffectDescriptionPanels();
		}

		public bool IsATraitOrEffectShowing()
		{
			return unitDescriptionPanel.IsATraitOrEffectShowing();
		}

		public bool IsTraitAndEffectPopupShowing()
		{
			return unitDescriptionPanel.IsTraitAndEffectPopupShowing();
		}

		public void UpdateUnitDescriptionPanel()
		{
			if ( CombatUnit == null )
			{
				return;
			}

			unitDescriptionPanel.SetUnit( CombatUnit );
			unitDescriptionPanel.UpdateView();
			unitDescriptionPanel.SetVisible( true );
		}

		public void UpdatePowerDescriptionPanel()
		{
			if ( CombatUnit == null )
			{
				return;
			}

			// A fixed power wins; otherwise the highlighted cell of a visible list is used, and
			// with neither the description panel is hidden.
			CombatUnitPower queriedPower = CombatUnitPower ?? (( powerListPanel != null && powerListPanel.IsVisible ) ? powerListPanel.HighlightedCell?.CombatUnitPower : null);
			if ( queriedPower != null )
			{
				powerDescriptionPanel.SetPower( queriedPower );
				powerDescriptionPanel.UpdateView();
				powerDescriptionPanel.SetVisible( true );
			}
			else
			{
				powerDescriptionPanel.SetVisible( false );
			}
		}

		public void UpdateEnablesPowerDescriptionPanel()
		{
			if ( CombatUnit == null )
			{
				return;
			}


			// Once a unit is set, this always hides the enables-power panel.
			enablesPowerDescriptionPanel.SetVisible( false );
		}

		public void UpdateEffectDescriptionPanels()
		{
			if ( CombatUnit == null )
			{
				return;
			}

			CombatUnitPower queriedPower = CombatUnitPower ?? (( powerListPanel != null && powerListPanel.IsVisible ) ? powerListPanel?.HighlightedCell?.CombatUnitPower : null);
			if ( queriedPower != null )
			{
				// Hides every pooled panel and the root first, so panels from a previous power
				// with more effects do not linger.
				EnableAllEffectPanels( false );
				bool anyHaveEffect = false;

				GameElementCollection<Effect> effectsApplied = queriedPower.Power.EffectsApplied;
				int count = effectsApplied.Count;
				for ( int i = 0; i < count; i++ )
				{
					CombatEffectDescriptionCell panel = GetPooledEffectPanel();
					// EffectType records which collection the effect came from, and the last
					// argument is true only for the first effect of each collection; panels are
					// filled in the order default, ally, source, critical.
					panel.SetEffect( effectsApplied[ i ], CombatEffectDescriptionCell.EffectType.Default, i == 0 );
					panel.UpdateView();
					// Each panel is shown right after it is taken, so the next
					// GetPooledEffectPanel call moves on to another one.
					panel.SetVisible( true );

					anyHaveEffect = true;
				}

				GameElementCollection<Effect> allyEffectsApplied = queriedPower.Power.AllyEffectsApplied;
				count = allyEffectsApplied.Count;
				for ( int i = 0; i < count; i++ )
				{
					CombatEffectDescriptionCell panel = GetPooledEffectPanel();
					panel.SetEffect( allyEffectsApplied[ i ], CombatEffectDescriptionCell.EffectType.Ally, i == 0 );
					panel.UpdateView();
					panel.SetVisible( true );

					anyHaveEffect = true;
				}

				GameElementCollection<Effect> sourceEffectsApplied = queriedPower.Power.SourceEffectsApplied;
				count = sourceEffectsApplied.Count;
				for ( int i = 0; i < count; i++ )
				{
					CombatEffectDescriptionCell panel = GetPooledEffectPanel();
					panel.SetEffect( sourceEffectsApplied[ i ], CombatEffectDescriptionCell.EffectType.Source, i == 0 );
					panel.UpdateView();
					panel.SetVisible( true );

					anyHaveEffect = true;
				}

				GameElementCollection<Effect> criticalEffectsApplied = queriedPower.Power.CriticalEffects;
				count = criticalEffectsApplied.Count;
				for ( int i = 0; i < count; i++ )
				{
					CombatEffectDescriptionCell panel = GetPooledEffectPanel();
					panel.SetEffect( criticalEffectsApplied[ i ], CombatEffectDescriptionCell.EffectType.Critical, i == 0 );
					panel.UpdateView();
					panel.SetVisible( true );

					anyHaveEffect = true;
				}

				// The root is shown only if at least one effect was listed; a power with no
				// effects leaves it hidden.
				effectDescriptionPanelRoot.SetActive( anyHaveEffect );
			}
			else
			{
				EnableAllEffectPanels( false );
			}
		}

		/// <summary>
		/// Search order is the unit's active effects first, then the reference power's applied,
		/// critical, ally and source effects; the first counter power found is shown and the search
		/// stops, and if none is found the panel is hidden.
		/// </summary>
		public void UpdateCounterPanel( CombatUnit targetUnit, CombatUnitPower referencePower = null)
		{
			if ( counterPowerDescriptionPanel == null )
			{
				return;
			}

			// A missing unit or target hides the panel.
			if ( CombatUnit == null || targetUnit == null )
			{
				counterPowerDescriptionPanel.SetVisible( false );
				return;
			}

			// For each order on the active effects of combatUnit
			// Power return fire on an effect
			// then same for overwatch
			foreach ( CombatUnitEffect effect in CombatUnit.Effects )
			{
				if ( ShowCounterPowerPanel( CombatUnit, targetUnit, effect.Effect.Effect ) )
				{
					return;
				}
			}

			if ( referencePower != null )
			{
				foreach ( Effect effect in referencePower.Power.EffectsApplied)
				{
					if ( ShowCounterPowerPanel( CombatUnit, targetUnit, effect ) )
					{
						return;
					}
				}


				foreach ( Effect effect in referencePower.Power.CriticalEffects)
				{
					if ( ShowCounterPowerPanel( CombatUnit, targetUnit, effect ) )
					{
						return;
					}
				}

				foreach ( Effect effect in referencePower.Power.AllyEffectsApplied)
				{
					if ( ShowCounterPowerPanel( CombatUnit, targetUnit, effect ) )
					{
						return;
					}
				}

				foreach ( Effect effect in referencePower.Power.SourceEffectsApplied)
				{
					if ( ShowCounterPowerPanel( CombatUnit, targetUnit, effect ) )
					{
						return;
					}
				}
			}

			counterPowerDescriptionPanel.SetVisible( false );
		}

		/// <summary>
		/// Checks the effects tethered to this effect first, each for return fire and then
		/// overwatch, and then the effect itself; powers flagged hideFromUI are skipped, and true
		/// means the panel was shown and filled.
		/// </summary>
		private bool ShowCounterPowerPanel( CombatUnit combatUnit, CombatUnit targetUnit, Effect effect )
		{
			foreach ( CombatUnitEffect tether in combatUnit.GetTetheredEffects( effect ) )
			{
				CombatUnitPower power = tether.Effect.Effect.GetReturnFirePowerWhenApplied( combatUnit, targetUnit );
				if ( power != null && power.Power.Power.PowerData.hideFromUI == false )
				{
					counterPowerDescriptionPanel.SetVisible( true );
					counterPowerDescriptionPanel.SetPower( power );
					counterPowerDescriptionPanel.UpdateView();
					return true;
				}
				power = tether.Effect.Effect.GetOverwatchPowerWhenApplied( combatUnit, targetUnit );
				if ( power != null && power.Power.Power.PowerData.hideFromUI == false )
				{
					counterPowerDescriptionPanel.SetVisible( true );
					counterPowerDescriptionPanel.SetPower( power );
					counterPowerDescriptionPanel.UpdateView();
					return true;
				}
			}

			CombatUnitPower directPower = effect.GetReturnFirePowerWhenApplied( combatUnit, targetUnit );
			if ( directPower != null && directPower.Power.Power.PowerData.hideFromUI == false )
			{
				counterPowerDescriptionPanel.SetVisible( true );
				counterPowerDescriptionPanel.SetPower( directPower );
				counterPowerDescriptionPanel.UpdateView();
				return true;
			}

			CombatUnitPower overwatchPower = effect.GetOverwatchPowerWhenApplied( combatUnit, targetUnit );
			if ( overwatchPower != null && overwatchPower.Power.Power.PowerData.hideFromUI == false )
			{
				counterPowerDescriptionPanel.SetVisible( true );
				counterPowerDescriptionPanel.SetPower( overwatchPower );
				counterPowerDescriptionPanel.UpdateView();
				return true;
			}

			return false;
		}

		private void EnableAllEffectPanels( bool doEnable )
		{
			int totalPanels = effectPanels.Count;
			for ( int i = 0; i < totalPanels; i++ )
			{
				effectPanels[ i ].SetVisible( doEnable, 0 );
			}

			// The root is toggled together with the panels, so hiding them all also hides the
			// container.
			effectDescriptionPanelRoot.SetActive( doEnable );
		}

		private CombatEffectDescriptionCell GetPooledEffectPanel()
		{
			// Find any unused panel
			int totalPanels = effectPanels.Count;
			for ( int i = 0; i < totalPanels; i++ )
			{
				if ( !effectPanels[ i ].IsVisible )
				{
					return effectPanels[ i ];
				}
			}

			// Create a new one
			CombatEffectDescriptionCell newPanel = GameObject.Instantiate( effectDescriptionPanelTemplate, effectDescriptionPanelTemplate.transform.parent );
			effectPanels.Add( newPanel );

			return newPanel;
		}

	}
}
