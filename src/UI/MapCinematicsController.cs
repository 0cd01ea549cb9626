/*
 * Starts map cinematics, each played by an instance obtained from a pool, and gives them the scene
 * objects they use: scaler, pools, containers, screen flash and sound. PlayMapCinematic loads a
 * timeline for an event option, resolves its target actors from the option's data and then starts
 * playback as a separate coroutine. The hierarchy and rebel base variants take an already loaded
 * timeline and fill only their own arguments. IsPlaying and IsCinematicActive ask every instance
 * obtained from the pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.Data;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    public class MapCinematicsController : GameMonoBehaviour
    {
        [SerializeField] GraphicsScaler mapScaler;
        [SerializeField] PlayerMapActor playerMapActor;
        [SerializeField] SpriteRenderer screenFlash;
        [SerializeField] ObjectPool cinematicInstances;
        [SerializeField] ObjectPool genericSpriteActorPool;
        [SerializeField] Transform particleEffectContainer;
        [SerializeField] Transform lightContainer;

        /// <summary>
        /// Makes the base class's MapController reachable from outside this class.
        /// </summary>
        public MapController MapController => base.MapController;

        public GraphicsScaler MapScaler => mapScaler;

        /// <summary>
        /// Reads the actor from MapController.CurrentMapActor rather than from the serialized
        /// playerMapActor field.
        /// </summary>
        public PlayerMapActor PlayerActor => MapController.CurrentMapActor;

        public ObjectPool CinematicInstances => cinematicInstances;

        public ObjectPool GenericSpriteActorPool => genericSpriteActorPool;

        public Transform ParticleEffectContainer => particleEffectContainer;

        public Transform LightContainer => lightContainer;

        public bool IsPlaying
        {
            get
            {
                // Copies the obtained instances into a new list and loops over that copy. Returns
                // true at the first instance that is playing, and false when none are obtained.
                List<MapCinematicInstance> instances = new List<MapCinematicInstance>(cinematicInstances.GetAllObtainedObjects<MapCinematicInstance>());
                foreach (MapCinematicInstance instance in instances)
                {
                    if (instance.IsPlaying)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsCinematicActive
        {
            get
            {
                // Works like IsPlaying, but checks each instance's IsCinematicActive flag.
                List<MapCinematicInstance> instances = new List<MapCinematicInstance>(cinematicInstances.GetAllObtainedObjects<MapCinematicInstance>());
                foreach (MapCinematicInstance instance in instances)
                {
                    if (instance.IsCinematicActive)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the id from AudioController.Play, routed to the UIDucking mixer group;
        /// StopSoundEffect takes that same id.
        /// </summary>
        public string PlaySoundEffect(AudioClip audioClip, float volume, bool loop)
        {
            return AudioController.Play(audioClip, volume, loop, AudioController.MixerGroup.UIDucking);
        }

        public void StopSoundEffect(string id)
        {
            AudioController.Stop(id, 0f);
        }

        public void SetScreenFlash(Color color)
        {
            // The flash stays on with this color until ClearScreenFlash is called.
            screenFlash.enabled = true;
            screenFlash.color = color;
        }

        public void ClearScreenFlash()
        {
            // Only hides the renderer; the last color is kept for the next SetScreenFlash.
            screenFlash.enabled= false;
        }

        /// <summary>
        /// The timeline runs in its own coroutine, so this one ends as soon as playback has been
        /// started. Poll IsPlaying to know when it is over.
        /// </summary>
        public IEnumerator PlayMapCinematic(MapCinematic cinematic)
        {
            MapCinematicInstance cinematicInstance = cinematicInstances.Obtain<MapCinematicInstance>();
            // first start load the cinematic clip
            IEnumerator cinematicAssetLoad = MapCinematicLoader.Load(cinematicInstance.gameObject, cinematic.EventOption.EventOptionData.triggerCinematic);
            // Yielding the loader's enumerator runs it as a nested coroutine. Its last yielded
            // value, read from Current below, is taken as the timeline.
            yield return cinematicAssetLoad;
            // now get cinematic target actor
            TimelineAsset asset = cinematicAssetLoad.Current as TimelineAsset;
            // If no TimelineAsset was loaded, nothing is played.
            if (asset != null)
            {
                // set up the actor
                TaskMapActor sourceTask = null;
                // The option's source task override wins over the event stage's task.
                MapTask stask = cinematic.EventOption.CinematicSourceTaskOverride ?? cinematic.EventOption.EventStage.MapTask;
                if (stask != null)
                {
                    sourceTask = MapController.GetTaskActor(stask);
                }
                TaskMapActor taskMapActor = null;
                SquadMapActor squadMapActor = null;
                // The target is chosen in order. A non-empty id is tried first as a task on the
                // current map, then as a key in the active enemy squads. If there is no id, the
                // mission logic flag uses the stage source, and then the multi-option flag uses
                // the option's Task before its Squad. At most one of the two target actors ends up
                // set.
                string cts = cinematic.EventOption.EventOptionData.cinematicTargetID;
                if (!(string.IsNullOrEmpty(cts)))
                {
                    MapTask mapTask = MapController.CurrentMap.FindTask(cts);
                    if (mapTask != null)
                    {
                        taskMapActor = MapController.GetTaskActor(mapTask);
                    }
                    else
                    {
                        // Has is checked first so that an unknown id gives a null squad. An id
                        // that matches neither a task nor a squad leaves both targets null.
                        Squad squad = (Game.ActiveEnemySquads.Has(cts)) ? Game.ActiveEnemySquads[cts] : null;
                        if (squad != null)
                        {
                            squadMapActor = MapController.GetEnemySquadActor(squad);
                        }
                    }
                }
                else if (cinematic.EventOption.EventOptionData.cinematicTargetFromMissionLogic)
                {
                    if ((object)cinematic.EventOption.EventStage.Source is MapTask)
                    {
                        MapTask maptask = (object)cinematic.EventOption.EventStage.Source as MapTask;
                        taskMapActor = MapController.GetTaskActor(maptask);
                    }
                    else if ((object)cinematic.EventOption.EventStage.Source is Squad)
                    {
                        Squad squad = (object)cinematic.EventOption.EventStage.Source as Squad;
                        squadMapActor = MapController.GetEnemySquadActor(squad);
                    }
                }
                else if (cinematic.EventOption.EventOptionData.cinematicTargetFromMultiOption)
                {
                    if (cinematic.EventOption.Task != null)
                    {
                        taskMapActor = MapController.GetTaskActor(cinematic.EventOption.Task);
                    }
                    else if (cinematic.EventOption.Squad != null)
                    {
                        squadMapActor = MapController.GetEnemySquadActor(cinematic.EventOption.Squad);
                    }
                }
                // Left empty when CinematicTargetAllTasks is null.
                List<TaskMapActor> listTaskMapActor = new List<TaskMapActor>();
                if (cinematic.EventOption.CinematicTargetAllTasks != null)
                {
                    foreach (MapTask t in cinematic.EventOption.CinematicTargetAllTasks)
                    {
                        listTaskMapActor.Add(MapController.GetTaskActor(t));
                    }
                }
                List<TaskMapActor> listTaskMapActorTarget = new List<TaskMapActor>();
                // A null is added for each id not found, so each entry stays at the same index as
                // its id in cinematicTaskList.
                foreach (string ctl in cinematic.EventOption.EventOptionData.cinematicTaskList)
                {
                    MapTask m = MapController.CurrentMap.FindTask(ctl);
                    listTaskMapActorTarget.Add(m != null ? MapController.GetTaskActor(m) : null);
                }
                // The last four arguments are used only by the hierarchy cinematic and are null
                // here.
                StartCoroutine(cinematicInstance.PlayCinematic(asset, sourceTask, taskMapActor, squadMapActor, listTaskMapActor, listTaskMapActorTarget, null, null, null, null));
            }
        }

        public void PlayHierarchyCinematic(TimelineAsset cinematicAsset, SquadMapActor adversaryActor, MapTaskPoint mainHierarchyRank, MapTaskPoint otherHierarchyRank, Action textTriggerCallback)
        {
            MapCinematicInstance cinematicInstance = cinematicInstances.Obtain<MapCinematicInstance>();
            // Passes only the adversary, the two rank points and the text callback. The task and
            // squad target slots stay null.
            StartCoroutine(cinematicInstance.PlayCinematic(cinematicAsset, null, null, null, null, null, adversaryActor, mainHierarchyRank, otherHierarchyRank, textTriggerCallback));
        }

        public void PlayRebelBaseCinematic(TimelineAsset cinematicAsset)
        {
            MapCinematicInstance cinematicInstance = cinematicInstances.Obtain<MapCinematicInstance>();
            // Plays the timeline with every target and extra argument null.
            StartCoroutine(cinematicInstance.PlayCinematic(cinematicAsset, null, null, null, null, null, null, null, null, null));
        }

        void Awake()
        {
            // clear any pre-loaded cinematics
            cinematicInstances.Clear<MapCinematicInstance>();
            // Both pools are emptied before this component is used.
            genericSpriteActorPool.Clear<GenericSpriteActor>();
        }
    }
}
