/*
 * Sets up a point light that lights only the MapTerrain layer and keeps its range, color,
 * intensity, shadow strength and height in step with a shared MapPointLightAsset. Initialize fixes
 * the render and shadow options and caches the components into serialized fields. Start subscribes
 * Refresh to the asset's OnRefresh and applies it once, and OnDestroy unsubscribes.
 */
using UnityEngine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Graphics
{
    [RequireComponent(typeof(Light))]
    public class MapPointLightController : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance; it must be set before any Start runs, because Refresh reads
        /// its rotation.
        /// </summary>
        public static Transform cameraTransform;

        public MapPointLightAsset pointLightAsset;

        [SerializeField]
        private Light cachedLight;
        [SerializeField]
        private Transform cachedTransform;

        public void Initialize()
        {
            cachedLight = GetComponent<Light>();

            cachedLight.type = LightType.Point;
            cachedLight.bounceIntensity = 0f;
            cachedLight.shadows = LightShadows.Hard;
            cachedLight.shadowResolution = UnityEngine.Rendering.LightShadowResolution.FromQualitySettings;
            cachedLight.shadowBias = 0f;
            cachedLight.shadowNormalBias = 0.9f;
            cachedLight.shadowNearPlane = 0.2f;
            cachedLight.renderMode = LightRenderMode.ForcePixel;
            cachedLight.cullingMask = LayerMask.GetMask("MapTerrain");

            cachedTransform = GetComponent<Transform>();
        }

        private void Refresh()
        {
            cachedLight.range = pointLightAsset.range;
            cachedLight.color = pointLightAsset.color;
            cachedLight.intensity = pointLightAsset.intensity;
            cachedLight.shadowStrength = pointLightAsset.shadowStrength;

            cachedTransform.localPosition = Vector3.zero;
            // Resets to the parent's origin and then raises the light. The height goes to world Z,
            // and world Y gets height times sin(-90° minus the camera pitch). For example, a pitch
            // of 60 gives sin(-150°) = -0.5, so a height of 2 adds (0, -1, 2).
            cachedTransform.position += new Vector3(0f, pointLightAsset.height * Mathf.Sin(Mathf.Deg2Rad * (-90 - cameraTransform.rotation.eulerAngles.x)), pointLightAsset.height);
        }

        private void Start()
        {
            pointLightAsset.OnRefresh += Refresh;

            Refresh();
        }

        private void OnDestroy()
        {
            pointLightAsset.OnRefresh -= Refresh;
        }
    }
}
