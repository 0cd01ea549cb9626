/*
 * Serializable maneuver condition record of effect tags, health and shield values, two flags and
 * an enemies-killed count.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class CamaraderieManeuverConditionData : GameElementData
	{
		public string[] effectTags;
		public float maximumHealth;
		public float healthPercent;
		public float healthPercentDelta;
		public float maximumShield;
		public float shieldPercent;
		public float shieldPercentDelta;
		public bool interrupted;
		public bool preventedDeath;
		public int enemiesKilled;
	}
}
