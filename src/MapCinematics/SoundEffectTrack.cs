/*
 * Plays one sound effect per SoundEffect clip through the cinematics controller. Starting a clip
 * plays its audio with the clip's volume and loop setting and stores the returned ID. Finishing
 * and resetting both stop the sound by that ID. Updates do nothing, so playback runs on its own
 * between start and stop.
 */
using System;
using DG.Tweening;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Peltetix.SRRW.MapCinematics
{
  [ TrackClipType( typeof(SoundEffect) ) ]
	[ TrackBindingType( typeof(MapCinematicData) ) ]
	[ TrackColor( 0.0f, 1f, 0.0f ) ]
  public class SoundEffectTrack : MapCinematicTrack<SoundEffectTrackBehaviour, SoundEffectBehaviour> { }

  public class SoundEffectTrackBehaviour : MapCinematicTrackBehaviour<SoundEffectBehaviour>
  {
    protected override void OnClipStarted(ScriptPlayable<SoundEffectBehaviour> clip, SoundEffectBehaviour behaviour)
    {
      // The ID is kept on the behaviour so that finish and reset stop this clip's sound.
      behaviour.SoundEffectID = cinematicData.cinematicsController.PlaySoundEffect( behaviour.audioClip, behaviour.volume, behaviour.loop );
    }

    protected override void OnClipUpdate(ScriptPlayable<SoundEffectBehaviour> clip, SoundEffectBehaviour behaviour) {}

    protected override void OnClipFinished(ScriptPlayable<SoundEffectBehaviour> clip, SoundEffectBehaviour behaviour)
    {
      cinematicData.cinematicsController.StopSoundEffect( behaviour.SoundEffectID );
    }

    protected override void OnClipReset(ScriptPlayable<SoundEffectBehaviour> clip, SoundEffectBehaviour behaviour)
    {
      cinematicData.cinematicsController.StopSoundEffect( behaviour.SoundEffectID );
    }
  }
}
