/*
 * Drives one spawned light per light-animation clip. The shared track base calls OnClipStarted on
 * a clip's first active frame, OnClipUpdate on every active frame, and OnClipFinished or
 * OnClipReset when the clip ends or is rewound past. Across these hooks, behaviour.lightInstance
 * is the clip's single handle: it is set once on spawn and set back to null after removal.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.MapCinematics
{
    public class LightAnimationTrackBehaviour : MapCinematicTrackBehaviour<LightAnimationBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<LightAnimationBehaviour> clip, LightAnimationBehaviour behaviour)
        {
            if (behaviour.lightInstance == null)
            {
                // The null check means at most one light is spawned while a handle is held.
                behaviour.lightInstance = cinematicData.cinematicInstance.SpawnLight(behaviour.light);
                behaviour.lightInstance.transform.position = behaviour.startPosition.CalculatePosition(behaviour, Vector3.zero);
                // The spawned light's own intensity becomes the base that the intensity curve
                // scales each frame.
                behaviour.initialIntensity = behaviour.lightInstance.intensity;
            }
        }

        protected override void OnClipUpdate(ScriptPlayable<LightAnimationBehaviour> clip, LightAnimationBehaviour behaviour)
        {
            if (behaviour.lightInstance != null)
            {
                // Progress through the clip, e.g. 1.5 s into a 3 s clip gives 0.5. The easing
                // curve shapes only the position; the intensity curve samples this raw value.
                float rescaledT = (float)(clip.GetTime() / clip.GetDuration());
                Vector3 startPos = behaviour.startPosition.CalculatePosition(behaviour, Vector3.zero);
                Vector3 endPos = behaviour.endPosition.CalculatePosition(behaviour, Vector3.zero);
                behaviour.lightInstance.transform.position = Vector3.Lerp(startPos, endPos, behaviour.easing.Evaluate(rescaledT));
                // Example: a base intensity of 2 and a curve value of 0.25 gives 0.5.
                behaviour.lightInstance.intensity = behaviour.initialIntensity * behaviour.intensity.Evaluate(rescaledT);
            }
        }

        protected override void OnClipFinished(ScriptPlayable<LightAnimationBehaviour> clip, LightAnimationBehaviour behaviour)
        {
            if (behaviour.lightInstance != null)
            {
                cinematicData.cinematicInstance.RemoveLight(behaviour.lightInstance);
                behaviour.lightInstance = null;
            }
        }

        protected override void OnClipReset(ScriptPlayable<LightAnimationBehaviour> clip, LightAnimationBehaviour behaviour)
        {
            if (behaviour.lightInstance != null)
            {
                cinematicData.cinematicInstance.RemoveLight(behaviour.lightInstance);
                behaviour.lightInstance = null;
            }
        }
    }
}
