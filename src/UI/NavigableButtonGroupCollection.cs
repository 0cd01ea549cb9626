/*
 * Tracks the NavigableButtonGroup components under this object and moves the highlight between
 * them: to a chosen group, to the default group, toward a direction, or by cycling through flagged
 * groups in cycleOrder. RefreshGroupList collects the groups and subscribes to their
 * highlight-changed events. activeGroup is assigned only in OnChildGroupHighlighted, so navigation
 * calls ask a group to highlight a button and rely on that group's event to update activeGroup.
 * Most public methods call Init themselves if Awake has not run yet, but the two cycle methods
 * read the cycle list as it was last built.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Peltetix.SRRW.UI {
	public class NavigableButtonGroupCollection : MonoBehaviour {
		/// <summary>
		/// Weights for the two parts of a NavigateTowards rating; with both at 0.5, a rating can
		/// reach at most 1.0.
		/// </summary>
		public const float DIRECTION_WEIGHT = 0.5f;
		public const float DISTANCE_WEIGHT = 0.5f;

		public IList<NavigableButtonGroup> Groups { get { return groups.AsReadOnly(); } }
		public NavigableButtonGroup DefaultGroup { get { return defaultGroup; } }
		public NavigableButtonGroup ActiveGroup { get { return activeGroup; } }

		private bool isInitialized = false;

		private List<NavigableButtonGroup> groups = new List<NavigableButtonGroup>();
		/// <summary>
		/// Groups flagged isCycleTarget, sorted by cycleOrder; currentCycleIndex indexes into this
		/// list.
		/// </summary>
		private List<NavigableButtonGroup> cycleGroup = new List<NavigableButtonGroup>();
		private NavigableButtonGroup defaultGroup = null;
		private NavigableButtonGroup activeGroup = null;
		private int currentCycleIndex = 0;

		private void Awake() {
			if(isInitialized == false) {
				Init();
			}
		}

		private void Init() {
			RefreshGroupList();

			FindADefaultGroup();

			isInitialized = true;
		}

		public void RefreshGroupList() {
			// Unsubscribe from the old list first, because the fetch below overwrites the same
			// list and a group found again would otherwise get a second handler.
			for(int i = 0, count = groups.Count; i < count; i++) {
				groups[i].OnHighlightedButtonChanged -= OnChildGroupHighlighted;
			}

			gameObject.GetComponentsInChildren<NavigableButtonGroup>(true, groups);

			// Walk backwards so that RemoveAt does not shift entries that have not been visited
			// yet.
			for(int i = groups.Count - 1; i >= 0; i--) {
				if(groups[i].excludeFromGroups) {
					groups.RemoveAt(i);
				}
			}

			for(int i = 0, count = groups.Count; i < count; i++) {
				groups[i].OnHighlightedButtonChanged += OnChildGroupHighlighted;
			}

			cycleGroup.Clear();
			for(int i = 0, count = groups.Count; i < count; i++) {
				if(groups[i].isCycleTarget) {
					cycleGroup.Add(groups[i]);
				}
			}
			cycleGroup.Sort((x, y) => x.cycleOrder >= y.cycleOrder ? 1 : -1);

			// Find the active group's position again, because filtering and sorting may have moved
			// it.
			UpdateCurrentCycleIndex();
		}

		public void SetDefaultGroup(NavigableButtonGroup group) {
			if(isInitialized == false) {
				Init();
			}

			// A group outside the tracked list is ignored, and the previous default is kept.
			if(groups.Contains(group)) {
				defaultGroup = group;
			}
		}

		public bool NavigateTo(NavigableButtonGroup group) {
			if(isInitialized == false) {
				Init();
			}

			if(group != null && groups.Contains(group) && group.IsNavigableViaCollection) {
				// If the group is already active, report success without moving the highlight back
				// to its default button.
				if(activeGroup == group) {
					return true;
				} else if(activeGroup != null && activeGroup != group) {
					// Clear the old group first so that only one group shows a highlight.
					activeGroup.UnhighlightAllButtons();
					bool result = group.NavigateToDefaultButton();

					if(result) {
						UpdateCurrentCycleIndex();
					}

					return result;
				} else if(activeGroup == null) {
					bool result = group.NavigateToDefaultButton();

					if(result) {
						UpdateCurrentCycleIndex();
					}

					return result;
				}
			}

			return false;
		}

		public bool NavigateTo(NavigableButtonGroup group, Vector3 fromPosition) {
			if(isInitialized == false) {
				Init();
			}

			// Unlike the one-argument overload, this returns false when the group is already
			// active.
			if(group != null && groups.Contains(group) && group.IsNavigableViaCollection && activeGroup != group) {
				// Enter the group at its highlightable button nearest fromPosition, so the
				// highlight lands close to where it left.
				NavigableButton closestButton = group.GetHighlightableButtonClosestToPosition(fromPosition);
				if(closestButton != null) {
					if(activeGroup != null) {
						activeGroup.UnhighlightAllButtons();
					}

					group.NavigateTo(closestButton);
					UpdateCurrentCycleIndex();
					return true;
				}
			}
			return false;
		}

		public bool NavigateTo(NavigableButtonGroup group, NavigableButton button) {
			if(isInitialized == false) {
				Init();
			}

			// The target group may be the active group, in which case only the highlighted button
			// changes.
			if(group != null && groups.Contains(group) && group.IsNavigableViaCollection && button != null && group.CanNavigateToButton(button)) {
				if(activeGroup != null && activeGroup != group) {
					activeGroup.UnhighlightAllButtons();
				}

				group.NavigateTo(button);
				UpdateCurrentCycleIndex();
				return true;
			}
			return false;
		}

		public bool NavigateToDefaultGroup() {
			if(isInitialized == false) {
				Init();
			}

			bool result = false;
			if(defaultGroup == null) {
				FindADefaultGroup();
			}

			result = NavigateTo(defaultGroup);
			// Fallback: try each group in list order and stop at the first one that accepts;
			// NavigateTo(null) simply returns false.
			if(result == false) {
				for(int i = 0, count = groups.Count; i < count; i++) {
					result = NavigateTo(groups[i]);
					if(result == true) {
						break;
					}
				}
			}

			return result;
		}

		public bool NavigateTowards(Vector2 direction) {
			if(isInitialized == false) {
				Init();
			}

			if(groups.Count == 0) {
				return false;
			}

			if(direction == Vector2.zero) {
				return false;
			}

			bool result = false;
			if(activeGroup != null) {
				// Try to move within the current group first; only if that fails does the search
				// jump to another group.
				result = activeGroup.NavigateTowards(direction);
			}

			if(result == true) {
				return true;
			} else {
				if(activeGroup == null) {
					return NavigateToDefaultGroup();
				} else {
					// Halve the cone angle and convert it to a minimum dot product; for example, a
					// 90-degree cone gives cos 45°, about 0.707.
					float dotMin = Mathf.Cos(Mathf.Deg2Rad * (activeGroup.ConeOfTolerance * 0.5f));
					NavigableButtonGroup best = null;
					float shortestDistance = float.MaxValue;
					// Measure from the edge of the highlighted button that lies furthest in the
					// direction, or from the group's edge if no button is highlighted.
					Vector3 position = activeGroup.HighlightedButton != null ?
						activeGroup.HighlightedButton.RectTransform.GetPointOnRectMostInDirection(direction) :
						activeGroup.RectTransform.GetPointOnRectMostInDirection(direction);
					Dictionary<NavigableButtonGroup, float> dotResults = new Dictionary<NavigableButtonGroup, float>();
					Dictionary<NavigableButtonGroup, float> distanceResults = new Dictionary<NavigableButtonGroup, float>();
					for(int i = 0, count = groups.Count; i < count; i++) {
						NavigableButtonGroup group = groups[i];
						if(group == activeGroup || group.IsNavigableViaCollection == false || group.HasHighlightableButton() == false) {
							continue;
						}
						Vector2 closestPoint = group.Bounds.ClosestPoint(position) - position;
						float dot = Vector2.Dot(closestPoint.normalized, direction.normalized);
						// This is a squared distance, so the ratio below compares squares: a group
						// twice as far away gets a quarter of the distance rating.
						float distance = closestPoint.sqrMagnitude;

						// A group qualifies if the line to its nearest point lies inside the cone,
						// or if its bounds cross the cone anywhere.
						if(dot > dotMin || group.DoesGroupIntersectConeOfTolerance(position, direction, activeGroup.ConeOfTolerance)) {
							dotResults[group] = dot * DIRECTION_WEIGHT;
							distanceResults[group] = distance;
							if(distance < shortestDistance) {
								shortestDistance = distance;
							}
						}
					}

					//Adjust ratings
					float bestRating = 0;
					foreach(NavigableButtonGroup group in dotResults.Keys) {
						// The nearest candidate gets the full DISTANCE_WEIGHT, and the others are
						// scaled by shortest over their own distance. Example: dots of 1 and 0.8
						// at squared distances 100 and 25 rate 0.5+0.125=0.625 and 0.4+0.5=0.9, so
						// the second group wins.
						float distanceRating = distanceResults[group] == 0 ? DISTANCE_WEIGHT : (shortestDistance / distanceResults[group]) * DISTANCE_WEIGHT;
						float rating = distanceRating + dotResults[group];
						// bestRating starts at 0, so a candidate must rate above zero to be
						// chosen.
						if(rating > bestRating) {
							bestRating = rating;
							best = group;
						}
					}

					return(best != null && NavigateTo(best, position));
				}
			} 
		}

		public bool SelectHighlightedButton() {
			if(isInitialized == false) {
				Init();
			}

			return(activeGroup != null && activeGroup.SelectHighlightedButton());
		}

		public bool AlternateSelectHighlightedButton() {
			if(isInitialized == false) {
				Init();
			}

			return(activeGroup != null && activeGroup.AlternateSelectHighlightedButton());
		}

		public NavigableButton GetHighlightedButton() {
			if(isInitialized == false) {
				Init();
			}

			return activeGroup != null ? activeGroup.HighlightedButton : null;
		}

		public void UnhighlightAllButtons() {
			if(isInitialized == false) {
				Init();
			}

			for(int i = 0, count = groups.Count; i < count; i++) {
				groups[i].UnhighlightAllButtons();
			}
		}

		public void DeselectAllButtons() {
			if(isInitialized == false) {
				Init();
			}

			for(int i = 0, count = groups.Count; i < count; i++) {
				groups[i].DeselectAllButtons();
			}
		}

		public bool CycleForward() {
			// Start one past the current index and wrap around; with 3 groups and index 2, the
			// search starts at 0. An empty list skips the loop and returns false.
			int index = currentCycleIndex + 1 < cycleGroup.Count ? currentCycleIndex + 1 : 0;
			for(int i = 0, count = cycleGroup.Count; i < count; i++) {
				NavigableButtonGroup group = cycleGroup[index];

				// Only the first eligible group is tried, and its result is returned without
				// trying any later group.
				if(group.IsNavigableViaCollection && group.HasHighlightableButton()) {
					return NavigateTo(group);
				}

				index = index + 1 < count ? index + 1 : 0;
			}

			return false;
		}
		public bool CycleBackward() {
			// Mirror of CycleForward: start one before the current index, wrapping to the last
			// entry.
			int index = currentCycleIndex - 1 >= 0 ? currentCycleIndex - 1 : cycleGroup.Count - 1;
			for(int i = 0, count = cycleGroup.Count; i < count; i++) {
				NavigableButtonGroup group = cycleGroup[index];

				if(group.IsNavigableViaCollection && group.HasHighlightableButton()) {
					return NavigateTo(group);
				}

				index = index - 1 >= 0 ? index - 1 : count - 1;
			}

			return false;
		}

		private void FindADefaultGroup() {
			bool foundADefaultGroup = false;
			for(int i = 0, count = groups.Count; i < count; i++) {
				// The first flagged group becomes the default, and the flag is cleared on any
				// later group, so at most one stays marked. If none is flagged, defaultGroup keeps
				// its old value.
				if(groups[i].isDefaultGroup && !foundADefaultGroup) {
					defaultGroup = groups[i];
					foundADefaultGroup = true;
				} else if(groups[i].isDefaultGroup) {
					groups[i].isDefaultGroup = false;
				}
			}
		}

		private void UpdateCurrentCycleIndex() {
			// If the active group is not a cycle target, the index keeps its old value, so cycling
			// resumes from the last cycle group visited.
			if(activeGroup != null && cycleGroup.Contains(activeGroup)) {
				currentCycleIndex = cycleGroup.IndexOf(activeGroup);
			} else if(activeGroup == null) {
				currentCycleIndex = 0;
			}
		}

		private void OnChildGroupHighlighted(NavigableButtonGroup buttonGroup, NavigableButton oldHighlight, NavigableButton newHighlight) {
			if(buttonGroup != null && groups.Contains(buttonGroup)) {
				// A new highlight makes that group active and clears the previous group's
				// highlight. A null highlight from any tracked group clears activeGroup.
				if(newHighlight != null) {
					if(activeGroup != null && activeGroup != buttonGroup) {
						activeGroup.UnhighlightAllButtons();
					}
					activeGroup = buttonGroup;
				} else {
					activeGroup = null;
				}
			}
		}
	}
}
