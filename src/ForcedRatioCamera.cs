/*
 * Shrinks the camera's viewport once at start so the image keeps a target aspect ratio. The view
 * is centered, with bars on the sides or above and below. It records which dimension was limited
 * so other components can read it.
 */
using UnityEngine;

namespace Peltetix.SRRW
{
    [RequireComponent(typeof(Camera))]
    public class ForcedRatioCamera : MonoBehaviour
    {
        public enum RestrictionType
        {
            None,
            Width,
            Height
        }

        /// <summary>
        /// Only the ratio of x to y matters; the default is 16:9.
        /// </summary>
        [SerializeField] private Vector2 targetAspectRatio = new Vector2(1920, 1080);

        private Camera targetCamera;
        private Vector2 screenResolution;
        private float screenRatio;

        /// <summary>
        /// Stays None until SetCameraViewport runs.
        /// </summary>
        public RestrictionType CurrentRestrictionType { get; private set; }
        public Vector2 TargetAspectRatioPixels => targetAspectRatio;
        public float TargetAspectRatio {get; private set; }

        private void Start()
        {
            targetCamera = GetComponent<Camera>();
            SetCameraViewport();
        }

        private void SetCameraViewport()
        {
            if(targetCamera != null)
            {
                screenResolution = new Vector2(Screen.width, Screen.height);
                screenRatio = screenResolution.x / screenResolution.y;
                TargetAspectRatio = targetAspectRatio.x / targetAspectRatio.y;

                // Uses exact float equality, so only an identical ratio fills the whole screen.
                if (screenRatio == TargetAspectRatio)
                {
                    CurrentRestrictionType = RestrictionType.None;
                    targetCamera.rect = new Rect(0, 0, 1, 1);
                }
                else if (screenRatio > TargetAspectRatio)
                {
                    // Wider screen: 2560x1080 against 16:9 renders 1920 wide, giving width 0.75
                    // and x offset 0.125.
                    CurrentRestrictionType = RestrictionType.Width;
                    var newRenderW = screenResolution.y * TargetAspectRatio;
                    var rectW = newRenderW / screenResolution.x;
                    var rectX = ((screenResolution.x - newRenderW) / 2) / screenResolution.x;
                    targetCamera.rect = new Rect(rectX, 0, rectW, 1);
                }
                else if (screenRatio < TargetAspectRatio)
                {
                    // Taller screen: 1920x1200 renders 1080 high, giving height 0.9 and y offset
                    // 0.05.
                    CurrentRestrictionType = RestrictionType.Height;
                    var newRenderH = screenResolution.x / TargetAspectRatio;
                    var rectH = newRenderH / screenResolution.y;
                    var rectY = ((screenResolution.y - newRenderH) / 2) / screenResolution.y;
                    targetCamera.rect = new Rect(0, rectY, 1, rectH);
                }
            }
        }
    }
}
