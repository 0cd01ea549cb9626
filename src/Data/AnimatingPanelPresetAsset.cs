/*
 * Stores one reusable panel transition preset as a ScriptableObject asset: an interrupt mode, a
 * fade alpha, offset, rotation and scale targets, one duration shared by every channel, and a
 * separate DOTween ease for each channel.
 */
using Peltetix.SRRW.UI;
using UnityEngine;
using DG.Tweening;

namespace Peltetix.SRRW.Data
{
  [CreateAssetMenu(fileName = "AnimatingPanelPreset", menuName = "SR/UI/AnimatingPanelPreset", order = 1000)]
  public class AnimatingPanelPresetAsset : ScriptableObject
  {
    public AnimatingPanel.TransitionInterruptMode transitionInterruptMode;

    [Space(10)]
    public float fadeAlpha;

    [Space(10)]
    public Vector3 localOffset;
    [Space(10)]
    public Vector3 localRotation;
    public float animationTime = 0.3f;
    public Ease fadeEase = Ease.OutQuad;
    public Ease translationEase = Ease.OutQuad;

    [Space(10)]
    public Vector3 localScale = Vector3.one;
    public Ease scaleEase = Ease.OutQuad;
    public Ease rotationEase = Ease.OutQuad;
  }
}
