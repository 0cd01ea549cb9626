/*
 * Empty clip behaviour; TextTriggerTrack acts only when the clip starts.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using UnityEngine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
  [System.Serializable]
  public class TextTriggerBehaviour : MapCinematicClipBehaviour
  {
  }
}
