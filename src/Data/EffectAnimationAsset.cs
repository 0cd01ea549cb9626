using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.Data
{
	/// <summary>
	/// Effect animation.
	/// Can be a timeline and a combination of front and back sprite animations.
	/// </summary>
    [CreateAssetMenu(fileName = "EffectAnimation", menuName = "SR/Effect Animation Asset", order = 0)]
	public class EffectAnimationAsset : ScriptableObject
	{
		public SpriteAnimationAsset frontSpriteAnimation;
		public SpriteAnimationAsset backSpriteAnimation;
		public TimelineAsset timelineAnimation;
		/// <summary>
		/// Any of the three animation references may be left unassigned, because this asset never
		/// checks them.
		/// </summary>
		public bool isHit;
		public CombatController.PowerTriggerHitType hitType;
	}
}
