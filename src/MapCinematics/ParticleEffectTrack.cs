/*
 * Timeline track that binds to MapCinematicData and accepts ParticleEffect clips, run by
 * ParticleEffectTrackBehaviour.
 */
using UnityEngine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    [TrackBindingType(typeof(MapCinematicData))]
    [TrackClipType(typeof(ParticleEffect))]
    [TrackColor(1, 0.5f, 0)]
    public class ParticleEffectTrack : MapCinematicTrack<ParticleEffectTrackBehaviour,ParticleEffectBehaviour>
    {
    }
}
