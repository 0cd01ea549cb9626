/*
 * Sets a CanvasScaler's width-or-height match once at start, from the ForcedRatioCamera found on
 * the canvas's world camera.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW
{
    [RequireComponent(typeof(Canvas))]
    [RequireComponent(typeof(CanvasScaler))]
    public class ForcedMatchModeCanvasScaler : MonoBehaviour
    {
        private Canvas cachedCanvas;
        private CanvasScaler cachedCanvasScaler;
        private Camera referenceCamera;
        private ForcedRatioCamera cachedForcedRatioCamera;

        private void Start()
        {
            cachedCanvas = GetComponent<Canvas>();
            cachedCanvasScaler = GetComponent<CanvasScaler>();

            // Depends on the camera's ForcedRatioCamera having already run its own Start;
            // otherwise its restriction is still None and the match value does not change.
            referenceCamera = cachedCanvas?.worldCamera;
            cachedForcedRatioCamera = referenceCamera?.gameObject.GetComponent<ForcedRatioCamera>();

            SetMatchMode();
        }

        private void SetMatchMode()
        {
            if (cachedForcedRatioCamera != null && cachedCanvasScaler != null)
            {
                // Changes the match only when the scaler scales with screen size in
                // match-width-or-height mode, so other scaler setups are left alone.
                if (cachedCanvasScaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize && cachedCanvasScaler.screenMatchMode == CanvasScaler.ScreenMatchMode.MatchWidthOrHeight)
                {
                    if (cachedForcedRatioCamera.CurrentRestrictionType == ForcedRatioCamera.RestrictionType.Height)
                    {
                        // A Height restriction keeps the full width with bars above and below, so
                        // the scaler matches width (0); a Width restriction keeps the full height,
                        // so it matches height (1).
                        cachedCanvasScaler.matchWidthOrHeight = 0;
                    } 
                    else if (cachedForcedRatioCamera.CurrentRestrictionType == ForcedRatioCamera.RestrictionType.Width)
                    {
                        cachedCanvasScaler.matchWidthOrHeight = 1;
                    }
                }
            }
        }
    }
}
