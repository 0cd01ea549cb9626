/*
 * A point cell whose image can be put into a repeating tween toward red to preview its removal, or
 * have that tween killed and its color reset to white.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class CamaraderiePointsPanelCell : AnimatingPanel
	{
		[SerializeField]
		private Image image;

		public void SetPreviewRemovalMode(bool doEnable)
		{
			if (doEnable)
			{
				image.DOColor(Color.red, 0.5f).SetLoops(-1, LoopType.Restart);
			}
			else
			{
				DOTween.Kill(image);
				image.color = Color.white;
			}
		}
	}
}
