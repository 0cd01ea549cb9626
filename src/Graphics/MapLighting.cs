/*
 * Switches a map's lighting between daytime and nighttime, either instantly or as a timed DOTween
 * blend, and moves a flashlight transform to a supplied position every frame. Configure hands in
 * the two post-processing volumes and the position callback. Initialize snapshots each light's
 * authored intensity once, and every later day or night change restores those values by list
 * index. Awake applies daytime straight away. The two transition coroutines start tweens for sun
 * rotation, light intensities and volume weights, wait the transition time, and then deactivate
 * the outgoing set of lights.
 */
using DG.Tweening;
using Peltetix.SRRW.Data;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Peltetix.SRRW.Graphics
{
    public class MapLighting : MonoBehaviour
    {
        [Header("Sun")]
        [Tooltip("The transform that will be rotated to represent the sun.")]
        [SerializeField] protected Transform sunTransform;
        [Tooltip("The default rotation of the sun during daytime.")]
        [SerializeField] protected Vector3 daytimeRotation;
        [Space]
        [Tooltip("The start rotation of the sun when transitioning from nighttime to daytime.")]
        [SerializeField] protected Vector3 sunriseRotation;
        [Tooltip("The transition time from nighttime to daytime.")]
        [SerializeField] protected float sunriseTime;
        [Tooltip("Easing curve when transitioning from nighttime to daytime.")]
        [SerializeField] protected AnimationCurve sunriseEasing;
        [Space]
        [Tooltip("The end rotation of the sun when transitioning from daytime to nighttime.")]
        [SerializeField] protected Vector3 sunsetRotation;
        [Tooltip("The transition time from daytime to nighttime.")]
        [SerializeField] protected float sunsetTime;
        [Tooltip("Easing curve when transitioning from daytime to nighttime.")]
        [SerializeField] protected AnimationCurve sunsetEasing;

        [Header("Daytime")]
        [Tooltip("All daytime lights will be disabled during nighttime.")]
        [SerializeField] protected List<Light> daytimeLights;
        [Tooltip("Daytime post-processing profile.")]
        [SerializeField] protected PostProcessProfile daytimeProfile;

        [Header("Nighttime")]
        [Tooltip("All nighttime lights will be disabled during daytime.")]
        [SerializeField] protected List<Light> nighttimeLights;
        [Tooltip("Nighttime post-processing profile.")]
        [SerializeField] protected PostProcessProfile nighttimeProfile;

        [Header("Flashlight")]
        [Tooltip("The transform that will follow the player unit.")]
        [SerializeField] protected Transform flashlightTransform;
        [Tooltip("An offset applied to the flashlight position relative to the player unit.")]
        [SerializeField] protected Vector3 flashlightOffset;

        /// <summary>
        /// Parallel to daytimeLights by index, so entry i is the authored intensity of
        /// daytimeLights[i]; nighttimeIntensities pairs with nighttimeLights the same way.
        /// </summary>
        protected List<float> daytimeIntensities;
        protected List<float> nighttimeIntensities;

        protected PostProcessVolume daytimeVolume;
        protected PostProcessVolume nighttimeVolume;

        /// <summary>
        /// Update invokes this every frame whenever flashlightTransform is assigned, so Configure
        /// must supply it before the first Update in that case.
        /// </summary>
        protected System.Func<Vector3> flashlightPosition;
        /// <summary>
        /// Makes the intensity snapshot happen only once, so a snapshot taken later (for example
        /// mid-fade, when a light sits at 0) cannot overwrite the authored values.
        /// </summary>
        protected bool initialized;

        /// <summary>
        /// Only stores the references; the next SetTo or TransitionTo call applies profiles and
        /// weights, and a null volume is skipped by all of them.
        /// </summary>
        public void Configure(PostProcessVolume daytimeVolume, PostProcessVolume nighttimeVolume, System.Func<Vector3> flashlightPosition)
        {
            this.daytimeVolume = daytimeVolume;
            this.nighttimeVolume = nighttimeVolume;
            this.flashlightPosition = flashlightPosition;
        }

        /// <summary>
        /// Turns both light sets on at their captured intensities and puts the sun at its daytime
        /// angle, leaving the volumes untouched; it does not call Initialize, so it relies on
        /// intensities already captured by Awake or OnValidate.
        /// </summary>
        public void ResetAllLights()
        {
            if (sunTransform != null)
                sunTransform.localEulerAngles = daytimeRotation;

            for (int i = 0, iC = daytimeLights.Count; i < iC; i++)
            {
                if (daytimeLights[i] == null)
                    continue;

                daytimeLights[i].intensity = daytimeIntensities[i];
                daytimeLights[i].gameObject.SetActive(true);
            }

            for (int i = 0, iC = nighttimeLights.Count; i < iC; i++)
            {
                if (nighttimeLights[i] == null)
                    continue;

                nighttimeLights[i].intensity = nighttimeIntensities[i];
                nighttimeLights[i].gameObject.SetActive(true);
            }
        }

        public void SetToDaytime()
        {
            Initialize();

            if (sunTransform != null)
                sunTransform.localEulerAngles = daytimeRotation;

            // An indexed loop rather than foreach, because the index also selects the matching
            // captured intensity.
            for (int i = 0, iC = daytimeLights.Count; i < iC; i++)
            {
                if (daytimeLights[i] == null)
                    continue;

                daytimeLights[i].intensity = daytimeIntensities[i];
                daytimeLights[i].gameObject.SetActive(true);
            }

            foreach (var light in nighttimeLights)
            {
                if (light == null)
                    continue;

                light.gameObject.SetActive(false);
            }

            if (daytimeVolume != null)
            {
                daytimeVolume.profile = daytimeProfile;
                daytimeVolume.weight = 1;
            }

            if (nighttimeVolume != null)
            {
                nighttimeVolume.profile = nighttimeProfile;
                nighttimeVolume.weight = 0;
            }
        }

        /// <summary>
        /// Forces the full nighttime state first and then tweens to daytime, so the blend always
        /// starts from night whatever the current state. For example, with sunriseTime 2 and a
        /// daytime light captured at 1.5, that light rises from 0 to 1.5 over 2 seconds while each
        /// night light falls to 0.
        /// </summary>
        public System.Collections.IEnumerator TransitionToDaytime()
        {
            Initialize();

            if (sunTransform != null)
            {
                sunTransform.localEulerAngles = sunriseRotation;
                sunTransform.DORotate(daytimeRotation, sunriseTime).SetEase(sunriseEasing);
            }

            for (int i = 0, iC = daytimeLights.Count; i < iC; i++)
            {
                if (daytimeLights[i] == null)
                    continue;

                // The light is activated before its fade starts so the ramp-up from 0 is visible.
                daytimeLights[i].gameObject.SetActive(true);
                daytimeLights[i].intensity = 0f;

                daytimeLights[i].DOIntensity(daytimeIntensities[i], sunriseTime).SetEase(sunriseEasing);
            }

            for (int i = 0, iC = nighttimeLights.Count; i < iC; i++)
            {
                if (nighttimeLights[i] == null)
                    continue;

                // Night lights are reactivated at full strength so their fade-out is visible even
                // if they had been switched off.
                nighttimeLights[i].gameObject.SetActive(true);
                nighttimeLights[i].intensity = nighttimeIntensities[i];

                nighttimeLights[i].DOIntensity(0f, sunriseTime).SetEase(sunriseEasing);
            }

            if (daytimeVolume != null)
            {
                daytimeVolume.profile = daytimeProfile;
                daytimeVolume.weight = 0;

                // Tweens the volume weight through getter and setter lambdas, from 0 to 1 over the
                // same time and easing as the lights.
                DOTween.To(() => daytimeVolume.weight, (x) => daytimeVolume.weight = x, 1f, sunriseTime).SetEase(sunriseEasing);
            }

            if (nighttimeVolume != null)
            {
                nighttimeVolume.profile = nighttimeProfile;
                nighttimeVolume.weight = 1;

                DOTween.To(() => nighttimeVolume.weight, (x) => nighttimeVolume.weight = x, 0f, sunriseTime).SetEase(sunriseEasing);
            }

            // Yields for sunriseTime seconds, matching the tween length, so the night lights are
            // switched off only after their intensity has faded out.
            yield return Tools.GetPooledWaitForSeconds(sunriseTime);

            foreach (var light in nighttimeLights)
            {
                if (light == null)
                    continue;

                light.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Instant counterpart of SetToDaytime: the sun is placed at sunsetRotation, night lights
        /// and the night volume are at full, and daytime lights are deactivated.
        /// </summary>
        public void SetToNighttime()
        {
            Initialize();

            if (sunTransform != null)
                sunTransform.localEulerAngles = sunsetRotation;

            for (int i = 0, iC = nighttimeLights.Count; i < iC; i++)
            {
                if (nighttimeLights[i] == null)
                    continue;

                nighttimeLights[i].intensity = nighttimeIntensities[i];
                nighttimeLights[i].gameObject.SetActive(true);
            }

            foreach (var light in daytimeLights)
            {
                if (light == null)
                    continue;

                light.gameObject.SetActive(false);
            }

            if (nighttimeVolume != null)
            {
                nighttimeVolume.profile = nighttimeProfile;
                nighttimeVolume.weight = 1;
            }

            if (daytimeVolume != null)
            {
                daytimeVolume.profile = daytimeProfile;
                daytimeVolume.weight = 0;
            }
        }

        /// <summary>
        /// Mirror of TransitionToDaytime: it starts from full daytime, tweens the sun from
        /// daytimeRotation to sunsetRotation, and ramps night lights up and day lights down over
        /// sunsetTime with sunsetEasing.
        /// </summary>
        public System.Collections.IEnumerator TransitionToNighttime()
        {
            Initialize();

            if (sunTransform != null)
            {
                sunTransform.localEulerAngles = daytimeRotation;
                sunTransform.DORotate(sunsetRotation, sunsetTime).SetEase(sunsetEasing);
            }

            for (int i = 0, iC = nighttimeLights.Count; i < iC; i++)
            {
                if (nighttimeLights[i] == null)
                    continue;

                nighttimeLights[i].gameObject.SetActive(true);
                nighttimeLights[i].intensity = 0f;

                nighttimeLights[i].DOIntensity(nighttimeIntensities[i], sunsetTime).SetEase(sunsetEasing);
            }

            for (int i = 0, iC = daytimeLights.Count; i < iC; i++)
            {
                if (daytimeLights[i] == null)
                    continue;

                daytimeLights[i].gameObject.SetActive(true);
                daytimeLights[i].intensity = daytimeIntensities[i];

                daytimeLights[i].DOIntensity(0f, sunsetTime).SetEase(sunsetEasing);
            }

            if (nighttimeVolume != null)
            {
                nighttimeVolume.profile = nighttimeProfile;
                nighttimeVolume.weight = 0;

                DOTween.To(() => nighttimeVolume.weight, (x) => nighttimeVolume.weight = x, 1f, sunsetTime).SetEase(sunsetEasing);
            }

            if (daytimeVolume != null)
            {
                daytimeVolume.profile = daytimeProfile;
                daytimeVolume.weight = 1;

                DOTween.To(() => daytimeVolume.weight, (x) => daytimeVolume.weight = x, 0f, sunsetTime).SetEase(sunsetEasing);
            }

            // Yields for sunsetTime seconds so the daytime lights are deactivated only once their
            // fade to 0 has run its length.
            yield return Tools.GetPooledWaitForSeconds(sunsetTime);

            foreach (var light in daytimeLights)
            {
                if (light == null)
                    continue;

                light.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds both intensity lists from the lights' current values. A null light records 0 so
        /// indices stay aligned, and a null light list is replaced by an empty one so later loops
        /// over it do not fail.
        /// </summary>
        protected void GrabLightIntensities()
        {
            daytimeIntensities = new List<float>();

            if (daytimeLights == null)
                daytimeLights = new List<Light>();

            foreach (var light in daytimeLights)
            {
                if (light == null)
                {
                    daytimeIntensities.Add(0f);
                    continue;
                }

                daytimeIntensities.Add(light.intensity);
            }

            nighttimeIntensities = new List<float>();

            if (nighttimeLights == null)
                nighttimeLights = new List<Light>();

            foreach (var light in nighttimeLights)
            {
                if (light == null)
                {
                    nighttimeIntensities.Add(0f);
                    continue;
                }

                nighttimeIntensities.Add(light.intensity);
            }
        }

        /// <summary>
        /// Re-captures the intensities whenever the component's serialized values change in the
        /// editor; the initialized flag is left as it is.
        /// </summary>
        private void OnValidate()
        {
            GrabLightIntensities();
        }

        /// <summary>
        /// Applying daytime here also runs Initialize, so the intensities are captured before any
        /// tween has changed them.
        /// </summary>
        private void Awake()
        {
            SetToDaytime();
        }

        protected void Initialize()
        {
            if (initialized)
                return;

            GrabLightIntensities();
            initialized = true;
        }

        protected void Update()
        {
            // Each frame the flashlight goes to the callback's position plus flashlightOffset,
            // with the offset in world space.
            if (flashlightTransform != null)
                flashlightTransform.position = flashlightPosition() + flashlightOffset;
        }
    }
}
