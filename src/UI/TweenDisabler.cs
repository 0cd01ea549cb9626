/*
 * A component that only declares private fields for a DOTween animation, its visual manager and a
 * disabled flag.
 */
using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class TweenDisabler : MonoBehaviour
	{
		private DOTweenAnimation tweenAnimation;
		private DOTweenVisualManager tweenManager;
		private bool isDisabled = false;
	}
}
