/*
 * Rotates the transform by interpolating Euler angles through a list of waypoints, using the base
 * animator's time. Time on each segment is weighted by the angular distance between its waypoints.
 * The setter caches the per-segment distances and their total, the same way as for position
 * movement.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    public class LevelSubcomponentRotation : LevelSubcomponentBasicAnimator
    {
        [SerializeField]
        private List<Vector3> movementPoints;
        public List<Vector3> MovementPoints
        {
            get
            {
                return movementPoints;
            }
            set
            {
                // Distances are Euclidean over the Euler angle triples, so a step from (0,0,0) to
                // (0,90,0) counts 90 and one to (30,40,0) counts 50.
                movementPoints = value;

                movementTotalMagnitude = 0f;
                movementMagnitudes = new List<float>();
                movementMagnitudes.Add(0f);

                for (int i = 1, count = movementPoints.Count; i < count; i++)
                {
                    float magnitude = (movementPoints[i] - movementPoints[i - 1]).magnitude;
                    movementMagnitudes.Add(magnitude);
                    movementTotalMagnitude += magnitude;
                }
            }
        }

        [SerializeField]
        private List<float> movementMagnitudes;

        [SerializeField]
        private float movementTotalMagnitude;

        protected override void Init()
        {
        }

        protected override void SetState(float currentTime)
        {
            // At time zero nothing is written, so the transform keeps its current rotation until
            // time advances past zero.
            if (currentTime > 0)
            {
                float factor = animationCurve.Evaluate(currentTime / duration);

                float base_t = 0f;
                float required_t = 0f;

                for (int i = 1, count = movementPoints.Count; i < count; i++)
                {
                    required_t += movementMagnitudes[i];

                    if (factor < required_t / movementTotalMagnitude)
                    {
                        float lerp_t = (factor * movementTotalMagnitude - base_t) / (required_t - base_t);
                        // Angles are interpolated per component before conversion, so halfway from
                        // (0,0,0) to (0,270,0) gives Euler (0,135,0).
                        CachedTransform.localRotation = Quaternion.Euler(Vector3.Lerp(movementPoints[i - 1], movementPoints[i], lerp_t));
                        return;
                    }

                    base_t = required_t;
                }

                // Reached when factor is at or past the total distance, which leaves the final
                // waypoint's rotation.
                if (movementPoints.Count > 0)
                    CachedTransform.localRotation = Quaternion.Euler(movementPoints[movementPoints.Count - 1]);
            }
        }
    }
}
