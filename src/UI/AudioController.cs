/*
 * Plays one-shot and looping clips through a pool of AudioSources. Each playing source is tracked
 * under a GUID string that callers use to query or stop it. ObtainAudioSource takes a pooled
 * source or creates one, configures it and routes it to a mixer group. ReleaseAudioSource stops
 * the source, drops its id and returns it to the pool, which happens after the clip length, after
 * a fade or on Stop. Separately, a single dialogue source plays typed-text blips, the video source
 * can be faded, and exposed master mixer volumes are read and written in decibels.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;


namespace Peltetix.SRRW.UI
{
   public class AudioController : GameMonoBehaviour
   {
      public const float MAX_VOLUME_DB = 0.0f;
      public const float MIN_VOLUME_DB = -80.0f;

      public enum MixerGroup
      {
         UI,
         UIDucking,
         CombatActions,
         EventDialogue
      }

      [Header( "Mixers" )]
      [SerializeField]
      private AudioMixer masterMixer = null;

      [Header( "Mixer Groups" )]
      [SerializeField]
      private AudioMixerGroup uiMixerGroup = null;
      [SerializeField]
      private AudioMixerGroup uiDuckingMixerGroup = null;
      [SerializeField]
      private AudioMixerGroup combatActionMixerGroup = null;
      [SerializeField]
      private AudioMixerGroup eventDialogueMixerGroup = null;

      [Header( "Audio Sources" )]
      [SerializeField]
      private GameObject audioSourcePrefab = null;
      [SerializeField]
      private AudioSource combatDefaultAudioSourceTemplate = null;
      [SerializeField]
      private AudioSource videoAudioSource = null;
      [SerializeField]
      private AudioSource dialogueAudioSource = null;

      [Header( "Text Dialogue Audio Clips" )]
      [SerializeField]
      private AudioClip textDialogueLowClip = null;
      [SerializeField]
      private AudioClip textDialogueMediumClip = null;
      [SerializeField]
      private AudioClip textDialogueHighClip = null;

      [Header( "Special Audio Clips" )]
      [SerializeField]
      private AudioClip defaultButtonSelectedClip = null;
      [SerializeField]
      private AudioClip defaultButtonHoldToSelectClip = null;
      [SerializeField]
      private AudioClip defaultButtonHighlightedClip = null;
      [SerializeField]
      private AudioClip defaultBackOrCancelClip = null;

      [SerializeField]
      private float voiceTypePitchIncrement = 0.1f;
      [SerializeField]
      private float lowRandomPitchLimit = 0.8f;
      [SerializeField]
      private float highRandomPitchLimit = 1.2f;

      /// <summary>
      /// Idle sources ready for reuse. A source moves between this list and playingAudioSources and
      /// is never in both.
      /// </summary>
      private List<AudioSource> audioSourcePool = new List<AudioSource>();
      /// <summary>
      /// Playing sources keyed by id. Ids are fresh GUIDs, so a stale id from an earlier use of a
      /// pooled source matches nothing.
      /// </summary>
      private Dictionary<string, AudioSource> playingAudioSources = new Dictionary<string, AudioSource>();

      public AudioSource CombatDefaultAudioSourceTemplate
      {
         get
         {
            return this.combatDefaultAudioSourceTemplate;
         }
      }

      public AudioSource VideoAudioSource
      {
         get
         {
            return this.videoAudioSource;
         }
      }

      public AudioClip DefaultButtonSelectedClip
      {
         get
         {
            return this.defaultButtonSelectedClip;
         }
      }

      public AudioClip DefaultButtonHoldToSelectClip
      {
         get
         {
            return this.defaultButtonHoldToSelectClip;
         }
      }

      public AudioClip DefaultButtonHighlightedClip
      {
         get
         {
            return this.defaultButtonHighlightedClip;
         }
      }

      public AudioClip DefaultBackOrCancelClip
      {
         get
         {
            return this.defaultBackOrCancelClip;
         }
      }

      private IEnumerator Start()
      {
         // Waits one frame, then applies the saved profile volumes and routes the dialogue source
         // to the UI group.
         yield return null;
         this.SetMasterAudioLevel( PlayerProfile.GetAudioMasterVolume() );
         this.SetMasterMusicLevel( PlayerProfile.GetMusicMasterVolume() );
         this.SetMasterSFXLevel( PlayerProfile.GetSfxMasterVolume() );
         this.SetAudioSourceMixerGroup( this.dialogueAudioSource, AudioController.MixerGroup.UI );
      }

      public string Play( AudioClip audioClip, AudioController.MixerGroup mixerType )
      {
         return this.Play( audioClip, 1.0f, false, mixerType );
      }

      /// <summary>
      /// Returns the id needed to stop or query the sound, or null for a null clip. A non-looping
      /// sound releases itself after the clip's length. A looping one keeps its source until Stop
      /// is called with its id.
      /// </summary>
      public string Play( AudioClip audioClip, float volume = 1.0f, bool loop = false, AudioController.MixerGroup mixerGroup = AudioController.MixerGroup.UI )
      {
         if (audioClip == null)
         {
            return null;
         }

         string id = this.ObtainAudioSource( audioClip, volume, loop, mixerGroup );

         if (!loop)
         {
            this.StartCoroutine( this.ReleaseAfterSeconds( id, audioClip.length ) );
         }

         return id;
      }

      public void PlayTextDialogue( int voicePitchBase )
      {
         // A blip that is already sounding is not cut off or restarted, so calls arriving faster
         // than the clip are dropped.
         if (this.dialogueAudioSource.isPlaying)
            return;

         float voicePitchIncrement = 0.0f;
         AudioClip audioClip = null;

         // Bases below -2 use the low clip and bases above 2 use the high clip, with the amount
         // beyond ±2 counted as pitch steps; the middle band uses half steps. With a step of 0.1,
         // a base of -5 gives -0.3, a base of 4 gives 0.2 and a base of 1 gives 0.05.
         if (voicePitchBase < -2)
         {
            audioClip = this.textDialogueLowClip;
            voicePitchIncrement = (voicePitchBase + 2) * this.voiceTypePitchIncrement;

            // The downward offset is held just above -1.
            if (voicePitchIncrement <= -1.0f)
            {
               voicePitchIncrement = -0.99f;
            }
         }

         else if (voicePitchBase > 2)
         {
            audioClip = this.textDialogueHighClip;
            voicePitchIncrement = (voicePitchBase - 2) * this.voiceTypePitchIncrement;
         }

         else
         {
            audioClip = this.textDialogueMediumClip;
            voicePitchIncrement = voicePitchBase * this.voiceTypePitchIncrement * 0.5f;
         }

         this.dialogueAudioSource.clip = audioClip;
         this.dialogueAudioSource.loop = false;
         // The final pitch is a random value between the two limits plus the offset, so repeated
         // blips vary.
         this.dialogueAudioSource.pitch = UnityEngine.Random.Range( this.lowRandomPitchLimit, this.highRandomPitchLimit ) + voicePitchIncrement;
         this.dialogueAudioSource.volume = 1.0f;
         this.dialogueAudioSource.Play();
      }

      /// <summary>
      /// An empty id does nothing. A positive fadeTime fades the volume to zero before releasing;
      /// otherwise the source is released at once.
      /// </summary>
      public void Stop( string id, float fadeTime = 0.0f )
      {
         if (string.IsNullOrEmpty( id ))
         {
            return;
         }

         if (fadeTime > 0.0f)
         {
            this.StartCoroutine( this.FadeOutAndStop( id, fadeTime ) );
         }

         else
         {
            this.ReleaseAudioSource( id );
         }
      }

      public void StopVideoAudio( float fadeTime = 0.0f )
      {
         // Existing tweens on the source are killed first, so an earlier fade cannot finish later
         // and stop the source again. Stopping happens in this fade's completion callback.
         this.videoAudioSource.DOKill();
         this.videoAudioSource.DOFade( 0.0f, fadeTime ).SetEase( Ease.OutExpo ).OnComplete( () =>
         {
            this.videoAudioSource.Stop();
         } );
      }

      public bool IsPlaying( string id )
      {
         // True only for a known id whose source is still sounding.
         return !string.IsNullOrEmpty( id ) && this.playingAudioSources.ContainsKey( id ) && this.playingAudioSources[id].isPlaying;
      }

      public bool IsAudioClipPlaying( AudioClip clip )
      {
         // Matches by clip reference across every tracked source, without checking whether each
         // one is still sounding.
         if (clip != null)
         {
            var audioSourceEnumerator = this.playingAudioSources.Values.GetEnumerator();

            while (audioSourceEnumerator.MoveNext())
            {
               if (audioSourceEnumerator.Current.clip == clip)
               {
                  return true;
               }
            }
         }

         return false;
      }

      public void SetMasterAudioLevel( float decibels )
      {
         this.masterMixer.SetFloat( "MasterVolume", decibels );
      }

      public void SetMasterMusicLevel( float decibels )
      {
         this.masterMixer.SetFloat( "MasterMusicVolume", decibels );
      }

      /// <summary>
      /// The SFX level drives four exposed parameters with the same value, while GetMasterSFXLevel
      /// reads back only MasterSfxVolume.
      /// </summary>
      public void SetMasterSFXLevel( float decibels )
      {
         this.masterMixer.SetFloat( "MasterSfxVolume", decibels );
         this.masterMixer.SetFloat( "MasterSfxDuckingVolume", decibels );
         this.masterMixer.SetFloat( "MasterEventDialogueVolume", decibels );
         this.masterMixer.SetFloat( "MasterVideoVolume", decibels );
      }

      public float GetMasterAudioLevel()
      {
         float decibels;
         this.masterMixer.GetFloat( "MasterVolume", out decibels );
         return decibels;
      }

      public float GetMasterMusicLevel()
      {
         float decibels;
         this.masterMixer.GetFloat( "MasterMusicVolume", out decibels );
         return decibels;
      }

      public float GetMasterSFXLevel()
      {
         float decibels;
         this.masterMixer.GetFloat( "MasterSfxVolume", out decibels );
         return decibels;
      }

      private IEnumerator FadeOutAndStop( string id, float seconds )
      {
         if (string.IsNullOrEmpty( id ) || !this.playingAudioSources.ContainsKey( id ))
         {
            yield break;
         }

         AudioSource audioSource = this.playingAudioSources[id];
         // The fade leaves the source's volume at zero. ObtainAudioSource sets the volume again on
         // reuse, so pooled sources do not stay silent.
         yield return audioSource.DOFade( 0.0f, seconds ).SetEase( Ease.OutExpo ).WaitForCompletion();
         this.ReleaseAudioSource( id );
      }

      private IEnumerator ReleaseAfterSeconds( string id, float seconds )
      {
         if (string.IsNullOrEmpty( id ))
         {
            yield break;
         }

         // Stop does not cancel this timer. If the id was already released, the later release
         // finds nothing and does nothing.
         yield return Tools.GetPooledWaitForSeconds( seconds );
         this.ReleaseAudioSource( id );
      }

      private string ObtainAudioSource( AudioClip audioClip, float volume, bool loop, AudioController.MixerGroup mixerGroup )
      {
         AudioSource audioSource = null;

         // Sources are reused from the front of the pool. Only when the pool is empty is a new one
         // made from audioSourcePrefab through Tools.AddChild.
         if (this.audioSourcePool.Count > 0)
         {
            audioSource = this.audioSourcePool[0];
            this.audioSourcePool.RemoveAt( 0 );
         }

         else
         {
            audioSource = Tools.AddChild<AudioSource>( this.gameObject, this.audioSourcePrefab );
         }

         string id = System.Guid.NewGuid().ToString();
         this.playingAudioSources[id] = audioSource;
         audioSource.clip = audioClip;
         audioSource.volume = volume;
         audioSource.loop = loop;
         this.SetAudioSourceMixerGroup( audioSource, mixerGroup );
         audioSource.Play();

         return id;
      }

      private void SetAudioSourceMixerGroup( AudioSource audioSource, AudioController.MixerGroup mixerGroup )
      {
         // Any value without its own case falls back to the UI group.
         switch (mixerGroup)
         {
            case AudioController.MixerGroup.UI:
               audioSource.outputAudioMixerGroup = this.uiMixerGroup;
               break;

            case AudioController.MixerGroup.UIDucking:
               audioSource.outputAudioMixerGroup = this.uiDuckingMixerGroup;
               break;

            case AudioController.MixerGroup.CombatActions:
               audioSource.outputAudioMixerGroup = this.combatActionMixerGroup;
               break;

            case AudioController.MixerGroup.EventDialogue:
               audioSource.outputAudioMixerGroup = this.eventDialogueMixerGroup;
               break;

            default:
               audioSource.outputAudioMixerGroup = this.uiMixerGroup;
               break;
         }
      }

      private void ReleaseAudioSource( string id )
      {
         // Unknown ids are ignored, which makes repeated releases from timers, fades and Stop
         // harmless.
         if (this.playingAudioSources.ContainsKey( id ))
         {
            AudioSource audioSource = this.playingAudioSources[id];
            audioSource.Stop();
            audioSource.clip = null;
            this.playingAudioSources.Remove( id );
            this.audioSourcePool.Add( audioSource );
         }
      }
   }
}
