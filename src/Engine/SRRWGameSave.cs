/*
 * Holds a snapshot of a whole game as flat fields that Unity's JsonUtility can write out, with
 * most Load methods rebuilding a runtime value from one of them. Live game objects are not stored
 * directly; fields such as playerSquad or activeMaps hold string IDs, and the matching
 * Saved…Collection turns them back into objects. Built with a context, the save creates empty
 * collections that each get a back reference to it. After deserialization, Initialize has to run
 * before any Load that goes through a collection or through context. Dictionaries, sets, TimeSpan
 * and DateTime are kept as parallel lists or tick counts, because JsonUtility cannot write those
 * types.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine {
    [Serializable]
    public partial class SRRWGameSave {
        // Save Elements
        [SerializeField] private string name;
        [SerializeField] private string filename;

        /// <summary>
        /// Each collection holds the saved form of one kind of game element. ID fields further down
        /// resolve through them; for example, playerSquad becomes a Squad through squads.Load in
        /// LoadPlayerSquad.
        /// </summary>
        [SerializeField] private SavedSquadCollection squads;
        [SerializeField] private SavedUnitCollection units;
        [SerializeField] private SavedUnitEffectCollection unitEffects;
        [SerializeField] private SavedUnitTraitCollection unitTraits;
        [SerializeField] private SavedComboCollection combos;
        [SerializeField] private SavedEquipmentCollection equipment;
        [SerializeField] private SavedMapCollection maps;
        [SerializeField] private SavedEventCollection events;
        [SerializeField] private SavedMerchantCollection merchants;

        [SerializeField] private SavedMissionCollection missions;
        [SerializeField] private SavedPlanetSetCollection planetSets;
        [SerializeField] private SavedPlanetCollection planets;
        [SerializeField] private SavedMissionObjectiveCollection missionObjectives;
        [SerializeField] private SavedMissionTriggerCollection missionTriggers;
        [SerializeField] private SavedMissionLogicCollection missionLogic;

        [SerializeField] private SavedQuestCollection quests;
        [SerializeField] private SavedCombatCollection combats;
        [SerializeField] private SavedSquadTraitCollection squadTraits;

        [SerializeField] private SavedCamaraderieGameCollection camaraderieGames;
        [SerializeField] private SavedCamaraderieCardCollection camaraderieCards;
        [SerializeField] private SavedCamaraderieUnlockCollection camaraderieUnlocks;

        [SerializeField] private SavedAdversaryCollection adversaries;
        [SerializeField] private SavedDialogueTextCollection dialogueTexts;
        [SerializeField] private SavedGameResultsCollection savedGameResults;

        /// <summary>
        /// Each legacy flag is written and read back unchanged through its matching LoadLegacy
        /// accessor. Nothing in this class acts on their values.
        /// </summary>
        [SerializeField] private bool legacyAdversaryAutoSquad;
        [SerializeField] private bool legacyImpDungeonEntranceCrash;
        [SerializeField] private bool legacyGameResultsUpdate;
        [SerializeField] private bool legacyNewOverseerUpdate;
        [SerializeField] private bool legacyNewPlanetPrycon;
        [SerializeField] private bool legacyEmptyAdversarySquads;

        /// <summary>
        /// These are raw tick counts (100 ns units) rather than TimeSpan and DateTime values,
        /// because JsonUtility cannot serialize those structs. For example, 36,000,000,000 ticks
        /// comes back as a one-hour TimeSpan.
        /// </summary>
        [SerializeField] private long totalTimePlayed;
        [SerializeField] private int rebellionCount;
        [SerializeField] private long lastTimePlayed;

        /// <summary>
        /// Holds IDs of entries in savedGameResults. LoadGameResults resolves them into live
        /// GameResults objects.
        /// </summary>
        [SerializeField] private List<string> gameResults;
        [SerializeField] private List<string> processedGameUpdates;

        [SerializeField] private EventDirectorSave eventDirector;
        [SerializeField] private QuestGeneratorSave questGenerator;

        [SerializeField] private CamaraderieManeuverManagerSave camaraderieManeuverManager;
        [SerializeField] private List<string> revealedCamaraderieManeuvers;

        [SerializeField] private AdversaryHierarchySave adversaryHierarchy;

        [SerializeField] private List<string> purchasedMetaUnlocks;
        [SerializeField] private List<string> completedDifficulties;
        [SerializeField] private int acquiredMetaPoints;
        [SerializeField] private int lastAcquiredMetaPoints;

        /// <summary>
        /// Each SavedUnlockState carries one UnlockType together with parallel keys and values
        /// lists. LoadUnlockStates rebuilds them into a nested dictionary.
        /// </summary>
        [SerializeField] private List<SavedUnlockState> unlockStates;
        /// <summary>
        /// Stands in for a dictionary as two parallel lists: entry i of the keys maps to the squad
        /// perk data ID at entry i of the values. Both lists must be kept the same length and in
        /// the same order.
        /// </summary>
        [SerializeField] private List<string> activeSquadPerkKeys;
        [SerializeField] private List<string> activeSquadPerkValues;

        [SerializeField] private List<string> purchasedHeroPerks;
        
        [SerializeField] private int currentEra;
        [SerializeField] private List<string> oldBaseDialogues;
        [SerializeField] private List<string> triggeredCamaraderieDialogues;

        /// <summary>
        /// Holds IDs of entries in the adversaries collection, resolved by
        /// LoadResurrectableAdversaries.
        /// </summary>
        [SerializeField] private List<string> resurrectableAdversaries;
        [SerializeField] private List<string> capturedHeroIDs;

        [SerializeField] private bool loadGameCrashed;
        [SerializeField] private bool previousGameSuccess;
        [SerializeField] private bool previousGameFail;
        [SerializeField] private string previousGameDefeatedByAdversary;
        [SerializeField] private List<string> previousGameHeroDeaths;
        [SerializeField] private List<string> previousGameHeroRescues;
        [SerializeField] private List<string> previousGameHeroCaptures;
        [SerializeField] private List<string> previousGameHeroUnlocks;

        [SerializeField] private List<string> tutorialsSeen;
        [SerializeField] private List<string> pendingTutorials;

        /// <summary>
        /// Saved carryover trigger data that LoadPerpetualMissionTriggers converts back to
        /// MissionTrigger.CarryoverData, one entry at a time and in list order.
        /// </summary>
        [SerializeField] private List<MissionTriggerSave.CarryoverDataSave> perpetualMissionTriggers;

        [SerializeField] private int overlordIndex;
        [SerializeField] private string overlordID;
        [SerializeField] private bool showOverlordBaseDialogue;
        [SerializeField] private bool startWithOverlordMission;
        [SerializeField] private string nextMissionID;

        [SerializeField] private string previousSquadLeaderFirstName;
        [SerializeField] private string previousSquadLeaderLastName;

        /// <summary>
        /// Parallel key and value lists that LoadLastSelectedUnitsByClass rebuilds into a
        /// string-to-string dictionary.
        /// </summary>
        [SerializeField] private List<string> lastSelectedUnitsByClassKeys;
        [SerializeField] private List<string> lastSelectedUnitsByClassValues;

        [SerializeField] private List<string> newHeroUnlocks;

        [SerializeField] private bool hasPlayerSeenUnitRevival;
        [SerializeField] private bool completedTutorial;
        [SerializeField] private int postTutorialGameFailCount;
        [SerializeField] private bool shouldStartRebelBaseInCanteen;
        /// <summary>
        /// Holds a difficulty ID. LoadCurrentDifficulty falls back to the rules' starting
        /// difficulty when this ID does not resolve.
        /// </summary>
        [SerializeField] private string currentDifficulty;
        [SerializeField] private List<string> promotedMetaUnlockEquipment;
        [SerializeField] private List<string> demotedMetaUnlockEquipment;

        [SerializeField] private string mostRecentGameResults;
        /// <summary>
        /// JsonUtility writes an enum field as its underlying integer, so reordering the
        /// SquadLeaderMode members would change what older saves load as.
        /// </summary>
        [SerializeField] private SRRWGame.SquadLeaderMode squadLeaderMode;
        [SerializeField] private string squadLeaderUnit;
        [SerializeField] private string squadLeaderColorPaletteID;
        [SerializeField] private List<string> hierarchyEventAfterLoading;

        [SerializeField] private int techGainedDuringRun;
        [SerializeField] private int dnaGainedDuringRun;
        [SerializeField] private int creditsGainedDuringRun;
        [SerializeField] private int prestigeGainedDuringRun;
        [SerializeField] private bool suppressHierarchyDeaths;
        [SerializeField] private bool usedRewind;

        [SerializeField] private int enemiesKilledDuringRun;
        [SerializeField] private int adversariesKilledDuringRun;
        [SerializeField] private int behemothsKilledDuringRun;
        [SerializeField] private float damageDealtDuringRun;
        [SerializeField] private float damageReceivedDuringRun;
        [SerializeField] private float armorDamageDealtDuringRun;
        [SerializeField] private float timeStaggeredDuringRun;
        [SerializeField] private float criticalDamageDuringRun;
        [SerializeField] private int breaksDuringRun;
        [SerializeField] private long totalRunTime;

        /// <summary>
        /// playerSquad and the other single-string fields below hold element IDs, resolved through
        /// the collection named in their Load method.
        /// </summary>
        [SerializeField] private string playerSquad;
        /// <summary>
        /// The task ID is only meaningful alongside currentPerformingTaskMap. Both are passed
        /// together to MapTaskSave.Load.
        /// </summary>
        [SerializeField] private string currentPerformingTask;
        [SerializeField] private string currentPerformingTaskMap;

        [SerializeField] private bool isLoading;
        [SerializeField] private bool isPlayerVisible;
        [SerializeField] private bool isPrologue;

        [SerializeField] private List<string> activeMaps;
        [SerializeField] private List<string> activeMerchants;
        [SerializeField] private List<string> activeEnemySquads;

        /// <summary>
        /// Both resource saves are built and initialized like the collections. The
        /// initial-resources save is loaded with the player resources as its argument.
        /// </summary>
        [SerializeField] private ResourceCollectionSave playerResources;
        [SerializeField] private ResourceCollectionSave initialPlayerResources;
        [SerializeField] private EquipmentInventorySave playerInventory;

        [SerializeField] private string currentPlanetSet;
        [SerializeField] private string rootPlanetSet;
        [SerializeField] private string activeMission;
        [SerializeField] private string lastMission;
        [SerializeField] private int missionHoursElapsed;
        [SerializeField] private List<MissionTriggerSave.CarryoverDataSave> carryoverMissionTriggers;

        [SerializeField] private string activeCombat;
        [SerializeField] private bool mapTravelBlocked;

        [SerializeField] private string currentLevel;
        [SerializeField] private int currentGameProgress;
        [SerializeField] private string currentCamaraderieGame;
        /// <summary>
        /// Parallel lists, with each unit key at index i paired with the int affection at index i.
        /// The max-affection pair below follows the same layout.
        /// </summary>
        [SerializeField] private List<string> unitAffectionKeys;
        [SerializeField] private List<int> unitAffectionValues;
        [SerializeField] private List<string> unitMaxAffectionKeys;
        [SerializeField] private List<int> unitMaxAffectionValues;
        [SerializeField] private List<string> pendingCamaraderieUnlocks;
        
        [SerializeField] private bool inRebelBase;
        [SerializeField] private string postRebelBaseMission;
        [SerializeField] private bool gameOver;
        [SerializeField] private bool isCamaraderieGameAllowed;
        [SerializeField] private bool isMissionSuccessAllowed;
        
        [SerializeField] private string autoplayCanteenBaseDialogue;
        [SerializeField] private string autoplayRebelBaseBaseDialogue;
        [SerializeField] private List<string> currentBaseDialogues;
        [SerializeField] private string currentDialogueText;

        [SerializeField] private string playerMapOverride;
        [SerializeField] private string playerKillerSquad;
        [SerializeField] private string currentGameDefeatedByAdversary;
        [SerializeField] private List<string> currentGameHeroDeaths;
        [SerializeField] private List<string> currentGameHeroRescues;
        [SerializeField] private List<string> currentGameHeroCaptures;
        [SerializeField] private List<string> currentGameHeroUnlocks;

        [SerializeField] private string previouslySpeakingAdversary;
        [SerializeField] private string currentlySpeakingAdversary;
        
        /// <summary>
        /// Marked NonSerialized, so it is never written to JSON and a deserialized save has it
        /// null. Any Load that reads context.Game throws NullReferenceException until Initialize
        /// sets it.
        /// </summary>
        [NonSerialized] private IGameContext context;

        /// <summary>
        /// Leaves every collection and the context null. An instance made this way needs its fields
        /// filled and Initialize called before any Load that uses a collection or context.
        /// </summary>
        public SRRWGameSave() {
        }

        /// <summary>
        /// Creates each collection and sub-save empty, passing this save as the owner. List and
        /// plain string fields are not created here. The HashSet- and List-returning loaders need
        /// those lists set first, because new HashSet&lt;string&gt;(null) throws
        /// ArgumentNullException.
        /// </summary>
        public SRRWGameSave(IGameContext context) {
            this.context = context;
            squads = new SavedSquadCollection(this);
            units = new SavedUnitCollection(this);
            unitEffects = new SavedUnitEffectCollection(this);
            unitTraits = new SavedUnitTraitCollection(this);
            combos = new SavedComboCollection(this);
            equipment = new SavedEquipmentCollection(this);
            maps = new SavedMapCollection(this);
            events = new SavedEventCollection(this);
            merchants = new SavedMerchantCollection(this);
            missions = new SavedMissionCollection(this);
            planetSets = new SavedPlanetSetCollection(this);
            planets = new SavedPlanetCollection(this);
            missionObjectives = new SavedMissionObjectiveCollection(this);
            missionTriggers = new SavedMissionTriggerCollection(this);
            missionLogic = new SavedMissionLogicCollection(this);
            quests = new SavedQuestCollection(this);
            combats = new SavedCombatCollection(this);
            squadTraits = new SavedSquadTraitCollection(this);
            camaraderieGames = new SavedCamaraderieGameCollection(this);
            camaraderieCards = new SavedCamaraderieCardCollection(this);
            camaraderieUnlocks = new SavedCamaraderieUnlockCollection(this);
            adversaries = new SavedAdversaryCollection(this);
            dialogueTexts = new SavedDialogueTextCollection(this);
            savedGameResults = new SavedGameResultsCollection(this);
            eventDirector = new EventDirectorSave(this);
            questGenerator = new QuestGeneratorSave(this);
            camaraderieManeuverManager = new CamaraderieManeuverManagerSave(this);

            playerResources = new ResourceCollectionSave(this);
            initialPlayerResources = new ResourceCollectionSave(this);
            playerInventory = new EquipmentInventorySave(this);

            adversaryHierarchy = new AdversaryHierarchySave(this);
        }

        /// <summary>
        /// Restores the non-serialized context and hands this save to every collection and
        /// sub-save, so their back references point at this instance again after deserialization.
        /// The context is assigned before the collections are initialized, so it is already set
        /// whichever of them reads it. A collection field left null by deserialization makes its
        /// Initialize call throw NullReferenceException.
        /// </summary>
        public void Initialize(IGameContext context) {
            this.context = context;
            squads.Initialize(this);
            units.Initialize(this);
            unitEffects.Initialize(this);
            unitTraits.Initialize(this);
            combos.Initialize(this);
            equipment.Initialize(this);
            maps.Initialize(this);
            events.Initialize(this);
            merchants.Initialize(this);
            missions.Initialize(this);
            planetSets.Initialize(this);
            planets.Initialize(this);
            missionObjectives.Initialize(this);
            missionTriggers.Initialize(this);
            missionLogic.Initialize(this);
            quests.Initialize(this);
            combats.Initialize(this);
            squadTraits.Initialize(this);
            camaraderieGames.Initialize(this);
            camaraderieCards.Initialize(this);
            camaraderieUnlocks.Initialize(this);
            adversaries.Initialize(this);
            dialogueTexts.Initialize(this);
            savedGameResults.Initialize(this);
            eventDirector.Initialize(this);
            questGenerator.Initialize(this);
            camaraderieManeuverManager.Initialize(this);
            playerResources.Initialize(this);
            initialPlayerResources.Initialize(this);
            playerInventory.Initialize(this);
            adversaryHierarchy.Initialize(this);
        }

        /// <summary>
        /// Passing true makes the JSON pretty-printed. Only serializable fields are written, so
        /// context is left out and must be supplied again through Initialize after reading.
        /// </summary>
        public string ToJson() {
            return JsonUtility.ToJson(this, true);
        }

        public string LoadName() {
            return name;
        }

        public string LoadFilename() {
            return filename;
        }

        public bool LoadLegacyAdversaryAutoSquad() {
            return legacyAdversaryAutoSquad;
        }

        public bool LoadLegacyImpDungeonEntranceCrash() {
            return legacyImpDungeonEntranceCrash;
        }

        public bool LoadLegacyGameResultsUpdate() {
            return legacyGameResultsUpdate;
        }

        public bool LoadLegacyNewOverseerUpdate() {
            return legacyNewOverseerUpdate;
        }

        public bool LoadLegacyNewPlanetPrycon() {
            return legacyNewPlanetPrycon;
        }

        public bool LoadLegacyEmptyAdversarySquads() {
            return legacyEmptyAdversarySquads;
        }

        /// <summary>
        /// Interprets the stored long as TimeSpan ticks; for example, 600,000,000 ticks is one
        /// minute.
        /// </summary>
        public TimeSpan LoadTotalTimePlayed() {
            return new TimeSpan(totalTimePlayed);
        }

        public int LoadRebellionCount() {
            return rebellionCount;
        }

        /// <summary>
        /// The DateTime is rebuilt from ticks alone, so it comes back with DateTimeKind.Unspecified
        /// whatever kind it had before saving.
        /// </summary>
        public DateTime LoadLastTimePlayed() {
            return new DateTime(lastTimePlayed);
        }

        /// <summary>
        /// Resolves the list of saved IDs through the game-results collection.
        /// </summary>
        public GameElementCollection<GameResults> LoadGameResults() {
            return savedGameResults.Load(gameResults);
        }

        /// <summary>
        /// Returns a new set, so changes made by the caller do not reach the saved list, and
        /// duplicate entries in the list collapse into one. The other HashSet loaders below behave
        /// the same way.
        /// </summary>
        public HashSet<string> LoadProcessedGameUpdates() {
            return new HashSet<string>(processedGameUpdates);
        }

        public EventDirector LoadEventDirector() {
            return eventDirector.Load();
        }
        
        public QuestGenerator LoadQuestGenerator() {
            return questGenerator.Load();
        }

        public CamaraderieManeuverManager LoadCamaraderieManeuverManager() {
            return camaraderieManeuverManager.Load();
        }

        public HashSet<string> LoadRevealedCamaraderieManeuvers() {
            return new HashSet<string>(revealedCamaraderieManeuvers);
        }

        public AdversaryHierarchy LoadAdversaryHierarchy() {
            return adversaryHierarchy.Load();
        }

        public HashSet<string> LoadPurchasedMetaUnlocks() {
            return new HashSet<string>(purchasedMetaUnlocks);
        }

        public HashSet<string> LoadCompletedDifficulties() {
            return new HashSet<string>(completedDifficulties);
        }

        public int LoadAcquiredMetaPoints() {
            return acquiredMetaPoints;
        }

        public int LoadLastAcquiredMetaPoints() {
            return lastAcquiredMetaPoints;
        }

        public HashSet<string> LoadPurchasedHeroPerks() {
            return new HashSet<string>(purchasedHeroPerks);
        }

        public int LoadCurrentEra() {
            return currentEra;
        }

        public HashSet<string> LoadOldBaseDialogues() {
            return new HashSet<string>(oldBaseDialogues);
        }
        
        public HashSet<string> LoadTriggeredCamaraderieDialogues() {
            return new HashSet<string>(triggeredCamaraderieDialogues);
        }

        public GameElementCollection<Adversary.Adversary> LoadResurrectableAdversaries() {
            return adversaries.Load(resurrectableAdversaries);
        }

        public HashSet<string> LoadCapturedHeroIDs() {
            return new HashSet<string>(capturedHeroIDs);
        }

        public bool LoadLoadGameCrashed() {
            return loadGameCrashed;
        }

        public bool LoadPreviousGameSuccess() {
            return previousGameSuccess;
        }

        public bool LoadPreviousGameFail() {
            return previousGameFail;
        }

        /// <summary>
        /// Resolves a single adversary ID through the same collection used for resurrectable
        /// adversaries.
        /// </summary>
        public Adversary.Adversary LoadPreviousGameDefeatedByAdversary() {
            return adversaries.Load(previousGameDefeatedByAdversary);
        }

        public HashSet<string> LoadPreviousGameHeroDeaths() {
            return new HashSet<string>(previousGameHeroDeaths);
        }

        public HashSet<string> LoadPreviousGameHeroRescues() {
            return new HashSet<string>(previousGameHeroRescues);
        }

        public HashSet<string> LoadPreviousGameHeroCaptures() {
            return new HashSet<string>(previousGameHeroCaptures);
        }

        public HashSet<string> LoadPreviousGameHeroUnlocks() {
            return new HashSet<string>(previousGameHeroUnlocks);
        }

        public HashSet<string> LoadTutorialsSeen() {
            return new HashSet<string>(tutorialsSeen);
        }
        
        /// <summary>
        /// Unlike the set-based loaders, this returns a list copy, so the order of pending
        /// tutorials and any duplicates are kept.
        /// </summary>
        public List<string> LoadPendingTutorials() {
            return new List<string>(pendingTutorials);
        }

        public int LoadOverlordIndex() {
            return overlordIndex;
        }

        public string LoadOverlordID() {
            return overlordID;
        }

        public bool LoadShowOverlordBaseDialogue() {
            return showOverlordBaseDialogue;
        }

        public bool LoadStartWithOverlordMission() {
            return startWithOverlordMission;
        }

        public string LoadNextMissionID() {
            return nextMissionID;
        }

        public string LoadPreviousSquadLeaderFirstName() {
            return previousSquadLeaderFirstName;
        }

        public string LoadPreviousSquadLeaderLastName() {
            return previousSquadLeaderLastName;
        }
        
        public HashSet<string> LoadNewHeroUnlocks() {
            return new HashSet<string>(newHeroUnlocks);
        }

        public bool LoadHasPlayerSeenUnitRevival() {
            return hasPlayerSeenUnitRevival;
        }

        public bool LoadCompletedTutorial() {
            return completedTutorial;
        }

        public int LoadPostTutorialGameFailCount() {
            return postTutorialGameFailCount;
        }

        public bool LoadShouldStartRebelBaseInCanteen() {
            return shouldStartRebelBaseInCanteen;
        }

        /// <summary>
        /// Tries the saved difficulty ID first. When that lookup returns null (for example an ID no
        /// longer in the game data), ?? falls through to the rules' startingDifficulty, so a stale
        /// ID loads as the starting difficulty.
        /// </summary>
        public DifficultyData LoadCurrentDifficulty() {
            return context.Game.GetDifficulty(currentDifficulty) ?? context.Game.GetDifficulty(context.Game.Rules.startingDifficulty);
        }

        /// <summary>
        /// Adds an empty dictionary for every UnlockType value first, so a caller can index any
        /// type without checking for its key, even when no state was saved for it. A saved state
        /// whose type is not a defined enum value is skipped. Two states with the same type merge,
        /// and for a repeated key the later entry wins. For example, type T with keys [a, b] and
        /// values [true, false] gives map[T] = {a: true, b: false}.
        /// </summary>
        public Dictionary<SRRWGame.UnlockType, Dictionary<string, bool>> LoadUnlockStates() {
            Dictionary<SRRWGame.UnlockType, Dictionary<string, bool>> unlockStateMap = new Dictionary<SRRWGame.UnlockType, Dictionary<string, bool>>();
            foreach (SRRWGame.UnlockType type in Enum.GetValues(typeof(SRRWGame.UnlockType))) {
                unlockStateMap[type] = new Dictionary<string, bool>();
            }

            foreach (SavedUnlockState state in unlockStates) {
                if (unlockStateMap.ContainsKey(state.type)) {
                    // The loop runs over keys.Count, so values must have at least as many entries.
                    // A shorter values list throws ArgumentOutOfRangeException.
                    for (int i = 0, n = state.keys.Count; i < n; i++) {
                        unlockStateMap[state.type][state.keys[i]] = state.values[i];
                    }
                }
            }

            return unlockStateMap;
        }

        /// <summary>
        /// Pairs key i with value i. An entry whose perk ID HasSquadPerkData does not recognise is
        /// dropped instead of mapping to null. When a key repeats, the later entry overwrites the
        /// earlier one; for example, keys [s, s] with values [p1, p2] yield {s: p2} if both are
        /// known.
        /// </summary>
        public Dictionary<string, SquadPerkData> LoadActiveSquadPerks() {
            Dictionary<string, SquadPerkData> activeSquadPerks = new Dictionary<string, SquadPerkData>();
            for (int i = 0, n = activeSquadPerkKeys.Count; i < n; i++) {
                if (context.Game.HasSquadPerkData(activeSquadPerkValues[i])) {
                    activeSquadPerks[activeSquadPerkKeys[i]] = context.Game.GetSquadPerkData(activeSquadPerkValues[i]);
                }
            }
            return activeSquadPerks;
        }
        
        /// <summary>
        /// Converts each saved carryover trigger in list order into a new result list, without
        /// filtering or deduplicating them.
        /// </summary>
        public List<MissionTrigger.CarryoverData> LoadPerpetualMissionTriggers() {
            List<MissionTrigger.CarryoverData> perpetualCarryoverMissionTriggers = new List<MissionTrigger.CarryoverData>();
            foreach (MissionTriggerSave.CarryoverDataSave savedCarryoverMissionTrigger in perpetualMissionTriggers) {
                perpetualCarryoverMissionTriggers.Add(savedCarryoverMissionTrigger.Load());
            }
            return perpetualCarryoverMissionTriggers;
        }

        /// <summary>
        /// Copies the parallel lists into a dictionary without checking the values. A repeated
        /// class key keeps its last value, and a values list shorter than the keys throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Dictionary<string, string> LoadLastSelectedUnitsByClass() {
            Dictionary<string, string> lastSelectedUnitsByClass = new Dictionary<string, string>();
            for (int i = 0, n = lastSelectedUnitsByClassKeys.Count; i < n; i++) {
                lastSelectedUnitsByClass[lastSelectedUnitsByClassKeys[i]] = lastSelectedUnitsByClassValues[i];
            }
            return lastSelectedUnitsByClass;
        }

        /// <summary>
        /// Looks up each ID in the game's meta-unlock data and skips any that come back null. IDs
        /// that resolve to the same object appear only once in the returned set.
        /// </summary>
        public HashSet<MetaPurchasedUnlockData> LoadPromotedMetaUnlockEquipment() {
            HashSet<MetaPurchasedUnlockData> promotedEquipment = new HashSet<MetaPurchasedUnlockData>();
            foreach (string metaUnlockID in promotedMetaUnlockEquipment) {
                MetaPurchasedUnlockData metaUnlockData = context.Game.GetMetaPurchasedUnlock(metaUnlockID);
                if (metaUnlockData != null) {
                    promotedEquipment.Add(metaUnlockData);
                }
            }
            return promotedEquipment;
        }

        /// <summary>
        /// Works like LoadPromotedMetaUnlockEquipment, but on the demoted list.
        /// </summary>
        public HashSet<MetaPurchasedUnlockData> LoadDemotedMetaUnlockEquipment() {
            HashSet<MetaPurchasedUnlockData> demotedEquipment = new HashSet<MetaPurchasedUnlockData>();
            foreach (string metaUnlockID in demotedMetaUnlockEquipment) {
                MetaPurchasedUnlockData metaUnlockData = context.Game.GetMetaPurchasedUnlock(metaUnlockID);
                if (metaUnlockData != null) {
                    demotedEquipment.Add(metaUnlockData);
                }
            }
            return demotedEquipment;
        }

        public GameResults LoadMostRecentGameResults() {
            return savedGameResults.Load(mostRecentGameResults);
        }

        public Squad LoadPlayerSquad() {
            return squads.Load(playerSquad);
        }

        /// <summary>
        /// A task is located by its map ID together with its task ID, so the two fields must be
        /// saved as a pair.
        /// </summary>
        public MapTask LoadCurrentPerformingTask() {
            return MapSave.MapTaskSave.Load(this, currentPerformingTaskMap, currentPerformingTask);
        }

        public bool LoadIsLoading() {
            return isLoading;
        }

        public bool LoadIsPlayerVisible() {
            return isPlayerVisible;
        }

        public bool LoadIsPrologue() {
            return isPrologue;
        }

        public GameElementCollection<Map> LoadActiveMaps() {
            return maps.Load(activeMaps);
        }

        public GameElementCollection<Merchant> LoadActiveMerchants() {
            return merchants.Load(activeMerchants);
        }

        public GameElementCollection<Squad> LoadActiveEnemySquads() {
            return squads.Load(activeEnemySquads);
        }

        /// <summary>
        /// Calls the resource loader with a null argument. LoadInitialPlayerResources instead
        /// passes in the result of a fresh LoadPlayerResources call.
        /// </summary>
        public ResourceCollection LoadPlayerResources() {
            return playerResources.Load(null);
        }

        public ResourceCollection LoadInitialPlayerResources() {
            return initialPlayerResources.Load(LoadPlayerResources());
        }

        /// <summary>
        /// The inventory size comes from the caller and is not stored in this save.
        /// </summary>
        public EquipmentInventory LoadPlayerInventory(int size) {
            return playerInventory.Load(size);
        }

        public PlanetSet LoadCurrentPlanetSet() {
            return planetSets.Load(currentPlanetSet);
        }

        public PlanetSet LoadRootPlanetSet() {
            return planetSets.Load(rootPlanetSet);
        }

        public Mission LoadActiveMission() {
            return missions.Load(activeMission);
        }

        public Mission LoadLastMission() {
            return missions.Load(lastMission);
        }

        public int LoadMissionHoursElapsed() {
            return missionHoursElapsed;
        }

        public Combat LoadActiveCombat() {
            return combats.Load(activeCombat);
        }

        public bool LoadMapTravelBlocked() {
            return mapTravelBlocked;
        }

        public string LoadCurrentLevel() {
            return currentLevel;
        }

        public int LoadCurrentGameProgress() {
            return currentGameProgress;
        }

        public CamaraderieGame LoadCurrentCamaraderieGame() {
            return camaraderieGames.Load(currentCamaraderieGame);
        }

        public GameElementCollection<CamaraderieUnlock> LoadPendingCamaraderieUnlocks() {
            return camaraderieUnlocks.Load(pendingCamaraderieUnlocks);
        }

        public bool LoadInRebelBase() {
            return inRebelBase;
        }

        /// <summary>
        /// Resolves against static game data rather than the saved missions collection, so the
        /// result is MissionData and not a live Mission.
        /// </summary>
        public MissionData LoadPostRebelBaseMission() {
            return context.Game.GetMissionData(postRebelBaseMission);
        }

        public bool LoadGameOver() {
            return gameOver;
        }

        public bool LoadIsCamaraderieGameAllowed() {
            return isCamaraderieGameAllowed;
        }

        public bool LoadIsMissionSuccessAllowed() {
            return isMissionSuccessAllowed;
        }

        /// <summary>
        /// Both autoplay base dialogues are looked up by ID in game data rather than restored from
        /// a saved collection.
        /// </summary>
        public BaseDialogueData LoadAutoplayCanteenBaseDialogue() {
            return context.Game.GetBaseDialogueData(autoplayCanteenBaseDialogue);
        }

        public BaseDialogueData LoadAutoplayRebelBaseBaseDialogue() {
            return context.Game.GetBaseDialogueData(autoplayRebelBaseBaseDialogue);
        }

        public DialogueText LoadCurrentDialogueText() {
            return dialogueTexts.Load(currentDialogueText);
        }

        /// <summary>
        /// The override map ID resolves through the same maps collection used for activeMaps.
        /// </summary>
        public Map LoadPlayerMapOverride() {
            return maps.Load(playerMapOverride);
        }

        public Squad LoadPlayerKillerSquad() {
            return squads.Load(playerKillerSquad);
        }
    }
}
