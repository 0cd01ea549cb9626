/*
 * Map graph data stored as an editor asset. For each map, it records every area's connected areas,
 * door pairings, task points with placement tags and optional core point. GenerateData fills these
 * tables from a MapComposition. Queries then use the tables for area-distance searches, door
 * partner lookups and task-point tag checks against runtime MapArea and MapDoor objects. Unity
 * does not serialize dictionaries, so each level copies its dictionaries into parallel key and
 * value lists before serialization and rebuilds them afterwards.
 */
using static Peltetix.SRRW.Engine.Map;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data 
{
    [CreateAssetMenu(fileName = "MapMetaData", menuName = "MapMetaData")]
    public class MapMetaData : ScriptableObject, ISerializationCallbackReceiver 
    {
        [System.Serializable]
        public class MapData : ISerializationCallbackReceiver 
        {
            [SerializeField]
            List<string> areaIDs;
            [SerializeField]
            List<AreaData> areaData;

            /// <summary>
            /// Adds or replaces one entry per area ID; areas missing from the composition keep
            /// whatever was stored before.
            /// </summary>
            public void GenerateData(Graphics.MapComposition mapComposition) {
                foreach (var area in mapComposition.areas) {
                    var areaData = new AreaData();
                    areaData.areaID = area.areaID;
                    areaData.background = area.background;
                    foreach (var doorCollider in area.doorColliders) {
                        // One connected ID is added per door, so two doors to the same area list
                        // it twice; FindAreas skips repeats through its checked set.
                        areaData.connectedAreaIDs.Add (doorCollider.GetDestinationAreaID());

                        // Doors are keyed by reference ID, so a repeated ID in one area overwrites
                        // the earlier door; the partner's reference and area are saved for
                        // GetOtherDoor.
                        areaData.doorColliders[doorCollider.referenceID] = new DoorColliderData {
                            doorReferenceID = doorCollider.referenceID,
                            doorAreaID = area.areaID,
                            otherDoorReferenceID = doorCollider.GetOtherDoorCollider().referenceID,
                            otherDoorAreaID = doorCollider.GetDestinationAreaID()
                        };
                    }

                    foreach (var taskPoint in area.taskPoints) {
                        var taskPointData = new MapMetaData.TaskPointData();
                        taskPointData.taskPointID = taskPoint.taskPointID;

                        // Tags are copied into the data's own list; a repeated task point ID keeps
                        // the last one.
                        taskPointData.placementTags.AddRange(taskPoint.placementTags);
                        areaData.taskPoints[taskPoint.taskPointID] = taskPointData;
                    }

                    // Unity's serializer restores a null serializable field as an empty object, so
                    // hasCorePoint, not a null check on corePointData, tells whether a core point
                    // exists.
                    if (area.corePoint != null) {
                        var corePointData = new MapMetaData.TaskPointData();
                        corePointData.taskPointID = area.corePoint.taskPointID;
                        corePointData.placementTags.AddRange(area.corePoint.placementTags);
                        areaData.corePointData = corePointData;
                        areaData.hasCorePoint = true;
                    } else {
                        areaData.hasCorePoint = false;
                    }

                    areas[area.areaID] = areaData;
                }

            }

            public Dictionary<string, AreaData> areas = new Dictionary<string, AreaData>();

            /// <summary>
            /// Breadth-first search over connectedAreaIDs that returns areas whose hop distance
            /// from origin lies between the two bounds, inclusive. Each outer pass drains only the
            /// areas queued when the pass began, which is one distance level, and checkIndex is
            /// that level's distance. Example: min 1, max 2 returns the neighbours and their
            /// neighbours; min 0 also returns origin.
            /// </summary>
            public List<MapArea> FindAreas(MapArea origin, int minimumProximity, int maximumProximity) {
                var results = new List<MapArea>();

                var toCheck = new List<MapArea>();
                var checkIndex = 0;
                // Areas are marked when queued, not when visited, so each area is queued once, at
                // its shortest distance.
                var checked_ = new HashSet<MapArea>();
                toCheck.Add(origin);
                checked_.Add(origin);

                while (toCheck.Count > 0) {
                    for (int i = 0, count = toCheck.Count; i < count; i++) {
                        var area = toCheck[0];
                        toCheck.RemoveAt(0);

                        if (checkIndex >= minimumProximity)
                            results.Add(area);

                        var data = areas[area.ID];
                        foreach (var areaID in data.connectedAreaIDs) {
                            // An ID stored in the metadata but absent from the runtime map is
                            // logged and skipped, and the search continues.
                            if (!origin.Map.Areas.Has(areaID)) {
                                Debug.LogErrorFormat("The map {0} does not contain the area ID {1}", origin.Map.ID, areaID);
                                continue;
                            }

                            var mapArea = origin.Map.Areas[areaID];
                            if (checked_.Contains(mapArea)) continue;
                            toCheck.Add(mapArea);
                            checked_.Add(mapArea);
                        }
                    }

                    // After maximumProximity the loop stops and leaves farther areas queued but
                    // unvisited; origin's level always runs.
                    checkIndex++;
                    if (checkIndex > maximumProximity) break;
                }

                return results;
            }

            /// <summary>
            /// Uses the stored pairing: looks up the door by area and reference ID, then searches
            /// the destination area's doors for the partner's reference ID. Returns null for a null
            /// door, an unknown area or door, or no matching partner.
            /// </summary>
            public MapDoor GetOtherDoor(MapDoor door) {
                if (door != null && areas.ContainsKey(door.MapArea.ID)) {
                    var areaData = areas[door.MapArea.ID];
                    if (areaData.doorColliders.ContainsKey(door.ReferenceID)) {
                        var doorCollider = areaData.doorColliders[door.ReferenceID];
                        return door.MapArea.Map.Areas[doorCollider.otherDoorAreaID].Doors.Find(d => d.ReferenceID == doorCollider.otherDoorReferenceID);
                    }
                }

                return null;
            }

            public bool HasArea(string areaID) {
                return areas.ContainsKey(areaID);
            }

            /// <summary>
            /// With core set, only the core point is tested; otherwise any task point whose tags
            /// include every requested tag qualifies. Example: {a} matches [a, b] but {a, c} does
            /// not. areaID must exist in areas.
            /// </summary>
            public bool DoesAreaHaveTaskPointForTags(string areaID, HashSet<string> placementTags, bool core) {
                if (core)
                    return areas[areaID].hasCorePoint && placementTags.IsSubsetOf(areas[areaID].corePointData.placementTags);

                foreach (var taskPoint in areas[areaID].taskPoints) {
                    if (placementTags.IsSubsetOf(taskPoint.Value.placementTags))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Lazily yields each area's task points; core points are stored separately and are not
            /// included.
            /// </summary>
            public IEnumerable<TaskPointData> GetAllTaskPoints() {
                foreach (var area in areas.Values)
                    foreach (var taskPoint in area.taskPoints.Values)
                        yield return taskPoint;
            }

            /// <summary>
            /// Rebuilds by index from the parallel lists, which must have equal lengths; a repeated
            /// key keeps the later value.
            /// </summary>
            void ISerializationCallbackReceiver.OnAfterDeserialize() {
                areas = new Dictionary<string, AreaData>();
                for (var i = 0; i < areaIDs.Count; i++) {
                    areas[areaIDs[i]] = areaData[i];
                }
            }

            void ISerializationCallbackReceiver.OnBeforeSerialize() {
                areaIDs = new List<string>();
                areaData = new List<AreaData>();
                foreach (var kvp in areas) {
                    areaIDs.Add(kvp.Key);
                    areaData.Add(kvp.Value);
                }
            }
        }

        [System.Serializable]
        public class AreaData: ISerializationCallbackReceiver {
            [SerializeField]
            List<string> doorReferenceIDs;
            [SerializeField]
            List<DoorColliderData> doorColliderData;
            [SerializeField]
            List<string> taskPointIDs;
            [SerializeField]
            List<TaskPointData> taskPointData;

            public string areaID;
            public List<string> connectedAreaIDs = new List<string>();
            public Dictionary<string, DoorColliderData> doorColliders = new Dictionary<string, DoorColliderData>();
            public Dictionary<string, TaskPointData> taskPoints = new Dictionary<string, TaskPointData>();
            public bool hasCorePoint;
            public TaskPointData corePointData;
            public string background;

            void ISerializationCallbackReceiver.OnAfterDeserialize() {
                doorColliders = new Dictionary<string, DoorColliderData>();
                for (var i = 0; i < doorReferenceIDs.Count; i++) {
                    doorColliders[doorReferenceIDs[i]] = doorColliderData[i];
                }

                taskPoints = new Dictionary<string, TaskPointData>();
                for (var i = 0; i < taskPointIDs.Count; i++) {
                    taskPoints[taskPointIDs[i]] = taskPointData[i];
                }
            }

            void ISerializationCallbackReceiver.OnBeforeSerialize() {
                doorReferenceIDs = new List<string>();
                doorColliderData = new List<DoorColliderData>();
                foreach (var kvp in doorColliders) {
                    doorReferenceIDs.Add(kvp.Key);
                    doorColliderData.Add(kvp.Value);
                }

                taskPointIDs = new List<string>();
                taskPointData = new List<TaskPointData>();
                foreach (var kvp in taskPoints) {
                    taskPointIDs.Add(kvp.Key);
                    taskPointData.Add(kvp.Value);
                }
            }
        }

        [System.Serializable]
        public class DoorColliderData {
            public string doorReferenceID;
            public string doorAreaID;
            public string otherDoorReferenceID;
            public string otherDoorAreaID;
        }

        [System.Serializable]
        public class TaskPointData {
            public string taskPointID;
            public List<string> placementTags = new List<string>();
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize() {
            maps = new Dictionary<string, MapData>();
            for (var i = 0; i < mapNames.Count; i++) {
                maps[mapNames[i]] = mapData[i];
            }
        }

        [SerializeField]
        List<string> mapNames;
        [SerializeField]
        List<MapData> mapData;

        /// <summary>
        /// Copies maps into the lists before Unity writes the asset, so changes made only to the
        /// dictionary are saved.
        /// </summary>
        void ISerializationCallbackReceiver.OnBeforeSerialize() {
            mapNames = new List<string>();
            mapData = new List<MapData>();
            foreach (var kvp in maps) {
                mapNames.Add(kvp.Key);
                mapData.Add(kvp.Value);
            }
        }

        public Dictionary<string, MapData> maps = new Dictionary<string, MapData>();
    }

}
