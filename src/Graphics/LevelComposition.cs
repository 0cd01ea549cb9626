/*
 * Groups a level's LevelComponents and LevelSubcomponents and switches the level between scene
 * modes. The default, camping and combat interstitial setups record the mode and activate or
 * deactivate the GameObjects listed in enable groups. In low-performance mode, the matching
 * low-performance group is applied second, and the first pass leaves alone objects that group sets
 * the other way. SetupForNormal and SetupForInterstitial separately stretch or squash foreground
 * components vertically about the ground. Restart restarts every component and subcomponent, and
 * two editor conversions rename layers between the level and map sets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Composition of visual level elements.
    /// </summary>
    public class LevelComposition : MonoBehaviour
    {
        [SerializeField]
        private List<LevelComponent> components = new List<LevelComponent>();

        [SerializeField]
        private List<LevelSubcomponent> subcomponents = new List<LevelSubcomponent>();

        [SerializeField]
        private LevelCompositionEnableGroup defaultGroup;

        [SerializeField]
        private LevelCompositionEnableGroup campingGroup;

        [SerializeField]
        private LevelCompositionEnableGroup combatInterstitialGroup;

        [Space(8)]
        [SerializeField]
        private LevelCompositionEnableGroup lowPerformanceDefaultGroup;

        [SerializeField]
        private LevelCompositionEnableGroup lowPerformanceCampingGroup;

        [Space(8)]
        [SerializeField]
        private GameObject campingCardEntersFireEffect;

        [SerializeField]
        private Transform campingFirePosition;

        [Header("Tools for Map Conversion")]
        [SerializeField, InspectorButton("ConvertToMapLayers", true)]
        private bool convertToMapLayers;

        [SerializeField, InspectorButton("ConvertToLevelLayers", true)]
        private bool convertToLevelLayers;

        /// <summary>
        /// Y_NORMAL is the reciprocal of Y_INTERSTITIAL, so an interstitial setup followed by a
        /// normal one returns heights and ground offsets to their original values, within float
        /// rounding.
        /// </summary>
        private const float Y_INTERSTITIAL = 0.66f;

        private const float Y_NORMAL = 1.0f / 0.66f;

        [SerializeField]
        private Transform ground;

        public enum SceneMode
        {
            Default,
            Camping,
            CombatInterstitial
        }

        /// <summary>
        /// GameObject that should be shown when a camping fire is ignited.
        /// </summary>
        public GameObject CampingCardEntersFireEffect
        {
            get
            {
                return campingCardEntersFireEffect;
            }
        }

        /// <summary>
        /// Position to place a camping fire.
        /// </summary>
        public Transform CampingFirePosition
        {
            get
            {
                return campingFirePosition;
            }
        }

        /// <summary>
        /// Returns whether or not the program currently is running in low performance mode.
        /// </summary>
        public bool IsLowPerformanceMode
        {
            get; set;
        }

        /// <summary>
        /// Returns currently used scene mode.
        /// </summary>
        public SceneMode CurrentSceneMode
        {
            get; private set;
        }

        /// <summary>
        /// Sets up the level for normal view.
        /// </summary>
        public void SetupForNormal()
        {
            // Does not record a scene mode, and each call scales again: two normal setups in a row
            // stretch by about 1.515 × 1.515 ≈ 2.3.
            int foregroundLayer = LayerMask.NameToLayer("LevelForeground");

            for (int i = 0, count = components.Count; i < count; ++i)
            {
                if (components[i].gameObject.layer == foregroundLayer)
                {
                    TransformForNormalView(components[i].transform);
                }
            }
        }

        /// <summary>
        /// Sets up the level for interstitial view.
        /// </summary>
        public void SetupForInterstitial()
        {
            // Only components on the LevelForeground layer are squashed; the scene mode is not
            // changed.
            int foregroundLayer = LayerMask.NameToLayer("LevelForeground");

            for (int i = 0, count = components.Count; i < count; ++i)
            {
                if (components[i].gameObject.layer == foregroundLayer)
                {
                    TransformForInterstitialView(components[i].transform);
                }
            }
        }

        /// <summary>
        /// Reveals everything that is allowd for camping scene.
        /// </summary>
        public void SetupForCamping()
        {
            CurrentSceneMode = SceneMode.Camping;
            if (IsLowPerformanceMode)
            {
                // The camping group skips objects that the low-performance camping group sets the
                // other way, and that group is then applied. As a result, such objects switch only
                // once, straight to their low-performance state.
                ProcessEnableGroup(campingGroup, lowPerformanceCampingGroup);
                ProcessEnableGroup(lowPerformanceCampingGroup, null);
            }
            else
            {
                ProcessEnableGroup(campingGroup, null);
            }
        }

        /// <summary>
        /// Reveals everything that is allowed for default scene.
        /// </summary>
        public void SetupForDefault(bool ignorePerformanceMode = false)
        {
            CurrentSceneMode = SceneMode.Default;
            // ignorePerformanceMode applies the full default group even in low-performance mode.
            if (IsLowPerformanceMode && !ignorePerformanceMode)
            {
                ProcessEnableGroup(defaultGroup, lowPerformanceDefaultGroup);
                ProcessEnableGroup(lowPerformanceDefaultGroup, null);
            }
            else
            {
                ProcessEnableGroup(defaultGroup, null);
            }
        }

        /// <summary>
        /// Reveals everything that is allowed for combat interstitial scene.
        /// </summary>
        public void SetupForCombatInterstitial()
        {
            // This mode has no low-performance group here; the group is applied before the mode is
            // recorded.
            ProcessEnableGroup(combatInterstitialGroup, null);
            CurrentSceneMode = SceneMode.CombatInterstitial;
        }

        /// <summary>
        /// Converts level layers to map layers.
        /// </summary>
        public void ConvertToMapLayers()
        {
            for (int i = 0, count = components.Count; i < count; ++i)
            {
                // Components on any other layer are skipped through the default case. The names
                // are the exact inverse of ConvertToLevelLayers, so running both in turn restores
                // components that started on level layers.
                string originalName = LayerMask.LayerToName(components[i].gameObject.layer);
                string name = "";
                switch (originalName)
                {
                    case "LevelBackground":
                        name = "MapTerrain";
                        break;
                    case "LevelForeground":
                        name = "MapForeground";
                        break;
                    case "LevelOverlay":
                        name = "MapOverlay";
                        break;
                    default:
                        continue;
                }
                components[i].gameObject.layer = LayerMask.NameToLayer(name);
            }
        }

        /// <summary>
        /// Converts map layers to level layers.
        /// </summary>
        public void ConvertToLevelLayers()
        {
            for (int i = 0, count = components.Count; i < count; ++i)
            {
                string originalName = LayerMask.LayerToName(components[i].gameObject.layer);
                string name = "";
                switch (originalName)
                {
                    case "MapTerrain":
                        name = "LevelBackground";
                        break;
                    case "MapForeground":
                        name = "LevelForeground";
                        break;
                    case "MapOverlay":
                        name = "LevelOverlay";
                        break;
                    default:
                        continue;
                }
                components[i].gameObject.layer = LayerMask.NameToLayer(name);
            }
        }

        /// <summary>
        /// Restarts animations.
        /// </summary>
        public void Restart()
        {
            // Components restart before subcomponents, and every entry in both lists is restarted.
            for (int i = 0, count = components.Count; i < count; ++i)
            {
                components[i].Restart();
            }
            for (int i = 0, count = subcomponents.Count; i < count; ++i)
            {
                subcomponents[i].Restart();
            }
        }

        /// <summary>
        /// Returns or sets ground level.
        /// </summary>
        public Transform Ground
        {
            get
            {
                return ground;
            }
            set
            {
                // Only the previous ground loses its BoxCollider, which Unity destroys at the end
                // of the frame. Assigning the same transform again still removes it.
                if (ground != null)
                {
                    BoxCollider groundCollider = ground.gameObject.GetComponent<BoxCollider>();
                    if (groundCollider != null)
                    {
                        Destroy(groundCollider);
                    }
                }
                ground = value;
            }
        }

        private void TransformForNormalView(Transform component)
        {
            if (Ground != null)
            {
                // Adjust for absolute y coordinate
                Vector3 localPosition = component.localPosition - Ground.localPosition;
                // Scales the height above the ground, not the absolute y. Example: a component 3
                // units above the ground ends 1.98 above it in interstitial view. Without a
                // Ground, only the scale changes.
                localPosition.y *= Y_NORMAL;
                component.localPosition = localPosition + Ground.localPosition;
            }
            // Stretch scale for y
            Vector3 localScale = component.localScale;
            localScale.y *= Y_NORMAL;
            component.localScale = localScale;
        }

        private void TransformForInterstitialView(Transform component)
        {
            if (Ground != null)
            {
                // Adjust for absolute y coordinate
                Vector3 localPosition = component.localPosition - Ground.localPosition;
                localPosition.y *= Y_INTERSTITIAL;
                component.localPosition = localPosition + Ground.localPosition;
            }
            // Stretch scale for y
            Vector3 localScale = component.localScale;
            localScale.y *= Y_INTERSTITIAL;
            component.localScale = localScale;
        }

        private void ProcessEnableGroup(LevelCompositionEnableGroup enableGroup, LevelCompositionEnableGroup followUpEnableGroup)
        {
            // Null entries are skipped, and the enable pass runs first, so an object in both lists
            // of one group ends inactive. followUpEnableGroup may be null; otherwise, objects it
            // sets the opposite way are left for it to handle.
            foreach (GameObject obj in enableGroup.enableObjects)
            {
                if (obj != null && (followUpEnableGroup == null || !followUpEnableGroup.disableObjects.Contains(obj)))
                {
                    obj.SetActive(true);
                }
            }
            foreach (GameObject obj in enableGroup.disableObjects)
            {
                if (obj != null && (followUpEnableGroup == null || !followUpEnableGroup.enableObjects.Contains(obj)))
                {
                    obj.SetActive(false);
                }
            }
        }

        private List<PostProcessVolume> ppVolumes;
    }

    /// <summary>
    /// Contains game objects that are only active in a certain mode
    /// </summary>
    [System.Serializable]
    public class LevelCompositionEnableGroup
    {
        /// <summary>
        /// Objects to activate and to deactivate when the group is applied; null entries are
        /// ignored.
        /// </summary>
        public List<GameObject> enableObjects;
        public List<GameObject> disableObjects;
    }
}
