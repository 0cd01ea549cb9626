/*
 * Empty obsolete subclass of NavigableButton that adds nothing to it.
 */
using System;

namespace Peltetix.SRRW.UI {
	[Obsolete("This functionality has been added into NavigableButton. Please use that instead.")]
	public class NavigableButtonWithInputIcon : NavigableButton {
	}
}
