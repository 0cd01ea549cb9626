/*
 * Holds a map's layout (areas, door paths, task, core and spawn points, height controllers) and
 * answers lookups and route searches over it. PostProcessImport ties doors and points to the areas
 * containing them, adds height controllers and builds area colliders. Serialization flattens the
 * ID lookups into parallel lists, which OnAfterDeserialize turns back into dictionaries. Load, a
 * coroutine, attaches animation sequence controllers and then refreshes heights and colliders. The
 * squad route methods run an A* search over areas linked by door colliders and turn the resulting
 * door chain into SquadMapMovement steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.Squad;
using Peltetix.SRRW.Data;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    public class MapComposition : MonoBehaviour, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Bounding rectangle of every area point, recomputed in OnBeforeSerialize; without a first
        /// point it starts as the zero Rect and still widens to fit later points.
        /// </summary>
        public Rect extents;
        /// <summary>
        /// Kept parallel to areas by index because Unity does not serialize dictionaries;
        /// OnAfterDeserialize rebuilds areasByID from the pair.
        /// </summary>
        public List<string> areaIDs = new List<string>();
        public List<MapArea> areas = new List<MapArea>();
        public List<MapDoorPath> doorPaths = new List<MapDoorPath>();
        /// <summary>
        /// Kept parallel to taskPoints by index for the same reason, and rebuilt into
        /// taskPointsByID after deserialization.
        /// </summary>
        public List<string> taskPointIDs = new List<string>();
        public List<MapTaskPoint> taskPoints = new List<MapTaskPoint>();
        public List<MapTaskPoint> corePoints = new List<MapTaskPoint>();
        public List<MapSpawnPoint> spawnPoints = new List<MapSpawnPoint>();
        public List<MapAnimationSequenceTarget> animationSequenceTargets = new List<MapAnimationSequenceTarget>();
        public List<MapHeightController> heightControllers = new List<MapHeightController>();
        public LevelAsset backgroundLevelAsset;

        /// <summary>
        /// Built in OnAfterDeserialize; with duplicate IDs the later entry overwrites the earlier
        /// one.
        /// </summary>
        private Dictionary<string, MapArea> areasByID;
        private Dictionary<string, MapTaskPoint> taskPointsByID;
        /// <summary>
        /// Targets grouped by animation sequence name, filled only when Load runs.
        /// </summary>
        private Dictionary<string, List<MapAnimationSequenceTarget>> animationSequences;

        public bool HasArea(string areaID)
        {
            return areasByID.ContainsKey(areaID);
        }
        
        public MapArea GetArea(string areaID)
        {
            // Unknown IDs give null here, while GetAreaSpawnPosition and GetTaskPoint throw
            // KeyNotFoundException for them.
            return areasByID.ContainsKey(areaID) ? areasByID[areaID] : null;
        }

        public Vector3 GetAreaSpawnPosition(string areaID)
        {
            return areasByID[areaID].GetSpawnPosition();
        }
        
        public bool HasTaskPoint(string id)
        {
            return taskPointsByID.ContainsKey(id);
        }
        
        public MapTaskPoint GetTaskPoint(string id)
        {
            return taskPointsByID[id];
        }

        public IEnumerator Load()
        {
            // Grouping means each sequence name is loaded once and one controller drives all of
            // its targets.
            animationSequences = new Dictionary<string, List<MapAnimationSequenceTarget>>();

            foreach (var target in animationSequenceTargets)
            {
                if (!animationSequences.ContainsKey(target.animationSequenceName))
                {
                    animationSequences[target.animationSequenceName] = new List<MapAnimationSequenceTarget>();
                }
                
                animationSequences[target.animationSequenceName].Add(target);
            }

            foreach (var entry in animationSequences)
            {
                var sequenceTask = MapAnimationSequenceAssetLoader.Load(this, entry.Key);
                // Yielding the loader's enumerator runs it as a nested coroutine; once it
                // finishes, Current holds its last yielded value, read below as the asset.
                yield return sequenceTask;

                var sequence = sequenceTask.Current as MapAnimationSequenceAsset;
                // A null result, or one of another type, adds no controller for that sequence's
                // targets.
                if (sequence != null)
                {
                    var animationController = gameObject.AddComponent<MapAnimationSequenceController>();
                    animationController.sequence = sequence;
                    animationController.targets = entry.Value;
                }
            }
            
            foreach (var heightController in heightControllers)
            {
                heightController.RefreshHeight();
            }
            
            foreach (var area in areas)
            {
                area.ConfigureAreaCollider();
            }
        }
        
        /// <summary>
        /// Releases per-area state; Load must run again before the areas are used.
        /// </summary>
        public void Unload()
        {
            foreach (var area in areas)
            {
                area.Unload();
            }
        }

        /// <summary>
        /// Targets are grouped only when Load runs, so they must be added before it to get a
        /// controller.
        /// </summary>
        public void AddAnimationSequence(MapAnimationSequenceTarget target)
        {
            animationSequenceTargets.Add(target);
        }

        /// <summary>
        /// Get the other door of a door path given a certain door by reference.
        /// </summary>
        /// <param name="door">The specified door</param>
        /// <returns>The door on the other end of the door path, if it exists.</returns>
        public MapDoor GetOtherDoor(MapDoor door)
        {
            // Returns null when the door is null, its area ID is not in this map, or its reference
            // ID was never registered on that area by PostProcessImport.
            if (door != null && areasByID.ContainsKey(door.MapArea.ID))
            {
                var area = areasByID[door.MapArea.ID];
                if (area.doorColliderIDs.Contains(door.ReferenceID))
                {
                    // Finds the area's collider for this door and returns the door at the other
                    // end of its door path.
                    return area.doorCollidersByReferenceID[door.ReferenceID].GetOtherDoorCollider().Door;
                }
            }
            return null;
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // Each ID list must match its object list in length, as OnBeforeSerialize leaves them,
            // or the indexing throws ArgumentOutOfRangeException.
            areasByID = new Dictionary<string, MapArea>();

            for (int i = 0, iLen = areas.Count; i < iLen; i++)
            {
                areasByID[areaIDs[i]] = areas[i];
            }

            taskPointsByID = new Dictionary<string, MapTaskPoint>();

            for (int i = 0, iLen = taskPointIDs.Count; i < iLen; i++)
            {
                taskPointsByID[taskPointIDs[i]] = taskPoints[i];
            }
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            areaIDs = new List<string>();
            // Recomputed on each serialization, so moved area points are reflected without a
            // separate step.
            extents = new Rect();

            if (areas.Count > 0 && areas[0].points.Count > 0)
            {
                // Seeding from a real point keeps the origin out of the bounds; points (2,3) and
                // (−1,5) give x −1 to 2 and y 3 to 5.
                var firstPoint = areas[0].points[0];
                extents.xMin = firstPoint.x;
                extents.xMax = firstPoint.x;
                extents.yMin = firstPoint.y;
                extents.yMax = firstPoint.y;
            }
            
            for (int i = 0, iLen = areas.Count; i < iLen; i++)
            {
                var area = areas[i];
                areaIDs.Add(area.areaID);

                for (int j = 0, jLen = area.points.Count; j < jLen; j++)
                {
                    var point = area.points[j];
                    
                    if (point.x < extents.xMin)
                    {
                        extents.xMin = point.x;
                    }

                    if (point.x > extents.xMax)
                    {
                        extents.xMax = point.x;
                    }
                    
                    if (point.y < extents.yMin)
                    {
                        extents.yMin = point.y;
                    }

                    if (point.y > extents.yMax)
                    {
                        extents.yMax = point.y;
                    }
                }
            }

            taskPointIDs = new List<string>();

            foreach (var taskPoint in taskPoints)
            {
                taskPointIDs.Add(taskPoint.taskPointID);
            }
        }

        public void PostProcessImport()
        {
            foreach (var doorPath in doorPaths)
            {
                // door path area/collider assignment
                foreach (var area in areas)
                {
                    // An area claims an end only while that end is unassigned, so when areas
                    // overlap the first one in list order wins; one area may take both ends.
                    if (doorPath.startArea == null && area.Contains(doorPath.startCollider.transform.position))
                    {
                        doorPath.startArea = area;
                        
                        // Registering the referenceID and collider on the area is what lets
                        // GetOtherDoor and the path searches reach this door from the area.
                        area.doorColliderIDs.Add(doorPath.startCollider.referenceID);
                        area.doorColliders.Add(doorPath.startCollider);
                    }

                    if (doorPath.endArea == null && area.Contains(doorPath.endCollider.transform.position))
                    {
                        doorPath.endArea = area;
                        
                        area.doorColliderIDs.Add(doorPath.endCollider.referenceID);
                        area.doorColliders.Add(doorPath.endCollider);
                    }
                }

                // door path height controllers
                if (doorPath.startArea != null && doorPath.endArea != null)
                {
                    var heightStart = doorPath.startArea.areaHeight;
                    var heightEnd = doorPath.endArea.areaHeight;
                    var pointsLength = doorPath.points.Count;

                    // start height calculations
                    var startIndexMax = pointsLength / 2 - 1;

                    // Points split into halves: for 5 points indices 0–1 take the start height, 2
                    // is interpolated and 3–4 take the end height; for 4 points 0–1 start and 2–3
                    // end.
                    for (var i = 0; i <= startIndexMax; i++)
                    {
                        doorPath.points[i].gameObject.AddComponent<MapHeightController>().heightFactor = heightStart;
                    }

                    // set the middle height to something between, if it exists
                    if (pointsLength % 2 == 1)
                    {
                        var midpointIndex = startIndexMax + 1;

                        // Height interpolates by distance along the path: start +
                        // dist1/(dist1+dist2)·(end − start); dist1 2, dist2 6, start 0 and end 1
                        // give 0.25.
                        var dist1 = (doorPath.points[midpointIndex].position - doorPath.points[midpointIndex - 1].position).magnitude;
                        var dist2 = (doorPath.points[midpointIndex + 1].position - doorPath.points[midpointIndex].position).magnitude;

                        var distTot = dist1 + dist2;
                        var heightDif = heightEnd - heightStart;
                        
                        var heightFactor = dist1 / distTot * heightDif + heightStart;
                        
                        doorPath.points[midpointIndex].gameObject.AddComponent<MapHeightController>().heightFactor = heightFactor;
                    }

                    // end height calculations
                    var endIndexMin = (pointsLength + 1) / 2;

                    // (n+1)/2 skips the odd midpoint already set above, and for even n begins
                    // right after the start half.
                    for (var i = endIndexMin; i < pointsLength; i++)
                    {
                        doorPath.points[i].gameObject.AddComponent<MapHeightController>().heightFactor = heightEnd;
                    }

                    // add the start and end colliders to the areas

                    doorPath.startCollider.gameObject.AddComponent<MapHeightController>().heightFactor = heightStart;
                    // Each door collider takes its own area's height, matching the path points
                    // beside it.
                    doorPath.endCollider.gameObject.AddComponent<MapHeightController>().heightFactor = heightEnd;
                }
                
                // Unplaced ends are only logged; such a path gets no height controllers and
                // nothing is registered on the missing side.
                if (doorPath.startArea == null)
                {
                    Debug.LogErrorFormat("Door {0} start position is not contained within an area on map {1}.", doorPath.name, name);
                }

                if (doorPath.endArea == null)
                {
                    Debug.LogErrorFormat("Door {0} end position is not contained within an area on map {1}.", doorPath.name, name);
                }
            }

            foreach (var taskPoint in taskPoints)
            {
                foreach (var area in areas)
                {
                    // The first containing area wins; object points join the area but get no
                    // height controller.
                    if (area.Contains(taskPoint.transform.position))
                    {
                        taskPoint.area = area;
                        area.taskPointIDs.Add(taskPoint.referenceID);
                        area.taskPoints.Add(taskPoint);
                        if (taskPoint.isObjectPoint)
                            break;
                        taskPoint.gameObject.AddComponent<MapHeightController>().heightFactor = area.areaHeight;
                        break;
                    }
                }

                if (taskPoint.area == null)
                {
                    Debug.LogErrorFormat("Task Point {0} is not contained within an area on map {1}.", taskPoint.name, name);
                }
            }

            foreach (var corePoint in corePoints)
            {
                foreach (var area in areas)
                {
                    // An area holds at most one core point, so a second core point in the same
                    // area passes to later containing areas or is logged.
                    if (area.Contains(corePoint.transform.position) && area.corePoint == null)
                    {
                        corePoint.area = area;
                        area.corePoint = corePoint;
                        if (corePoint.isObjectPoint)
                            break;
                        corePoint.gameObject.AddComponent<MapHeightController>().heightFactor = area.areaHeight;
                        break;
                    }
                }

                if (corePoint.area == null)
                {
                    Debug.LogErrorFormat("Core Point {0} is not contained within an area on map {1}.", corePoint.name, name);
                }
            }

            foreach (var spawnPoint in spawnPoints)
            {
                foreach (var area in areas)
                {
                    // spawnPoint is overwritten, so with several spawn points in one area the last
                    // one in the list stays.
                    if (area.Contains(spawnPoint.transform.position))
                    {
                        spawnPoint.area = area;
                        area.spawnPoint = spawnPoint;
                        if (spawnPoint.isObjectPoint)
                            break;
                        spawnPoint.gameObject.AddComponent<MapHeightController>().heightFactor = area.areaHeight;
                        break;
                    }
                }

                if (spawnPoint.area == null)
                {
                    Debug.LogErrorFormat("Spawn Point {0} is not contained within an area on map {1}.", spawnPoint.name, name);
                }
            }

            // deterministic random seed
            UnityEngine.Random.InitState(name.GetHashCode());

            // Sorting and collider generation run after the seed is set, so any UnityEngine.Random
            // draws inside them repeat for the same name hash.
            foreach (var area in areas)
            {
                area.SortDoors();
                area.SortTaskPoints();
            }

            foreach (var area in areas)
            {
                area.GenerateAreaCollider();
            }

            // Refills heightControllers with the MapHeightController components under this object,
            // including the ones added above, so Load refreshes them.
            gameObject.GetComponentsInChildren(heightControllers);
        }

        /// <summary>
        /// Calculates the shortest path between the two given areas using an A* search.
        /// </summary>
        /// <returns>The shortest path between the two given areas.</returns>
        public SquadMapTravelPath CalculateFastTravelPath(Engine.Map.MapArea from, Engine.Map.MapArea to)
        {
            var path = new SquadMapTravelPath();

            // Door tasks are ignored, area travel cost is 0 and the modifier is 1, so each
            // crossing costs its TimeCost alone; equal areas or areas on different maps give an
            // empty path.
            if (from != to && from.Map == to.Map)
            {
                var doors = CalculatePathFromAreaToArea(from, to, 0, true, new string[0], 1f);

                if (doors.Count > 0)
                {
                    ConvertDoorsToMovements(doors, path, 0, null, 1f);
                }
            }

            path.RecalculateTotalHours();

            return path;
        }

        /// <summary>
        /// Calculates the shortest path from the given squad's current area to the destination task's area using
        /// an A* search.
        /// </summary>
        /// <returns>The shortest path from the squad's current area to the destination task's area</returns>
        public SquadMapTravelPath CalculatePathToTask(Squad squad, MapTask task)
        {
            var path = new SquadMapTravelPath();

            if (squad.CurrentArea != task.MapArea)
            {
                var doors = CalculatePathFromAreaToArea(squad, squad.CurrentArea, task.MapArea);

                if (doors.Count > 0)
                {
                    ConvertDoorsToMovements(squad, doors, path);
                    // After the last door, a final step walks to the task inside its area at the
                    // area travel cost.
                    path.Add(new SquadMapMovement(task, squad.CurrentMapSquadBehaviour.areaTravelCost));
                }
            }
            else if (squad.CurrentTask != task)
            {
                // In the task's area only the walk to the task is needed; if the squad is already
                // on that task the path stays empty.
                path.Add(new SquadMapMovement(task, squad.CurrentMapSquadBehaviour.areaTravelCost));
            }

            path.RecalculateTotalHours();

            return path;
        }

        /// <summary>
        /// Calculates the shortest path from the given squad's current area to the destination area using
        /// an A* search.
        /// </summary>
        /// <returns>The shortest path from the squad's current area to the destination area.</returns>
        public SquadMapTravelPath CalculatePathToArea(Squad squad, Engine.Map.MapArea area)
        {
            var path = new SquadMapTravelPath();

            if (squad.CurrentArea != area)
            {
                var doors = CalculatePathFromAreaToArea(squad, squad.CurrentArea, area);

                if (doors.Count > 0)
                {
                    ConvertDoorsToMovements(squad, doors, path);
                }
            }

            path.RecalculateTotalHours();

            return path;
        }

        /// <summary>
        /// Calculates the squad's next patrol movement. If the squad has just finished a door that it can use again,
        /// it goes through that door; otherwise a random usable door of the current area is chosen. If no usable
        /// door exists, the algorithm will return null.
        /// </summary>
        /// <returns>The squad's next patrol movement, or null.</returns>
        public SquadMapMovement CalculateNextPatrolMovement(Squad squad, SquadMapMovement previousMovement)
        {
            // if the squad just completed a door and can use it again, return it
            if (previousMovement != null &&
                previousMovement.Type == SquadMapMovement.MovementType.MoveToDoor &&
                squad.CurrentDoor == previousMovement.Door &&
                CanSquadUseDoor(squad, previousMovement.Door))
            {
                // Having just walked to this door, the squad crosses it into the neighboring area
                // at the linked door.
                var otherDoor = GetOtherDoor(previousMovement.Door);
                return new SquadMapMovement(previousMovement.Door, otherDoor.MapArea, otherDoor, CostForSquadToUseDoor(squad, previousMovement.Door));
            }

            var doorOptions = new List<MapDoor>();
            
            foreach (var door in squad.CurrentArea.Doors)
            {
                if (CanSquadUseDoor(squad, door))
                {
                    doorOptions.Add(door);
                }
            }
            
            if (doorOptions.Count > 0)
            {
                // If the squad already stands at the chosen door it crosses; otherwise it walks to
                // the door at the area travel cost.
                var nextDoor = doorOptions.RandomElement();

                if (squad.CurrentDoor == nextDoor)
                {
                    var otherDoor = GetOtherDoor(nextDoor);
                    return new SquadMapMovement(nextDoor, otherDoor.MapArea, otherDoor, CostForSquadToUseDoor(squad, nextDoor));
                }
                else
                {
                    return new SquadMapMovement(nextDoor, squad.CurrentMapSquadBehaviour.areaTravelCost);
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Calculates the shortest path between every pair of areas reachable from the squad's current area within
        /// this map and returns the longest of them as a patrol route.
        /// </summary>
        /// <returns>The squad's longest patrol route 'zone' within this map.</returns>
        public SquadMapTravelPath CalculateZonePatrolPath(Squad squad)
        {
            var path = new SquadMapTravelPath();
            
            // build areas to consider (filter to reachable areas)
            var areasToConsider = new List<Engine.Map.MapArea>();
            // The current area is always included; other areas of this composition join only if
            // they exist in the squad's current map and a non-empty door route reaches them.
            areasToConsider.Add(squad.CurrentArea);

            foreach (var area in areas)
            {
                if (area.areaID != squad.CurrentArea.ID && squad.CurrentMap.Areas.Has(area.areaID))
                {
                    var mapArea = squad.CurrentMap.Areas[area.areaID];
                    var doors = CalculatePathFromAreaToArea(squad, squad.CurrentArea, mapArea);
                    if (doors.Count > 0)
                    {
                        areasToConsider.Add(mapArea);
                    }
                }
            }
            
            // Sorting by ID fixes the pair order, so the chains below are built in the same order
            // on each call.
            areasToConsider.Sort((Engine.Map.MapArea x, Engine.Map.MapArea y) =>
            {
                return x.ID.CompareTo(y.ID);
            });
            
            // create every path from every area to every other area (using CalculatePathFromAreaToArea)
            var doorChains = new List<List<MapDoorCollider>>();
            
            // Each unordered pair is searched once: n areas give n(n−1)/2 chains, so 4 areas give
            // 6.
            for (int i = 0, iLen = areasToConsider.Count; i < iLen; i++)
            {
                var startArea = areasToConsider[i];
                
                for (int j = i + 1; j < iLen; j++)
                {
                    var endArea = areasToConsider[j];
                    var doors = CalculatePathFromAreaToArea(squad, startArea, endArea);

                    doorChains.Add(doors);
                }
            }
            
            // filter for the longest set of doors
            doorChains.Sort((List<MapDoorCollider> x, List<MapDoorCollider> y) =>
            {
                // Descending by door count, so doorChains[0] is a longest chain.
                return y.Count.CompareTo(x.Count);
            });
            
            // convert the longest set of doors into a patrol zone by filling in nodes with area travel cost
            if (doorChains.Count > 0)
            {
                // trimFirstDoor is false, so the first walk step stays even if the squad is at
                // that door; with only the current area reachable there are no pairs and the path
                // stays empty.
                ConvertDoorsToMovements(squad, doorChains[0], path, false);
            }
            
            path.RecalculateTotalHours();

            return path;
        }

        private void ConvertDoorsToMovements(
            Squad squad,
            List<MapDoorCollider> doors,
            SquadMapTravelPath path,
            bool trimFirstDoor = true
        )
        {
            // Takes area travel cost, the current door and the travel time modifier from the
            // squad's behaviour.
            ConvertDoorsToMovements(doors, path, squad.CurrentMapSquadBehaviour.areaTravelCost, squad.CurrentDoor, squad.CurrentMapSquadBehaviour.TravelTimeModifier, trimFirstDoor);
        }

        private void ConvertDoorsToMovements(
            List<MapDoorCollider> doors,
            SquadMapTravelPath path,
            int areaTravelCost,
            MapDoor currentDoor,
            float travelTimeModifier,
            bool trimFirstDoor = true
        )
        {
            // Each door adds two steps: a walk to it at areaTravelCost, then a crossing to its
            // linked door at ceil(TimeCost × modifier); 2 doors give 4 steps.
            foreach (var door in doors)
            {
                path.Add(new SquadMapMovement(door.Door, areaTravelCost));

                var otherDoor = door.GetOtherDoorCollider();
                path.Add(new SquadMapMovement(door.Door, otherDoor.Door.MapArea, otherDoor.Door, CostForSquadToUseDoor(door.Door, travelTimeModifier)));
            }

            // Reads doors[0], so callers pass a non-empty list; a squad already at the first door
            // loses the first walk step, leaving 3 steps for 2 doors.
            if (trimFirstDoor && currentDoor == doors[0].Door)
            {
                path.RemoveAt(0);
            }
        }
        
        private List<MapDoorCollider> CalculatePathFromAreaToArea(Squad squad, Engine.Map.MapArea startArea, Engine.Map.MapArea endArea)
        {
            return CalculatePathFromAreaToArea(
                startArea,
                endArea,
                squad.CurrentMapSquadBehaviour.areaTravelCost,
                squad.CurrentMapSquadBehaviour.ignoreAllDoorTasks,
                squad.CurrentMapSquadBehaviour.ignoreDoorTasksByTag,
                squad.CurrentMapSquadBehaviour.TravelTimeModifier
            );
        }

        private List<MapDoorCollider> CalculatePathFromAreaToArea(
            Engine.Map.MapArea startArea, 
            Engine.Map.MapArea endArea,
            int areaTravelCost,
            bool ignoreAllDoorTasks,
            string[] ignoreDoorTasksByTag,
            float travelTimeModifier
        )
        {
            // Returns null, not an empty list, when either area is missing from this composition.
            if (!areasByID.ContainsKey(startArea.ID) || !areasByID.ContainsKey(endArea.ID))
            {
                return null;
            }

            var start = areasByID[startArea.ID];
            var end = areasByID[endArea.ID];
            var frontier = new PriorityQueue<MapArea>();
            // A* over areas: the priority is cost so far plus a Manhattan estimate between spawn
            // positions.
            frontier.Enqueue(start, 0);
            var cameFrom = new Dictionary<MapArea, MapArea>();
            var costSoFar = new Dictionary<MapArea, int>();
            cameFrom[start] = null;
            costSoFar[start] = 0;

            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();

                if (current == end)
                {
                    // The search stops as soon as the destination is dequeued.
                    break;
                }

                for (int i = 0, iLen = current.doorColliders.Count; i < iLen; i++)
                {
                    var doorCollider = current.doorColliders[i];

                    // Doors the squad cannot use are skipped, so areas reachable only through them
                    // are never found.
                    if (CanSquadUseDoor(doorCollider.Door, ignoreAllDoorTasks, ignoreDoorTasksByTag))
                    {
                        var neighborID = doorCollider.GetDestinationAreaID();
                        // The destination ID must be a key in areasByID, or this throws
                        // KeyNotFoundException.
                        var neighbor = areasByID[neighborID];

                        // Step cost is areaTravelCost plus ceil(TimeCost × modifier); with 2, 3
                        // and 1.5 that is 2 + ceil(4.5) = 7.
                        var newCost = costSoFar[current] + areaTravelCost + CostForSquadToUseDoor(doorCollider.Door, travelTimeModifier);

                        if (!costSoFar.ContainsKey(neighbor) || newCost < costSoFar[neighbor])
                        {
                            costSoFar[neighbor] = newCost;
                            var priority = newCost + PathfindingHeuristic(end, neighbor);
                            frontier.Enqueue(neighbor, priority);
                            cameFrom[neighbor] = current;
                        }
                    }
                }
            }

            var pathToDestination = new List<MapDoorCollider>();

            // An unreached end leaves the list empty; start == end also gives an empty list, since
            // cameFrom[start] is null.
            if (cameFrom.ContainsKey(end))
            {
                var current = end;

                while (cameFrom[current] != null)
                {
                    // Walks back from the end; for each hop the cheapest usable door by raw
                    // TimeCost between the two areas is taken.
                    var bestDoorCollider = FindBestUsableDoorToArea(cameFrom[current], current, ignoreAllDoorTasks, ignoreDoorTasksByTag);
                    pathToDestination.Add(bestDoorCollider);
                    current = cameFrom[current];
                }

                // Colliders were collected end-to-start, so reversing gives start-first order.
                pathToDestination.Reverse();
            }

            return pathToDestination;
        }

        private bool CanSquadUseDoor(Squad squad, MapDoor door)
        {
            return CanSquadUseDoor(door, squad.CurrentMapSquadBehaviour.ignoreAllDoorTasks,
                squad.CurrentMapSquadBehaviour.ignoreDoorTasksByTag);
        }

        private bool CanSquadUseDoor(MapDoor door, bool ignoreAllDoorTasks, string[] ignoreDoorTasksByTag)
        {
            // A door is usable when all door tasks are ignored, it has no task, or its task's Tags
            // are a subset of the ignored tags.
            return ignoreAllDoorTasks || door.DoorTask == null || door.DoorTask.Tags.IsSubsetOf(ignoreDoorTasksByTag);
        }

        private int CostForSquadToUseDoor(Squad squad, MapDoor door)
        {
            return CostForSquadToUseDoor(door, squad.CurrentMapSquadBehaviour.TravelTimeModifier);
        }

        private int CostForSquadToUseDoor(MapDoor door, float travelTimeModifier)
        {
            // Rounds up: TimeCost 3 with modifier 1.5 costs 5, and a modifier of 1 leaves TimeCost
            // unchanged.
            return Mathf.CeilToInt(door.TimeCost * travelTimeModifier);
        }

        private float PathfindingHeuristic(MapArea a, MapArea b)
        {
            var aPosition = a.GetSpawnPosition();
            var bPosition = b.GetSpawnPosition();

            // Manhattan distance on x and y only; spawn positions (0,0) and (3,4) give 7.
            return Mathf.Abs(aPosition.x - bPosition.x) + Mathf.Abs(aPosition.y - bPosition.y);
        }

        private MapDoorCollider FindBestUsableDoorToArea(MapArea source, MapArea destination, bool ignoreAllDoorTasks, string[] ignoreDoorTasksByTag)
        {
            MapDoorCollider doorCollider = null;
            // Only a strictly lower raw TimeCost replaces the pick, so ties keep the earlier door;
            // null when no usable door leads there.
            int minCost = int.MaxValue;

            foreach (var door in source.doorColliders)
            {
                if (door.GetDestinationAreaID() == destination.areaID && CanSquadUseDoor(door.Door, ignoreAllDoorTasks, ignoreDoorTasksByTag))
                {
                    var cost = door.Door.TimeCost;

                    if (cost < minCost)
                    {
                        minCost = cost;
                        doorCollider = door;
                    }
                }
            }

            return doorCollider;
        }

        /// <summary>
        /// Calculates the most basic path between two task points.
        /// </summary>
        public List<Vector3> SimpleCalculatePathFromTaskToTask(MapTaskPoint startTask, MapTaskPoint endTask)
        {
            var startArea = startTask.area;
            var endArea = endTask.area;
            
            // Same A* shape as the squad search, but no door is blocked, every hop costs 1 and the
            // heuristic uses the areas' average points.
            var frontier = new PriorityQueue<MapArea>();
            frontier.Enqueue(startArea, 0);
            var cameFrom = new Dictionary<MapArea, MapArea>();
            var costSoFar = new Dictionary<MapArea, int>();
            cameFrom[startArea] = null;
            costSoFar[startArea] = 0;

            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();

                if (current == endArea)
                {
                    break;
                }

                for (int i = 0, iLen = current.doorColliders.Count; i < iLen; i++)
                {
                    var doorCollider = current.doorColliders[i];

                    var neighbor = doorCollider.GetDestinationArea();

                    // Uniform hop cost makes the search minimise the number of doors crossed.
                    var newCost = costSoFar[current] + 1;

                    if (!costSoFar.ContainsKey(neighbor) || newCost < costSoFar[neighbor])
                    {
                        costSoFar[neighbor] = newCost;
                        var priority = newCost + SimplePathfindingHeuristic(endArea, neighbor);
                        frontier.Enqueue(neighbor, priority);
                        cameFrom[neighbor] = current;
                    }
                }
            }

            var pathToDestination = new List<Vector3>();

            if (cameFrom.ContainsKey(endArea))
            {
                var current = endArea;

                while (cameFrom[current] != null)
                {
                    var bestDoorCollider = SimpleFindDoorToArea(cameFrom[current], current);
                    // Door path points run from the start collider's side; since the list is built
                    // end-to-start and reversed later, leaving through the start collider adds
                    // them backwards so they end up in travel order.
                    if (bestDoorCollider == bestDoorCollider.doorPath.startCollider)
                    {
                        for (int i = bestDoorCollider.doorPath.points.Count - 1; i >= 0; i--)
                        {
                            pathToDestination.Add(bestDoorCollider.doorPath.points[i].position);
                        }
                    }
                    else
                    {
                        for (int i = 0, iLen = bestDoorCollider.doorPath.points.Count; i < iLen; i++)
                        {
                            pathToDestination.Add(bestDoorCollider.doorPath.points[i].position);
                        }
                    }
                    
                    current = cameFrom[current];
                }

                pathToDestination.Reverse();
            }
            
            // Task positions bracket the door points; with no route, or both tasks in one area,
            // the result is just these two positions.
            pathToDestination.Insert(0, startTask.transform.position);
            pathToDestination.Add(endTask.transform.position);

            return pathToDestination;
        }
        
        private float SimplePathfindingHeuristic(MapArea a, MapArea b)
        {
            var aPosition = a.GetAveragePoint();
            var bPosition = b.GetAveragePoint();

            // Manhattan distance on x and y between the areas' average points.
            return Mathf.Abs(aPosition.x - bPosition.x) + Mathf.Abs(aPosition.y - bPosition.y);
        }
        
        private MapDoorCollider SimpleFindDoorToArea(MapArea source, MapArea destination)
        {
            // Returns the first collider that leads to the destination, without comparing costs;
            // null if none does.
            foreach (var doorCollider in source.doorColliders)
            {
                if (doorCollider.GetDestinationArea() == destination)
                {
                    return doorCollider;
                }
            }

            return null;
        }
    }
}
