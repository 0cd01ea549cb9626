/*
 * Gathers several timeline objects into one container by reparenting each into childrenFolder,
 * remembering the parent it had so it can be put back later. Portraits are marked as collated and
 * redrawn when added, and unmarked and redrawn before being restored. Each method that touches the
 * collections first runs Init if needed, so they exist before use.
 */
using static Peltetix.SRRW.Engine.Combat;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI {
	public class CombatTimelineCollatedWindow : CombatTimelineObject {
		[SerializeField] private Transform childrenFolder = default;

		private List<CombatTimelineObject> contents;
		/// <summary>
		/// Maps each held object to its parent from before Add; ContentCount reads this count, so
		/// it must stay in step with contents.
		/// </summary>
		private Dictionary<CombatTimelineObject, Transform> contentsOriginalParents;

		public int ContentCount {
			get {
				return contentsOriginalParents.Count;
			}
		}

		protected override void Init() {
			contents = new List<CombatTimelineObject>();
			contentsOriginalParents = new Dictionary<CombatTimelineObject, Transform>();
			base.Init();
		}

		public void SetCombatTime(CombatTime combatTime) {
			if (!isInitialized) {
				Init();
			}
			this.combatTime = combatTime;
		}

		public void Add(CombatTimelineObject timelineObject) {
			if (!isInitialized) {
				Init();
			}
			// Null and already-held objects are ignored, so a second Add cannot overwrite the
			// stored parent with childrenFolder.
			if (timelineObject != null && !ContainsObject(timelineObject)) {
				contents.Add(timelineObject);
				// The parent is recorded before SetParent, since afterwards it would already be
				// childrenFolder.
				contentsOriginalParents[timelineObject] = timelineObject.transform.parent;
				timelineObject.transform.SetParent(childrenFolder);
				if (timelineObject is CombatTimelinePortrait) {
					(timelineObject as CombatTimelinePortrait).SetIsCollated(true);
					(timelineObject as CombatTimelinePortrait).UpdateView();
				}
			}
		}

		public void ReturnToOriginalParent(CombatTimelineObject timelineObject) {
			if (!isInitialized) {
				Init();
			}
			if (timelineObject != null && ContainsObject(timelineObject)) {
				if (timelineObject is CombatTimelinePortrait) {
					(timelineObject as CombatTimelinePortrait).SetIsCollated(false);
					(timelineObject as CombatTimelinePortrait).UpdateView();
				}
				timelineObject.transform.SetParent(contentsOriginalParents[timelineObject]);
				contents.Remove(timelineObject);
				contentsOriginalParents.Remove(timelineObject);
			}
		}

		public void ReturnAllToOriginalParent() {
			if (!isInitialized) {
				Init();
			}
			// Walks backwards because ReturnToOriginalParent removes the current entry from
			// contents; a forward walk would skip items.
			for (int i = contents.Count - 1; i >= 0; i--) {
				ReturnToOriginalParent(contents[i]);
			}
			contentsOriginalParents.Clear();
			contents.Clear();
		}

		public bool ContainsObject(CombatTimelineObject timelineObject) {
			if (!isInitialized) {
				Init();
			}
			return contents.Contains(timelineObject);
		}

		public CombatTimelineObject GetTimelineObject(int index) {
			// An out-of-range index returns null rather than throwing, e.g. index 3 with three
			// objects held.
			if (index < contents.Count && index >= 0) {
				return contents[index];
			}
			return null;
		}
	}
}
