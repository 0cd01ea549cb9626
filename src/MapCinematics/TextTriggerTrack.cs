/*
 * Fires a text event on the cinematic instance when a TextTrigger clip starts. Updates and
 * finishing do nothing, so the clip's start time is the only part of it that has an effect here.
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
  [ TrackClipType( typeof(TextTrigger) ) ]
	[ TrackBindingType( typeof(MapCinematicData) ) ]
	[ TrackColor( 0f, 0.5f, 1f ) ]
  public class TextTriggerTrack : MapCinematicTrack<TextTriggerTrackBehaviour, TextTriggerBehaviour> { }

  public class TextTriggerTrackBehaviour : MapCinematicTrackBehaviour<TextTriggerBehaviour>
  {
    protected override void OnClipStarted(ScriptPlayable<TextTriggerBehaviour> clip, TextTriggerBehaviour behaviour)
    {
      cinematicData.cinematicInstance.TriggerText();
    }

    protected override void OnClipUpdate(ScriptPlayable<TextTriggerBehaviour> clip, TextTriggerBehaviour behaviour) {}

    /// <summary>
    /// An empty finish means the triggered text is not closed or undone by this track.
    /// </summary>
    protected override void OnClipFinished(ScriptPlayable<TextTriggerBehaviour> clip, TextTriggerBehaviour behaviour) {}
  }
}
