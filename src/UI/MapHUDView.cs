/*
 * Drives the map HUD: it exposes the roster, hierarchy and options buttons and keeps one resource
 * cell per resource type in a container. Cells are built on the first RefreshPlayerResources call
 * and only updated afterwards; ClearResourceContainer destroys them so that the next refresh
 * rebuilds them.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapHUDView : GameMonoBehaviour
    {
        [SerializeField] private NavigableButton rosterButton = null;
        [SerializeField] private NavigableButton hierarchyButton = null;
        [SerializeField] private NavigableButton optionsButton = null;
        [SerializeField] private GameObject playerResourcesContainer = null;
        [SerializeField] private GameObject playerResourcesPrefab = null;


        private Dictionary<ResourceType, HudViewPlayerResourceCell> resourceCells = new Dictionary<ResourceType, HudViewPlayerResourceCell>();


        public NavigableButton RosterButton
        {
            get
            {
                return rosterButton;
            }
        }

        public NavigableButton HierarchyButton
        {
            get
            {
                return hierarchyButton;
            }
        }

        public NavigableButton OptionsButton
        {
            get
            {
                return optionsButton;
            }
        }


        public void SetVisible(bool isVisible)
        {
            gameObject.SetActive(isVisible);
        }

        public void RefreshPlayerResources()
        {
            // An empty dictionary means no cells exist yet; one cell for each type from
            // GetAllResourceTypes is created under the container, named by the type's ID.
            if(resourceCells.Count == 0)
            {
                foreach (ResourceType type in Game.GetAllResourceTypes())
                {
                    resourceCells[type] = Tools.AddChild<HudViewPlayerResourceCell>(playerResourcesContainer, playerResourcesPrefab, type.ID, true);
                }
            }

            foreach (ResourceType type in resourceCells.Keys)
            {
                resourceCells[type].UpdateView(type, Game.PlayerResources[type]);
            }
        }

        public void ClearResourceContainer()
        {
            // The children and the dictionary are cleared together; otherwise the dictionary would
            // keep references to destroyed cells and the next refresh would not rebuild them.
            Tools.DestroyChildren(playerResourcesContainer);
            resourceCells.Clear();
        }
    }
}
