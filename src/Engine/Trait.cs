/*
 * Wraps one trait's data, looking up its display strings and category through Game. Load must run
 * before UnitModifiers or PowerModifiers are read. CalculateDamageAgainstUnit splits the trait's
 * passive damage into shield, armor and health amounts, and CalculateEstimatedResultsAgainstUnit
 * packs those amounts into a combat estimate.
 */
using System.Collections.Generic;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
	public class Trait : GameElement
	{
		// Creation
		public Trait(IGameContext context, Data.TraitData traitData) : base(context, traitData)
		{
			this.traitData = traitData;
		}

		// Properties
		public Data.TraitData TraitData => traitData;
		public Data.TraitCategoryData TraitCategory => Game.GetTraitCategoryData(traitData.category);
		public string Name => Game.GetTraitString(traitData.name);
		public string Description => Game.GetTraitString(traitData.description);
		public List<UnitModifier> UnitModifiers => unitModifiers;
		public List<PowerModifier> PowerModifiers => powerModifiers;

		// Loading
		public void Load()
		{
			// unit modifiers
			unitModifiers = new List<UnitModifier>();
			// Ids that Game does not know are skipped, so a list can be shorter than its data
			// array.
			if(traitData.unitModifiers != null)
			{
				for(int i = 0, iC = traitData.unitModifiers.Length; i < iC; i++)
				{
					if(Game.HasUnitModifier(traitData.unitModifiers[i]))
					{
						unitModifiers.Add(Game.GetUnitModifier(traitData.unitModifiers[i]));
					}
				}
			}
			
			// power modifiers
			powerModifiers = new List<PowerModifier>();
			if(traitData.powerModifiers != null)
			{
				for(int i = 0, iC = traitData.powerModifiers.Length; i < iC; i++)
				{
					if(Game.HasPowerModifier(traitData.powerModifiers[i]))
					{
						powerModifiers.Add(Game.GetPowerModifier(traitData.powerModifiers[i]));
					}
				}
			}
		}

		// Calculate passive damage
		public void CalculateDamageAgainstUnit(Unit unit, out float shieldDamage, out float armorDamage, out float healthDamage)
		{
			// General damage is a percent of maximum health plus a flat part, taken first from
			// shield, then from armor, then from health.
			float totalDamage = ((traitData.damagePercent * 0.01f) * unit.MaximumHealth) + traitData.damageAbsolute;
			shieldDamage = ((traitData.shieldDamagePercent * 0.01f) * unit.ShieldCap) + traitData.shieldDamageAbsolute;
			shieldDamage = MathExtensions.ClampMax(shieldDamage, unit.CurrentShield);
			float postShield = (unit.CurrentShield - shieldDamage);
			// Remaining shield absorbs general damage; with 15 general damage, 8 current shield
			// and no direct shield damage, shieldDamage becomes 8 and 7 carries on.
			float tempDam = MathExtensions.ClampMax(totalDamage, postShield);
			shieldDamage += tempDam;
			float postDamage = totalDamage - tempDam;

			armorDamage = ((traitData.armorDamagePercent * 0.01f) * unit.ArmorMax) + traitData.armorDamageAbsolute;
			armorDamage = MathExtensions.ClampMax(armorDamage, unit.CurrentArmor);
			// Remaining armor absorbs the carried amount; with 20 armor left the 7 is fully
			// absorbed and nothing reaches health.
			float tempArm = MathExtensions.ClampMax((unit.CurrentArmor - armorDamage), postDamage);
			armorDamage += tempArm;
			postDamage = postDamage - tempArm;

			healthDamage = postDamage + ((traitData.healthDamagePercent * 0.01f) * unit.MaximumHealth) + traitData.healthDamageAbsolute;
			// Capped one below current health, so this damage alone leaves a unit that had at
			// least 1 health with at least 1.
			healthDamage = MathExtensions.ClampMax(healthDamage, (unit.CurrentHealth - 1f));
		}
		public CombatUnitPower.EstimatedResults CalculateEstimatedResultsAgainstUnit(Unit unit)
		{
			CalculateDamageAgainstUnit(unit, out float shieldDamage, out float armorDamage, out float healthDamage);
			return new CombatUnitPower.EstimatedResults() 
			{ 
				shieldDelta = shieldDamage,
				armorDelta = armorDamage,
				healthDelta = healthDamage
			};
		}

		// Data
		private Data.TraitData traitData;
		private List<UnitModifier> unitModifiers;
		private List<PowerModifier> powerModifiers;
	}
}
