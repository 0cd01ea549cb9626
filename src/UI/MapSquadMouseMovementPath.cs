/*
 * Draws a line from this element toward a target point. A root is rotated to face the target and a
 * line rect is stretched to the distance, and the line is hidden when it is too short.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapSquadMouseMovementPath : AnimatingPanel, IPooledObject
    {
        [Header("Mouse Movement Path")]
        [SerializeField] private RectTransform rotatingRoot = null;
        [SerializeField] private RectTransform xOffsetTransform = null;
        [SerializeField] private RectTransform lineRectTransform = null;
        /// <summary>
        /// Line lengths at or below this value, in the line parent's local units, hide the line.
        /// </summary>
        [SerializeField] private float lineWidthCutoff = 5.0f;

        private RectTransform cachedRectTransform;

        public Vector3 Target { get; private set; }

        protected override void Init()
        {
            cachedRectTransform = GetComponent<RectTransform>();

            base.Init();
        }

        public void SetTarget(Vector3 target)
        {
            if (!isInitialized)
            {
                Init();
            }

            Target = target;
            // Update is called right away so the line matches the new target immediately.
            Update();
        }

        private void Update()
        {
            if (lineRectTransform != null && rotatingRoot != null && xOffsetTransform != null)
            {
                Vector3 end = Target;
                Vector3 start = xOffsetTransform.position;

                // The angle is measured from the right axis; for example, a target straight above
                // the start gives 90 and one straight left gives 180.
                float angle = Vector2.SignedAngle(Vector2.right, end - start);
                rotatingRoot.eulerAngles = new Vector3(rotatingRoot.eulerAngles.x, rotatingRoot.eulerAngles.y, angle);
                Vector3 endP = lineRectTransform.parent.InverseTransformPoint(end);
                Vector3 startP = lineRectTransform.parent.InverseTransformPoint(start);

                // Both points are converted into the line parent's space so the width matches the
                // distance in the units the rect is laid out in.
                lineRectTransform.sizeDelta = new Vector2((endP - startP).magnitude, lineRectTransform.sizeDelta.y);

                lineRectTransform.gameObject.SetActive(lineRectTransform.sizeDelta.x > lineWidthCutoff);
            }
        }
    }
}
