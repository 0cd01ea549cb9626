/*
 * Owns a world camera and switches it between its normal orthographic size, set by the ortho
 * controller, and a scaled size for interstitials.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Peltetix.SRRW.UI
{
    public class WorldCameraController : GameMonoBehaviour
    {
        [SerializeField]
        protected Camera targetCamera;
        
        [SerializeField] 
        protected Transform cachedTransform;
        public Transform Transform { get { return cachedTransform; } }
        
        [SerializeField]
        protected CameraOrthoController orthoController;
        
        [SerializeField] 
        protected float interstitialOrthoScale;

        public bool LockActivePostProcessingProfile { get; set; }
        
        
        public void ToggleCamera(bool active)
        {
            targetCamera.enabled = active;
        }
        
        public void BackToNormal()
        {
            // Re-enables the controller and snaps straight to its target size.
            orthoController.enabled = true;
            targetCamera.orthographicSize = orthoController.TargetOrthoSize;
        }
        
        public void SetupForInterstitial()
        {
            // The ortho controller is disabled before the size is overridden. For example, a
            // target size of 5 with interstitialOrthoScale 1.5 gives 7.5.
            orthoController.enabled = false; 
            targetCamera.orthographicSize = orthoController.TargetOrthoSize * interstitialOrthoScale;                
        }
    }
}
