/*
 * Timeline clip asset wrapping a SoundEffectBehaviour with no extra logic.
 */
using UnityEngine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    public class SoundEffect : MapCinematicClip<SoundEffectBehaviour>
    {}
}
