/*
 * One pip of an armor display. Configure shows either the filled or the empty indicator, and
 * SetVisible toggles the whole pip.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class CombatInteractionDetailsArmorCell : GameMonoBehaviour, IPooledObject
	{
		[SerializeField] private GameObject filledIndicator;
		[SerializeField] private GameObject emptyIndicator;

		public void Configure(bool filled)
		{
			filledIndicator.SetActive(filled);
			emptyIndicator.SetActive(!filled);
		}

		public void SetVisible(bool visible)
		{
			gameObject.SetActive(visible);
		}
	}
}
