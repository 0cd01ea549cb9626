/*
 * Timeline clip asset wrapping a ParticleEffectBehaviour with no extra logic.
 */
using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.MapCinematics
{
    public class ParticleEffect : MapCinematicClip<ParticleEffectBehaviour>
    {}
}
