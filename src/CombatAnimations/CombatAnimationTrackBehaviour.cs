/*
 * Track mixer that turns Timeline input weights into start, update, finish and reset callbacks for
 * each clip. Every frame it takes the bound PowerAnimationData and hands it to each clip
 * behaviour. It then compares the graph's root time with the times stored on that behaviour to
 * tell playing forward past a clip from scrubbing back before it.
 */
using UnityEngine.Playables;

namespace Peltetix.SRRW.CombatAnimations
{
  public abstract class CombatAnimationTrackBehaviour<T> : PlayableBehaviour where T : CombatAnimationClipBehaviour, new()
  {
    protected UI.WorldController.PowerAnimationData powerAnimation;

    protected abstract void OnClipStarted(ScriptPlayable<T> clip, T behaviour);
    protected abstract void OnClipFinished(ScriptPlayable<T> clip, T behaviour);
    protected abstract void OnClipUpdate(ScriptPlayable<T> clip, T behaviour);

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
      powerAnimation = playerData as UI.WorldController.PowerAnimationData;

      // Without a binding nothing runs and no clip state changes.
      if( powerAnimation == null )
      {
        return;
      }

      int inputCount = playable.GetInputCount();

      for( int i = 0; i < inputCount; ++i )
      {
        ScriptPlayable<T> input = (ScriptPlayable<T>)playable.GetInput( i );
        T behaviour = input.GetBehaviour();
        behaviour.powerAnimation = powerAnimation;

        // Root playable time is timeline time, not clip-local, so it can be compared from frame to
        // frame.
        double time = playable.GetGraph().GetRootPlayable( 0 ).GetTime();

        if( playable.GetInputWeight( i ) > 0f )
        {
          if( !behaviour.started )
          {
            behaviour.started = true;
            OnClipStarted( input, behaviour );
          }

          behaviour.finished = false;

          behaviour.lastUpdateTime = time;
          OnClipUpdate( input, behaviour );
        }
        else if( behaviour.started )
        {
          // For a clip spanning 1–2 s: a frame at 2.1 after 1.95 finishes it. Scrubbing later to
          // 0.5 gives 0.5 < 1.95 and resets it. Stepping back from 2.5 to 2.3 leaves it finished.
          bool movingForward = time > behaviour.lastFrameTime;

          if( behaviour.finished )
          {
            bool movingBackwards = time < behaviour.lastUpdateTime;

            if( !movingForward && movingBackwards )
            {
              behaviour.started = false;
              behaviour.finished = false;

              OnClipReset( input, behaviour );
            }
          }
          else if( movingForward )
          {
            behaviour.finished = true;
            OnClipFinished( input, behaviour );
          }
          else
          {
            behaviour.started = false;

            OnClipReset( input, behaviour );
          }
        }

        // Stored for each input on every processed frame, including frames where its clip is
        // inactive.
        behaviour.lastFrameTime = time;
      }
    }

    protected virtual void OnClipReset(ScriptPlayable<T> clip, T behaviour) {}
  }
}
