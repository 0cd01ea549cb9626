/*
 * Per-clip flags for an intro trigger, set in the Timeline inspector and read when the clip
 * starts.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.Events;

namespace Peltetix.SRRW.MapCinematics
{
    [System.Serializable]
    public class IntroTriggerBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour
    {
        public bool showPlayerActor;

        public bool revealPlayerZone;
    }
}
