/*
 * Base clip behaviour; CombatAnimationTrackBehaviour writes and reads its binding,
 * started/finished flags and last times to detect clip entry, exit and rewind.
 */
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
  public abstract class CombatAnimationClipBehaviour : PlayableBehaviour
  {
    public UI.WorldController.PowerAnimationData powerAnimation { get; set; }
    public bool started { get; set; }
    public bool finished { get; set; }
    public double lastUpdateTime { get; set; }
    public double lastFrameTime { get; set; }
  }
}
