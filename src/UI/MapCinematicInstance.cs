/*
 * Plays one timeline cinematic on an instance taken from the controller's pool. PlayCinematic
 * packs the participants into a new MapCinematicData, binds it to every track output, plays the
 * PlayableDirector, and waits as a coroutine until the director is no longer active. StopCinematic
 * then ends forced animations, clears the bindings and releases the instance to the pool. The
 * sprites, particle effects and lights spawned during playback are tracked in lists until their
 * matching Remove method is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Handles playback of a cinematic.
	/// </summary>
	public class MapCinematicInstance : MonoBehaviour, IPooledObject
	{
		[SerializeField] MapCinematicsController cinematicsController;

		[SerializeField] PlayableDirector playableDirector;

		MapCinematicData cinematicData;
		Action textTriggerCallback;
		/// <summary>
		/// Set after Play and cleared by TriggerEnd or StopCinematic. The coroutine's wait does not
		/// read it; it uses IsCinematicActive.
		/// </summary>
		bool isPlaying;

		List<Graphics.GenericSpriteActor> standaloneSprites = new List<Graphics.GenericSpriteActor>();
		List<ParticleSystem> particleEffectInstances = new List<ParticleSystem>();
		List<Light> lightInstances = new List<Light>();

		public bool IsPlaying { get { return isPlaying; } }
		public bool IsCinematicActive
		{
			// False once the director's object is inactive, once DisconnectCinematic has cleared
			// the asset, or once time reaches the duration.
			get { return playableDirector.gameObject.activeSelf && !(playableDirector.playableAsset == null) && playableDirector.time < playableDirector.duration; }
		}

		public void SetVisible(bool visible)
		{
			gameObject.SetActive(visible);
		}

		public Graphics.GenericSpriteActor SpawnStandaloneSprite()
		{
			// Sprites are borrowed from the controller's pool and go back to it through
			// RemoveStandaloneSprite.
			var result = cinematicsController.GenericSpriteActorPool.Obtain<Graphics.GenericSpriteActor>();
			standaloneSprites.Add(result);
			return result;
		}

		public void RemoveStandaloneSprite(Graphics.GenericSpriteActor sprite)
		{
			standaloneSprites.Remove(sprite);
			cinematicsController.GenericSpriteActorPool.Release(sprite);
		}

		public ParticleSystem SpawnParticleEffect(ParticleSystem prefab)
		{
			// Particle effects are new instances parented under the controller's container, not
			// pooled objects.
			var result = Instantiate(prefab.gameObject, cinematicsController.ParticleEffectContainer).GetComponent<ParticleSystem>();
			particleEffectInstances.Add(result);
			return result;
		}

		public void RemoveParticleEffect(ParticleSystem instance, float stopEmittingAfterTime)
		{
			particleEffectInstances.Remove(instance);
			// The coroutine runs on the controller, so the delayed cleanup keeps going even if
			// this instance is disabled.
			cinematicsController.StartCoroutine(DelayedRemoveParticleEffect(instance, stopEmittingAfterTime));
		}

		IEnumerator DelayedRemoveParticleEffect(ParticleSystem instance, float stopEmittingAfterTime)
		{
			// The method waits the given delay, stops emitting so the live particles can finish,
			// waits until none are alive including in child systems, and then destroys the object.
			yield return Tools.GetPooledWaitForSeconds(stopEmittingAfterTime);
			instance.Stop(true, ParticleSystemStopBehavior.StopEmitting);
			yield return new WaitWhile(() => instance.IsAlive(true));
			Tools.SafeDestroy(instance.gameObject);
		}

		public Light SpawnLight(Light prefab)
		{
			var result = Instantiate(prefab.gameObject, cinematicsController.LightContainer).GetComponent<Light>();
			lightInstances.Add(result);
			return result;
		}

		public void RemoveLight(Light instance)
		{
			lightInstances.Remove(instance);
			Tools.SafeDestroy(instance.gameObject);
		}

		public void TriggerText()
		{
			// If no callback was supplied to PlayCinematic, this does nothing.
			textTriggerCallback?.Invoke();
		}

		public void TriggerEnd()
		{
			isPlaying = false;
		}

		public IEnumerator PlayCinematic(TimelineAsset cinematicAsset,
			Graphics.TaskMapActor sourceTaskActor, Graphics.TaskMapActor targetTaskActor,
			Graphics.SquadMapActor targetEnemySquadActor, List<Graphics.TaskMapActor> targetAllTasks,
			List<Graphics.TaskMapActor> taskActorList, Graphics.SquadMapActor adversaryActor,
			Graphics.MapTaskPoint mainHierarchyRank, Graphics.MapTaskPoint otherHierarchyRank, Action textTriggerCallback)
		{
			// A fresh data object is made for each playback and replaces the previous one.
			cinematicData = ScriptableObject.CreateInstance<MapCinematicData>();
			cinematicData.cinematicsController = cinematicsController;
			cinematicData.cinematicInstance = this;
			cinematicData.sourceTaskActor = sourceTaskActor;
			cinematicData.targetTaskActor = targetTaskActor;
			cinematicData.targetEnemySquadActor = targetEnemySquadActor;
			cinematicData.targetAllTasks = targetAllTasks;
			cinematicData.taskActorList = taskActorList;
			cinematicData.adversaryActor = adversaryActor;
			cinematicData.mainHierarchyRank = mainHierarchyRank;
			cinematicData.otherHierarchyRank = otherHierarchyRank;
			this.textTriggerCallback = textTriggerCallback;

			// Binding happens before Play, so every track has its data object from the first
			// frame.
			ConnectCinematic(playableDirector, cinematicAsset, cinematicData);

			playableDirector.Play();
			isPlaying = true;
			// The wait ends when the timeline reaches its duration, the director's object is
			// deactivated, or the asset is cleared.
			yield return new WaitWhile(() => IsCinematicActive);

			StopCinematic();
		}

		public void StopCinematic()
		{
			isPlaying = false;

			// Each actor is null-checked separately, so any participant can be left out of a
			// cinematic.
			if (cinematicsController.PlayerActor != null) { cinematicsController.PlayerActor.EndForcedAnimation(); }

			if (cinematicData != null)
			{
				if (cinematicData.sourceTaskActor != null) { cinematicData.sourceTaskActor.EndForcedAnimation(); }
				if (cinematicData.targetTaskActor != null) { cinematicData.targetTaskActor.EndForcedAnimation(); }
				if (cinematicData.targetEnemySquadActor != null) { cinematicData.targetEnemySquadActor.EndForcedAnimation(); }

				if (cinematicData.targetAllTasks != null)
				{
					foreach (var item in cinematicData.targetAllTasks)
					{
						item.EndForcedAnimation();
					}
				}
				// Clearing the data object means a repeated call skips this actor cleanup.
				cinematicData = null;
			}

			// The director is stopped and unbound before the instance goes back to the pool, so a
			// reused instance starts with no asset.
			playableDirector.Stop();
			DisconnectCinematic(playableDirector);
			cinematicsController.CinematicInstances.Release(this);
		}

		public void ConnectCinematic(PlayableDirector playableDirector, TimelineAsset cinematicAsset, MapCinematicData cinematicData)
		{
			// Bindings from any earlier asset are cleared first. If any argument is null, the
			// method returns and the director is left with no asset.
			DisconnectCinematic(playableDirector);

			if (playableDirector == null || cinematicAsset == null || cinematicData == null)
			{
				return;
			}

			// set the director's asset to the supplied cinematic
			playableDirector.playableAsset = cinematicAsset;

			// iterate through the asset's output tracks and link up the objects
			int outputTracks = cinematicAsset.outputTrackCount;
			for (int i = 0; i < outputTracks; i++)
			{
				foreach (var output in cinematicAsset.GetOutputTrack(i).outputs)
				{
					// Every output's source object is bound to the same data object, so each track
					// reads its actors from it.
					playableDirector.SetGenericBinding(output.sourceObject, cinematicData);
				}
			}
		}

		public void DisconnectCinematic(PlayableDirector playableDirector)
		{
			if (playableDirector == null)
			{
				return;
			}

			// A director asset that is not a TimelineAsset casts to null, and then nothing is
			// cleared.
			var cinematicAsset = playableDirector.playableAsset as TimelineAsset;
			if (cinematicAsset != null)
			{
				// disconnect all bindings connected to outputs in this asset

				int outputTracks = cinematicAsset.outputTrackCount;
				for (int i = 0; i < outputTracks; i++)
				{
					foreach (var output in cinematicAsset.GetOutputTrack(i).outputs)
					{
						playableDirector.ClearGenericBinding(output.sourceObject);
					}
				}

				// Clearing the asset is what makes IsCinematicActive report false.
				playableDirector.playableAsset = null;
			}
		}

		private void OnDisable()
		{
			// Disabling the instance, for example through SetVisible(false), stops an active
			// cinematic so it still cleans up and returns to the pool.
			if (IsCinematicActive)
			{
				StopCinematic();
			}
		}
	}
}
