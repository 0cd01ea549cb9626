/*
 * A map location that holds at most one area task, a duplicate-free list of core tasks, an
 * optional adversary rank, a dialogue and a rebel-building type. It raises events whenever tasks
 * are assigned or removed. Setting BuildingType refreshes a sprite-animation child: the child is
 * instantiated lazily from a MapController prefab chosen by type, then shown or hidden according
 * to whether Game reports something purchasable for that building. Dialogue buildings always show
 * it, and any other type, including None, hides it.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.UI;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    public class MapTaskPoint : GameMonoBehaviour
    {
        public string referenceID;
        public string taskPointID;

        public MapComposition map;
        public bool core;
        public MapArea area;
        public MapTaskPointCollider collider;
        public List<string> placementTags;

        public bool isObjectPoint;

        public bool locked;

        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event System.Action<MapTask> OnAreaTaskAssigned = (a) => { };
        public event System.Action<MapTask> OnAreaTaskRemoved = (a) => { };

        public event System.Action<List<MapTask>> OnCoreTaskAssigned = (a) => { };
        public event System.Action<List<MapTask>> OnCoreTaskRemoved = (a) => { };

        public MapTask AreaTask
        {
            get
            {
                return areaTask;
            }

            // Raises Removed for the old task before replacing it and Assigned for the new one.
            // Assigning the same task again raises both, and assigning null raises only Removed.
            set
            {
                if (areaTask != null)
                    OnAreaTaskRemoved(areaTask);

                areaTask = value;

                if (areaTask != null)
                    OnAreaTaskAssigned(areaTask);
            }
        }
        /// <summary>
        /// Read-only view of the live list rather than a copy, so it reflects later adds and
        /// removes.
        /// </summary>
        public IReadOnlyList<MapTask> CoreTasks
        {
            get
            {
                return coreTasks;
            }
        }

        /// <summary>
        /// A duplicate is ignored and raises no event; handlers receive the whole list after the
        /// addition, not the single task.
        /// </summary>
        public void AddCoreTask(MapTask coreTask)
        {
            if (!coreTasks.Contains(coreTask))
            {
                coreTasks.Add(coreTask);
                OnCoreTaskAssigned(coreTasks);
            }
        }

        /// <summary>
        /// Removing a task that is not present raises nothing; handlers get the remaining list.
        /// </summary>
        public void RemoveCoreTask(MapTask coreTask)
        {
            if (coreTasks.Contains(coreTask))
            {
                coreTasks.Remove(coreTask);
                OnCoreTaskRemoved(coreTasks);
            }
        }
        public IAdversaryHierarchyRank AdversaryHierarchyRank
        {
            get
            {
                return adversaryHierarchyRank;
            }

            set
            {
                adversaryHierarchyRank = value;
            }
        }
        public RebelBuildingData.UIBuildingType BuildingType
        {
            get
            {
                return buildingType;
            }

            // Visibility is recomputed on every assignment, even when the value is unchanged.
            set
            {
                buildingType = value;
                UpdateBuildingAnimationVisibility();
            }
        }

        public Transform CachedTransform
        {
            get
            {
                if (cachedTransform == null)
                    cachedTransform = GetComponent<Transform>();

                return cachedTransform;
            }
        }

        public BaseDialogueData Dialogue { get; set; }

        private List<MapTask> coreTasks = new List<MapTask>();
        private MapTask areaTask;
        private IAdversaryHierarchyRank adversaryHierarchyRank;

        private Transform cachedTransform;

        private RebelBuildingData.UIBuildingType buildingType = RebelBuildingData.UIBuildingType.None;

        private GameObject basicSpriteAnimation;

        /// <summary>
        /// Creation is retried on each call while no child exists, so for a type with no prefab
        /// (such as None) nothing is created or shown. Once created, the child is kept, and later
        /// type changes only toggle it; the prefab is not swapped.
        /// </summary>
        public void UpdateBuildingAnimationVisibility()
        {
            if (basicSpriteAnimation == null)
                CreateBasicSpriteAnimation();

            if (basicSpriteAnimation != null)
            {
                if (this.buildingType == RebelBuildingData.UIBuildingType.Dialogue)
                {
                    basicSpriteAnimation.SetActive(true);
                }
                else if (this.buildingType == RebelBuildingData.UIBuildingType.Barracks)
                {
                    if (Game.CanAHeroPerkBePurchased())
                    {
                        basicSpriteAnimation.SetActive(true);
                    }
                    else
                    {
                        basicSpriteAnimation.SetActive(false);
                    }
                }
                else if (this.buildingType == RebelBuildingData.UIBuildingType.Exchange)
                {
                    // Exchange passes true with "Building", while Lab and Armory pass false with
                    // their own enum name.
                    if (Game.CanAMetaPurchaseUnlockBePurchased(true, "Building"))
                    {
                        basicSpriteAnimation.SetActive(true);
                    }
                    else
                    {
                        basicSpriteAnimation.SetActive(false);
                    }
                }
                else if (this.buildingType == RebelBuildingData.UIBuildingType.Lab)
                {
                    if (Game.CanAMetaPurchaseUnlockBePurchased(false, RebelBuildingData.UIBuildingType.Lab.ToString()))
                    {
                        basicSpriteAnimation.SetActive(true);
                    }
                    else
                    {
                        basicSpriteAnimation.SetActive(false);
                    }
                }
                else if (this.buildingType == RebelBuildingData.UIBuildingType.Armory)
                {
                    if (Game.CanAMetaPurchaseUnlockBePurchased(false, RebelBuildingData.UIBuildingType.Armory.ToString()))
                    {
                        basicSpriteAnimation.SetActive(true);
                    }
                    else
                    {
                        basicSpriteAnimation.SetActive(false);
                    }
                }
                else
                {
                    basicSpriteAnimation.SetActive(false);
                }
            }
        }

        private void CreateBasicSpriteAnimation()
        {
            if (this.buildingType == RebelBuildingData.UIBuildingType.Dialogue)
            {
                basicSpriteAnimation = GameObject.Instantiate(MapController.RebelBaseAnimationDialogue, this.CachedTransform);
            }
            else if (this.buildingType == RebelBuildingData.UIBuildingType.Barracks ||
                this.buildingType == RebelBuildingData.UIBuildingType.Exchange ||
                this.buildingType == RebelBuildingData.UIBuildingType.Armory ||
                this.buildingType == RebelBuildingData.UIBuildingType.Lab)
            {
                basicSpriteAnimation = GameObject.Instantiate(MapController.RebelBaseAnimationPurchaseAvailable, this.CachedTransform);
            }

            if (basicSpriteAnimation != null)
            {
                // Tilts the child -30 degrees about X relative to the task point.
                basicSpriteAnimation.transform.localRotation = Quaternion.Euler(-30, 0, 0);
            }
        }
    }
}
