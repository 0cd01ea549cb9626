using UnityEngine;
using UnityEngine.Timeline;
using UnityEngine.Playables;
using Peltetix.SRRW.UI;
using static Peltetix.SRRW.UI.WorldController;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.CombatAnimations
{
    /// <summary>
    /// A behaviour for playing particle systems.
    /// </summary>
    public class ParticleSystemAnimation : CombatAnimationClip<ParticleSystemAnimationBehaviour>
	{
	
    }
}
