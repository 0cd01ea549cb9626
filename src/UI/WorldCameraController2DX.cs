/*
 * Wraps a Cinemachine virtual camera with three separate transform roots, so offset, shake and
 * rotation can each be set without touching the others. Init records the starting position,
 * rotation, depth-of-field focus distance and noise frequency gain once. Awake and the setters
 * call it, so those setters work even before Awake. Offsets also pull the depth-of-field focus.
 * The profile's original focus is put back when the profile is swapped or this object is
 * destroyed.
 */
using Cinemachine;
using Cinemachine.PostFX;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Peltetix.SRRW.UI
{
    public class WorldCameraController2DX : MonoBehaviour
    {
        [SerializeField] 
        private CinemachineVirtualCamera virtualCamera;
        public CinemachineVirtualCamera VirtualCamera { get { return virtualCamera; } }
        
        [SerializeField]
        private Transform translationRoot;
        
        [SerializeField]
        private Transform shakeRoot;
        
        [SerializeField]
        private Transform rotationRoot;

        [SerializeField]
        private CinemachinePostProcessing postProcessingComponent;
        
        private bool isInitialized;
        /// <summary>
        /// The last offset passed to SetLocalOffset, relative to the starting position.
        /// RevertTransformToStartingValues does not reset it.
        /// </summary>
        public Vector3 LocalOffset { get; private set; }
        public Vector3 LocalRotation { get; private set; }
        
        private Vector3 startingLocalPosition;
        private Quaternion startingLocalRotation;

        private DepthOfField dof;
        private float startingDOFDistance;

        private CinemachineBasicMultiChannelPerlin noise;
        private float startingNoiseFrequencyGain;

        private void Init()
        {
            if (isInitialized)
            {
                return;
            }
            
            startingLocalPosition = translationRoot.localPosition;
            startingLocalRotation = rotationRoot.localRotation;
            
            CacheDepthOfFieldComponent();
            CacheNoiseComponent();
            
            isInitialized = true;
        }

        private void Awake()
        {
            Init();
        }

        private void OnDestroy()
        {
            // The depth-of-field settings belong to the profile, not to this object, so the
            // original focus distance is written back here.
            if (dof != null)
            {
                dof.focusDistance.value = startingDOFDistance;
            }
        }

        public void SetLocalOffset(Vector3 offset)
        {
            Init();
            
            LocalOffset = offset;
            // Position is start plus offset, and focus is the starting distance minus offset.z.
            // For example, a start focus of 10 and an offset z of 2 give 8.
            translationRoot.localPosition = startingLocalPosition + LocalOffset;
            UpdateDepthOfFieldFocusDistance(LocalOffset.z);
        }
        
        public void SetLocalRotation(Vector3 rotation)
        {
            Init();
            
            LocalRotation = rotation;
            rotationRoot.localRotation = Quaternion.Euler(rotation);
        }

        public void SetShake(Vector3 shake)
        {
            Init();

            // A shake with any NaN component is dropped whole, leaving the previous shake in
            // place.
            if (!float.IsNaN(shake.x) && !float.IsNaN(shake.y) && !float.IsNaN(shake.z))
            {
                shakeRoot.localPosition = shake;
            }
        }
        
        public void RevertTransformToStartingValues()
        {
            Init();
            
            translationRoot.localPosition = startingLocalPosition;
            rotationRoot.localRotation = startingLocalRotation;
            RevertShake();
            // Passing 0 restores the starting focus distance.
            UpdateDepthOfFieldFocusDistance(0f);
        }

        public void RevertShake()
        {
            Init();
            
            shakeRoot.localPosition = Vector3.zero;
        }

        public void SetPostProcessingProfile(PostProcessProfile profile)
        {
            Init();
            
            // Restores the old profile's focus before releasing it, then re-caches from the new
            // profile. If the new profile is null or has no depth of field, dof stays null and
            // offsets stop changing the focus.
            if (dof != null)
            {
                dof.focusDistance.value = startingDOFDistance;
                dof = null;
            }
            
            postProcessingComponent.m_Profile = profile;
            CacheDepthOfFieldComponent();
        }

        public PostProcessProfile GetPostProcessingProfile()
        {
            Init();
            
            return postProcessingComponent.m_Profile;
        }

        public void SetCameraPriority(int priority)
        {
            Init();
            
            virtualCamera.Priority = priority;
        }

        public void SetName(string name)
        {
            Init();
            
            // Renames both this object and the virtual camera's object, which can be a different
            // GameObject.
            gameObject.name = name;
            virtualCamera.gameObject.name = name;
        }

        public void SetNoiseFrequencyGain(float amount)
        {
            Init();
            
            if (noise != null)
            {
                noise.m_FrequencyGain = amount;
            }
        }
        
        public void RevertNoiseFrequencyGain()
        {
            if (noise != null)
            {
                noise.m_FrequencyGain = startingNoiseFrequencyGain;
            }
        }

        private void CacheDepthOfFieldComponent()
        {
            if (postProcessingComponent == null || postProcessingComponent.m_Profile == null)
            {
                return;
            }
            
            // TryGetSettings leaves dof null when the profile has no depth-of-field settings.
            postProcessingComponent.m_Profile.TryGetSettings(out dof);

            if (dof != null)
            {
                startingDOFDistance = dof.focusDistance.value;
            }
        }
        
        private void UpdateDepthOfFieldFocusDistance(float zOffset)
        {
            if (dof != null)
            {
                dof.focusDistance.value = startingDOFDistance - zOffset;
            }
        }

        private void CacheNoiseComponent()
        {
            if (virtualCamera != null)
            {
                // noise stays null when the virtual camera has no Perlin noise component, and the
                // noise setters then do nothing.
                noise = virtualCamera.GetCinemachineComponent<CinemachineBasicMultiChannelPerlin>();

                if (noise != null)
                {
                    startingNoiseFrequencyGain = noise.m_FrequencyGain;
                }
            }
        }
    }
}
