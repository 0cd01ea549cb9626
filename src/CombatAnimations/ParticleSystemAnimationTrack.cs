/*
 * Timeline track that accepts ParticleSystemAnimation clips, binds to PowerAnimationData and
 * drives them through ParticleSystemAnimationTrackBehaviour.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    [TrackClipType(typeof(ParticleSystemAnimation))]
    [TrackBindingType(typeof(UI.WorldController.PowerAnimationData))]
    [TrackColor(0.88f, 0.18f, 0.73f)]
    public class ParticleSystemAnimationTrack : CombatAnimationTrack<ParticleSystemAnimationTrackBehaviour, ParticleSystemAnimationBehaviour>
    {
    }
}
