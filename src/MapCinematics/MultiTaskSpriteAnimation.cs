/*
 * Timeline clip asset wrapping a MultiTaskSpriteAnimationBehaviour with no extra logic.
 */
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.MapCinematics
{
    public class MultiTaskSpriteAnimation : MapCinematicClip<MultiTaskSpriteAnimationBehaviour>
    {}
}
