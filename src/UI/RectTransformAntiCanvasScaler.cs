/*
 * Resizes a RectTransform against the screen's aspect ratio relative to a reference resolution by
 * dividing a stored base sizeDelta by how far the current aspect differs from the reference. The
 * base is captured from the RectTransform on Init or replaced by SetNewBaseSizeDelta. Awake
 * applies it once. When runInUpdate is set, Update reapplies it only after the screen size or
 * reference size changes, which it detects from the last-seen values that UpdateSize caches.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class RectTransformAntiCanvasScaler : MonoBehaviour
    {
        public bool runInUpdate;

        public Vector2 canvasReferenceSize = new Vector2(1920f, 1080f);
        public bool scaleToScreenHeight = true;

        private RectTransform rectTransform;
        private bool isInitialized;

        private Vector2 originalSizeDelta;

        private int lastScreenWidth;
        private int lastScreenHeight;

        private Vector2 lastCanvasReferenceSize;

        private void Init()
        {
            this.rectTransform = this.GetComponent<RectTransform>();
            this.originalSizeDelta = this.rectTransform.sizeDelta;
            this.isInitialized = true;
        }

        public void SetNewBaseSizeDelta(Vector2 newDelta)
        {
            if (!this.isInitialized) this.Init();
            this.originalSizeDelta = newDelta;
            this.UpdateSize();
        }

        private void Awake()
        {
            // If SetNewBaseSizeDelta ran before Awake, Init has already happened and the size was
            // applied there.
            if (!this.isInitialized)
            {
                this.Init();
                this.UpdateSize();
            }
        }

        private void Update()
        {
            if (this.runInUpdate)
            {
                if (!this.isInitialized) this.Init();

                if (this.lastCanvasReferenceSize != this.canvasReferenceSize
                    || Screen.width != this.lastScreenWidth
                    || Screen.height != this.lastScreenHeight)
                {
                    this.UpdateSize();
                }
            }
        }

        private void UpdateSize()
        {
            float dynamicAspectRatio = 1f;
            float referenceAspectRatio = 1f;

            if (this.scaleToScreenHeight)
            {
                dynamicAspectRatio = (float)Screen.width / Screen.height;

                referenceAspectRatio = this.canvasReferenceSize.x / this.canvasReferenceSize.y;
            }
            else
            {
                dynamicAspectRatio = (float)Screen.height / Screen.width;

                referenceAspectRatio = this.canvasReferenceSize.y / this.canvasReferenceSize.x;
            }

            // Example: a 1920×1080 reference (about 1.778) on a 2560×1080 screen (about 2.370)
            // gives a ratio of about 1.333, so a base of (300, 300) becomes (225, 225). With
            // scaleToScreenHeight false the inverse aspects are compared instead.
            float ratio = (dynamicAspectRatio / referenceAspectRatio);

            float canvasX = this.originalSizeDelta.x / ratio;
            float canvasY = this.originalSizeDelta.y / ratio;

            this.rectTransform.sizeDelta = new Vector2(canvasX, canvasY);

            this.lastCanvasReferenceSize = this.canvasReferenceSize;
            this.lastScreenWidth = Screen.width;
            this.lastScreenHeight = Screen.height;
        }
    }
}
