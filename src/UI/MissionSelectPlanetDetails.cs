/*
 * Shows a planet's name and its number of active quests, written as "Quests: N", on an animating
 * panel.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class MissionSelectPlanetDetails : AnimatingPanel
	{
		[Header("MissionSelectPlanetDetails")]
		[SerializeField]
		private TextMeshProUGUI planetNameText = null;
		[SerializeField]
		private TextMeshProUGUI questCountText = null;

		public void Configure(Planet planet)
		{
			planetNameText.text = planet.Name;
			questCountText.text = "Quests: " + Game.GetActiveQuestsOnPlanet(planet).Count;
		}
	}
}
