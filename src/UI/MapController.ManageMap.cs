using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.Graphics;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MapArea = Peltetix.SRRW.Engine.Map.MapArea;

namespace Peltetix.SRRW.UI
{
    public partial class MapController : GameMonoBehaviour
    {

        private IEnumerator LoadMapCoroutine(Map map)
        {
            Game.Waiting = true;

            // This records that this coroutine set Game.Waiting. Every exit that clears one of
            // them also clears the other.
            loadMapSetGameWaiting = true;

            UnloadMap();

            // The asset cannot load into an inactive container, so this polls once per frame until
            // mapAssetContainer is active in the hierarchy.
            while (!mapAssetContainer.activeInHierarchy)
            {
                // While a combat is active, Game.Waiting and its ownership flag are released so
                // the combat can run. Both are taken again before the container wait resumes.
                if(Game.ActiveCombat != null)
                {
                    Game.Waiting = false;
                    loadMapSetGameWaiting = false;
                    while(Game.ActiveCombat != null)
                    {
                        yield return null;
                    }
                    Game.Waiting = true;
                    loadMapSetGameWaiting = true;
                }
                yield return null;
            }

            currentMap = map;

            // Try to set camera position to last retained position in this map, if any
            bool cameraPositionSet = false;

            // A camera position retained from an earlier visit is restored before the asset loads.
            // The cameraPositionSet flag then stops LookAtPlayerImmediately from overriding it
            // further down.
            if(retainedCameraPositionsByMap.ContainsKey(currentMap))
            {
                SetCameraFocalPoint(retainedCameraPositionsByMap[currentMap]);
                cameraPositionSet = true;
            }

            // Yielding the nested enumerator makes Unity run it to completion. Afterwards its
            // Current holds the last value it yielded, which is read below as the loaded asset.
            IEnumerator mapAssetLoad = MapAssetLoader.Load(mapAssetContainer, currentMap.MapData.mapAsset);
            yield return mapAssetLoad;

            MapAsset mapAsset = mapAssetLoad.Current as MapAsset;

            // When the asset fails to load, the waiting state is released and the load stops. No
            // composition, actors or event handlers have been created at this point.
            if(mapAsset == null)
            {
                Game.Waiting = false;
                loadMapSetGameWaiting = false;
                yield break;
            }

            // Add map composition from asset to container:
            currentMapComposition = Tools.AddChild<MapComposition>(mapAssetContainer, mapAsset.mapComposition.gameObject, mapAsset.name, false);

            // 100x scale:
            currentMapComposition.transform.localScale = 100 * Vector3.one;

            // Load dependent data into composition, such as map events:
            yield return currentMapComposition.Load();

            // Load minimap particle overlay for current area in player squad and toggle it on:
            if (Game.IsPlayerSquadSet() && Game.PlayerSquad.CurrentArea != null)
            {
                ToggleParticleOverlay(Game.PlayerSquad.CurrentArea, true);
            }

            LoadMapLighting(mapAsset, false);

            WorldController.SetMapBackgroundAsset(currentMapComposition.backgroundLevelAsset);

            // Load saved map state:
            try
            {
                // Load coll data into map
                foreach (MapArea mapArea in map.Areas)
                {
                    // Areas in the saved map that are missing from the scene composition are
                    // skipped entirely, so none of their doors, tasks or area events are hooked
                    // up.
                    if (currentMapComposition.HasArea(mapArea.ID))
                    {
                        Graphics.MapArea area = currentMapComposition.GetArea(mapArea.ID);

                        // Configure map actors for active map doors in each area:
                        foreach (MapDoor mapDoor in mapArea.Doors)
                        {
                            // A door with an empty ReferenceID, or with no matching collider,
                            // stays unbound here. The loop below then generates a new door for
                            // every collider that is still unbound.
                            if (!String.IsNullOrEmpty(mapDoor.ReferenceID))
                            {
                                if (area.doorCollidersByReferenceID.ContainsKey(mapDoor.ReferenceID))
                                {
                                    area.doorCollidersByReferenceID[mapDoor.ReferenceID].Door = mapDoor;
                                }
                            }
                        }

                        // Load active door tasks and blocking tasks for each door:
                        for (var doorIndex = 0; doorIndex < area.doorColliders.Count; doorIndex++)
                        {
                            MapDoorCollider doorCollider = area.doorColliders[doorIndex];

                            // Make sure it has associated map door and if not add one:
                            if (doorCollider.Door == null)
                            {
                                // The new door is stamped with the collider's reference ID, so the
                                // binding loop above matches it by ID on the next load.
                                MapDoor mapDoor = mapArea.GenerateDoor(doorIndex);
                                doorCollider.Door = mapDoor;
                                mapDoor.ReferenceID = doorCollider.referenceID;
                            }

                            // These four subscriptions are paired with the unsubscriptions in
                            // UnloadMap. Blocking-task changes share the handlers used for door
                            // tasks.
                            doorCollider.Door.OnAssignedDoorTask += OnAssignedDoorTask;
                            doorCollider.Door.OnResolvedDoorTask += OnResolvedDoorTask;
                            doorCollider.Door.OnAssignedBlockingTask += OnAssignedDoorTask;
                            doorCollider.Door.OnRemovedBlockingTask += OnResolvedDoorTask;

                            if (doorCollider.Door.DoorTask != null)
                            {
                                LoadDoorTask(doorCollider.Door.DoorTask, false);
                            }

                            foreach (MapTask blockingTask in doorCollider.Door.BlockingTasks)
                            {
                                LoadDoorTask(blockingTask, false);
                            }
                        }

                        // Load all active area tasks as map actors:
                        foreach (MapTask mapTask in mapArea.Tasks)
                        {
                            if (mapTask.MapTaskData.Type == MapTask.TaskType.Core)
                            {
                                area.corePoint.AddCoreTask(mapTask);
                            }
                            else
                            {
                                // The indexer throws if the task's ReferenceID has no task point
                                // in the scene. The catch below then logs the error and hands
                                // control to GameController.RecoverFromError.
                                area.taskPointsByReferenceID[mapTask.ReferenceID].AreaTask = mapTask;
                            }

                            LoadAreaTask(mapTask, false);
                        }

                        // Register with this map area's pending task callback:
                        mapArea.OnNewPendingAreaTask += OnNewPendingAreaTask;
                        mapArea.OnResolvedAreaTask += OnResolvedAreaTask;
                        mapArea.OnAreaClaimed += OnAreaClaimed;

                        // Load any pending area tasks that were waiting to be placed in this area:
                        while (mapArea.PendingAreaTasks.Count > 0)
                        {
                            LoadPendingAreaTask(mapArea, mapArea.PendingAreaTasks[0]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while restoring saved state ends the load here. Squads, merchants,
                // lighting and the opened-map state further down are not set up.
                Debug.LogError("Failed to load saved map state!");
                Debug.LogException(e);
                GameController.RecoverFromError();
                yield break;
            }

            // Register with this map's pending task callback:
            map.OnNewPendingAreaTask += OnNewPendingAreaTask;

            // Load any pending area tasks that were waiting to be placed in any area of this map:
            while (map.PendingAreaTasks.Count > 0)
            {
                // The same draining rule applies at map level. Each call takes the first pending
                // task and either places it in a randomly chosen area or hands it back through
                // FailedAssigningPendingAreaTask.
                LoadPendingAreaTask(map, map.PendingAreaTasks[0]);
            }

            // Load player squad:
            if (Game.PlayerSquad.CurrentMap == map)
            {
                // The player actor must be placed before LookAtPlayerImmediately so the camera
                // focuses on its new position.
                LoadPlayerSquad();

                if (!cameraPositionSet)
                {
                    LookAtPlayerImmediately();
                }
            }

            if (!currentMap.IsInitialized)
            {
                currentMap.Initialize();
            }

            if(!Game.ActiveMission.IsInitialized)
            {
                Game.ActiveMission.Initialize();
            }

            // Load enemy squads:
            foreach (Squad enemySquad in Game.ActiveEnemySquads)
            {
                if(enemySquad.CurrentMap == map)
                {
                    LoadEnemySquad(enemySquad);
                }
            }

            // Load merchants:
            foreach (Merchant merchant in Game.ActiveMerchants)
            {
                if(merchant.CurrentArea.Map == map)
                {
                    LoadMerchant(merchant);
                }
            }

            // Unity cannot start a coroutine on an inactive behaviour, so the readiness wait is
            // only started while enabled. It is not awaited, so the load completes before the
            // events have finished.
            if(Game.ActiveMission.IsNewMission && isActiveAndEnabled)
            {
                // Wait for events to play before ready map...
                StartCoroutine(ReadyMapAfterEvents());
            }

            // Set lighting for appropriate time of day:
            if(currentMap == Game.ActiveMission.Map)
            {
                if(Game.CanStartCamaraderieGame())
                {
                    SetToNighttime();
                }
                else
                {
                    SetToDaytime();
                }
            }

            GoToAppropriateOpenedMapState(false);

            WorldController.ToggleMapBackground(!Game.IsInCombat());

            // The coroutine handle is cleared and waiting is released only when the load runs to
            // the end.
            loadMapCoroutine = null;
            Game.Waiting = false;

            loadMapSetGameWaiting = false;

        }

        /// <summary>
        /// Lighting is chosen in this order: the asset's MapLighting prefab, then a plain light
        /// configuration, then the default MapLighting. A plain configuration leaves
        /// currentMapLighting null, so no day or night switching is applied.
        /// </summary>
        private void LoadMapLighting(MapAsset mapAsset, bool forceDaytime)
        {
            if (mapAsset.mapLighting != null)
            {
                currentMapLighting = Tools.AddChild<MapLighting>(mapAssetContainer, mapAsset.mapLighting.gameObject);
            }
            else if (mapAsset.lightConfiguration != null)
            {
                Tools.AddChild(mapAssetContainer, mapAsset.lightConfiguration);
                currentMapLighting = null;
            }
            else
            {
                currentMapLighting = Tools.AddChild<MapLighting>(mapAssetContainer, defaultMapLighting.gameObject);
            }

            if (currentMapLighting != null)
            {
                // The delegate reads playerMapActor each time it is called, so it follows whatever
                // player actor is current at that moment.
                currentMapLighting.Configure(daytimeVolume, nighttimeVolume, delegate { return playerMapActor.Position; });

                // Set lighting for appropriate time of day:
                if (!forceDaytime && Game.CanStartCamaraderieGame())
                {
                    SetToNighttime();
                }
                else
                {
                    SetToDaytime();
                }
            }
        }

        /// <summary>
        /// This undoes LoadMapCoroutine. It keeps the camera position, unhooks every task and door
        /// handler, and destroys the scene objects. It does nothing while the game is closing or
        /// after this controller has been destroyed.
        /// </summary>
        private void UnloadMap()
        {
            if (GameController.IsGameClosing() || destroyed)
            {
                return;
            }

            if (currentMap != null)
            {
                // Retain camera position in this map so it can persist across map changes
                retainedCameraPositionsByMap[currentMap] = GetCameraFocalPoint();

                // Unload the active map asset:
                MapAssetLoader.Unload(mapAssetContainer);

                // A null composition means the previous load stopped before any handlers were
                // attached, so there is nothing to unhook.
                if (currentMapComposition != null)
                {
                    // Unregister from pending task callback if this map was loaded (only loaded after slideshow for first map)
                    foreach (MapArea mapArea in currentMap.Areas)
                    {
                        mapArea.OnNewPendingAreaTask -= OnNewPendingAreaTask;
                        mapArea.OnResolvedAreaTask -= OnResolvedAreaTask;
                        mapArea.OnAreaClaimed -= OnAreaClaimed;

                        foreach(MapDoor mapDoor in mapArea.Doors)
                        {
                            mapDoor.OnAssignedDoorTask -= OnAssignedDoorTask;
                            mapDoor.OnResolvedDoorTask -= OnResolvedDoorTask;
                            mapDoor.OnAssignedBlockingTask -= OnAssignedDoorTask;
                            mapDoor.OnRemovedBlockingTask -= OnResolvedDoorTask;

                            if(mapDoor.DoorTask != null)
                            {
                                RemoveDoorTask(mapDoor.DoorTask, false);
                            }

                            foreach(MapTask blockingTask in mapDoor.BlockingTasks)
                            {
                                RemoveDoorTask(blockingTask, false);
                            }

                        }
                        foreach(MapTask areaTask in mapArea.Tasks)
                        {
                            RemoveAreaTask(areaTask, false);
                        }


                    }

                    currentMap.OnNewPendingAreaTask -= OnNewPendingAreaTask;


                    // Unload player squad, if it was set:
                    if (Game != null && Game.PlayerSquad.CurrentMap == currentMap)
                    {
                        UnloadPlayerSquad();
                    }
                }

                currentMap = null;
            }

            // Task trigger indicators are removed even when no map was loaded.
            foreach(var indicatorKeyValue in taskTriggerIndicators)
            {
                indicatorKeyValue.Value.Remove();
            }
            taskTriggerIndicators.Clear();

            if (currentMapComposition != null)
            {
                foreach (KeyValuePair<string, ParticleSystem> idAndParticleOverlay in particleOverlays)
                {
                    Graphics.MapArea area = currentMapComposition.GetArea(idAndParticleOverlay.Key);

                    // An overlay key may name an area the composition no longer has, so null is
                    // checked before unloading.
                    if(area != null)
                    {
                        MapParticleSystemLoader.Unload(area.gameObject);
                    }
                }

                currentMapComposition.Unload();
                currentMapComposition = null;
                currentMapLighting = null;
            }

            particleOverlays.Clear();

            Tools.DestroyChildren(particleOverlayContainer);
            Tools.DestroyChildren(mapAssetContainer);
            Tools.DestroyChildren(mapActorContainer);

            enemySquadActors.Clear();
            merchantActors.Clear();

            if(destroyed)
            {
                return;
            }

            ClearAllBaseDialogueActors();
        }

        // Wait for all events in the events queue to finish before continuing new mission / map tasks...
        private IEnumerator ReadyMapAfterEvents()
        {
            // Wait until active event has ended:
            while(Game.EventDirector.HasActiveEvent || Game.EventDirector.HasActiveCinematic)
            {
                yield return null;
            }

            // IsNewMission is cleared only if a mission is still active once the events have
            // finished.
            if(Game.IsOnMission())
            {
                Game.ActiveMission.IsNewMission = false;
            }
        }

        // Select a random area within the map and try to load it in any desired placements within that area:
        private void LoadPendingAreaTask(Map map, MapTaskData taskData, bool playEntryAnimation = true)
        {
            // Track if task was successfully placed:
            bool taskPlaced = false;

            // Shuffle the areas in this map for randomness:
            List<MapArea> shuffledAreas = new List<MapArea>(map.Areas.Randomized);

            // Loop over each map area until the task is placed in one:
            foreach (MapArea area in shuffledAreas)
            {
                // Make sure scene has corresponding map area:
                if (currentMapComposition.HasArea(area.ID))
                {
                    // A core point accepts any number of tasks, and only its tags are checked. A
                    // regular task point must be empty and unlocked. With tags, a task tagged {a}
                    // fits a point tagged {a, b}, and an empty tag set fits every point.
                    Graphics.MapArea mapArea = currentMapComposition.GetArea(area.ID);

                    // Check task placement by type:
                    if (taskData.Type == MapTask.TaskType.Core)
                    {
                        // Skip this area if it has no core point for core tasks:
                        if(mapArea.corePoint != null)
                        {
                            // Check if task tags are a subset of core point tags:
                            if (taskData.PlacementTags.IsSubsetOf(mapArea.corePoint.placementTags))
                            {
                                // Assign new map task as a pending task for the scene map area:
                                MapTask mapTask = area.AssignPendingAreaTask(taskData, null, map);

                                // Add core task to placement:
                                mapArea.corePoint.AddCoreTask(mapTask);

                                LoadAreaTask(mapTask, playEntryAnimation);

                                taskPlaced = true;
                            }
                        }

                    }
                    else
                    {
                        foreach (MapTaskPoint mapTaskPoint in mapArea.taskPoints)
                        {
                            // Look for empty task point in map area scene instance that matches task point reference ID and tags:
                            if (mapTaskPoint.AreaTask == null && !mapTaskPoint.locked && taskData.PlacementTags.IsSubsetOf(mapTaskPoint.placementTags))
                            {
                                // Lock this point in place, so it isn't targeted by other check:
                                mapTaskPoint.locked = true;

                                // Assign new map task as a pending task for the scene map area:
                                MapTask mapTask = area.AssignPendingAreaTask(taskData, mapTaskPoint.referenceID, map);

                                // Add task to placement:
                                mapTaskPoint.AreaTask = mapTask;

                                // The lock only covers the AssignPendingAreaTask call. After that,
                                // the non-null AreaTask keeps this point out of later searches.
                                mapTaskPoint.locked = false;

                                LoadAreaTask(mapTask, playEntryAnimation);

                                taskPlaced = true;
                                // This leaves the task point loop. The check below leaves the
                                // shuffled area loop.
                                break;
                            }
                        }
                    }
                }

                // Break out of the loop if placement was successful:
                if (taskPlaced)
                {
                    break;
                }
            }
            // A task that fits no area is reported back to the map so it leaves the pending list.
            if (!taskPlaced)
            {
                map.FailedAssigningPendingAreaTask(taskData);
            }
        }

        private void LoadPendingAreaTask(MapArea area, MapTaskData taskData, bool playEntryAnimation = true)
        {
            // GetArea is not checked here. LoadMapCoroutine calls this method only inside its
            // HasArea check.
            Graphics.MapArea mapArea = currentMapComposition.GetArea(area.ID);

            // Track if task was successfully placed:
            bool taskPlaced = false;

            // Check task placement by type:
            if (taskData.Type == MapTask.TaskType.Core)
            {
                // Skip this area if it has no core point for core tasks:
                if (mapArea.corePoint != null)
                {
                    // Check if task tags are a subset of core point tags:
                    if (taskData.PlacementTags.IsSubsetOf(mapArea.corePoint.placementTags))
                    {
                        // Assign new map task as a pending task for the scene map area:
                        MapTask mapTask = area.AssignPendingAreaTask(taskData, null);

                        // Add task to placement:
                        mapArea.corePoint.AddCoreTask(mapTask);

                        LoadAreaTask(mapTask, playEntryAnimation);

                        taskPlaced = true;
                    }
                }
            }
            else
            {
                foreach (MapTaskPoint mapTaskPoint in mapArea.taskPoints)
                {
                    // Look for empty task point in map area scene instance that matches task point reference ID and tags:
                    if (mapTaskPoint.AreaTask == null && !mapTaskPoint.locked && taskData.PlacementTags.IsSubsetOf(mapTaskPoint.placementTags))
                    {
                        // Lock this point in place, so it isn't targeted by other check:
                        mapTaskPoint.locked = true;

                        // Assign new map task as a pending task for the scene map area:
                        MapTask mapTask = area.AssignPendingAreaTask(taskData, mapTaskPoint.referenceID);

                        // Add task to placement:
                        mapTaskPoint.AreaTask = mapTask;

                        mapTaskPoint.locked = false;

                        LoadAreaTask(mapTask, playEntryAnimation);

                        taskPlaced = true;
                        break;
                    }
                }
            }

            if (!taskPlaced)
            {
                // A task with no fitting point in this area is reported back to the area so it
                // leaves the pending list.
                area.FailedAssigningPendingAreaTask(taskData);
            }
        }

        /// <summary>
        /// The actor is placed before Configure so it starts at the task's position. The
        /// subscriptions below are mirrored in RemoveAreaTask.
        /// </summary>
        private void LoadAreaTask(MapTask task, bool playEntryAnimation = true)
        {
            // Instantiate map actor bound to task for placement in scene:
            TaskMapActor taskMapActor = Tools.AddChild<TaskMapActor>(mapActorContainer, taskMapActorPrefab, task.ID);
            PlaceActorAtPosition(taskMapActor, task);
            taskMapActor.Configure(task, playEntryAnimation, GetMapAreaForActor(task));
            taskMapActors[task] = taskMapActor;

            task.OnTaskStateChanged += OnTaskStateChanged;
            task.OnTaskIconChanged += OnTaskIconChanged;
            task.OnAssignedLayerTask += OnAssignedLayerTask;
            task.OnResolvedLayerTask += OnResolvedLayerTask;


            task.OnMissionTriggerAdded += OnMissionTriggerAddedToTask;
            task.OnMissionTriggerRemoved += OnMissionTriggerRemovedToTask;

            // Add existing triggers on task as well:
            foreach(MissionTrigger missionTrigger in task.ActiveTriggers)
            {
                // Triggers added before the subscription are replayed through the same handler,
                // because the event only reports later additions.
                OnMissionTriggerAddedToTask(missionTrigger, task);
            }

            // Load active layer task:
            if (task.LayerTask != null)
            {
                // A layer task is placed at its parent task, so it is loaded after the parent's
                // actor.
                LoadLayerTask(task.LayerTask, playEntryAnimation);
            }
        }

        /// <summary>
        /// The scene placement is cleared even when the task has no actor. A task point is emptied
        /// only if it still holds this task.
        /// </summary>
        private void RemoveAreaTask(MapTask task, bool playAnimation = true)
        {
            Graphics.MapArea mapArea = currentMapComposition.GetArea(task.MapArea.ID);

            if (task.MapTaskData.Type == MapTask.TaskType.Core)
            {
                mapArea.corePoint.RemoveCoreTask(task);
            }
            else
            {
                // The indexer throws if the ReferenceID has no task point in the scene.
                MapTaskPoint taskPoint = mapArea.taskPointsByReferenceID[task.ReferenceID];
                if (taskPoint.AreaTask == task)
                {
                    taskPoint.AreaTask = null;
                }
            }

            if (taskMapActors.ContainsKey(task))
            {
                task.OnTaskStateChanged -= OnTaskStateChanged;
                task.OnTaskIconChanged -= OnTaskIconChanged;
                task.OnAssignedLayerTask -= OnAssignedLayerTask;
                task.OnResolvedLayerTask -= OnResolvedLayerTask;

                task.OnMissionTriggerAdded -= OnMissionTriggerAddedToTask;
                task.OnMissionTriggerRemoved -= OnMissionTriggerRemovedToTask;

                if (task.LayerTask != null)
                {
                    RemoveLayerTask(task.LayerTask, playAnimation);
                }

                if (playerMapActor != null)
                {
                    playerMapActor.OnTaskRemoved(taskMapActors[task]);
                }

                if(freeLookInteractor != null)
                {
                    freeLookInteractor.OnTaskRemoved(taskMapActors[task]);
                }
                // Just return if quits early:
                if(destroyed)
                {
                    return;
                }

                taskMapActors[task].Remove(playAnimation);
                taskMapActors.Remove(task);
            }
        }

        private void RevealAreaBlockingTasks(MapArea area, bool playEntryAnimation = true)
        {
            foreach(MapDoor areaDoor in area.Doors)
            {
                foreach(MapTask blockingTask in areaDoor.BlockingTasks)
                {
                    LoadDoorTask(blockingTask, playEntryAnimation);
                }
            }
        }

        /// <summary>
        /// Blocking tasks of unclaimed areas are not shown. RevealAreaBlockingTasks loads them once
        /// the area is claimed.
        /// </summary>
        private void LoadDoorTask(MapTask task, bool playEntryAnimation = true)
        {
            // Don't load blocking task if it's in a door that isn't claimed:
            if(task.MapDoor.BlockingTasks.Contains(task) && !task.MapDoor.MapArea.Claimed)
            {
                return;
            }

            // Instantiate map actor bound to task for placement in scene:
            TaskMapActor taskMapActor = Tools.AddChild<TaskMapActor>(mapActorContainer, taskMapActorPrefab, task.ID);

            PlaceActorAtPosition(taskMapActor, task.MapDoor);

            taskMapActor.Configure(task, playEntryAnimation, GetMapAreaForActor(task.MapDoor));

            taskMapActors[task] = taskMapActor;

            task.OnTaskStateChanged += OnTaskStateChanged;
            task.OnTaskIconChanged += OnTaskIconChanged;
            task.OnAssignedLayerTask += OnAssignedLayerTask;
            task.OnResolvedLayerTask += OnResolvedLayerTask;

            task.OnMissionTriggerAdded += OnMissionTriggerAddedToTask;
            task.OnMissionTriggerRemoved += OnMissionTriggerRemovedToTask;

            // Add existing triggers on task as well:
            foreach (MissionTrigger missionTrigger in task.ActiveTriggers)
            {
                OnMissionTriggerAddedToTask(missionTrigger, task);
            }

            // Load active layer task:
            if (task.LayerTask != null)
            {
                LoadLayerTask(task.LayerTask);
            }
        }

        private void RemoveDoorTask(MapTask task, bool playAnimation = true)
        {

            if (taskMapActors.ContainsKey(task))
            {
                task.OnTaskStateChanged -= OnTaskStateChanged;
                task.OnTaskIconChanged -= OnTaskIconChanged;
                task.OnAssignedLayerTask -= OnAssignedLayerTask;
                task.OnResolvedLayerTask -= OnResolvedLayerTask;

                task.OnMissionTriggerAdded -= OnMissionTriggerAddedToTask;
                task.OnMissionTriggerRemoved -= OnMissionTriggerRemovedToTask;

                if (task.LayerTask != null)
                {
                    RemoveLayerTask(task.LayerTask, playAnimation);
                }

                if (playerMapActor != null)
                {
                    playerMapActor.OnTaskRemoved(taskMapActors[task]);
                }

                if (freeLookInteractor != null)
                {
                    freeLookInteractor.OnTaskRemoved(taskMapActors[task]);
                }
                // Just return if quits early:
                if (destroyed)
                {
                    return;
                }

                taskMapActors[task].Remove(playAnimation);
                taskMapActors.Remove(task);
            }
        }

        /// <summary>
        /// Layer tasks get only state, icon and trigger handlers, and their actor is positioned at
        /// the parent task.
        /// </summary>
        private void LoadLayerTask(MapTask task, bool playEntryAnimation = true)
        {
            // Instantiate map actor bound to task for placement in scene:
            TaskMapActor taskMapActor = Tools.AddChild<TaskMapActor>(mapActorContainer, taskMapActorPrefab, task.ID);
            PlaceActorAtPosition(taskMapActor, task.MapParentTask);
            taskMapActor.Configure(task, playEntryAnimation, GetMapAreaForActor(task.MapParentTask));
            taskMapActors[task] = taskMapActor;

            task.OnTaskStateChanged += OnTaskStateChanged;
            task.OnTaskIconChanged += OnTaskIconChanged;

            task.OnMissionTriggerAdded += OnMissionTriggerAddedToTask;
            task.OnMissionTriggerRemoved += OnMissionTriggerRemovedToTask;

            // Add existing triggers on task as well:
            foreach (MissionTrigger missionTrigger in task.ActiveTriggers)
            {
                OnMissionTriggerAddedToTask(missionTrigger, task);
            }
        }

        private void RemoveLayerTask(MapTask task, bool playAnimation = true)
        {
            if (taskMapActors.ContainsKey(task))
            {
                task.OnTaskStateChanged -= OnTaskStateChanged;
                task.OnTaskIconChanged -= OnTaskIconChanged;


                task.OnMissionTriggerAdded -= OnMissionTriggerAddedToTask;
                task.OnMissionTriggerRemoved -= OnMissionTriggerRemovedToTask;

                if (playerMapActor != null)
                {
                    playerMapActor.OnTaskRemoved(taskMapActors[task]);
                }

                if (freeLookInteractor != null)
                {
                    freeLookInteractor.OnTaskRemoved(taskMapActors[task]);
                }
                // Just return if quits early:
                if (destroyed)
                {
                    return;
                }

                taskMapActors[task].Remove(playAnimation);
                taskMapActors.Remove(task);
            }
        }

        /// <summary>
        /// Returns null when the task has no actor in the scene.
        /// </summary>
        private TaskMapActor SetTaskState(MapTask task, MapTask.TaskState state, bool playAnimation = true)
        {
            if (taskMapActors.ContainsKey(task))
            {
                taskMapActors[task].ChangeState(state, playAnimation);
                return taskMapActors[task];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// IsLoading stays set for the length of the asynchronous icon load.
        /// </summary>
        private IEnumerator SetTaskIcon(MapTask task, string icon, bool playAnimation = true)
        {
            if (taskMapActors.ContainsKey(task))
            {
                taskMapActors[task].IsLoading = true;

                IEnumerator iconAssetLoad = MapIconAssetLoader.Load(gameObject, icon);
                yield return iconAssetLoad;

                // The actor may have been removed while the icon was loading, so its presence is
                // checked again before use.
                if(!taskMapActors.ContainsKey(task))
                {
                    yield break;
                }
                MapIconAsset newIconAsset = iconAssetLoad.Current as MapIconAsset;

                taskMapActors[task].ChangeIcon(newIconAsset, playAnimation);
                taskMapActors[task].IsLoading = false;
            }
        }

        /// <summary>
        /// Hooks the player squad into the scene and places its actor.
        /// </summary>
        private void LoadPlayerSquad()
        {
            // Make sure player squad is in scene map area:
            if (!currentMapComposition.HasArea(Game.PlayerSquad.CurrentArea.ID))
            {
                Debug.LogErrorFormat("The map composition {0} doesn't have area {1}.", currentMapComposition.name, Game.PlayerSquad.CurrentArea.ID);
                // On this early return no handlers are attached. UnloadPlayerSquad can still run,
                // because removing a delegate that was never added has no effect in C#.
                return;
            }

            // Assign player pathfinding function from active scene:
            Game.PlayerSquad.CalculateFastTravelPathCallback = currentMapComposition.CalculateFastTravelPath;

            // Monitor player squad events:
            Game.PlayerSquad.OnUnitPositionsChanged += OnPlayerSquadUnitPositionsChanged;
            Game.PlayerSquad.OnUnitRewarded += OnPlayerSquadUnitRewarded;
            Game.PlayerSquad.OnUnitReleased += OnPlayerSquadUnitReleased;
            Game.PlayerSquad.OnUnitHired += OnPlayerSquadUnitHired;
            Game.PlayerSquad.OnUnitRevived += OnPlayerSquadUnitRevived;

            Game.OnSquadLeaderModeChanged += OnSquadLeaderModeChanged;

            Game.SquadLeaderUnit.OnAlternativeMapAnimationChanged += OnSquadLeaderUnitAlternativeMapAnimationChanged;

            // Load player squad indicator into scene:
            RefreshPlayerSquad();

            // Place player at task associated with squad position or at random point in area:
            if (Game.PlayerSquad.CurrentTask != null)
            {
                // A squad standing at a task is placed at that task. Otherwise it goes to the
                // area's spawn position.
                playerMapActor.Position = GetPositionForActor(Game.PlayerSquad.CurrentTask);
            }
            else
            {
                playerMapActor.Position = currentMapComposition.GetAreaSpawnPosition(Game.PlayerSquad.CurrentArea.ID);
            }


            // Height is matched only after the final position is set.
            playerMapActor.MatchHeightWithLeader();

            // Toggle spawn animation:
            playerMapActor.ToggleInteraction(true);
            playerMapActor.ToggleVisible(Game.IsPlayerVisible);
        }

        private void UnloadPlayerSquad()
        {
            // Mirrors every assignment and subscription in LoadPlayerSquad.
            Game.PlayerSquad.CalculateFastTravelPathCallback = null;

            Game.PlayerSquad.OnUnitPositionsChanged -= OnPlayerSquadUnitPositionsChanged;
            Game.PlayerSquad.OnUnitRewarded -= OnPlayerSquadUnitRewarded;
            Game.PlayerSquad.OnUnitReleased -= OnPlayerSquadUnitReleased;
            Game.PlayerSquad.OnUnitHired -= OnPlayerSquadUnitHired;
            Game.PlayerSquad.OnUnitRevived -= OnPlayerSquadUnitRevived;
            Game.OnSquadLeaderModeChanged -= OnSquadLeaderModeChanged;

            Game.SquadLeaderUnit.OnAlternativeMapAnimationChanged -= OnSquadLeaderUnitAlternativeMapAnimationChanged;
        }

        /// <summary>
        /// All squad and leader change handlers ignore their arguments and rebuild the player actor
        /// through RefreshPlayerSquad.
        /// </summary>
        private void OnPlayerSquadUnitPositionsChanged()
        {
            RefreshPlayerSquad();
        }

        private void OnPlayerSquadUnitRewarded(Unit unit)
        {
            RefreshPlayerSquad();
        }

        private void OnPlayerSquadUnitReleased(Unit unit)
        {
            RefreshPlayerSquad();
        }
        private void OnPlayerSquadUnitHired(Unit unit)
        {

            RefreshPlayerSquad();
        }
        private void OnPlayerSquadUnitRevived(Unit unit)
        {
            RefreshPlayerSquad();
        }

        private void OnSquadLeaderModeChanged(SRRWGame.SquadLeaderMode squadLeaderMode)
        {
            RefreshPlayerSquad();
        }

        private void OnSquadLeaderUnitAlternativeMapAnimationChanged(string alternativeMapAnimation)
        {
            RefreshPlayerSquad();
        }

        private void RefreshPlayerSquad()
        {
            playerMapActor.Configure(Game.PlayerSquad, false);
        }
    }

}
