/*
 * Displays the positive amounts in a resource collection, one cell per resource type. Cells are
 * cloned lazily from a hidden template and cached by type, so repeated updates reuse them and
 * never destroy them.
 */
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class ResourcesRewardCell : GameMonoBehaviour
	{
		#region ResourcesRewardCell Methods

		public void UpdateView(ResourceCollection resourceCollection)
		{
			if (!isInitialized)
			{
				Init();
			}

			this.resourceCollection = resourceCollection;

			// A null or all-zero collection deactivates the whole cell and leaves the per-type
			// cells untouched.
			if (resourceCollection == null || resourceCollection.IsZero)
			{
			    gameObject.SetActive(false);

				return;
			}

			gameObject.SetActive(true);

			// Hide all cells
			foreach (KeyValuePair<ResourceType, HudViewPlayerResourceCell> kvp in resourceCells)
			{
				kvp.Value.SetVisible(false);
			}

			// Configure Shown Cells
			foreach (ResourceType resourceType in allGameResourceTypes)
			{
				// Types with no UI representation are never shown, even when their amount is
				// positive.
				if (resourceType.GetUIType() == ResourceType.UIType.None)
				{
					continue;
				}

				int resourceAmount = resourceCollection[resourceType];
				// For example, amounts {A: 5, B: 0} make only A's cell visible.
				if (resourceAmount > 0)
				{
					HudViewPlayerResourceCell cell = null;
					if (resourceCells.ContainsKey(resourceType))
					{
						cell = resourceCells[resourceType];
					}
					else
					{
						// Clones under the template's parent and caches the clone, so later
						// updates for this type reuse it.
						cell = Instantiate(cellTemplate, cellTemplate.transform.parent);
						resourceCells[resourceType] = cell;
					}

					cell.UpdateView(resourceType, resourceAmount);
					cell.SetVisible(true);
				}
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Caches the list of all resource types once. The template is hidden so only clones
		/// appear.
		/// </summary>
		private void Init()
		{
			allGameResourceTypes = Game.GetAllResourceTypes();
			cellTemplate.SetVisible(false);

			isInitialized = true;
		}

		#endregion

		[SerializeField]
		private HudViewPlayerResourceCell cellTemplate = null;

		private Dictionary<ResourceType, HudViewPlayerResourceCell> resourceCells = new Dictionary<ResourceType, HudViewPlayerResourceCell>();

		private bool isInitialized = false;

		private ResourceCollection resourceCollection;

		private IEnumerable<ResourceType> allGameResourceTypes;
	}
}
