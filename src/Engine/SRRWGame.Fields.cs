/*
 * Holds everything one game session keeps, both across runs (meta points, unlocks, perks, tutorial
 * flags, the adversary hierarchy, past results) and within the current run (maps, squads,
 * resources, mission, combat and run statistics), and declares the events listeners use to follow
 * changes to that state. The first constructor builds a brand-new game. It loads static data
 * through Initialize, creates the helper objects that each receive this instance, seeds empty
 * collections and starting perks, builds the overlord and hierarchy, resets and connects the run,
 * sets the difficulty and then calls BeginGame. The second constructor rebuilds a game from a
 * save. It reads each cross-run field, then loads or recovers the run, reconnects it and applies
 * one-off adjustments gated by the legacy flags. Both constructors end with ProcessGameUpdates.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Engine.Camaraderie;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGame : IGameContext
    {
        /// <summary>
        /// Public constant, so its value is compiled into every caller that reads it, and those
        /// callers must be rebuilt if it changes.
        /// </summary>
        public const int PLAYER_INVENTORY_SIZE = 12;
        public const string BASE_DIALOGUE_CANTEEN_MAP_NAME = "canteen_v1";
        public const string BASE_DIALOGUE_REBEL_BASE_MAP_NAME = "rebel_base_v1";
        public const string BASE_DIALOGUE_NON_PLAYER_UNIT = "jst1n";
        private string name;
        private string filename;
        private GameData gameData;
        private MapMetaData mapMetaData;
        private ResourceType cachedUnitResourceType;
        private ResourceType cachedEquipmentResourceType;
        private ResourceType cachedSkillResourceType;
        private ResourceType cachedMetaPurchasedUnlockResourceType;
        private ResourceType cachedMetaProgressionUnlockResourceType;
        private ResourceType cachedHeroPerkUpgradeResourceType;
        private ResourceType cachedSquadFocusResourceType;
        private ResourceCollection cachedCombatRetreatCost;
        private List<Equipment> equipmentEncyclopedia;
        private List<AdversaryTraitData> adversaryTraitData;
        private Dictionary<string, List<CamaraderieUnlockData>> camaraderieUnlocks;
        private Dictionary<Mission.Difficulty, List<MissionData>> missionsByDifficulty;
        private HashSet<string> squadPerkTypes;
        private Dictionary<string, Dictionary<string, List<HeroPerkData>>> heroPerks;
        private List<UnitData> randomizedUnitList;
        private Dictionary<string, Dictionary<string, List<DifficultyTraitData>>> difficultyTraits;
        private Dictionary<string, List<AdversaryTierData>> defaultAdversaryTiers;
        private Dictionary<string, Dictionary<string, List<AdversaryTierData>>> adversaryTiersByDifficulty;
        /// <summary>
        /// These flags are read from the save. In the loading constructor, a false flag triggers
        /// its matching one-off adjustment; for example, a false legacyNewPlanetPrycon adds
        /// planet2B. The fresh-game constructor never assigns them, so they keep the default false.
        /// </summary>
        private bool legacyAdversaryAutoSquad;
        private bool legacyImpDungeonEntranceCrash;
        private bool legacyGameResultsUpdate;
        private bool legacyNewOverseerUpdate;
        private bool legacyNewPlanetPrycon;
        private bool legacyEmptyAdversarySquads;
        /// <summary>
        /// The loading constructor takes this from the save, while a new game leaves it at
        /// TimeSpan.Zero.
        /// </summary>
        private TimeSpan totalTimePlayed;
        private int rebellionCount;
        private DateTime lastTimePlayed;
        /// <summary>
        /// A new game starts with an empty collection. A loaded game uses the saved one, which the
        /// planet2B adjustment searches for any result with Victory set.
        /// </summary>
        private GameElementCollection<GameResults> gameResults;
        /// <summary>
        /// Both constructors end with ProcessGameUpdates. A new game passes true and a loaded game
        /// passes false, and each does so only after all the state it could touch has been
        /// assigned.
        /// </summary>
        private HashSet<string> processedGameUpdates;
        private HashSet<string> revealedCamaraderieManeuvers;
        private AdversaryHierarchy adversaryHierarchy;
        private HashSet<string> purchasedMetaUnlocks;
        private HashSet<string> completedDifficulties;
        private int acquiredMetaPoints;
        private int lastAcquiredMetaPoints;
        /// <summary>
        /// Maps each UnlockType to a map from ID to unlocked state. A new game creates an inner
        /// dictionary for every enum value, so unlockStates[type] does not throw for any defined
        /// type. The planet2B adjustment indexes UnlockType.Planets directly, so a loaded
        /// dictionary needs that key present.
        /// </summary>
        private Dictionary<UnlockType, Dictionary<string, bool>> unlockStates;
        /// <summary>
        /// Keyed by perk type, so at most one perk per type is active. When seeding a new game, a
        /// later startsSelected perk of the same type overwrites an earlier one.
        /// </summary>
        private Dictionary<string, SquadPerkData> activeSquadPerks;
        private HashSet<string> purchasedHeroPerks;
        private int currentEra;
        private HashSet<string> oldBaseDialogues;
        private HashSet<string> triggeredCamaraderieDialogues;
        private GameElementCollection<Peltetix.SRRW.Engine.Adversary.Adversary> resurrectableAdversaries;
        private HashSet<string> capturedHeroIDs;
        private bool loadGameCrashed;
        private bool previousGameSuccess;
        private bool previousGameFail;
        /// <summary>
        /// Filled only from the save. The loading constructor assigns the previousGame fields but
        /// not the currentGame ones; a new game initialises both kinds of hero sets as empty.
        /// </summary>
        private Peltetix.SRRW.Engine.Adversary.Adversary previousGameDefeatedByAdversary;
        private HashSet<string> previousGameHeroDeaths;
        private HashSet<string> previousGameHeroRescues;
        private HashSet<string> previousGameHeroCaptures;
        private HashSet<string> previousGameHeroUnlocks;
        private HashSet<string> tutorialsSeen;
        private List<string> pendingTutorials;
        private List<MissionTrigger.CarryoverData> perpetualMissionTriggers;
        /// <summary>
        /// A new game sets this to -1 just before SetNextOverlord. A loaded save that lacks the
        /// overseer update passes it through ClampMax(13).
        /// </summary>
        private int overlordIndex;
        private string overlordID;
        private bool showOverlordBaseDialogue;
        private bool startWithOverlordMission;
        private string nextMissionID;
        private string previousSquadLeaderFirstName;
        private string previousSquadLeaderLastName;
        private Dictionary<string, string> lastSelectedUnitsByClass;
        private HashSet<string> newHeroUnlocks;
        private bool hasPlayerSeenUnitRevival;
        private bool completedTutorial;
        private int postTutorialGameFailCount;
        private bool shouldStartRebelBaseInCanteen;
        /// <summary>
        /// Set by SetDifficulty in a new game, using Rules.startingDifficulty, and read directly
        /// from the save on load.
        /// </summary>
        private DifficultyData currentDifficulty;
        /// <summary>
        /// Both sets are assigned late in the new-game constructor, so the calls made before that
        /// point see them as null.
        /// </summary>
        private HashSet<MetaPurchasedUnlockData> promotedMetaUnlockEquipment;
        private HashSet<MetaPurchasedUnlockData> demotedMetaUnlockEquipment;
        private GameResults mostRecentGameResults;
        private EventDirector eventDirector;
        private QuestGenerator questGenerator;
        private CamaraderieManeuverManager camaraderieManeuverManager;
        private bool isLoading;
        private bool isPlayerVisible;
        private bool isPrologue;
        /// <summary>
        /// These fields are run state. The loading constructor does not set them directly, but it
        /// reads activeEnemySquads and rootPlanetSet after the load or recovery step.
        /// </summary>
        private GameElementCollection<Map> activeMaps;
        private GameElementCollection<Merchant> activeMerchants;
        private GameElementCollection<Squad> activeEnemySquads;
        private Squad playerSquad;
        private Map.MapTask currentPerformingTask;
        private ResourceCollection playerResources;
        private ResourceCollection initialPlayerResources;
        private EquipmentInventory playerInventory;
        private PlanetSet currentPlanetSet;
        private PlanetSet rootPlanetSet;
        private Mission activeMission;
        private Mission lastMission;
        private int missionHoursElapsed;
        private List<MissionTrigger.CarryoverData> carryoverMissionTriggers;
        private Combat activeCombat;
        private bool mapTravelBlocked;
        private string currentLevel;
        private Merchant merchantEncounter;
        private int currentGameProgress;
        private CamaraderieGame currentCamaraderieGame;
        private Dictionary<string, int> unitAffections;
        private Dictionary<string, int> unitMaxAffections;
        private GameElementCollection<CamaraderieUnlock> pendingCamaraderieUnlocks;
        private bool inRebelBase;
        private MissionData postRebelBaseMission;
        private bool gameOver;
        private bool isCamaraderieGameAllowed;
        private bool isMissionSuccessAllowed;
        private BaseDialogueData autoplayCanteenBaseDialogue;
        private BaseDialogueData autoplayRebelBaseBaseDialogue;
        private List<BaseDialogueData> currentBaseDialogues;
        private DialogueText currentDialogueText;
        private Map playerMapOverride;
        private Squad playerKillerSquad;
        private Peltetix.SRRW.Engine.Adversary.Adversary currentGameDefeatedByAdversary;
        private HashSet<string> currentGameHeroDeaths;
        private HashSet<string> currentGameHeroRescues;
        private HashSet<string> currentGameHeroCaptures;
        private HashSet<string> currentGameHeroUnlocks;
        private Peltetix.SRRW.Engine.Adversary.Adversary previouslySpeakingAdversary;
        private Peltetix.SRRW.Engine.Adversary.Adversary currentlySpeakingAdversary;
#pragma warning disable 0414
        private GameElementCollection<AdversaryHierarchyDelta> hierarchyEventAfterLoading;
#pragma warning restore 0414
        private SquadLeaderMode squadLeaderMode;
        private Unit squadLeaderUnit;
        private string squadLeaderColorPaletteID;
        /// <summary>
        /// Per-run counters. Damage, armor damage, stagger time and critical damage are floats,
        /// while kills and breaks are whole counts.
        /// </summary>
        private int techGainedDuringRun;
        private int dnaGainedDuringRun;
        private int creditsGainedDuringRun;
        private int prestigeGainedDuringRun;
        private bool suppressHierarchyDeaths;
        private bool usedRewind;
        private int enemiesKilledDuringRun;
        private int adversariesKilledDuringRun;
        private int behemothsKilledDuringRun;
        private float damageDealtDuringRun;
        private float damageReceivedDuringRun;
        private float armorDamageDealtDuringRun;
        private float timeStaggeredDuringRun;
        private float criticalDamageDuringRun;
        private int breaksDuringRun;
        private TimeSpan totalRunTime;
        private int waitCount;

        /// <summary>
        /// Each event starts with an empty handler, so raising it never dereferences null. This
        /// holds even when no one subscribes, or when every subscriber has removed itself, because
        /// the no-op handler stays attached.
        /// </summary>
        public event Action<bool> OnLoadingStateChanged = (a) => { };
        public event Action<bool> OnPlayerVisibilityChanged = (a) => { };
        public event Action<bool> OnPrologueStateChanged = (a) => { };
        public event Action<Squad> OnPlayerSquadConnected = (a) => { };
        public event Action<Squad> OnPlayerSquadDisconnected = (a) => { };
        public event Action<ResourceCollection.ReadOnlyCollection, ResourceCollection.ReadOnlyCollection> OnPlayerResourcesChanged = (a, b) => { };
        public event Action<Equipment> OnEquipmentAddedToPlayerInventory = (a) => { };
        public event Action<Equipment> OnEquipmentRemovedFromPlayerInventory = (a) => { };
        public event Action<Equipment> OnEquipmentRewardedToPlayer = (a) => { };
        public event Action<Squad, Unit> OnNewUnitPurchased = (a, b) => { };
        public event Action<Unit, UnitTrait> OnUnitRevived = (a, b) => { };
        public event Action<Unit, List<UnitTrait>> OnUnitRevivalTraitsRemoved = (a, b) => { };
        public event Action<Merchant> OnMerchantAdded = (a) => { };
        public event Action<Merchant> OnMerchantRemoved = (a) => { };
        public event Action<Squad> OnEnemySquadAdded = (a) => { };
        public event Action<Squad> OnEnemySquadRemoved = (a) => { };
        public event Action<Map.MapTask> OnPlayerPerformingTask = (a) => { };
        public event Action<Map.MapTask> OnPlayerPerformedTask = (a) => { };
        public event Action<DialogueText> OnDialogueTextTriggered = (a) => { };
        public event Action<Mission> OnMissionConnected = (a) => { };
        public event Action<Mission> OnMissionDisconnected = (a) => { };
        public event Action<Merchant> OnMerchantEncounter = (a) => { };
        public event Action<Merchant> OnLeaveMerchantEncounter = (a) => { };
        public event Action<Map> OnChangeMap = (a) => { };
        public event Action<Combat> OnCombatConnected = (a) => { };
        public event Action<Combat> OnCombatDisconnected = (a) => { };
        /// <summary>
        /// CombatVictoryDelegate is a custom delegate type, so the no-op handler has to spell out
        /// all eight typed parameters to match its signature.
        /// </summary>
        public event CombatVictoryDelegate OnCombatVictory = (Combat a, Squad b, ResourceCollection c, List<Unit> d, List<Equipment> e, CamaraderieCard g, Unit h, Dictionary<UnlockType, List<string>> i) => { };
        public event Action<Combat, Squad> OnCombatRetreat = (a, b) => { };
        public event Action<Combat, Squad> OnCombatDefeat = (a, b) => { };
        public event Action<Combat.ResultType, Squad> OnFinishedCombat = (a, b) => { };
        public event Action OnMissionAbandoned = () => { };
        public event Action<ICamaraderieUnlock> OnCamaraderieUnlock = (a) => { };
        public event Action OnCamaraderieGameAllowed = () => { };
        public event Action<ICamaraderieGame> OnCamaraderieGameStarted = (a) => { };
        public event Action<ICamaraderieGame> OnCamaraderieGameEnded = (a) => { };
        public event Action OnMissionSuccessAllowed = () => { };
        public event Action<string> OnTutorialPending = (a) => { };
        public event Action OnFinishedTutorial = () => { };
        public event Action OnFinishedWaiting = () => { };
        public event Action<GameElementCollection<Peltetix.SRRW.Engine.Adversary.AdversaryHierarchyDelta>> OnTriggerHierarchyEvent = (a) => { };
        public event Action<SquadLeaderMode> OnSquadLeaderModeChanged = (a) => { };

        /// <summary>
        /// These ID-keyed registries are built by field initializers, which run before either
        /// constructor body. They therefore already exist, empty, when Initialize is called.
        /// </summary>
        private Dictionary<string, Power> powers = new Dictionary<string, Power>();
        private Dictionary<string, Combo> combos = new Dictionary<string, Combo>();
        private Dictionary<string, Vulnerability> vulnerabilities = new Dictionary<string, Vulnerability>();
        private Dictionary<string, Effect> effects = new Dictionary<string, Effect>();
        private Dictionary<string, Trait> traits = new Dictionary<string, Trait>();
        private Dictionary<string, Skill> skills = new Dictionary<string, Skill>();
        private Dictionary<string, UnitModifier> unitModifiers = new Dictionary<string, UnitModifier>();
        private Dictionary<string, PowerModifier> powerModifiers = new Dictionary<string, PowerModifier>();
        private Dictionary<string, ElementalType> elementalTypes = new Dictionary<string, ElementalType>();
        private Dictionary<string, ResourceType> resourceTypes = new Dictionary<string, ResourceType>();
        /// <summary>
        /// Keyed by ID, each value holds a list of tier lists rather than a single flat list.
        /// </summary>
        private Dictionary<string, List<List<AdversaryTierData>>> adversaryTierData = new Dictionary<string, List<List<AdversaryTierData>>>();
        /// <summary>
        /// Starts empty and is created here by a field initializer, like the registries above it.
        /// </summary>
        private List<int> missionIndices = new List<int>();
        private Dictionary<string, int> equipmentRewardGenerationWeights = new Dictionary<string, int>();

        public SRRWGame(GameData gameData, MapMetaData mapMetaData, string name, string filename,
            bool dontStartWithAutoMission, bool startWithTutorialPlanetSet, bool startWithSkipToRebelBasePlanetSet,
            bool startWithTestingPlanetSet)
        {
            this.name = name;
            this.filename = filename;
            // DateTime.Now gives local machine time; the loading constructor overwrites the saved
            // value the same way.
            lastTimePlayed = DateTime.Now;
            // Created before Initialize so that the results collection exists throughout the rest
            // of construction.
            gameResults = new GameElementCollection<GameResults>(null);

            // Initialize runs first so that the data it loads is in place before the three helpers
            // below are built around this instance, and before GetAllSquadPerks, GetDifficulty and
            // the hero-perk pass run.
            Initialize(gameData, mapMetaData);
            eventDirector = new EventDirector(this);
            questGenerator = new QuestGenerator(this);
            camaraderieManeuverManager = new CamaraderieManeuverManager(this);
            purchasedMetaUnlocks = new HashSet<string>();
            completedDifficulties = new HashSet<string>();
            processedGameUpdates = new HashSet<string>();
            unlockStates = new Dictionary<UnlockType, Dictionary<string, bool>>();
            // Enum.GetValues yields every member of UnlockType, so each member gets its own empty
            // inner dictionary.
            foreach (UnlockType unlockType in Enum.GetValues(typeof(UnlockType)))
            {
                unlockStates[unlockType] = new Dictionary<string, bool>();
            }
            activeSquadPerks = new Dictionary<string, SquadPerkData>();
            // Only perks flagged startsSelected become active. With no such perks, the game starts
            // with an empty active set.
            foreach (SquadPerkData perkData in GetAllSquadPerks())
            {
                if (perkData.startsSelected)
                {
                    activeSquadPerks[perkData.type] = perkData;
                }
            }
            purchasedHeroPerks = new HashSet<string>();
            oldBaseDialogues = new HashSet<string>();
            triggeredCamaraderieDialogues = new HashSet<string>();
            resurrectableAdversaries = new GameElementCollection<Peltetix.SRRW.Engine.Adversary.Adversary>(null);
            capturedHeroIDs = new HashSet<string>();
            previousGameHeroDeaths = new HashSet<string>();
            previousGameHeroRescues = new HashSet<string>();
            previousGameHeroCaptures = new HashSet<string>();
            previousGameHeroUnlocks = new HashSet<string>();
            currentGameHeroDeaths = new HashSet<string>();
            currentGameHeroRescues = new HashSet<string>();
            currentGameHeroCaptures = new HashSet<string>();
            currentGameHeroUnlocks = new HashSet<string>();
            tutorialsSeen = new HashSet<string>();
            pendingTutorials = new List<string>();
            perpetualMissionTriggers = new List<MissionTrigger.CarryoverData>();
            lastSelectedUnitsByClass = new Dictionary<string, string>();
            newHeroUnlocks = new HashSet<string>();
            revealedCamaraderieManeuvers = new HashSet<string>();
            // -1 is the starting value handed to SetNextOverlord, which runs next and reads or
            // advances it.
            overlordIndex = -1;
            SetNextOverlord();
            // The hierarchy is built here from the rank data for Rules.initialTopAdversaryRank.
            // Generate is called only after ResetGame, ConnectToGameElements and SetDifficulty
            // have run, so the generated hierarchy reflects the chosen difficulty.
            adversaryHierarchy = new AdversaryHierarchy(this, Game.GetAdversaryRankData(Rules.initialTopAdversaryRank));
            // Takes the first entry of Rules.squadLeaderColorPalettes. An empty collection there
            // makes this index throw and stops construction.
            squadLeaderColorPaletteID = Rules.squadLeaderColorPalettes[0];
            // The order matters: first reset the run, then connect to its elements, then set the
            // difficulty, and only after that generate adversaries and grant the starting hero
            // perks.
            ResetGame();
            ConnectToGameElements();
            SetDifficulty(GetDifficulty(Rules.startingDifficulty));
            adversaryHierarchy.Generate();
            ObtainAllHeroPerksThatStartPurchased();
            // Reports only whether the tutorial planet set was requested; game state is unaffected
            // either way.
            if (startWithTutorialPlanetSet)
            {
                AnalyticsManager.TutorialStart();
            }
            else
            {
                AnalyticsManager.TutorialSkip();
            }
            promotedMetaUnlockEquipment = new HashSet<MetaPurchasedUnlockData>();
            demotedMetaUnlockEquipment = new HashSet<MetaPurchasedUnlockData>();
            // Squads are refreshed after Generate has filled the hierarchy. The reward weights are
            // rebuilt after unlocks and perks are seeded.
            adversaryHierarchy.RefreshAllAdversarySquads();
            RefreshEquipmentRewardGenerationWeights();
            ProcessGameUpdates(true);
            // BeginGame comes last and gets the four start-mode flags unchanged, with true as its
            // first argument.
            BeginGame(true, dontStartWithAutoMission, startWithTutorialPlanetSet, startWithSkipToRebelBasePlanetSet, startWithTestingPlanetSet);
        }

        public SRRWGame(GameData gameData, MapMetaData mapMetaData, SRRWGameSave save, bool abandonCurrentMission)
        {
            // Initialize runs before save.Initialize(this), so the save can be bound to a fully
            // initialised game before any Load call reads from it.
            Initialize(gameData, mapMetaData);
            // Every Load call below reads through the save bound here, so this call must come
            // before them.
            save.Initialize(this);
            name = save.LoadName();
            filename = save.LoadFilename();
            legacyAdversaryAutoSquad = save.LoadLegacyAdversaryAutoSquad();
            legacyImpDungeonEntranceCrash = save.LoadLegacyImpDungeonEntranceCrash();
            legacyGameResultsUpdate = save.LoadLegacyGameResultsUpdate();
            legacyNewOverseerUpdate = save.LoadLegacyNewOverseerUpdate();
            legacyNewPlanetPrycon = save.LoadLegacyNewPlanetPrycon();
            legacyEmptyAdversarySquads = save.LoadLegacyEmptyAdversarySquads();
            totalTimePlayed = save.LoadTotalTimePlayed();
            rebellionCount = save.LoadRebellionCount();
            gameResults = save.LoadGameResults();
            processedGameUpdates = save.LoadProcessedGameUpdates();
            currentDifficulty = save.LoadCurrentDifficulty();
            adversaryHierarchy = save.LoadAdversaryHierarchy();
            revealedCamaraderieManeuvers = save.LoadRevealedCamaraderieManeuvers();
            purchasedMetaUnlocks = save.LoadPurchasedMetaUnlocks();
            completedDifficulties = save.LoadCompletedDifficulties();
            acquiredMetaPoints = save.LoadAcquiredMetaPoints();
            lastAcquiredMetaPoints = save.LoadLastAcquiredMetaPoints();
            unlockStates = save.LoadUnlockStates();
            activeSquadPerks = save.LoadActiveSquadPerks();
            purchasedHeroPerks = save.LoadPurchasedHeroPerks();
            currentEra = save.LoadCurrentEra();
            oldBaseDialogues = save.LoadOldBaseDialogues();
            triggeredCamaraderieDialogues = save.LoadTriggeredCamaraderieDialogues();
            resurrectableAdversaries = save.LoadResurrectableAdversaries();
            capturedHeroIDs = save.LoadCapturedHeroIDs();
            loadGameCrashed = save.LoadLoadGameCrashed();
            previousGameSuccess = save.LoadPreviousGameSuccess();
            previousGameFail = save.LoadPreviousGameFail();
            previousGameDefeatedByAdversary = save.LoadPreviousGameDefeatedByAdversary();
            previousGameHeroDeaths = save.LoadPreviousGameHeroDeaths();
            previousGameHeroRescues = save.LoadPreviousGameHeroRescues();
            previousGameHeroCaptures = save.LoadPreviousGameHeroCaptures();
            previousGameHeroUnlocks = save.LoadPreviousGameHeroUnlocks();
            tutorialsSeen = save.LoadTutorialsSeen();
            pendingTutorials = save.LoadPendingTutorials();
            perpetualMissionTriggers = save.LoadPerpetualMissionTriggers();
            overlordIndex = save.LoadOverlordIndex();
            overlordID = save.LoadOverlordID();
            showOverlordBaseDialogue = save.LoadShowOverlordBaseDialogue();
            startWithOverlordMission = save.LoadStartWithOverlordMission();
            nextMissionID = save.LoadNextMissionID();
            previousSquadLeaderFirstName = save.LoadPreviousSquadLeaderFirstName();
            previousSquadLeaderLastName = save.LoadPreviousSquadLeaderLastName();
            lastSelectedUnitsByClass = save.LoadLastSelectedUnitsByClass();
            newHeroUnlocks = save.LoadNewHeroUnlocks();
            hasPlayerSeenUnitRevival = save.LoadHasPlayerSeenUnitRevival();
            completedTutorial = save.LoadCompletedTutorial();
            postTutorialGameFailCount = save.LoadPostTutorialGameFailCount();
            shouldStartRebelBaseInCanteen = save.LoadShouldStartRebelBaseInCanteen();
            promotedMetaUnlockEquipment = save.LoadPromotedMetaUnlockEquipment();
            demotedMetaUnlockEquipment = save.LoadDemotedMetaUnlockEquipment();
            // The last-played time becomes the moment of loading, not the saved value.
            lastTimePlayed = DateTime.Now;
            // Runs after purchasedHeroPerks has been replaced by the saved set. This way it adds
            // to the loaded set and is not discarded when the field is overwritten.
            ObtainAllHeroPerksThatStartPurchased();
            // Three paths lead here. When abandonCurrentMission is true, run data is never read
            // and RecoverFromError handles it. When Rules.safeLoading is on, any exception from
            // LoadRunPersistentData is logged and followed by recovery. Otherwise an exception
            // propagates and the constructor fails.
            if (abandonCurrentMission)
            {
                RecoverFromError(save);
            }
            else if (Rules.safeLoading)
            {
                try
                {
                    LoadRunPersistentData(save);
                }
                catch (Exception e)
                {
                    // The message is logged before the exception itself, so the log shows the
                    // context line first and then the stack trace.
                    Debug.LogError("Failed to load save!");
                    Debug.LogException(e);
                    RecoverFromError(save);
                }
            }
            else
            {
                LoadRunPersistentData(save);
            }
            // Connection happens after run data is in place, whether it was loaded or recovered.
            // Unlocks and reward weights are recalculated after that.
            ConnectToGameElements();
            CheckForNewUnlocks();
            RefreshEquipmentRewardGenerationWeights();
            // Each legacy block runs only when its flag is false. Whether a flag is later set to
            // true is left to code elsewhere.
            if (!legacyAdversaryAutoSquad)
            {
                adversaryHierarchy.RefreshAllAdversarySquads();
            }
            if (!legacyImpDungeonEntranceCrash)
            {
                eventDirector.LegacyImpDungeonEntranceCrash();
            }
            if (!legacyNewOverseerUpdate)
            {
                // Any value above 13 is brought down to 13; lower values, including -1, are left
                // as they are.
                overlordIndex = overlordIndex.ClampMax(13);
            }
            if (!legacyNewPlanetPrycon)
            {
                // Walks the chain of planet sets from rootPlanetSet through NextPlanetSet until it
                // reaches null. The Has check means planet2B is added only when it is missing, so
                // the step cannot add it twice.
                for (PlanetSet planetSet = rootPlanetSet; planetSet != null; planetSet = planetSet.NextPlanetSet)
                {
                    if (planetSet.ID == "planetSet2" && !planetSet.Planets.Has("planet2B"))
                    {
                        planetSet.LegacyAddPlanet("planet2B");
                    }
                }
                // Find returns null when no result matches. For example, no completed difficulties
                // and no victorious result leave planet2B locked, while one victory unlocks it.
                if (completedDifficulties.Count > 0 || gameResults.Find(r => r.Victory) != null)
                {
                    unlockStates[UnlockType.Planets]["planet2B"] = true;
                }
            }
            if (!legacyEmptyAdversarySquads)
            {
                // Only squads whose IsSquadAlive is false get their adversary units regenerated.
                // Squads that are still alive keep their current units.
                foreach (Squad squad in activeEnemySquads)
                {
                    if (!squad.IsSquadAlive)
                    {
                        squad.RegenerateAdversarySquadUnits();
                    }
                }
            }
            // Updates are processed last, after every migration above has run. The analytics call
            // that follows reports the load.
            ProcessGameUpdates(false);
            AnalyticsManager.LoadGame();
        }
    }
}
