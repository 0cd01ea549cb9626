/*
 * Hands out clones of a hidden text template, numbering each by how many are currently out so
 * stacked texts get distinct positions, and giving them the unit's visual center from the assigned
 * UnitActorUI.
 */
using Peltetix.SRRW.Graphics;
using UnityEngine;

namespace Peltetix.SRRW.UI {
	public class CombatUnitTextController : AnimatingPanel, ICombatTextController {
		[Header("Text Controller")]
		[SerializeField] private CombatTextInstanceController textInstanceTemplate = default;

		public int CurrentTextCount { get; private set; }

		private UnitActorUI controller;

		protected override void Init() {
			// The template itself stays hidden; only its clones are shown.
			textInstanceTemplate.SetVisible(false, 0f);
			base.Init();
		}

		public void SetController(UnitActorUI controller) {
			if (!isInitialized) {
				Init();
			}
			this.controller = controller;
		}

		public CombatTextInstanceController GetTextInstance() {
			CombatTextInstanceController instance = Instantiate(textInstanceTemplate, textInstanceTemplate.transform.parent);
			instance.SetController(this);
			// The number is set before the increment, so the first text gets 0 and the next 1.
			instance.SetTextPositionNumber(CurrentTextCount);
			instance.UnitCenterPosition = controller != null ? controller.UnitVisualCenterPosition : Vector3.zero;
			CurrentTextCount++;
			return instance;
		}

		public void ReleaseTextInstance() {
			// Clamped at zero so extra releases never leave a negative count.
			CurrentTextCount--;
			if (CurrentTextCount < 0) {
				CurrentTextCount = 0;
			}
		}
	}
}
