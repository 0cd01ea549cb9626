/*
 * Settings for one particle effect moved between two map positions during a clip, plus the live
 * instance that the track behaviour spawns.
 */
using System;
using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    [Serializable]
    public class ParticleEffectBehaviour : MapCinematicClipBehaviour
    {
        public ParticleSystem particleSystem;
        public float stopEmittingAfterTime;

        [Header("Movement")]
        public MapCinematicClipBehaviour.Position startPosition;
        public MapCinematicClipBehaviour.Position endPosition;
        public AnimationCurve easing = AnimationCurve.EaseInOut(0, 0, 1, 1);
        
        public ParticleSystem particleSystemInstance { get; set; }

        public override void OnPlayableDestroy(Playable playable)
        {
            // Handles an instance still live when the graph is destroyed; finish and reset set the
            // field to null after removing it.
            if (particleSystemInstance != null)
            {
                cinematicData.cinematicInstance.RemoveParticleEffect(particleSystemInstance, stopEmittingAfterTime);
            }
        }
    }
}
