/*
 * Radial-menu button that caches its required 2D collider before base initialization runs.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI {
	[RequireComponent(typeof(Collider2D))]
	public class NavigableRadialButton : NavigableButton {
		public Collider2D Collider2D { get { return myCollider2D; } }

		protected Collider2D myCollider2D;

		protected override void Init() {
			myCollider2D = GetComponent<Collider2D>();

			base.Init();
		}

	}
}
