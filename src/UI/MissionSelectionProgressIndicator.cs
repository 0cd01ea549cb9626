/*
 * Holds inspector-set references for a progress display on top of AnimatingPanel: a label, lists
 * of blue planet and outline objects, a boss planet object and a flash time.
 */
using Peltetix.SRRW.Data;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class MissionSelectionProgressIndicator : AnimatingPanel
	{
		[Header("MissionSelectionProgressIndicator")]
		[SerializeField]
		private TextMeshProUGUI labelText = null;
		[SerializeField]
		private List<GameObject> bluePlanets = null;
		[SerializeField]
		private List<GameObject> blueOutlines = null;
		[SerializeField]
		private GameObject bossPlanet = null;
		[Header("Timing")]
		[SerializeField]
		private float flashTime = 0f;		
	}
}
