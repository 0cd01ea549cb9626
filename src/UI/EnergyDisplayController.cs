/*
 * Shows a unit's energy either as a fill bar or as a row of blip cells, picked by the energy
 * type's UI type and tinted from the type's HTML colour string. SetUnit chooses the unit and hides
 * the panel when there is no unit or energy type, while UpdateView and ShowText redraw from the
 * unit's live energy. EnablePreview starts a coroutine that switches every half second between
 * preview values and the real values, so both can be compared in place. Blip cells are cloned from
 * a hidden template and reused, and a cell counts as free while it is invisible.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;


namespace Peltetix.SRRW.UI
{
	public class EnergyDisplayController : AnimatingPanel
	{
		#region Variables
		
		/// <summary>
		/// Clones of the blip template, only ever added to; spare cells are hidden rather than
		/// destroyed.
		/// </summary>
		private List<EnergyBlipCell> energyCells = new List<EnergyBlipCell>();
		
		/// <summary>
		/// Shown during the preview half of the DoPreview cycle and set by EnablePreview.
		/// </summary>
		private float previewCurrentEnergy;
		private float previewMaxEnergy;
		#endregion
		
		#region Properties
		
		// REFERENCES
		
		public Unit Unit { get; private set; } = null;
		
		
		// LINKED COMPONENTS
		
		[Header("Energy")]
		[SerializeField] Image energyIcon = null;
		
		[SerializeField] GameObject energyBarRoot = null;
		[SerializeField] Image energyBar = null;
		/// <summary>
		/// When assigned, the slider takes priority over the bar image's fill amount; see SetFill.
		/// </summary>
		[SerializeField] Slider energySlider = null;
		[SerializeField] TextMeshProUGUI energyTextBar = null;
		
		[SerializeField] GameObject energyBlipsRoot = null;
		[SerializeField] EnergyBlipCell energyBlipTemplate = null;
		[SerializeField] TextMeshProUGUI energyTextBlips = null;
		
		public bool IsPreviewing { get; private set; } = false;
		public UnitStatsList.TextMode CurrentTextMode { get; private set; } = UnitStatsList.TextMode.HideAll;
		#endregion
		
		#region Functions
		
		protected override void Init()
		{
			// The template is hidden so it only serves as the clone source, and it is dereferenced
			// without a null check, so it must be assigned.
			energyBlipTemplate.gameObject.SetActive(false);
			energyTextBar?.gameObject.SetActive(false);
			energyTextBlips?.gameObject.SetActive(false);
			
			base.Init();
		}
		
		public void SetUnit(Unit unit)
		{
			if(!isInitialized) Init();
			
			Unit = unit;
			
			// Only visibility changes here, instantly; nothing is redrawn, so UpdateView must
			// follow for the bar or blips to match the new unit.
			if(Unit == null || Unit.EnergyType == null)
			{
				SetVisible(false, 0f);
				return;
			}
			
			SetVisible(true, 0f);
		}
		
		public void UpdateView()
		{
			if(!isInitialized) Init();
			RefreshView();
		}
		
		public void EnablePreview(bool doEnable, float previewCurrentEnergy = 50f, float previewMaxEnergy = 100f)
		{
			if(!isInitialized) Init();
			IsPreviewing = doEnable;
			this.previewCurrentEnergy = previewCurrentEnergy;
			this.previewMaxEnergy = previewMaxEnergy;
			
			// Stops any running preview loop before a new one starts or the real view is restored,
			// so two loops cannot interleave their redraws.
			StopAllCoroutines();
			
			if(doEnable) StartCoroutine(DoPreview());
			else RefreshView();
		}
		
		public void ShowText(UnitStatsList.TextMode mode)
		{
			if(!isInitialized) Init();
			CurrentTextMode = mode;
			RefreshView();
		}
		#endregion
		
		#region Private Functions
		
		private void RefreshView()
		{
			if(Unit == null || Unit.EnergyType == null) return;
			
			Color energyColour;
			// An unparseable colour string falls back to white.
			if(!ColorUtility.TryParseHtmlString(Unit.EnergyType.colour, out energyColour)) energyColour = Color.white;
			
			if(energyIcon != null)
			{
				energyIcon.sprite = UIAtlasController.GetEnergySprite(Unit.EnergyType.icon);
				energyIcon.color = energyColour;
			}
			
			// A fraction between 0 and 1 is shown as 1 so a nearly empty pool does not read as
			// zero; otherwise the value is truncated, e.g. 0.3 gives 1 and 2.7 gives 2.
			int energy = Unit.CurrentEnergy > 0f && Unit.CurrentEnergy < 1f ? 1 : (int)Unit.CurrentEnergy;
			
			bool isBar = Unit.EnergyType.uiTypeValue == EnergyTypeData.UIType.Bar;
			energyBarRoot.SetActive(isBar);
			energyTextBar?.gameObject.SetActive(isBar && CurrentTextMode != UnitStatsList.TextMode.HideAll);
			
			if(isBar)
			{
				energyBar.color = energyColour;
				// Fill is the ratio of current to maximum, e.g. 30 of 120 gives 0.25.
				SetFill(Unit.CurrentEnergy / Unit.MaximumEnergy);
				
				if(energyTextBar != null)
				{
					// RemainingOnly shows just "7"; the other visible mode shows "7/10".
					energyTextBar.text = CurrentTextMode == UnitStatsList.TextMode.RemainingOnly ? Tools.GetPooledStringFromInt(energy) : string.Format("{0}/{1}", energy, (int)Unit.MaximumEnergy);
					energyTextBar.color = energyColour;
				}
			}
			
			
			bool isBlips = Unit.EnergyType.uiTypeValue == EnergyTypeData.UIType.Blips;
			energyBlipsRoot.SetActive(isBlips);
			energyTextBlips?.gameObject.SetActive(isBlips && CurrentTextMode != UnitStatsList.TextMode.HideAll);
			
			if(isBlips)
			{
				// Hiding every cell first makes GetPooledEnergyCell hand cells out again in list
				// order. One cell is drawn per whole unit of maximum energy, e.g. maximum 5 and
				// current 3.6 give five cells with the first three filled.
				EnableAllEnergyCells(false);
				
				for(int i = 0, count = (int)Unit.MaximumEnergy; i < count; i++)
				{
					EnergyBlipCell cell = GetPooledEnergyCell();
					cell.SetVisible(true);
					cell.SetFill(i < (int)Unit.CurrentEnergy);
					cell.SetColour(energyColour);
				}
				
				if(energyTextBlips != null)
				{
					energyTextBlips.text = CurrentTextMode == UnitStatsList.TextMode.RemainingOnly ? Tools.GetPooledStringFromInt(energy) : string.Format("{0}/{1}", energy, (int)Unit.MaximumEnergy);
					energyTextBlips.color = energyColour;
				}
			}
		}
		
		private void RefreshViewForPreview()
		{
			if(Unit == null || Unit.EnergyType == null) return;
			
			// Unlike RefreshView, this leaves colours and text visibility as RefreshView last set
			// them.
			int energy = previewCurrentEnergy > 0f && previewCurrentEnergy < 1f ? 1 : (int)previewCurrentEnergy;
			
			bool isBar = Unit.EnergyType.uiTypeValue == EnergyTypeData.UIType.Bar;
			energyBarRoot.SetActive(isBar);
			
			if(isBar)
			{
				SetFill(previewCurrentEnergy / previewMaxEnergy);
				
				if(energyTextBar != null)
				{
					energyTextBar.text = CurrentTextMode == UnitStatsList.TextMode.RemainingOnly ? Tools.GetPooledStringFromInt(energy) : string.Format("{0}/{1}", energy, (int)previewMaxEnergy);
				}
			}
			
			
			bool isBlips = Unit.EnergyType.uiTypeValue == EnergyTypeData.UIType.Blips;
			energyBlipsRoot.SetActive(isBlips);
			
			if(isBlips)
			{
				EnableAllEnergyCells(false);
				
				for(int i = 0, count = (int)previewMaxEnergy; i < count; i++)
				{
					EnergyBlipCell cell = GetPooledEnergyCell();
					cell.SetVisible(true);
					cell.SetFill(i < (int)previewCurrentEnergy);
				}
				
				if(energyTextBlips != null)
				{
					energyTextBlips.text = CurrentTextMode == UnitStatsList.TextMode.RemainingOnly ? Tools.GetPooledStringFromInt(energy) : string.Format("{0}/{1}", energy, (int)previewMaxEnergy);
				}
			}
		}
		
		/// <summary>
		/// Loops until StopAllCoroutines in EnablePreview ends it, leaving the real view on screen
		/// after each full cycle.
		/// </summary>
		private IEnumerator DoPreview()
		{
			while(true)
			{
				RefreshViewForPreview();
				
				yield return Tools.GetPooledWaitForSeconds(0.5f);
				
				RefreshView();
				
				yield return Tools.GetPooledWaitForSeconds(0.5f);
			}
		}
		
		private void EnableAllEnergyCells(bool doEnable)
		{
			for(int i = 0, count = energyCells.Count; i < count; i++)
			{
				energyCells[i].SetVisible(doEnable, 0f);
			}
		}
		
		/// <summary>
		/// Returns the first hidden cell, or clones the template under the same parent, hidden, and
		/// appends it. The caller must make the cell visible before asking again, or the same cell
		/// comes back.
		/// </summary>
		private EnergyBlipCell GetPooledEnergyCell()
		{
			for(int i = 0, count = energyCells.Count; i < count; i++)
			{
				if(!energyCells[i].IsVisible) return energyCells[i];
			}
			
			EnergyBlipCell newCell = Instantiate(energyBlipTemplate, energyBlipTemplate.transform.parent);
			newCell.SetVisible(false, 0f);
			energyCells.Add(newCell);
			return newCell;
		}
		
		/// <summary>
		/// Writes to the slider if present, otherwise to the bar image; with neither assigned
		/// nothing happens.
		/// </summary>
		private void SetFill(float value)
		{
			if(energySlider != null)
			{
				energySlider.value = value;
			}
			
			else if(energyBar != null)
			{
				energyBar.fillAmount = value;
			}
		}
		#endregion
	}
}
