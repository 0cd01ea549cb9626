using DG.Tweening;
using Doozy.Engine.UI;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
  public class TextTrigger : MapCinematicClip<TextTriggerBehaviour>
  {
  }
}
