/*
 * Spawns a particle effect when a clip starts, moves it along an eased path between two Positions
 * on each active frame, and removes it when the clip finishes or is reset. particleSystemInstance
 * is the shared handle: it is set once on spawn and set to null after removal, so each clip has at
 * most one live effect.
 */
using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    public class ParticleEffectTrackBehaviour : MapCinematicTrackBehaviour<ParticleEffectBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<ParticleEffectBehaviour> clip, ParticleEffectBehaviour behaviour)
        {
            if (behaviour.particleSystemInstance == null)
            {
                behaviour.particleSystemInstance = cinematicData.cinematicInstance.SpawnParticleEffect(behaviour.particleSystem);
                // Positions use Vector3.zero as origin, so an anchor that cannot be found falls
                // back to the raw offset from world zero.
                behaviour.particleSystemInstance.transform.position = behaviour.startPosition.CalculatePosition(behaviour, Vector3.zero);
            }
        }

        protected override void OnClipUpdate(ScriptPlayable<ParticleEffectBehaviour> clip, ParticleEffectBehaviour behaviour)
        {
            if (behaviour.particleSystemInstance != null)
            {
                float easedValue = behaviour.easing.Evaluate((float)(clip.GetTime() / clip.GetDuration()));
                // Both ends are recalculated every frame, so moving anchors are followed.
                Vector3 startPos = behaviour.startPosition.CalculatePosition(behaviour, Vector3.zero);
                Vector3 endPos = behaviour.endPosition.CalculatePosition(behaviour, Vector3.zero);
                Vector3 finalPos = Vector3.Lerp(startPos, endPos, easedValue);
                behaviour.particleSystemInstance.transform.position = finalPos;
            }
        }

        protected override void OnClipFinished(ScriptPlayable<ParticleEffectBehaviour> clip, ParticleEffectBehaviour behaviour)
        {
            if (behaviour.particleSystemInstance != null)
            {
                cinematicData.cinematicInstance.RemoveParticleEffect(behaviour.particleSystemInstance, behaviour.stopEmittingAfterTime);
                behaviour.particleSystemInstance = null;
            }
        }

        protected override void OnClipReset(ScriptPlayable<ParticleEffectBehaviour> clip, ParticleEffectBehaviour behaviour)
        {
            if (behaviour.particleSystemInstance != null)
            {
                // Reset passes 0 where finish passes stopEmittingAfterTime.
                cinematicData.cinematicInstance.RemoveParticleEffect(behaviour.particleSystemInstance, 0);
                behaviour.particleSystemInstance = null;
            }
        }
    }
}
