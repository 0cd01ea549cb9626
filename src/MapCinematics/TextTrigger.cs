/*
 * Timeline clip asset for map cinematics; its TextTriggerBehaviour carries no settings.
 */
using DG.Tweening;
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
