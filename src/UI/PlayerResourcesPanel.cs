/*
 * Shows the player's resource amounts, split between a core container and a second container for
 * every other shown UI type, and lets callers choose which resource cells are visible. Cells are
 * built once in Init and start hidden. Values are refreshed when the panel is enabled and whenever
 * the game reports a resource change, unless AutoUpdateValues is off. Each visibility change ends
 * with UpdateRebellionResourceContainerState, so the second container is active only while one of
 * its cells is active.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class PlayerResourcesPanel : AnimatingPanel
    {
        [Header("Player Resources")]
        [SerializeField] private GameObject coreResourcesContainer = null;
        [SerializeField] private GameObject rebellionResourcesContainer = null;
        [SerializeField] private GameObject playerResourcesPrefab = null;


        /// <summary>
        /// When false, neither enabling the panel nor a resource change refreshes the values;
        /// callers must call RefreshValues themselves.
        /// </summary>
        public bool AutoUpdateValues { get; set;} = true;
        private Dictionary<ResourceType, HudViewPlayerResourceCell> resourceCells = new Dictionary<ResourceType, HudViewPlayerResourceCell>();

        private void Awake()
        {
            if (!isInitialized)
            {
                Init();
            }

            // Handlers are connected here and disconnected only in OnDestroy, so the panel keeps
            // listening while disabled.
            ConnectGameHandlers();
        }

        private void OnEnable()
        {
            if (AutoUpdateValues)
            {
                RefreshValues();
            }
        }

        private void OnDestroy()
        {
            DisconnectGameHandlers();
        }

        protected override void OnGameConnected(SRRWGame game)
        {
            game.OnPlayerResourcesChanged += Game_OnPlayerResourcesChanged;
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnPlayerResourcesChanged -= Game_OnPlayerResourcesChanged;
        }

        protected override void Init()
        {
            // Cells are only built when none exist. Types with UI type None get no cell, Core
            // types go in the core container and every other type goes in the second container.
            if(resourceCells.Count == 0)
            {
                foreach (ResourceType type in Game.GetAllResourceTypes())
                {
                    GameObject typeContainer = null;
                    switch(type.GetUIType())
                    {
                        case ResourceType.UIType.None:
                            continue;

                        case ResourceType.UIType.Core:
                            typeContainer = coreResourcesContainer;
                        break;

                        default:
                            typeContainer = rebellionResourcesContainer;
                        break;
                    }

                    resourceCells[type] = Tools.AddChild<HudViewPlayerResourceCell>(typeContainer, playerResourcesPrefab, type.ID, true);
                    resourceCells[type].UpdateView(type, Game.PlayerResources[type]);
                    // Each cell starts with the current amount but hidden; callers reveal cells
                    // with the Show methods.
                    resourceCells[type].SetVisible(false);
                }
            }

            base.Init();
        }

        public void RefreshValues()
        {
            if(!isInitialized)
            {
                Init();
            }

            foreach(HudViewPlayerResourceCell cell in resourceCells.Values)
            {
                cell.UpdateView(cell.ResourceType, Game.PlayerResources[cell.ResourceType]);
            }
        }

        public void ShowAllResources(bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            foreach (HudViewPlayerResourceCell cell in resourceCells.Values)
            {
                cell.SetVisible(doShow);
            }

            UpdateRebellionResourceContainerState();
        }

        public void ShowResource(ResourceType resourceType, bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            if(resourceCells.ContainsKey(resourceType))
            {
                resourceCells[resourceType].SetVisible(doShow);
            }

            UpdateRebellionResourceContainerState();
        }

        public void ShowNonZeroResources(ResourceCollection resourceCollection)
        {
            if (!isInitialized)
            {
                Init();
            }

            if(resourceCollection == null)
            {
                return;
            }

            // Only turns cells on: a resource with zero or less in the collection keeps its
            // current visibility, and types without a cell are skipped by ShowResource.
            foreach(ResourceType type in Game.GetAllResourceTypes())
            {
                if (resourceCollection[type] > 0)
                {
                    ShowResource(type, true);
                }
            }

            UpdateRebellionResourceContainerState();
        }

        public void OnlyShowResourcesOfUIType(ResourceType.UIType type)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Example: passing Core shows every core cell and hides every other cell, which then
            // leaves the second container inactive.
            foreach (HudViewPlayerResourceCell cell in resourceCells.Values)
            {
                cell.SetVisible(cell.ResourceType.GetUIType() == type);
            }

            UpdateRebellionResourceContainerState();
        }

        private void UpdateRebellionResourceContainerState()
        {
            bool anyRebellionVisible = false;
            foreach (HudViewPlayerResourceCell cell in resourceCells.Values)
            {
                // A cell counts when its type is not Core and its own GameObject is active,
                // whatever the state of its parents.
                if (cell.ResourceType.GetUIType() != ResourceType.UIType.Core && cell.gameObject.activeSelf)
                {
                    anyRebellionVisible = true;
                    break;
                }
            }

            rebellionResourcesContainer.SetActive(anyRebellionVisible);
        }

        private void Game_OnPlayerResourcesChanged(ResourceCollection.ReadOnlyCollection delta, ResourceCollection.ReadOnlyCollection currentTotal)
        {
            // The delta and total are ignored; values are re-read from Game.PlayerResources.
            if(AutoUpdateValues)
            {
                RefreshValues();
            }
        }
    }
}
