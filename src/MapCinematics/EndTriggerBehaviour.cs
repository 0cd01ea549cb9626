/*
 * Empty clip settings; an end trigger acts only on its start.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.Events;

namespace Peltetix.SRRW.MapCinematics
{
    [System.Serializable]
    public class EndTriggerBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour
    {
    }
}
