/*
 * Converts live game objects (planets, maps, squads, units, quests and resources) into flat
 * serializable records and back, using string IDs as references. Each kind of element is held in a
 * SavedGameElementCollection. It maps an ID to a save record, writes each element only once, and
 * hands back one shared instance per ID on load, so references between elements survive a round
 * trip. Records store other elements as IDs from the owning save's collections, static data by its
 * id looked up through the game context, and dictionaries as parallel key and value lists. Before
 * serialization each collection flattens its dictionary into lists, and after deserialization it
 * rebuilds the dictionary; its Initialize must bind the save and factories before anything is
 * loaded.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGameSave
    {
        #region Planets

        /// <summary>
        /// Maps string IDs to save records of type T2 and builds live elements of type T1 from
        /// them. Save writes a record only the first time it sees an ID, and Load returns one
        /// cached instance per ID. Two records that point at the same element therefore still share
        /// it after loading.
        /// </summary>
        [Serializable]
        public class SavedGameElementCollection<T1, T2> : ISerializationCallbackReceiver where T1 : GameElement where T2 : GameElementSave
        {
            /// <summary>
            /// Serialized half of the flattened dictionary: ids[i] is the key for elements[i].
            /// OnBeforeSerialize rewrites both lists and OnAfterDeserialize reads them; dict is the
            /// working copy between those points.
            /// </summary>
            [SerializeField]
            private List<string> ids = new List<string>();

            [SerializeField]
            private List<T2> elements = new List<T2>();

            /// <summary>
            /// Working lookup from ID to record. It is not serialized because the Unity serializer
            /// does not store dictionaries, so it is rebuilt from the two lists after
            /// deserialization.
            /// </summary>
            [NonSerialized]
            private Dictionary<string, T2> dict = new Dictionary<string, T2>();

            /// <summary>
            /// Elements already built by Load, keyed by ID. This keeps one instance per ID and is
            /// never persisted.
            /// </summary>
            [NonSerialized]
            private Dictionary<string, T1> cache = new Dictionary<string, T1>();

            /// <summary>
            /// Factories supplied by Initialize. They are not serialized, so a deserialized
            /// collection cannot Load or Save new entries until Initialize has run on it.
            /// </summary>
            [NonSerialized]
            private Func<T1> elementGenerator;

            [NonSerialized]
            private Func<T2> saveGenerator;

            /// <summary>
            /// Reattaches each stored record to the owning save, through which records reach the
            /// other collections, and installs the two factories. Subclasses call this from their
            /// constructor and from their public one-argument Initialize.
            /// </summary>
            protected void Initialize(SRRWGameSave save, Func<T1> elementGenerator, Func<T2> saveGenerator)
            {
                if (elements != null)
                {
                    // Walks the list rather than dict. OnAfterDeserialize fills dict with these
                    // same record objects, so initializing the list covers every dict value.
                    for (int i = 0, count = elements.Count; i < count; i++)
                    {
                        elements[i].Initialize(save);
                    }
                }

                this.elementGenerator = elementGenerator;
                this.saveGenerator = saveGenerator;
            }

            /// <summary>
            /// Returns the raw record, not a live element. An ID that was never saved or read in
            /// throws KeyNotFoundException.
            /// </summary>
            public T2 this[string id] => dict[id];

            public T1 Load(string id)
            {
                // A null or empty ID stands for a missing reference and loads as null.
                if (string.IsNullOrEmpty(id))
                {
                    return null;
                }

                // The field is null when the instance was created without running field
                // initializers, as binary deserialization does, so it is recreated lazily here.
                if (cache == null)
                {
                    cache = new Dictionary<string, T1>();
                }

                // First request for this ID in this collection: build an empty element from the
                // factory, then fill it from its record.
                if (!cache.ContainsKey(id))
                {
                    T1 result = elementGenerator();

                    // The element goes into the cache before result.Load runs. If filling it leads
                    // back to the same ID, for example a trait pointing to its squad, the nested
                    // Load finds this partly filled instance instead of recursing without end.
                    cache[id] = result;

                    // dict[id] throws KeyNotFoundException when the ID has no record.
                    result.Load(dict[id]);
                }
                
                return cache[id];
            }

            /// <summary>
            /// Builds a new collection and adds the elements without a selector key.
            /// </summary>
            public GameElementCollection<T1> Load(List<string> ids)
            {
                return Load(ids, null, null);
            }

            /// <summary>
            /// Loads every ID in list order and adds the results to collection, creating one when
            /// none is passed. When idSelector is given, it receives each ID's stored record, and
            /// its result goes to collection.Add with the element. A null ids list returns the
            /// collection unchanged.
            /// </summary>
            public GameElementCollection<T1> Load(List<string> ids, GameElementCollection<T1> collection, Func<T2, string> idSelector)
            {
                if (collection == null)
                {
                    collection = new GameElementCollection<T1>(null);
                }

                if (ids != null)
                {
                    for (int i = 0, count = ids.Count; i < count; i++)
                    {
                        // Goes through the cache, so an ID listed twice adds the same instance
                        // twice.
                        var result = Load(ids[i]);

                        if (idSelector != null)
                        {
                            // The selector reads the record by the listed ID, not by the element,
                            // so it sees exactly what was stored.
                            collection.Add(result, idSelector(dict[ids[i]]));
                        }
                        else
                        {
                            collection.Add(result);
                        }
                    }
                }

                return collection;
            }

            /// <summary>
            /// Returns the element's ID as the reference to store. A null element saves as null,
            /// and Load turns that back into null.
            /// </summary>
            public string Save(T1 element)
            {
                if (element == null)
                {
                    return null;
                }

                // Only the first Save of an ID writes a record. Later calls in the same save
                // return the ID without writing the element again.
                if (!dict.ContainsKey(element.ID))
                {
                    var save = saveGenerator();

                    // The record is registered before element.Save fills it. A chain of references
                    // that leads back to this element stops at the ContainsKey check above.
                    dict[element.ID] = save;

                    element.Save(save);
                }

                return element.ID;
            }

            /// <summary>
            /// Returns the IDs in the collection's order, and each element is saved by the
            /// single-element Save.
            /// </summary>
            public List<string> Save(GameElementCollection<T1> elements)
            {
                var result = new List<string>();

                for (int i = 0, count = elements.Count; i < count; i++)
                {
                    // A null entry becomes a null ID, which keeps the positions of the other
                    // entries.
                    result.Add(Save(elements[i]));
                }

                return result;
            }

            /// <summary>
            /// Flattens dict into fresh lists, so the serialized data holds exactly the current
            /// entries. Example: dict {a: r1, b: r2} gives ids [a, b] and elements [r1, r2] in
            /// dictionary enumeration order.
            /// </summary>
            public void OnBeforeSerialize()
            {
                ids = new List<string>();
                elements = new List<T2>();

                foreach (var entry in dict)
                {
                    ids.Add(entry.Key);
                    elements.Add(entry.Value);
                }
            }

            public void OnAfterDeserialize()
            {
                // Rebuilds dict by pairing ids[i] with elements[i]; a repeated ID keeps the later
                // record.
                dict = new Dictionary<string, T2>();

                for (int i = 0, count = ids.Count; i < count; i++)
                {
                    dict[ids[i]] = elements[i];
                }
            }

            /// <summary>
            /// These hooks serve System.Runtime.Serialization formatters, which do not call Unity's
            /// ISerializationCallbackReceiver. Binary saves therefore run the same flatten and
            /// rebuild steps.
            /// </summary>
            [System.Runtime.Serialization.OnSerializing]
            private void OnBinarySerializing(System.Runtime.Serialization.StreamingContext context)
            {
                OnBeforeSerialize();
            }

            [System.Runtime.Serialization.OnDeserialized]
            private void OnBinaryDeserialized(System.Runtime.Serialization.StreamingContext context)
            {
                OnAfterDeserialize();
            }
        }

        /// <summary>
        /// Record for a planet set. Its static data is stored by id, its planets and selected
        /// planet through save.planets, and its previous and next sets through save.planetSets.
        /// Each Load method resolves one field and each Save method writes one.
        /// </summary>
        [Serializable]
        public class PlanetSetSave : GameElementSave
        {
            [SerializeField]
            private string planetSetData;

            [SerializeField]
            private List<string> planets;

            [SerializeField]
            private string previousPlanetSet;

            [SerializeField]
            private string nextPlanetSet;

            [SerializeField]
            private string selectedPlanet;

            public PlanetSetSave(SRRWGameSave save) : base(save)
            {
            }

            public PlanetSetData LoadPlanetSetData()
            {
                // Looks up the stored id through the game context's definitions.
                return save.context.Game.GetPlanetSetData(planetSetData);
            }

            public GameElementCollection<Planet> LoadPlanets()
            {
                return save.planets.Load(planets);
            }

            public PlanetSet LoadPreviousPlanetSet()
            {
                // Linked sets go through the shared collection. If set A's next is B and B's
                // previous is A, each loads as a single instance.
                return save.planetSets.Load(previousPlanetSet);
            }
            
            public PlanetSet LoadNextPlanetSet()
            {
                return save.planetSets.Load(nextPlanetSet);
            }

            public Planet LoadSelectedPlanet()
            {
                return save.planets.Load(selectedPlanet);
            }

            public void SavePlanetSetData(PlanetSetData planetSetData)
            {
                // Only the id is kept; the data is looked up again from the game definitions on
                // load, and a null argument throws.
                this.planetSetData = planetSetData.id;
            }

            public void SavePlanets(GameElementCollection<Planet> planets)
            {
                // Each planet is written once into save.planets, and the set keeps only the
                // ordered ID list.
                this.planets = save.planets.Save(planets);
            }

            public void SavePreviousPlanetSet(PlanetSet previousPlanetSet)
            {
                this.previousPlanetSet = save.planetSets.Save(previousPlanetSet);
            }

            public void SaveNextPlanetSet(PlanetSet nextPlanetSet)
            {
                this.nextPlanetSet = save.planetSets.Save(nextPlanetSet);
            }

            public void SaveSelectedPlanet(Planet selectedPlanet)
            {
                this.selectedPlanet = save.planets.Save(selectedPlanet);
            }
        }
        #endregion

        #region Maps

        /// <summary>
        /// Collection of map records. The constructor binds it at once, and Initialize can bind the
        /// same collection again.
        /// </summary>
        [Serializable]
        public class SavedMapCollection : SavedGameElementCollection<Map, MapSave>
        {
            public SavedMapCollection(SRRWGameSave save)
            {
                Initialize(save);
            }

            public void Initialize(SRRWGameSave save)
            {
                // Maps are built with the save's game context, and map records with the save
                // itself.
                Initialize(save, () => new Map(save.context), () => new MapSave(save));
            }
        }
        #endregion

        #region Squads

        #region Unlockables
        /// <summary>
        /// Holds an unlock type with string keys and boolean values as two separate lists, the
        /// shape this file uses for data a plain serializable class can carry.
        /// </summary>
        [Serializable]
        private class SavedUnlockState
        {
            public SRRWGame.UnlockType type;
            public List<string> keys;
            public List<bool> values;
        }
        #endregion

        #region Units
        /// <summary>
        /// Units follow the same pattern as maps. Construction binds the collection, and Initialize
        /// binds it again with unit and unit-record factories.
        /// </summary>
        [Serializable]
        public class SavedUnitCollection : SavedGameElementCollection<Unit, UnitSave>
        {
            public SavedUnitCollection(SRRWGameSave save)
            {
                Initialize(save);
            }

            public void Initialize(SRRWGameSave save)
            {
                Initialize(save, () => new Unit(save.context), () => new UnitSave(save));
            }
        }

        [Serializable]
        public class SavedUnitPowerCollection : SavedGameElementCollection<UnitPower, UnitPowerSave>
        {
            public SavedUnitPowerCollection(SRRWGameSave save)
            {
                Initialize(save);
            }

            public void Initialize(SRRWGameSave save)
            {
                Initialize(save, () => new UnitPower(save.context), () => new UnitPowerSave(save));
            }
        }

        [Serializable]
        public class SavedUnitEffectCollection : SavedGameElementCollection<UnitEffect, UnitEffectSave>
        {
            public SavedUnitEffectCollection(SRRWGameSave save)
            {
                Initialize(save);
            }

            public void Initialize(SRRWGameSave save)
            {
                Initialize(save, () => new UnitEffect(save.context), () => new UnitEffectSave(save));
            }
        }

        [Serializable]
        public class SavedUnitTraitCollection : SavedGameElementCollection<UnitTrait, UnitTraitSave>
        {
            public SavedUnitTraitCollection(SRRWGameSave save)
            {
                Initialize(save);
            }

            public void Initialize(SRRWGameSave save)
            {
                Initialize(save, () => new UnitTrait(save.context), () => new UnitTraitSave(save));
            }
        }

        [Serializable]
        public class SavedComboCollection : SavedGameElementCollection<Combo, ComboSave>
        {
            public SavedComboCollection(SRRWGameSave save)
            {
                Initialize(save);
            }

            public void Initialize(SRRWGameSave save)
            {
                Initialize(save, () => new Combo(save.context), () => new ComboSave(save));
            }
        }
        #endregion

        #region Squads
        /// <summary>
        /// Squads are stored through the shared collection, so traits, quests and other squads that
        /// refer to a squad by ID load the same instance.
        /// </summary>
        [Serializable]
        public class SavedSquadCollection : SavedGameElementCollection<Squad, SquadSave>
        {
            public SavedSquadCollection(SRRWGameSave save)
            {
                Initialize(save);
            }

            public void Initialize(SRRWGameSave save)
            {
                Initialize(save, () => new Squad(save.context), () => new SquadSave(save));
            }
        }

        /// <summary>
        /// Record for one squad. Units, maps, squads, traits and adversaries are stored as IDs
        /// through the save's collections. Areas, doors and tasks are stored as keys inside the
        /// current map's record, so they can only be saved once that map is saved.
        /// </summary>
        [Serializable]
        public class SquadSave : GameElementSave
        {
            /// <summary>
            /// Flat form of a patrol movement, with hours kept for every type. MoveToDoor fills map
            /// and door, TravelThroughDoor also fills destination and destinationDoor, and
            /// MoveToTask fills map and task.
            /// </summary>
            [Serializable]
            public class SavedSquadMapMovement
            {
                public Squad.SquadMapMovement.MovementType type;
                public string map;
                public string door;
                public string destination;
                public string destinationDoor;
                public string task;
                public int hours;
            }

            [SerializeField]
            private string squadData;

            [SerializeField]
            private bool isPlayerSquad;

            [SerializeField]
            private bool suppressMapIntro;

            /// <summary>
            /// Six fixed unit slots. An empty slot holds null, and an index outside 0 to 5 throws.
            /// </summary>
            [SerializeField]
            private string[] units = new string[6];

            [SerializeField]
            private List<string> newHires;

            [SerializeField]
            private List<string> removedUnits;

            [SerializeField]
            private string currentMap;

            [SerializeField]
            private string currentArea;

            [SerializeField]
            private string currentSquad;

            [SerializeField]
            private string currentDoor;

            [SerializeField]
            private string currentTask;

            [SerializeField]
            private bool engagedPlayer;

            [SerializeField]
            private string currentMapSquadBehaviour;

            [SerializeField]
            private int currentElapsedTime;

            /// <summary>
            /// Marks whether currentPatrolMovement holds data. The Unity serializer restores a
            /// serializable class field as an object even when nothing was stored, so the nested
            /// field alone cannot signal absence.
            /// </summary>
            [SerializeField]
            private bool hasCurrentPatrolMovement;

            [SerializeField]
            private SavedSquadMapMovement currentPatrolMovement;

            [SerializeField]
            private List<string> squadTraits;

            [SerializeField]
            private string adversary;

            [SerializeField]
            private int tier;

            [SerializeField]
            private string adversaryUnit;

            [SerializeField]
            private bool enabledManeuvers;

            [SerializeField]
            private string leader;

            [SerializeField]
            private bool legacyAdversaryUnitSaveFix;

            public SquadSave(SRRWGameSave save) : base(save)
            {
            }

            /// <summary>
            /// Enemy and player squad definitions are separate tables, and isPlayerSquad decides
            /// which one the stored id is looked up in.
            /// </summary>
            public SquadData LoadSquadData()
            {
                if (!isPlayerSquad)
                {
                    return save.context.Game.GetEnemySquadData(squadData);
                }
                return save.context.Game.GetPlayerSquadData(squadData);
            }

            public bool LoadIsPlayerSquad()
            {
                return isPlayerSquad;
            }

            public Unit LoadUnit(int index)
            {
                // Slot content goes through save.units, so a unit that also appears as leader or
                // adversary unit is the same instance.
                return save.units.Load(units[index]);
            }
            
            public bool LoadSuppressMapIntro()
            {
                return suppressMapIntro;
            }

            public GameElementCollection<Unit> LoadNewHires()
            {
                // New hires and removed units are ordered ID lists resolved through the same unit
                // collection.
                return save.units.Load(newHires);
            }

            public GameElementCollection<Unit> LoadRemovedUnits()
            {
                return save.units.Load(removedUnits);
            }

            public Map LoadCurrentMap()
            {
                return save.maps.Load(currentMap);
            }

            public Map.MapArea LoadCurrentArea()
            {
                // Areas, doors and tasks are keys within the map record named by currentMap. With
                // no current map there is nothing to look them up in, so null is returned.
                if (string.IsNullOrEmpty(currentMap))
                {
                    return null;
                }

                // Reads through the map record indexer, which throws if currentMap names no stored
                // map.
                return save.maps[currentMap].LoadArea(currentArea);
            }

            public Squad LoadCurrentSquad()
            {
                // Another squad is referenced by ID; an empty field loads as null.
                return save.squads.Load(currentSquad);
            }

            public Map.MapDoor LoadCurrentDoor()
            {
                if (string.IsNullOrEmpty(currentMap))
                {
                    return null;
                }

                return save.maps[currentMap].LoadDoor(currentDoor);
            }

            public Map.MapTask LoadCurrentTask()
            {
                if (string.IsNullOrEmpty(currentMap))
                {
                    return null;
                }

                return save.maps[currentMap].LoadTask(currentTask);
            }

            public bool LoadEngagedPlayer()
            {
                return engagedPlayer;
            }

            public MapSquadBehaviourData LoadCurrentMapSquadBehaviour()
            {
                return save.context.Game.GetMapSquadBehaviour(currentMapSquadBehaviour);
            }

            public int LoadCurrentElapsedTime()
            {
                return currentElapsedTime;
            }
            
            /// <summary>
            /// Rebuilds the movement from its flat record. Door, area and task keys are resolved in
            /// the map record named by map, and the constructor overload matches the type. An
            /// absent movement or an unhandled type gives null.
            /// </summary>
            public Squad.SquadMapMovement LoadCurrentPatrolMovement()
            {
                Squad.SquadMapMovement result = null;

                if (hasCurrentPatrolMovement)
                {
                    switch (currentPatrolMovement.type)
                    {
                        case Squad.SquadMapMovement.MovementType.MoveToDoor:
                            result = new Squad.SquadMapMovement(save.maps[currentPatrolMovement.map].LoadDoor(currentPatrolMovement.door), currentPatrolMovement.hours);
                            break;
                        case Squad.SquadMapMovement.MovementType.TravelThroughDoor:
                            // Door, destination area and destination door are all looked up in the
                            // one map recorded for the movement.
                            var door = save.maps[currentPatrolMovement.map].LoadDoor(currentPatrolMovement.door);
                            var destination = save.maps[currentPatrolMovement.map].LoadArea(currentPatrolMovement.destination);
                            var destinationDoor = save.maps[currentPatrolMovement.map].LoadDoor(currentPatrolMovement.destinationDoor);
                            result = new Squad.SquadMapMovement(door, destination, destinationDoor, currentPatrolMovement.hours);
                            break;
                        case Squad.SquadMapMovement.MovementType.MoveToTask:
                            // The MapTaskSave helper resolves the task from the map id and task
                            // key. This is the reverse of the out parameters written in
                            // SaveCurrentPatrolMovement.
                            result = new Squad.SquadMapMovement(MapSave.MapTaskSave.Load(save, currentPatrolMovement.map, currentPatrolMovement.task), currentPatrolMovement.hours);
                            break;
                    }
                }

                return result;
            }

            public GameElementCollection<SquadTrait> LoadSquadTraits()
            {
                return save.squadTraits.Load(squadTraits);
            }

            public Adversary.Adversary LoadAdversary()
            {
                // Adversaries live in their own collection on the save and are referenced here by
                // ID.
                return save.adversaries.Load(adversary);
            }

            public int LoadTier()
            {
                return tier;
            }
            public Unit LoadAdversaryUnit()
            {
                // Adversary unit and leader are plain unit IDs, resolved through save.units like
                // the slots.
                return save.units.Load(adversaryUnit);
            }
            public bool LoadEnabledManeuvers()
            {
                return enabledManeuvers;
            }
            public Unit LoadLeader()
            {
                return save.units.Load(leader);
            }
            public bool LoadLegacyAdversaryUnitSaveFix()
            {
                return legacyAdversaryUnitSaveFix;
            }

            public void SaveSquadData(SquadData squadData)
            {
                // Stores the data id only. LoadSquadData needs isPlayerSquad set to the same side
                // to find it again.
                this.squadData = squadData.id;
            }

            public void SaveIsPlayerSquad(bool isPlayerSquad)
            {
                this.isPlayerSquad = isPlayerSquad;
            }

            public void SaveUnit(int index, Unit unit)
            {
                // Writes one slot only; slots not written keep their previous value.
                units[index] = save.units.Save(unit);
            }
            
            public void SaveSuppressMapIntro(bool suppressMapIntro)
            {
                this.suppressMapIntro = suppressMapIntro;
            }

            public void SaveNewHires(GameElementCollection<Unit> units)
            {
                this.newHires = save.units.Save(units);
            }

            public void SaveRemovedUnits(GameElementCollection<Unit> removedUnits)
            {
                this.removedUnits = save.units.Save(removedUnits);
            }

            public void SaveCurrentMap(Map currentMap)
            {
                this.currentMap = save.maps.Save(currentMap);
            }

            public void SaveCurrentArea(Map.MapArea currentArea)
            {
                // SaveCurrentMap must run first, because the area key is taken from the record
                // named by currentMap; with no current map the key is stored as null.
                // SaveCurrentDoor and SaveCurrentTask follow the same rule.
                this.currentArea = (!string.IsNullOrEmpty(currentMap)) ? save.maps[currentMap].SaveArea(currentArea) : null;
            }

            public void SaveCurrentSquad(Squad currentSquad)
            {
                this.currentSquad = save.squads.Save(currentSquad);
            }

            public void SaveCurrentDoor(Map.MapDoor currentDoor)
            {
                this.currentDoor = (!string.IsNullOrEmpty(currentMap)) ? save.maps[currentMap].SaveDoor(currentDoor) : null;
            }

            public void SaveCurrentTask(Map.MapTask currentTask)
            {
                this.currentTask = (!string.IsNullOrEmpty(currentMap)) ? save.maps[currentMap].SaveTask(currentTask) : null;
            }

            public void SaveEngagedPlayer(bool engagedPlayer)
            {
                this.engagedPlayer = engagedPlayer;
            }

            public void SaveCurrentMapSquadBehaviour(MapSquadBehaviourData currentMapSquadBehaviour)
            {
                this.currentMapSquadBehaviour = currentMapSquadBehaviour.id;
            }

            public void SaveCurrentElapsedTime(int currentElapsedTime)
            {
                this.currentElapsedTime = currentElapsedTime;
            }

            /// <summary>
            /// Flattens the movement into a new SavedSquadMapMovement. A null movement writes
            /// nothing here.
            /// </summary>
            public void SaveCurrentPatrolMovement(Squad.SquadMapMovement currentPatrolMovement)
            {
                if (currentPatrolMovement != null)
                {
                    this.hasCurrentPatrolMovement = true;
                    this.currentPatrolMovement = new SavedSquadMapMovement()
                    {
                        type = currentPatrolMovement.Type,
                        hours = currentPatrolMovement.Hours
                    };

                    // Type and hours are common, and the switch fills only the reference fields
                    // that the type uses.
                    switch (currentPatrolMovement.Type)
                    {
                        case Squad.SquadMapMovement.MovementType.MoveToDoor:
                            // Saving the door's own map registers its record and yields the ID, so
                            // the indexer on the next line finds it. This holds even when that map
                            // differs from the squad's current map.
                            string doorMap = save.maps.Save(currentPatrolMovement.Door.MapArea.Map);
                            this.currentPatrolMovement.map = doorMap;
                            this.currentPatrolMovement.door = save.maps[doorMap].SaveDoor(currentPatrolMovement.Door);
                            break;
                        case Squad.SquadMapMovement.MovementType.TravelThroughDoor:
                            string travelMap = save.maps.Save(currentPatrolMovement.Door.MapArea.Map);
                            this.currentPatrolMovement.map = travelMap;
                            this.currentPatrolMovement.door = save.maps[travelMap].SaveDoor(currentPatrolMovement.Door);
                            // The destination area and door are keyed in the same map as the
                            // starting door.
                            this.currentPatrolMovement.destination = save.maps[travelMap].SaveArea(currentPatrolMovement.Destination);
                            this.currentPatrolMovement.destinationDoor = save.maps[travelMap].SaveDoor(currentPatrolMovement.DestinationDoor);
                            break;
                        case Squad.SquadMapMovement.MovementType.MoveToTask:
                            // The helper writes the map id and task key straight into the record's
                            // fields through out parameters.
                            MapSave.MapTaskSave.Save(save, currentPatrolMovement.Task, out this.currentPatrolMovement.map, out this.currentPatrolMovement.task);
                            break;
                    }
                }
            }

            public void SaveSquadTraits(GameElementCollection<SquadTrait> squadTraits)
            {
                // Squad traits are written into save.squadTraits, and each trait record points
                // back to this squad by ID.
                this.squadTraits = save.squadTraits.Save(squadTraits);
            }

            public void SaveAdversary(Adversary.Adversary adversary)
            {
                this.adversary = save.adversaries.Save(adversary);
            }

            public void SaveTier(int tier)
            {
                this.tier = tier;
            }
            public void SaveAdversaryUnit(Unit adversaryUnit)
            {
                this.adversaryUnit = save.units.Save(adversaryUnit);
            }
            public void SaveEnabledManeuvers(bool enabledManeuvers)
            {
                this.enabledManeuvers = enabledManeuvers;
            }
            public void SaveLeader(Unit leader)
            {
                this.leader = save.units.Save(leader);
            }
            public void SaveLegacyAdversaryUnitSaveFix(bool legacyAdversaryUnitSaveFix)
            {
                this.legacyAdversaryUnitSaveFix = legacyAdversaryUnitSaveFix;
            }
        }

        /// <summary>
        /// Record for one trait on a squad: its static data id, a reference back to the squad, and
        /// counters of elapsed hours, combats and missions.
        /// </summary>
        [Serializable]
        public class SquadTraitSave : GameElementSave
        {
            [SerializeField]
            private string squadTraitData;

            [SerializeField]
            private string squad;

            [SerializeField]
            private int elapsedHours;

            [SerializeField]
            private int elapsedCombats;

            [SerializeField]
            private int elapsedMissions;

            public SquadTraitSave(SRRWGameSave save) : base(save)
            {
            }

            /// <summary>
            /// Exposes the raw data id without resolving it through the game definitions.
            /// </summary>
            public string SquadTraitID => squadTraitData;

            public SquadTraitData LoadSquadTraitData()
            {
                return save.context.Game.GetSquadTraitData(squadTraitData);
            }

            public Squad LoadSquad()
            {
                // Goes through save.squads, so it returns the squad instance already cached for
                // that ID when there is one.
                return save.squads.Load(squad);
            }

            public int LoadElapsedHours()
            {
                return elapsedHours;
            }

            public int LoadElapsedCombats()
            {
                return elapsedCombats;
            }

            public int LoadElapsedMissions()
            {
                return elapsedMissions;
            }

            public void SaveSquadTraitData(SquadTraitData squadTraitData)
            {
                this.squadTraitData = squadTraitData.id;
            }

            public void SaveSquad(Squad squad)
            {
                // If the squad is already registered in this save, this only returns its ID;
                // otherwise it writes the squad's record first.
                this.squad = save.squads.Save(squad);
            }

            public void SaveElapsedHours(int elapsedHours)
            {
                this.elapsedHours = elapsedHours;
            }

            public void SaveElapsedCombats(int elapsedCombats)
            {
                this.elapsedCombats = elapsedCombats;
            }

            public void SaveElapsedMissions(int elapsedMissions)
            {
                this.elapsedMissions = elapsedMissions;
            }
        }
        #endregion
        #endregion

        #region Events
        [Serializable]
        public class SavedEventCollection : SavedGameElementCollection<EventStage, EventStageSave>
        {
            public SavedEventCollection(SRRWGameSave save)
            {
                Initialize(save);
            }

            public void Initialize(SRRWGameSave save)
            {
                // Event stages are built with the game context and recorded like the other
                // elements.
                Initialize(save, () => new EventStage(save.context), () => new EventStageSave(save));
            }
        }
        #endregion

        #region Equipment
        [Serializable]
        public class SavedEquipmentCollection : SavedGameElementCollection<Equipment, EquipmentSave>
        {
            public SavedEquipmentCollection(SRRWGameSave save)
            {
                Initialize(save);
            }

            public void Initialize(SRRWGameSave save)
            {
                // Equipment records are shared by every holder, so one item referenced from
                // several places is stored once.
                Initialize(save, () => new Equipment(save.context), () => new EquipmentSave(save));
            }
        }
        #endregion

        #region Merchants
        [Serializable]
        public partial class SavedMerchantCollection : SavedGameElementCollection<Merchant, MerchantSave>
        {
            /// <summary>
            /// Binds through the one-argument Initialize, as the other collections do.
            /// </summary>
            public SavedMerchantCollection(SRRWGameSave save)
            {
                Initialize(save);
            }
        }
        #endregion

        #region Quests
        /// <summary>
        /// Record for one quest: its static data id, the current step index, and the list of steps
        /// it runs through.
        /// </summary>
        [Serializable]
        public class QuestSave : GameElementSave
        {
            /// <summary>
            /// Flat form of one quest step. Quest, planet and adversary go through the save's
            /// collections and the mission by its data id. The step itself is stored as its quest
            /// id plus its position in that quest's step list.
            /// </summary>
            [Serializable]
            public struct QuestStepSave
            {
                [SerializeField]
                private string quest;

                [SerializeField]
                private string planet;

                [SerializeField]
                private string mission;

                [SerializeField]
                private string adversary;

                [SerializeField]
                private string stepQuest;

                [SerializeField]
                private int stepIndex;

                /// <summary>
                /// Example: stepQuest q with stepIndex 2 loads the third entry of GetQuestSteps(q).
                /// The position is read against the step list the game returns at load time.
                /// </summary>
                public Quest.QuestStep Load(SRRWGameSave save)
                {
                    return new Quest.QuestStep()
                    {
                        quest = save.quests.Load(quest),
                        planet = save.planets.Load(planet),
                        mission = save.context.Game.GetMissionData(mission),
                        adversary = save.adversaries.Load(adversary),
                        step = save.context.Game.GetQuestSteps(stepQuest)[stepIndex]
                    };
                }

                /// <summary>
                /// This is a struct method, so it fills only the copy it is called on, and the
                /// caller must store that copy afterwards.
                /// </summary>
                public void Save(SRRWGameSave save, Quest.QuestStep questStep)
                {
                    this.quest = save.quests.Save(questStep.quest);
                    this.planet = save.planets.Save(questStep.planet);
                    // Mission and step are static data, so a null mission or step throws here,
                    // while null quest, planet or adversary save as null IDs.
                    this.mission = questStep.mission.id;
                    this.adversary = save.adversaries.Save(questStep.adversary);
                    this.stepQuest = questStep.step.questID;
                    // IndexOf gives the step's position in its quest's list, for example 2 for the
                    // third step, or -1 when the list does not contain it.
                    this.stepIndex = save.context.Game.GetQuestSteps(questStep.step.questID).IndexOf(questStep.step);
                }
            }

            [SerializeField]
            private string questData;

            [SerializeField]
            private List<QuestStepSave> questSteps;

            [SerializeField]
            private int currentStep;

            public QuestSave(SRRWGameSave save) : base(save)
            {
            }

            public QuestData LoadQuestData()
            {
                // Resolves the stored id through the game definitions.
                return save.context.Game.GetQuestData(questData);
            }

            public int LoadCurrentStep()
            {
                return currentStep;
            }

            /// <summary>
            /// Builds a new step list on every call. The quests, planets and adversaries inside
            /// still come from the shared caches.
            /// </summary>
            public List<Quest.QuestStep> LoadQuestSteps()
            {
                var result = new List<Quest.QuestStep>();

                foreach (var item in questSteps)
                {
                    result.Add(item.Load(save));
                }

                return result;
            }

            public void SaveQuestData(QuestData questData)
            {
                this.questData = questData.id;
            }

            public void SaveCurrentStep(int currentStep)
            {
                this.currentStep = currentStep;
            }

            public void SaveQuestSteps(List<Quest.QuestStep> questSteps)
            {
                // The list is replaced rather than appended to, so a repeated save leaves only the
                // current steps.
                this.questSteps = new List<QuestStepSave>();

                foreach (var questStep in questSteps)
                {
                    // QuestStepSave is a struct: Save must fill it before Add copies it into the
                    // list, or the list would hold an empty copy.
                    QuestStepSave questStepSave = new QuestStepSave();

                    questStepSave.Save(save, questStep);

                    this.questSteps.Add(questStepSave);
                }
            }
        }

        /// <summary>
        /// Record for the quest generator: its quests by ID and a string-to-count table kept as two
        /// parallel lists.
        /// </summary>
        [Serializable]
        public class QuestGeneratorSave : GameElementSave
        {
            [SerializeField]
            private List<string> questOccurrenceKeys;

            [SerializeField]
            private List<int> questOccurrenceValues;

            [SerializeField]
            private List<string> quests;

            public QuestGeneratorSave(SRRWGameSave save) : base(save)
            {
            }

            /// <summary>
            /// Not loaded through a collection, so every call creates a new QuestGenerator and
            /// fills it from this record.
            /// </summary>
            public QuestGenerator Load()
            {
                var result = new QuestGenerator(save.context);
                result.Load(this);
                return result;
            }

            public void Save(QuestGenerator questGenerator)
            {
                // The generator writes its own state into this record.
                questGenerator.Save(this);
            }

            public GameElementCollection<Quest> LoadQuests()
            {
                return save.quests.Load(quests);
            }

            /// <summary>
            /// Pairs keys[i] with values[i]. For example, keys [a, b] and values [2, 1] give {a: 2,
            /// b: 1}, and a repeated key keeps the later count.
            /// </summary>
            public Dictionary<string, int> LoadQuestOccurrences()
            {
                var result = new Dictionary<string, int>();

                for (int i = 0, count = questOccurrenceKeys.Count; i < count; i++)
                {
                    result[questOccurrenceKeys[i]] = questOccurrenceValues[i];
                }

                return result;
            }

            public void SaveQuests(GameElementCollection<Quest> quests)
            {
                this.quests = save.quests.Save(quests);
            }

            public void SaveQuestOccurrences(Dictionary<string, int> questOccurrences)
            {
                // Both lists are replaced and filled in dictionary enumeration order, which keeps
                // each key beside its count.
                questOccurrenceKeys = new List<string>();
                questOccurrenceValues = new List<int>();
                foreach (var entry in questOccurrences)
                {
                    questOccurrenceKeys.Add(entry.Key);
                    questOccurrenceValues.Add(entry.Value);
                }
            }
        }

        public partial class PlanetSave : GameElementSave
        {
            /// <summary>
            /// Mission maps are static assembly data, so only their ids are kept.
            /// </summary>
            public void SaveMissionMaps(List<MapAssemblyData> missionMaps)
            {
                this.missionMaps = new List<string>();
                foreach (var missionMap in missionMaps)
                {
                    this.missionMaps.Add(missionMap.id);
                }
            }

            public void SaveMissionEquipmentRewards(List<Equipment> missionEquipmentRewards)
            {
                this.missionEquipmentRewards = new List<string>();
                foreach (var missionEquipmentReward in missionEquipmentRewards)
                {
                    // Equipment goes through save.equipment, so an item also referenced elsewhere
                    // is written once and referred to by ID.
                    this.missionEquipmentRewards.Add(save.equipment.Save(missionEquipmentReward));
                }
            }

            public void SaveMissionResourceRewards(List<ResourceCollection> missionResourceRewards)
            {
                this.missionResourceRewards = new List<ResourceCollectionSave>();
                foreach (var missionResourceReward in missionResourceRewards)
                {
                    // Each reward gets its own ResourceCollectionSave held inline in the planet
                    // record rather than in a shared collection.
                    var resourceCollectionSave = new ResourceCollectionSave(save);
                    resourceCollectionSave.Save(missionResourceReward);
                    this.missionResourceRewards.Add(resourceCollectionSave);
                }
            }

            /// <summary>
            /// Difficulties are stored as enum member names rather than numbers, in the HashSet's
            /// enumeration order.
            /// </summary>
            public void SaveRestrictedMissionDifficulties(HashSet<Mission.Difficulty> restrictedMissionDifficulties)
            {
                this.restrictedMissionDifficulties = new List<string>();
                foreach (var difficulty in restrictedMissionDifficulties)
                {
                    this.restrictedMissionDifficulties.Add(difficulty.ToString());
                }
            }
        }
        #endregion

        #region Resources
        /// <summary>
        /// Stores a resource collection as parallel type-id and amount lists, and keeps only
        /// nonzero amounts.
        /// </summary>
        [Serializable]
        public class ResourceCollectionSave : GameElementSave
        {
            [SerializeField]
            private List<string> resourceTypes;

            [SerializeField]
            private List<int> resourceAmounts;

            public ResourceCollectionSave(SRRWGameSave save) : base(save)
            {
            }

            /// <summary>
            /// When either list is missing, returns legacyFallback if one is given, otherwise an
            /// empty collection. Two empty lists count as present and give an empty collection, not
            /// the fallback.
            /// </summary>
            public ResourceCollection Load(ResourceCollection legacyFallback = null)
            {
                var result = new ResourceCollection();

                if (resourceTypes != null && resourceAmounts != null)
                {
                    for (int i = 0, count = resourceTypes.Count; i < count; i++)
                    {
                        // Do not load unavailable Resource Types
                        if (!save.context.Game.HasResourceType(resourceTypes[i])) continue;

                        // Types that pass the check are turned into the game's type objects, which
                        // are the keys of the collection.
                        var resourceType = save.context.Game.GetResourceType(resourceTypes[i]);
                        result[resourceType] = resourceAmounts[i];
                    }
                }
                else if (legacyFallback != null)
                {
                    return legacyFallback;
                }

                return result;
            }
            
            /// <summary>
            /// Walks every type the game defines, in that order, and keeps only nonzero amounts.
            /// Example: types A and B holding 5 and 0 give resourceTypes [A] and resourceAmounts
            /// [5], and on load B keeps the collection's default. Amounts for types the game does
            /// not list are not written.
            /// </summary>
            public void Save(ResourceCollection resourceCollection)
            {
                this.resourceTypes = new List<string>();
                this.resourceAmounts = new List<int>();

                foreach (var resourceType in save.context.Game.GetAllResourceTypes())
                {
                    if (resourceCollection[resourceType] != 0)
                    {
                        this.resourceTypes.Add(resourceType.ID);
                        this.resourceAmounts.Add(resourceCollection[resourceType]);
                    }
                }
            }
            /// <summary>
            /// Same encoding for a read-only collection, so both kinds produce identical records.
            /// </summary>
            public void Save(ResourceCollection.ReadOnlyCollection resourceCollection)
            {
                this.resourceTypes = new List<string>();
                this.resourceAmounts = new List<int>();

                foreach (var resourceType in save.context.Game.GetAllResourceTypes())
                {
                    if (resourceCollection[resourceType] != 0)
                    {
                        this.resourceTypes.Add(resourceType.ID);
                        this.resourceAmounts.Add(resourceCollection[resourceType]);
                    }
                }
            }
        }
        #endregion
    }
}
