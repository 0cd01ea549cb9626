/*
 * Converts adversary-hierarchy and camaraderie-minigame state between live engine objects and flat
 * serializable records nested inside SRRWGameSave. Plain values are stored directly. References to
 * other game elements or data assets are stored as string IDs: Save* calls turn objects into IDs,
 * and Load* calls turn IDs back into objects, through the owning save's collections (adversaries,
 * squads, units, events, camaraderieGames, adversaryHierarchy.AdversaryRanks) or through
 * save.context.Game lookups. Nested SavedGameElementCollection subclasses give each owned
 * collection two factories, one for the engine element and one for its save record. Records that
 * own nested saves build them in the constructor and forward the save to them again in their
 * Initialize override. Dictionaries and sets are flattened into lists before they are stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGameSave
    {
        /// <summary>
        /// Records one change to the adversary hierarchy: its type and context enums, the adversary
        /// and ranks involved, an optional chatter payload, a cutscene, an importance flag and a
        /// trait. Each reference is kept as an ID and is resolved against the owning save only when
        /// the matching Load* method runs.
        /// </summary>
        [System.Serializable]
        public class AdversaryHierarchyDeltaSave : GameElementSave
        {
            [SerializeField] Peltetix.SRRW.Engine.Adversary.HierarchyDeltaType type;
            [SerializeField] Peltetix.SRRW.Engine.Adversary.HierarchyDeltaContext context;
            [SerializeField] string adversary;
            [SerializeField] string rank;
            /// <summary>
            /// Second rank reference, saved and resolved through the same rank collection as rank.
            /// </summary>
            [SerializeField] string other;
            /// <summary>
            /// Separates "no chatter saved" from the chatter record, which is filled from
            /// construction onward; LoadChatter returns null while this is false.
            /// </summary>
            [SerializeField] bool hasChatter;
            [SerializeField] AdversaryChatterSave chatter;
            [SerializeField] string cutscene;
            [SerializeField] bool important;
            /// <summary>
            /// Trait data ID, or null when SaveTrait was given null.
            /// </summary>
            [SerializeField] string trait;

            public AdversaryHierarchyDeltaSave(SRRWGameSave save) : base(save)
            {
                this.chatter = new AdversaryChatterSave(save);  // essential to save otherwise the chatter is null if subsequent initialize is not performed which is the case if this save is included in a saved list
            }

            public override void Initialize(SRRWGameSave save)  // this function must be able to run more than once
            {
                // The base call binds this record to the save; the nested chatter record is a
                // separate GameElementSave and needs its own Initialize to reach the same save.
                base.Initialize(save);
                this.chatter.Initialize(save);
            }

            public Peltetix.SRRW.Engine.Adversary.HierarchyDeltaType LoadType() { return type; }
            public Peltetix.SRRW.Engine.Adversary.HierarchyDeltaContext LoadContext() { return context; }
            /// <summary>
            /// Each Load* resolves its stored ID at call time, so two calls perform two lookups;
            /// what comes back for a null or unknown ID depends on the collection being asked.
            /// </summary>
            public Peltetix.SRRW.Engine.Adversary.Adversary LoadAdversary() { return save.adversaries.Load(adversary); }
            public Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank LoadRank() { return save.adversaryHierarchy.AdversaryRanks.Load(rank); }
            public Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank LoadOther() { return save.adversaryHierarchy.AdversaryRanks.Load(other); }
            public EventStage LoadCutscene() { return save.events.Load(cutscene); }
            public bool LoadImportant() { return important; }
            /// <summary>
            /// Trait data comes from the game's data tables by ID rather than from a save
            /// collection, because SaveTrait keeps only trait.id.
            /// </summary>
            public Peltetix.SRRW.Data.AdversaryTraitData LoadTrait() { return save.context.Game.GetAdversaryTraitData(trait); }
            /// <summary>
            /// Builds a new AdversaryChatter on every call and fills it from the nested record, so
            /// callers never share an instance between loads.
            /// </summary>
            public Peltetix.SRRW.Engine.Adversary.AdversaryChatter LoadChatter() { if (this.hasChatter) { Peltetix.SRRW.Engine.Adversary.AdversaryChatter chatter = new Peltetix.SRRW.Engine.Adversary.AdversaryChatter(this.save.context);  chatter.Load(this.chatter); return chatter; } else { return null; } }

            public void SaveType(Peltetix.SRRW.Engine.Adversary.HierarchyDeltaType type) { this.type = type; }
            public void SaveContext(Peltetix.SRRW.Engine.Adversary.HierarchyDeltaContext context) { this.context = context; }
            /// <summary>
            /// Each Save* stores the ID that the owning collection returns for the object, so the
            /// object is recorded in that collection as a side effect of saving this delta.
            /// </summary>
            public void SaveAdversary(Peltetix.SRRW.Engine.Adversary.Adversary adversary) { this.adversary = save.adversaries.Save(adversary); }
            public void SaveRank(Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank rank) { this.rank = save.adversaryHierarchy.AdversaryRanks.Save(rank); }
            public void SaveOther(Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank other) { this.other = save.adversaryHierarchy.AdversaryRanks.Save(other); }
            public void SaveCutscene(EventStage cutscene) { this.cutscene = save.events.Save(cutscene); }
            public void SaveImportant(bool important) { this.important = important; }
            /// <summary>
            /// A null trait stores a null ID instead of reading trait.id.
            /// </summary>
            public void SaveTrait(Peltetix.SRRW.Data.AdversaryTraitData trait) { this.trait = trait != null ? trait.id : null; }
            /// <summary>
            /// A null chatter changes nothing, so hasChatter and any earlier record stay as they
            /// were. Otherwise the nested record is replaced with a fresh one before the chatter
            /// writes into it, so no fields from an earlier SaveChatter carry over.
            /// </summary>
            public void SaveChatter(Peltetix.SRRW.Engine.Adversary.AdversaryChatter chatter) { if (chatter != null) { this.hasChatter = true; this.chatter = new AdversaryChatterSave(this.save);  chatter.Save(this.chatter); } }
        }

        /// <summary>
        /// One node of the hierarchy: its rank data asset, the adversary holding it, its
        /// subordinate nodes and a pending-resurrection flag. Subordinates are stored as rank IDs
        /// in the shared rank collection, so nested nodes are kept as one flat set of records that
        /// refer to each other by ID.
        /// </summary>
        [System.Serializable]
        public class AdversaryHierarchyRankSave : GameElementSave
        {
            [SerializeField] string adversaryRankData;
            [SerializeField] string adversary;
            [SerializeField] List<string> subordinates;
            [SerializeField] bool pendingResurrection;

            public AdversaryHierarchyRankSave(SRRWGameSave save) : base(save) { }

            public Peltetix.SRRW.Data.AdversaryRankData LoadAdversaryRankData() { return save.context.Game.GetAdversaryRankData(adversaryRankData); }
            public Peltetix.SRRW.Engine.Adversary.Adversary LoadAdversary() { return save.adversaries.Load(adversary); }
            /// <summary>
            /// Turns every stored subordinate ID back into a rank through the hierarchy's rank
            /// collection and returns them as one collection.
            /// </summary>
            public GameElementCollection<Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank> LoadSubordinates() { return save.adversaryHierarchy.AdversaryRanks.Load(subordinates); }
            public bool LoadPendingResurrection() { return pendingResurrection; }

            /// <summary>
            /// The argument must not be null, because its id is read without a check.
            /// </summary>
            public void SaveAdversaryRankData(Peltetix.SRRW.Data.AdversaryRankData adversaryRankData) { this.adversaryRankData = adversaryRankData.id; }
            public void SaveAdversary(Peltetix.SRRW.Engine.Adversary.Adversary adversary) { this.adversary = save.adversaries.Save(adversary); }
            /// <summary>
            /// The returned list of IDs replaces any earlier list rather than being merged with it.
            /// </summary>
            public void SaveSubordinates(GameElementCollection<Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank> subordinates) { this.subordinates = save.adversaryHierarchy.AdversaryRanks.Save(subordinates); }
            public void SavePendingResurrection(bool pendingResurrection) { this.pendingResurrection = pendingResurrection; }
        }

        [System.Serializable]
        public class AdversaryHierarchySave : GameElementSave
        {
            /// <summary>
            /// Rank records elsewhere in this file resolve their rank and subordinate IDs through
            /// this collection, reached as save.adversaryHierarchy.AdversaryRanks.
            /// </summary>
            [System.Serializable]
            public class SavedAdversaryRankCollection : SavedGameElementCollection<Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank, AdversaryHierarchyRankSave>  // "rank" denotes a node in the hierarchy
            {
                /// <summary>
                /// Calls Initialize straight away, so the factories exist before any Load or Save.
                /// </summary>
                public SavedAdversaryRankCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }

                /// <summary>
                /// Supplies two factories: one creates an engine-side AdversaryHierarchyRank bound
                /// to save.context, the other creates a blank AdversaryHierarchyRankSave bound to
                /// save. Both lambdas capture the save passed in, so calling this again rebinds
                /// them to that save.
                /// </summary>
                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save,
                                () => new Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank(save.context),
                                () => new AdversaryHierarchyRankSave(save));
                }
            }

            /// <summary>
            /// Same two-factory pattern as the rank collection, for hierarchy delta records.
            /// </summary>
            [System.Serializable]
            public class SavedAdversaryHierarchyDeltaSaveCollection : SavedGameElementCollection<Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyDelta, AdversaryHierarchyDeltaSave>
            {
                public SavedAdversaryHierarchyDeltaSaveCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }

                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save,
                                () => new Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyDelta(save.context),
                                () => new AdversaryHierarchyDeltaSave(save));
                }
            }

            [SerializeField] SavedAdversaryRankCollection adversaryRanks;
            [SerializeField] SavedAdversaryHierarchyDeltaSaveCollection adversaryHierarchyDeltas;
            [SerializeField] bool legacyResetAllAdversarySquads;
            [SerializeField] string topRankData;
            /// <summary>
            /// ID of the top node within adversaryRanks; topRankData is a separate data-asset ID.
            /// </summary>
            [SerializeField] string topRank;
            [SerializeField] Peltetix.SRRW.Engine.Adversary.CascadeType pendingCascade;

            /// <summary>
            /// Both owned collections are built here, so neither is null before Initialize runs.
            /// </summary>
            public AdversaryHierarchySave(SRRWGameSave save) : base(save)
            {
                this.adversaryRanks = new SavedAdversaryRankCollection(save);
                this.adversaryHierarchyDeltas = new SavedAdversaryHierarchyDeltaSaveCollection(save);
            }

            public override void Initialize(SRRWGameSave save)  // this function must be able to run more than once
            {
                base.Initialize(save);
                // Each owned collection rebuilds its factories from this save, so their lambdas
                // capture the save passed to this call rather than one captured earlier.
                this.adversaryRanks.Initialize(save);
                this.adversaryHierarchyDeltas.Initialize(save);
            }

            public SavedAdversaryRankCollection AdversaryRanks { get { return this.adversaryRanks; } }
            public SavedAdversaryHierarchyDeltaSaveCollection AdversaryHierarchyDeltas { get { return this.adversaryHierarchyDeltas; } }

            /// <summary>
            /// Creates a new AdversaryHierarchy and lets it pull its state from this record. Save
            /// is the mirror: an existing hierarchy pushes its state into this record.
            /// </summary>
            public Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy Load() { Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy adversaryHierarchy = new Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy(this.save.context);  adversaryHierarchy.Load(this); return adversaryHierarchy; }
            public void Save(Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy adversaryHierarchy) { adversaryHierarchy.Save(this); }

            public bool LoadLegacyResetAllAdversarySquads() { return this.legacyResetAllAdversarySquads; }
            public Peltetix.SRRW.Data.AdversaryRankData LoadTopRankData() { return this.save.context.Game.GetAdversaryRankData(topRankData); }
            /// <summary>
            /// Looks the top node up in this record's own rank collection, the one that SaveTopRank
            /// stored it through.
            /// </summary>
            public Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank LoadTopRank() { return this.adversaryRanks.Load(this.topRank); }
            public Peltetix.SRRW.Engine.Adversary.CascadeType LoadPendingCascade() { return pendingCascade; }

            public void SaveLegacyResetAllAdversarySquads(bool legacyResetAllAdversarySquads) { this.legacyResetAllAdversarySquads = legacyResetAllAdversarySquads; }
            /// <summary>
            /// topRankData must not be null, because its id is read without a check.
            /// </summary>
            public void SaveTopRankData(Peltetix.SRRW.Data.AdversaryRankData topRankData) { this.topRankData = topRankData.id; }
            public void SaveTopRank(Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyRank topRank) { this.topRank = this.adversaryRanks.Save(topRank); }
            public void SavePendingCascade(Peltetix.SRRW.Engine.Adversary.CascadeType pendingCascade) { this.pendingCascade = pendingCascade; }
        }

        /// <summary>
        /// Flat record for one adversary: data-asset IDs, names, progression, stages, traits,
        /// status flags, badges, hero unit and tier IDs, squad tiers and the current squad.
        /// List-valued Load* and Save* methods copy their lists, so the engine object and this
        /// record do not share a list instance.
        /// </summary>
        [System.Serializable]
        public class AdversarySave : GameElementSave
        {
            /// <summary>
            /// Named List&lt;string&gt; subclass used as one element of
            /// squadTiersByDifficultyValues; each instance holds the tier IDs for one difficulty
            /// key.
            /// </summary>
            [System.Serializable]
            public class SquadTierList : List<string>
            {

            }

            [SerializeField] string adversaryData;
            [SerializeField] string firstName;
            [SerializeField] string lastName;
            [SerializeField] string templateData;
            [SerializeField] string progression;
            [SerializeField] string currentProgressionDataID;  // so we know what progression data they had when they had their current squad, overriding their own current level
            [SerializeField] int currentProgressionDataHierarchyStage;  // progression data may be stage-bound and whether an adversary is on their current stage or whether we need to test some level below
            [SerializeField] int hierarchyStage;
            [SerializeField] List<string> adversaryTraits;
            [SerializeField] bool playerKiller;
            [SerializeField] bool revealed;
            [SerializeField] bool killed;
            /// <summary>
            /// Badge data IDs only: SaveBadges keeps the dictionary keys, and LoadBadges looks each
            /// one up again as a badge data ID.
            /// </summary>
            [SerializeField] List<string> badges;
            /// <summary>
            /// Kept as lists and loaded as HashSets, so a repeated entry collapses to one on load.
            /// </summary>
            [SerializeField] List<string> recentMissionBadges;
            [SerializeField] List<string> recentPlanetBadges;
            [SerializeField] int hierarchyValueOnDeath;
            [SerializeField] string heroUnitID;
            [SerializeField] string tierID;
            /// <summary>
            /// Parallel to squadTiersByDifficultyValues: the key at index i belongs with the tier
            /// list at index i.
            /// </summary>
            [SerializeField] List<string> defaultSquadTiers;
            [SerializeField] List<string> squadTiersByDifficultyKeys;
            [SerializeField] List<SquadTierList> squadTiersByDifficultyValues;  // wrapper type since nested lists are not serialized
            [SerializeField] string currentSquadDifficulty;
            /// <summary>
            /// Squad save ID, resolved through save.squads.
            /// </summary>
            [SerializeField] string currentSquad;

            /// <summary>
            /// No nested saves are built here, so the list fields are set only by their Save* calls
            /// or by deserialization.
            /// </summary>
            public AdversarySave(SRRWGameSave save) : base(save)
            {

            }

            public Peltetix.SRRW.Data.AdversaryData LoadAdversaryData() { return this.save.context.Game.GetAdversaryData(adversaryData); }
            public string LoadFirstName() { return this.firstName; }
            public string LoadLastName() { return this.lastName; }
            public Peltetix.SRRW.Data.AdversaryTemplateData LoadTemplateData() { return this.save.context.Game.GetAdversaryTemplateData(templateData); }
            public string LoadProgression() { return this.progression; }
            public int LoadHierarchyStage() { return this.hierarchyStage; }
            /// <summary>
            /// Returns a copy, so later changes by the caller do not alter the stored traits.
            /// </summary>
            public List<string> LoadAdversaryTraits() { return new List<string>(adversaryTraits); }
            public bool LoadPlayerKiller() { return this.playerKiller; }
            public bool LoadRevealed() { return this.revealed; }
            public bool LoadKilled() { return this.killed; }
            public int LoadHierarchyValueOnDeath() { return this.hierarchyValueOnDeath; }
            public string LoadHeroUnitID() { return this.heroUnitID; }
            /// <summary>
            /// Converts the stored list into a new set on every call.
            /// </summary>
            public HashSet<string> LoadRecentMissionBadges() { return new HashSet<string>(this.recentMissionBadges); }
            public HashSet<string> LoadRecentPlanetBadges() { return new HashSet<string>(this.recentPlanetBadges); }
            public string LoadTierID() { return this.tierID; }
            public List<string> LoadDefaultSquadTiers() { return new List<string>(defaultSquadTiers); }
            public string LoadCurrentSquadDifficulty() { return currentSquadDifficulty; }
            public Squad LoadCurrentSquad() { return this.save.squads.Load(currentSquad); }

            /// <summary>
            /// Rebuilds the badge dictionary by looking each stored ID up in the game data, with
            /// the ID itself as the key.
            /// </summary>
            public Dictionary<string, Peltetix.SRRW.Data.AdversaryBadgeData> LoadBadges()
            {
                Dictionary<string, Peltetix.SRRW.Data.AdversaryBadgeData> badges = new Dictionary<string, Peltetix.SRRW.Data.AdversaryBadgeData>();
                foreach (string badgeDataID in this.badges)
                {
                    Peltetix.SRRW.Data.AdversaryBadgeData badgeData = this.save.context.Game.GetAdversaryBadgeData(badgeDataID);
                    // The assert reports an unknown ID but does not stop the loop, so that ID is
                    // still added with a null value.
                    Debug.Assert(badgeData != null, "Error loading badge data: Null AdversaryBadgeData for ID.");
                    // Indexer assignment instead of Add, so a repeated ID overwrites its entry
                    // rather than throwing: stored ["b1","b1"] gives one entry, b1.
                    badges[badgeDataID] = badgeData;
                }
                return badges;
            }

            public Peltetix.SRRW.Data.AdversaryProgressionData LoadCurrentProgressionData()
            {
                // A null or empty ID means no progression data was saved and yields null.
                // Otherwise the ID is looked up together with the stage stored beside it, so an ID
                // saved with stage 2 is resolved at stage 2 whatever the adversary's
                // hierarchyStage is now.
                if (!string.IsNullOrEmpty(currentProgressionDataID))
                    return this.save.context.Game.GetAdversaryProgressionDataForHierarchyStage(currentProgressionDataID, currentProgressionDataHierarchyStage);
                return null;
            }

            public Dictionary<string, List<string>> LoadSquadTiersByDifficulty()
            {
                Dictionary<string, List<string>> squadTiersByDifficulty = new Dictionary<string, List<string>>();
                // Rebuilds the dictionary by index from the parallel lists: keys ["d1","d2"] with
                // values [[t1,t2],[t3]] give {d1:[t1,t2], d2:[t3]}. The loop runs over the key
                // count, so the values list needs at least that many entries; each tier list is
                // copied.
                for (int i = 0, n = this.squadTiersByDifficultyKeys.Count; i < n; i ++)
                    squadTiersByDifficulty[this.squadTiersByDifficultyKeys[i]] = new List<string>(this.squadTiersByDifficultyValues[i]);

                return squadTiersByDifficulty;
            }

            public void SaveAdversaryData(Peltetix.SRRW.Data.AdversaryData adversaryData) { this.adversaryData = adversaryData.id; }
            public void SaveFirstName(string firstName) { this.firstName = firstName; }
            public void SaveLastName(string lastName) { this.lastName = lastName; }
            public void SaveTemplateData(Peltetix.SRRW.Data.AdversaryTemplateData templateData) { this.templateData = templateData.id; }
            public void SaveProgression(string progression) { this.progression = progression; }
            public void SaveHierarchyStage(int hierarchyStage) { this.hierarchyStage = hierarchyStage; }
            /// <summary>
            /// Stores a copy, so later changes to the caller's list are not saved.
            /// </summary>
            public void SaveAdversaryTraits(List<string> adversaryTraits) { this.adversaryTraits = new List<string>(adversaryTraits); }
            public void SavePlayerKiller(bool playerKiller) { this.playerKiller = playerKiller; }
            public void SaveRevealed(bool revealed) { this.revealed = revealed; }
            public void SaveKilled(bool killed) { this.killed = killed; }
            public void SaveHierarchyValueOnDeath(int hierarchyValueOnDeath) { this.hierarchyValueOnDeath = hierarchyValueOnDeath; }
            public void SaveHeroUnitID(string heroUnitID) { this.heroUnitID = heroUnitID; }    
            /// <summary>
            /// The set is copied into a list in the set's enumeration order, which HashSet does not
            /// define, so the stored order can differ between saves.
            /// </summary>
            public void SaveRecentMissionBadges(HashSet<string> recentMissionBadges) { this.recentMissionBadges = new List<string>(recentMissionBadges); }
            public void SaveRecentPlanetBadges(HashSet<string> recentPlanetBadges) { this.recentPlanetBadges = new List<string>(recentPlanetBadges); }
            public void SaveTierID(string tierID) { this.tierID = tierID; }
            public void SaveDefaultSquadTiers(List<string> defaultSquadTiers) { this.defaultSquadTiers = new List<string>(defaultSquadTiers); }
            public void SaveCurrentSquadDifficulty(string currentSquadDifficulty) { this.currentSquadDifficulty = currentSquadDifficulty; }
            public void SaveCurrentSquad(Squad currentSquad) { this.currentSquad = this.save.squads.Save(currentSquad); }
            
            /// <summary>
            /// Only the dictionary keys are kept; the badge data objects are dropped and looked up
            /// again by key in LoadBadges, so each key must be usable as a badge data ID.
            /// </summary>
            public void SaveBadges(Dictionary<string, Peltetix.SRRW.Data.AdversaryBadgeData> badges)
            {
                this.badges = new List<string>();
                foreach (KeyValuePair<string, Peltetix.SRRW.Data.AdversaryBadgeData> badgesKeyValuePair in badges)
                {
                    this.badges.Add(badgesKeyValuePair.Key);
                }
            }

            public void SaveCurrentProgressionData(Peltetix.SRRW.Data.AdversaryProgressionData currentProgressionData)
            {
                // A null argument leaves both fields as they were, so an earlier ID and stage
                // remain. A non-null argument records its id and its own hierarchyStage, not the
                // adversary's.
                if (currentProgressionData != null)
                {
                    this.currentProgressionDataID = currentProgressionData.id;
                    this.currentProgressionDataHierarchyStage = currentProgressionData.hierarchyStage;
                }
            }

            /// <summary>
            /// Flattens the dictionary into the two parallel lists in one pass, so index i of each
            /// list always comes from the same entry. Both lists are replaced, not appended to.
            /// </summary>
            public void SaveSquadTiersByDifficulty(Dictionary<string, List<string>> squadTiersByDifficulty)
            {
                this.squadTiersByDifficultyKeys = new List<string>();
                this.squadTiersByDifficultyValues = new List<SquadTierList>();

                foreach (KeyValuePair<string, List<string>> kvp in squadTiersByDifficulty)
                {
                    this.squadTiersByDifficultyKeys.Add(kvp.Key);
                    // Each value is copied into its own SquadTierList, so the stored lists are not
                    // the caller's lists.
                    SquadTierList squadTierList = new SquadTierList();
                    squadTierList.AddRange(kvp.Value);
                    this.squadTiersByDifficultyValues.Add(squadTierList);
                }
            }
        }

        [System.Serializable]
        public partial class CamaraderieGameSave : GameElementSave
        {
            /// <summary>
            /// Base for records that belong to one camaraderie game. It stores that game's save ID,
            /// so a nested record can reach both its parent record (CamaraderieGame) and the live
            /// game object (LoadCamaraderieGame).
            /// </summary>
            [System.Serializable]
            public abstract class CamaraderieGameElementSave : GameElementSave
            {
                [SerializeField] string camaraderieGame;

                public CamaraderieGameElementSave(SRRWGameSave save) : base(save)
                {

                }

                /// <summary>
                /// Indexes save.camaraderieGames by the stored ID and returns the parent save
                /// record, not the engine object.
                /// </summary>
                public CamaraderieGameSave CamaraderieGame { get { return save.camaraderieGames[camaraderieGame]; } }

                public Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame LoadCamaraderieGame() { return save.camaraderieGames.Load(camaraderieGame); }

                public void SaveCamaraderieGame(Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame camaraderieGame) { this.camaraderieGame = save.camaraderieGames.Save(camaraderieGame); }
            }

            /// <summary>
            /// One affection change between two units, stored as unit save IDs plus an integer
            /// amount. Load builds a new AffectionChange and lets it read from this record; Save
            /// lets an existing change write into it.
            /// </summary>
            [System.Serializable]
            public class AffectionChangeSave : CamaraderieGameElementSave
            {
                [SerializeField] string source;
                [SerializeField] string target;
                [SerializeField] int amount;

                public AffectionChangeSave(SRRWGameSave save) : base(save)
                {

                }

                public Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.AffectionChange Load() { Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.AffectionChange affectionChange = new Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.AffectionChange(this.save.context);  affectionChange.Load(this); return affectionChange; }
                public void Save(Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.AffectionChange affectionChange) { affectionChange.Save(this); }

                public Unit LoadSource() { return this.save.units.Load(source); }
                public Unit LoadTarget() { return this.save.units.Load(target); }
                public int LoadAmount() { return this.amount; }

                public void SaveSource(Unit source) { this.source = save.units.Save(source); }
                public void SaveTarget(Unit target) { this.target = save.units.Save(target); }
                public void SaveAmount(int amount) { this.amount = amount; }
            }

            /// <summary>
            /// The five collection types below use the same two-factory pattern as the hierarchy
            /// collections, one each for hands, cards, target groups, card results and targeted
            /// results.
            /// </summary>
            [System.Serializable]
            public class SavedHandCollection : SavedGameElementCollection<Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.Hand, HandSave>
            {
                public SavedHandCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }

                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save,
                                () => new Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.Hand(save.context),
                                () => new HandSave(save));
                }
            }

            [System.Serializable]
            public class SavedCardCollection : SavedGameElementCollection<Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.Card, CardSave>
            {
                public SavedCardCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }

                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save,
                                () => new Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.Card(save.context),
                                () => new CardSave(save));
                }
            }

            [System.Serializable]
            public class SavedTargetGroupCollection : SavedGameElementCollection<Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.TargetGroup, TargetGroupSave>
            {
                public SavedTargetGroupCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }

                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save,
                                () => new Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.TargetGroup(save.context),
                                () => new TargetGroupSave(save));
                }
            }

            [System.Serializable]
            public class SavedCardResultsCollection : SavedGameElementCollection<Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.CardResults, CardResultsSave>
            {
                public SavedCardResultsCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }

                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save,
                                () => new Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.CardResults(save.context),
                                () => new CardResultsSave(save));
                }
            }

            [System.Serializable]
            public class SavedTargetedResultCollection : SavedGameElementCollection<Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.TargetedResult, TargetedResultSave>
            {
                public SavedTargetedResultCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }

                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save,
                                () => new Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.TargetedResult(save.context),
                                () => new TargetedResultSave(save));
                }
            }

            [System.Serializable]
            public partial class CamaraderieGameStateSave : CamaraderieGameElementSave
            {
                [SerializeField] CamaraderieGameStateType type;
                [SerializeField] string hand;
                [SerializeField] string card;
                [SerializeField] List<string> targets;
                [SerializeField] List<string> affectionRestrictedUnits;
                [SerializeField] string target;
                [SerializeField] string result;
                [SerializeField] List<string> results;

                public CamaraderieGameStateSave(SRRWGameSave save) : base(save)
                {

                }
            }

            /// <summary>
            /// These five owned collections hold every element record of this game; the hands field
            /// stores IDs produced by savedHands.
            /// </summary>
            [SerializeField] SavedHandCollection savedHands;
            [SerializeField] SavedCardCollection savedCards;
            [SerializeField] SavedTargetGroupCollection savedTargetGroups;
            [SerializeField] SavedCardResultsCollection savedCardResults;
            [SerializeField] SavedTargetedResultCollection savedTargetedResults;
            [SerializeField] int pointsRemaining;
            /// <summary>
            /// Hand IDs returned by savedHands.Save, which LoadHands resolves back through
            /// savedHands.
            /// </summary>
            [SerializeField] List<string> hands;
            /// <summary>
            /// Nested state record, built in the constructor and rebound in Initialize.
            /// </summary>
            [SerializeField] CamaraderieGameStateSave state;
            [SerializeField] string postEventID;

            /// <summary>
            /// Every owned collection and the state record are built here, so none is null before
            /// Initialize runs.
            /// </summary>
            public CamaraderieGameSave(SRRWGameSave save) : base(save)
            {
                this.savedHands = new SavedHandCollection(save);
                this.savedCards = new SavedCardCollection(save);
                this.savedTargetGroups = new SavedTargetGroupCollection(save);
                this.savedCardResults = new SavedCardResultsCollection(save);
                this.savedTargetedResults = new SavedTargetedResultCollection(save);
                this.state = new CamaraderieGameStateSave(save);
            }

            public override void Initialize(SRRWGameSave save)  // this function must be able to run more than once
            {
                base.Initialize(save);
                this.savedHands.Initialize(save);
                this.savedCards.Initialize(save);
                this.savedTargetGroups.Initialize(save);
                this.savedCardResults.Initialize(save);
                this.savedTargetedResults.Initialize(save);
                // The state record is a nested GameElementSave and needs its own Initialize to
                // reach the same save.
                this.state.Initialize(save);
            }

            public int LoadPointsRemaining() { return this.pointsRemaining; }
            /// <summary>
            /// Resolves the stored hand IDs through savedHands into a new GameElementCollection
            /// whose key selector reads each hand's Unit.ID; a second selector reading UnitID is
            /// passed to the load call as well.
            /// </summary>
            public GameElementCollection<Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.Hand> LoadHands() { return this.savedHands.Load(hands, new GameElementCollection<Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.Hand>(h => h.Unit.ID), h => h.UnitID); }
            public Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.CamaraderieGameState LoadState() { return this.state.Load(); }
            public string LoadPostEventID() { return this.postEventID; }

            public void SavePointsRemaining(int pointsRemaining) { this.pointsRemaining = pointsRemaining; }
            public void SaveHands(GameElementCollection<Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.Hand> hands) { this.hands = this.savedHands.Save(hands); }
            /// <summary>
            /// Writes into the existing state record instead of replacing it, so the record keeps
            /// the save it was initialized with.
            /// </summary>
            public void SaveState(Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.CamaraderieGameState state) { this.state.Save(state); }
            public void SavePostEventID(string postEventID) { this.postEventID = postEventID; }
        }
    }
}
