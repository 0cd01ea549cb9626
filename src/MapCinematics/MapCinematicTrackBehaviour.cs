using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Engine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    /// <summary>
    /// Mixer that turns Timeline input weights into start, update, finish and reset callbacks for
    /// each clip.
    /// </summary>
    public abstract class MapCinematicTrackBehaviour<T> : PlayableBehaviour where T : MapCinematicClipBehaviour, new()
    {
        /// <summary>
        /// Refreshed from the track binding on every ProcessFrame before any callback runs.
        /// </summary>
        protected MapCinematicData cinematicData;

        protected abstract void OnClipStarted(ScriptPlayable<T> clip, T behaviour);

        protected abstract void OnClipFinished(ScriptPlayable<T> clip, T behaviour);

        protected abstract void OnClipUpdate(ScriptPlayable<T> clip, T behaviour);

        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            // A track with no bound MapCinematicData processes nothing.
            cinematicData = playerData as MapCinematicData;
            if (cinematicData == null)
            {
                return;
            }
            // Root time rather than clip time is compared, so every clip's flags share one clock.
            double rootPlayableTime = playable.GetGraph().GetRootPlayable(0).GetTime();
            double rootPlayableDuration = playable.GetGraph().GetRootPlayable(0).GetDuration();

            int inputCount = playable.GetInputCount();
            for (int i = 0; i < inputCount; i++)
            {
                // Inputs are the ScriptPlayable<T> instances built by
                // MapCinematicClip<T>.CreatePlayable.
                ScriptPlayable<T> inputPlayable = (ScriptPlayable<T>)playable.GetInput(i);
                T input = inputPlayable.GetBehaviour();
                // Set before callbacks and before OnPlayableDestroy, which read it from the clip
                // behaviour.
                input.cinematicData = cinematicData;

                // This if statement is checking for when clip is "active" (still playing and still has a positive weight)
                // The "rootPlayableTime < rootPlayableDuration" check prevents a track from restarting after it's completed all its clips
                if (playable.GetInputWeight(i) > 0 && rootPlayableTime < rootPlayableDuration)
                {
                    if (!input.started)
                    {
                        // If the clip is starting but hasn't been flagged, then set all relevant flags and call OnClipStarted()
                        input.started = true;
                        OnClipStarted(inputPlayable, input);
                    }

                    // Unset the finished flag and keep calling OnClipUpdate() until the clip has a zero weight
                    input.finished = false;
                    // Records the last time the clip had weight. The reset check compares against
                    // this.
                    input.lastUpdateTime = rootPlayableTime;
                    OnClipUpdate(inputPlayable, input);
                }
                // After a clip has started and it no longer has a positive weight, this else if statement is checking for... 
                else if (input.started)
                {
                    // ...a frame that's after the clip has completed
                    bool frameIsAfterClip = rootPlayableTime > input.lastFrameTime;
                    // If the last frame was also "after clip" then we can skip this bit
                    if (!input.finished)
                    {
                        // ... or, the clip ended in this last frame
                        if (frameIsAfterClip)
                        {
                            // The clip has now finished, so set its flag and call OnClipFinished()
                            input.finished = true;
                            // A finish only happens when root time moved forward since the last
                            // frame, so scrubbing backwards never finishes a clip.
                            OnClipFinished(inputPlayable, input);
                        }
                    }
                }
                // Written for every input each frame, whatever branch ran.
                input.lastFrameTime = rootPlayableTime;
            }

            // We iterate backwards here because we need to check for any clip behaviours that have started and then ended without ever having a positive weight
            // Regular clips during the playable update are fine, we set the start and end flags for them there. But for those weird clip behaviours we need to iterate backwards.
            for (int i = playable.GetInputCount() - 1; i >= 0; i--)
            {
                ScriptPlayable<T> inputPlayable = (ScriptPlayable<T>)playable.GetInput(i);
                T input = inputPlayable.GetBehaviour();
                input.cinematicData = cinematicData;

                // This weird clause is for clips that were in a started state but were never in a positive weight. This happens when you press stop while the director is running.
                if (playable.GetInputWeight(i) <= 0 && input.started)
                {
                    // If the clip doesn't have its finished or ended flag while still having a started flag
                    bool frameIsAfterClip = rootPlayableTime > input.lastFrameTime;
                    if (input.finished)
                    {
                        // True only after the root time has moved back before the clip's last
                        // weighted frame.
                        bool playableIsStillBeforeLastUpdate = (rootPlayableTime < input.lastUpdateTime);
                        // The clip behaviour fully completed. in other words, it had a positive weight on a frame before a lastUpdate, rolled the dice, and then got turned off
                        if (!frameIsAfterClip && playableIsStillBeforeLastUpdate)
                        {
                            // We reset the flags and call the reset method that is implementable by the subclass
                            input.started = false;
                            input.finished = false;
                            // Flags are cleared first, so the next positive weight calls
                            // OnClipStarted again.
                            OnClipReset(inputPlayable, input);
                        }
                    }
                    else
                    {
                        // Otherwise, the clip was never updated, so the reset method should still be called, so it's potential custom logic still runs
                        if (!frameIsAfterClip)
                        {
                            input.started = false;
                            // A started but unfinished clip is reset, so whatever it spawned is
                            // torn down.
                            OnClipReset(inputPlayable, input);
                        }
                    }
                }
                input.lastFrameTime = rootPlayableTime;
            }
        }

        /// <summary>
        /// Does nothing by default. Overrides remove whatever OnClipStarted created.
        /// </summary>
        protected virtual void OnClipReset(ScriptPlayable<T> clip, T behaviour)
        {

        }
    }
}
