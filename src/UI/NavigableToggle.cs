/*
 * Selecting an already selected toggle passes false to the base Select, so it turns off.
 */
using Peltetix.SRRW.UI;

using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI {
	public class NavigableToggle : NavigableButton {
		public override void Select(bool doSelect) {
			if(IsSelected && doSelect) {
				doSelect = false;
			}
			base.Select(doSelect);
		}
	}
}
