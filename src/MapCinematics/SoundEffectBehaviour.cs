/*
 * Settings for one audio clip played through the cinematics controller, plus the ID of the playing
 * sound so that it can be stopped.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    [Serializable]
    public class SoundEffectBehaviour : MapCinematicClipBehaviour
    {
        public AudioClip audioClip;
        [Range(0,1)]
        public float volume = 1;
        public bool loop;

        public string SoundEffectID { get; set; }

        public override void OnPlayableDestroy(Playable playable)
        {
            // Destroying the playable stops the recorded sound; with no ID, nothing is stopped.
            if (!string.IsNullOrEmpty(SoundEffectID))
            {
                cinematicData.cinematicsController.StopSoundEffect(SoundEffectID);
            }
        }
    }
}
