/*
 * Loads a run from a save, writes the whole game back into a new save, exposes game state through
 * properties, and clears per-run state between games. LoadRunPersistentData fills the run fields
 * from an SRRWGameSave, then checks the result. If it finds an inconsistent mission state, it
 * hands off to RecoverFromError, which rebuilds resources, calls ResetGame and starts a fresh
 * game. Save first adds the elapsed play time, then writes the fields that ResetGame leaves alone,
 * then the run fields in the same groups the loader reads. Setters for PlayerSquad, ActiveMission,
 * ActiveCombat, IsLoading and others move event subscriptions or raise change events, so assigning
 * through them instead of the field has side effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.Events;

using Peltetix.SRRW.Data;
using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.Engine
{
	public partial class SRRWGame : IGameContext
	{
		/// <summary>
		/// Most values go straight into fields with no events. PlayerSquad, ActiveMission and
		/// ActiveCombat are assigned through their setters, so they are connected to the game and
		/// raise their connected events as they load. hierarchyEventAfterLoading is loaded before
		/// the loading flag is cleared at the end, so the IsLoading setter can deliver it.
		/// </summary>
		private void LoadRunPersistentData(SRRWGameSave save)
		{
			//events
			mostRecentGameResults = save.LoadMostRecentGameResults();
			eventDirector = save.LoadEventDirector();
			//progress generation
			questGenerator = save.LoadQuestGenerator();
			//camaraderie
			camaraderieManeuverManager = save.LoadCamaraderieManeuverManager();
			//states
			isLoading = save.LoadIsLoading();
			isPlayerVisible = save.LoadIsPlayerVisible();
			isPrologue = save.LoadIsPrologue();
			//maps
			activeMaps = save.LoadActiveMaps();
			//merchants
			activeMerchants = save.LoadActiveMerchants();
			//enemies
			activeEnemySquads = save.LoadActiveEnemySquads();
			// Drops any loaded enemy squad whose SquadData is null, so later code only walks
			// squads that have data.
			activeEnemySquads.RemoveWhere((Squad s) => { return s.SquadData == null; });
			//player squad
			PlayerSquad = save.LoadPlayerSquad();
			//player squad action
			currentPerformingTask = save.LoadCurrentPerformingTask();
			//resources
			playerResources = save.LoadPlayerResources();
			initialPlayerResources = save.LoadInitialPlayerResources();
			//inventory
			playerInventory = save.LoadPlayerInventory(PLAYER_INVENTORY_SIZE);
			//planet set
			currentPlanetSet = save.LoadCurrentPlanetSet();
			rootPlanetSet = save.LoadRootPlanetSet();
			//missions
			ActiveMission = save.LoadActiveMission();
			lastMission = save.LoadLastMission();
			missionHoursElapsed = save.LoadMissionHoursElapsed();
			carryoverMissionTriggers = save.LoadCarryoverMissionTriggers();
			//enemy encounters
			ActiveCombat = save.LoadActiveCombat();
			mapTravelBlocked = save.LoadMapTravelBlocked();
			//levels
			currentLevel = save.LoadCurrentLevel();
			//game completion
			currentGameProgress = save.LoadCurrentGameProgress();
			//current camaraderie state
			currentCamaraderieGame = save.LoadCurrentCamaraderieGame();
			unitAffections = save.LoadUnitAffections();
			unitMaxAffections = save.LoadUnitMaxAffections();
			pendingCamaraderieUnlocks = save.LoadPendingCamaraderieUnlocks();
			//rebel base
			inRebelBase = save.LoadInRebelBase();
			postRebelBaseMission = save.LoadPostRebelBaseMission();
			//game state
			gameOver = save.LoadGameOver();
			isCamaraderieGameAllowed = save.LoadIsCamaraderieGameAllowed();
			isMissionSuccessAllowed = save.LoadIsMissionSuccessAllowed();
			//base dialogues
			autoplayCanteenBaseDialogue = save.LoadAutoplayCanteenBaseDialogue();
			autoplayRebelBaseBaseDialogue = save.LoadAutoplayRebelBaseBaseDialogue();
			currentBaseDialogues = save.LoadCurrentBaseDialogues();
			currentDialogueText = save.LoadCurrentDialogueText();
			//misc
			playerMapOverride = save.LoadPlayerMapOverride();
			playerKillerSquad = save.LoadPlayerKillerSquad();
			currentGameDefeatedByAdversary = save.LoadCurrentGameDefeatedByAdversary();
			currentGameHeroDeaths = save.LoadCurrentGameHeroDeaths();
			currentGameHeroRescues = save.LoadCurrentGameHeroRescues();
			currentGameHeroCaptures = save.LoadCurrentGameHeroCaptures();
			currentGameHeroUnlocks = save.LoadCurrentGameHeroUnlocks();
			previouslySpeakingAdversary = save.LoadPreviouslySpeakingAdversary();
			currentlySpeakingAdversary = save.LoadCurrentlySpeakingAdversary();
			// A pending hierarchy event stored in the save is only held here; it fires when
			// IsLoading switches to false below.
			hierarchyEventAfterLoading = save.LoadHierarchyEventAfterLoading();
			squadLeaderMode = save.LoadSquadLeaderMode();
			squadLeaderUnit = save.LoadSquadLeaderUnit();
			squadLeaderColorPaletteID = save.LoadSquadLeaderColorPaletteID();
			techGainedDuringRun = save.LoadTechGainedDuringRun();
			dnaGainedDuringRun = save.LoadDnaGainedDuringRun();
			creditsGainedDuringRun = save.LoadCreditsGainedDuringRun();
			prestigeGainedDuringRun = save.LoadPrestigeGainedDuringRun();
			suppressHierarchyDeaths = save.LoadSuppressHierarchyDeaths();
			usedRewind = save.LoadUsedRewind();
			enemiesKilledDuringRun = save.LoadEnemiesKilledDuringRun();
			adversariesKilledDuringRun = save.LoadAdversariesKilledDuringRun();
			behemothsKilledDuringRun = save.LoadBehemothsKilledDuringRun();
			damageDealtDuringRun = save.LoadDamageDealtDuringRun();
			damageReceivedDuringRun = save.LoadDamageReceivedDuringRun();
			armorDamageDealtDuringRun = save.LoadArmorDamageDealtDuringRun();
			timeStaggeredDuringRun = save.LoadTimeStaggeredDuringRun();
			criticalDamageDuringRun = save.LoadCriticalDamageDuringRun();
			breaksDuringRun = save.LoadBreaksDuringRun();
			totalRunTime = save.LoadTotalRunTime();
			//after everything is loaded
			//check if somehow a save occurred mid-mission
			//player squad can't be null when on a mission, actions or combat
			if(IsOnMission() && PlayerSquad.CurrentMap == null)
			{
				Debug.LogError("Error #1929");
				RecoverFromError(save);
			}
			// isLoading was set straight from the save, so the setter only acts if the save stored
			// true. In that case it fires any pending hierarchy event and raises
			// OnLoadingStateChanged. If the save stored false, nothing fires and
			// hierarchyEventAfterLoading stays pending.
			if(IsLoading)
			{
				IsLoading = false;
			}
			// As with loading, the visibility event is raised only when the save stored the player
			// as hidden.
			if(!IsPlayerVisible)
			{
				IsPlayerVisible = true;
			}
		}

		//called when an error from Error Sequence #19XX happens
		public void RecoverFromError(SRRWGameSave save)
		{
			// Starting resources are set first as a fallback. If loading from the save throws, the
			// run keeps these, or whatever was assigned before the exception.
			playerResources = new ResourceCollection(this, Rules.startingResources);
			try
			{
				// Both loads happen before ResetResourcesForAbandonedMission, so it runs on the
				// saved values rather than the fallback.
				playerResources = save.LoadPlayerResources();
				initialPlayerResources = save.LoadInitialPlayerResources();
				ResetResourcesForAbandonedMission();
			}
			catch(Exception e)
			{
				Debug.LogError("Failed to recover resources!");
				Debug.LogException(e);
			}
			// The crash flag is a field that Save writes back out, so it lasts beyond this
			// recovery.
			loadGameCrashed = true;
			// ResetGame does not touch these per-game hero sets, so they are emptied here.
			// Otherwise the abandoned run's deaths, rescues, captures and unlocks would stay in
			// the next save.
			currentGameHeroDeaths = new HashSet<string>();
			currentGameHeroRescues = new HashSet<string>();
			currentGameHeroCaptures = new HashSet<string>();
			currentGameHeroUnlocks = new HashSet<string>();
			// The hierarchy is recovered before ResetGame, which goes on to reset the hierarchy
			// squads and drop the enemy squads. Then a new game begins with all five flags false.
			adversaryHierarchy.RecoverHierarchy();
			ResetGame();
			BeginGame(false, false, false, false, false);
		}

		/// <summary>
		/// Builds and returns a new save object. Nothing is written to disk here, but the play-time
		/// fields on the game are changed as a side effect.
		/// </summary>
		public SRRWGameSave Save()
		{
			// The time since lastTimePlayed is added to both the lifetime and the run totals, and
			// lastTimePlayed then moves to now. For example, 30 minutes since the last save adds
			// 30 minutes to each total. A second save 15 minutes later adds only those 15, because
			// the start point has moved.
			totalTimePlayed += DateTime.Now - lastTimePlayed;
			totalRunTime += DateTime.Now - lastTimePlayed;
			lastTimePlayed = DateTime.Now;

			var save = new SRRWGameSave(this);
			save.SaveName(name);
			save.SaveFilename(filename);
			// Except for the game-results flag, which keeps its stored value, these legacy flags
			// are written as true in every save this method makes.
			save.SaveLegacyAdversaryAutoSquad(true);
			save.SaveLegacyImpDungeonEntranceCrash(true);
			save.SaveLegacyGameResultsUpdate(legacyGameResultsUpdate);
			save.SaveLegacyNewOverseerUpdate(true);
			save.SaveLegacyNewPlanetPrycon(true);
			save.SaveLegacyEmptyAdversarySquads(true);
			// From here to the blank line are fields that outlive a run. ResetGame leaves them as
			// they are, except for the previous squad leader names, which it refreshes.
			save.SaveTotalTimePlayed(totalTimePlayed);
			save.SaveRebellionCount(rebellionCount);
			save.SaveGameResults(gameResults);
			save.SaveLastTimePlayed(lastTimePlayed);
			save.SaveProcessedGameUpdates(processedGameUpdates);
			save.SaveRevealedCamaraderieManeuvers(revealedCamaraderieManeuvers);
			save.SaveAdversaryHierarchy(adversaryHierarchy);
			save.SavePurchasedMetaUnlocks(purchasedMetaUnlocks);
			save.SaveCompletedDifficulties(completedDifficulties);
			save.SaveAcquiredMetaPoints(acquiredMetaPoints);
			save.SaveLastAcquiredMetaPoints(lastAcquiredMetaPoints);
			save.SaveUnlockStates(unlockStates);
			save.SaveActiveSquadPerks(activeSquadPerks);
			save.SavePurchasedHeroPerks(purchasedHeroPerks);
			save.SaveCurrentEra(currentEra);
			save.SaveOldBaseDialogues(oldBaseDialogues);
			save.SaveTriggeredCamaraderieDialogues(triggeredCamaraderieDialogues);
			save.SaveResurrectableAdversaries(resurrectableAdversaries);
			save.SaveCapturedHeroIDs(capturedHeroIDs);
			save.SaveLoadGameCrashed(loadGameCrashed);
			save.SavePreviousGameSuccess(previousGameSuccess);
			save.SavePreviousGameFail(previousGameFail);
			save.SavePreviousGameHeroDeaths(previousGameHeroDeaths);
			save.SavePreviousGameHeroRescues(previousGameHeroRescues);
			save.SavePreviousGameHeroCaptures(previousGameHeroCaptures);
			save.SavePreviousGameHeroUnlocks(previousGameHeroUnlocks);
			save.SaveTutorialsSeen(tutorialsSeen);
			save.SavePendingTutorials(pendingTutorials);
			save.SavePerpetualMissionTriggers(perpetualMissionTriggers);
			save.SaveOverlordIndex(overlordIndex);
			save.SaveOverlordID(overlordID);
			save.SaveShowOverlordBaseDialogue(showOverlordBaseDialogue);
			save.SaveStartWithOverlordMission(startWithOverlordMission);
			save.SaveNextMissionID(nextMissionID);
			save.SavePreviousSquadLeaderFirstName(previousSquadLeaderFirstName);
			save.SavePreviousSquadLeaderLastName(previousSquadLeaderLastName);
			save.SaveLastSelectedUnitsByClass(lastSelectedUnitsByClass);
			save.SaveNewHeroUnlocks(newHeroUnlocks);
			save.SaveHasPlayerSeenUnitRevival(hasPlayerSeenUnitRevival);
			save.SaveCompletedTutorial(completedTutorial);
			save.SavePostTutorialGameFailCount(postTutorialGameFailCount);
			save.SaveShouldStartRebelBaseInCanteen(shouldStartRebelBaseInCanteen);
			save.SaveCurrentDifficulty(currentDifficulty);
			save.SavePromotedMetaUnlockEquipment(promotedMetaUnlockEquipment);
			save.SaveDemotedMetaUnlockEquipment(demotedMetaUnlockEquipment);

			//events
			save.SaveMostRecentGameResults(mostRecentGameResults);
			save.SaveEventDirector(eventDirector);
			//progress generation
			save.SaveQuestGenerator(questGenerator);
			//camaraderie
			save.SaveCamaraderieManeuverManager(camaraderieManeuverManager);
			//states
			save.SaveIsLoading(isLoading);
			save.SaveIsPlayerVisible(isPlayerVisible);
			save.SaveIsPrologue(isPrologue);
			//maps
			save.SaveActiveMaps(activeMaps);
			//merchants
			save.SaveActiveMerchants(activeMerchants);
			//enemies
			save.SaveActiveEnemySquads(activeEnemySquads);
			//player squad
			save.SavePlayerSquad(PlayerSquad);
			//player squad action
			save.SaveCurrentPerformingTask(currentPerformingTask);
			//resources
			save.SavePlayerResources(playerResources);
			save.SaveInitialPlayerResources(initialPlayerResources);
			//inventory
			save.SavePlayerInventory(playerInventory);
			//planet set
			save.SaveCurrentPlanetSet(currentPlanetSet);
			save.SaveRootPlanetSet(rootPlanetSet);
			//missions
			save.SaveActiveMission(ActiveMission);
			save.SaveLastMission(lastMission);
			save.SaveMissionHoursElapsed(missionHoursElapsed);
			save.SaveCarryoverMissionTriggers(carryoverMissionTriggers);
			//enemy encounters
			save.SaveActiveCombat(ActiveCombat);
			save.SaveMapTravelBlocked(mapTravelBlocked);
			//levels
			save.SaveCurrentLevel(currentLevel);
			//game completion
			save.SaveCurrentGameProgress(currentGameProgress);
			//current camaraderie state
			save.SaveCurrentCamaraderieGame(currentCamaraderieGame);
			save.SaveUnitAffections(unitAffections);
			save.SaveUnitMaxAffections(unitMaxAffections);
			save.SavePendingCamaraderieUnlocks(pendingCamaraderieUnlocks);
			//rebel base
			save.SaveInRebelBase(inRebelBase);
			save.SavePostRebelBaseMission(postRebelBaseMission);
			//game state
			save.SaveGameOver(gameOver);
			save.SaveIsCamaraderieGameAllowed(isCamaraderieGameAllowed);
			save.SaveIsMissionSuccessAllowed(isMissionSuccessAllowed);
			//base dialogues
			save.SaveAutoplayCanteenBaseDialogue(autoplayCanteenBaseDialogue);
			save.SaveAutoplayRebelBaseBaseDialogue(autoplayRebelBaseBaseDialogue);
			save.SaveCurrentBaseDialogues(currentBaseDialogues);
			save.SaveCurrentDialogueText(currentDialogueText);
			//misc
			save.SavePlayerMapOverride(playerMapOverride);
			save.SavePlayerKillerSquad(playerKillerSquad);
			save.SaveCurrentGameDefeatedByAdversary(currentGameDefeatedByAdversary);
			save.SaveCurrentGameHeroDeaths(currentGameHeroDeaths);
			save.SaveCurrentGameHeroRescues(currentGameHeroRescues);
			save.SaveCurrentGameHeroCaptures(currentGameHeroCaptures);
			save.SaveCurrentGameHeroUnlocks(currentGameHeroUnlocks);
			save.SavePreviouslySpeakingAdversary(previouslySpeakingAdversary);
			save.SaveCurrentlySpeakingAdversary(currentlySpeakingAdversary);
			save.SaveHierarchyEventAfterLoading(hierarchyEventAfterLoading);
			save.SaveSquadLeaderMode(squadLeaderMode);
			save.SaveSquadLeaderUnit(squadLeaderUnit);
			save.SaveSquadLeaderColorPaletteID(squadLeaderColorPaletteID);
			save.SaveTechGainedDuringRun(techGainedDuringRun);
			save.SaveDnaGainedDuringRun(dnaGainedDuringRun);
			save.SaveCreditsGainedDuringRun(creditsGainedDuringRun);
			save.SavePrestigeGainedDuringRun(prestigeGainedDuringRun);
			save.SaveSuppressHierarchyDeaths(suppressHierarchyDeaths);
			save.SaveUsedRewind(usedRewind);
			save.SaveEnemiesKilledDuringRun(enemiesKilledDuringRun);
			save.SaveAdversariesKilledDuringRun(adversariesKilledDuringRun);
			save.SaveBehemothsKilledDuringRun(behemothsKilledDuringRun);
			save.SaveDamageDealtDuringRun(damageDealtDuringRun);
			save.SaveDamageReceivedDuringRun(damageReceivedDuringRun);
			save.SaveArmorDamageDealtDuringRun(armorDamageDealtDuringRun);
			save.SaveTimeStaggeredDuringRun(timeStaggeredDuringRun);
			save.SaveCriticalDamageDuringRun(criticalDamageDuringRun);
			save.SaveBreaksDuringRun(breaksDuringRun);
			save.SaveTotalRunTime(totalRunTime);

			return save;
		}

		#region PropertyOverrides

		/// <summary>
		/// ShowGameResults simply exposes the stored legacy game-results flag that Save writes.
		/// </summary>
		public bool ShowGameResults => legacyGameResultsUpdate;
		public SRRWGame Game => this;
		public string Name => name;
		public string Filename => filename;
		public TimeSpan TotalTimePlayed => totalTimePlayed;
		public int RebellionCount => rebellionCount;
		public MapMetaData MapMetaData => mapMetaData;
		/// <summary>
		/// Collections are exposed only as read-only views, so callers must go through the game's
		/// own methods to change them.
		/// </summary>
		public GameElementCollection<GameResults>.ReadOnlyCollection GameResults => gameResults.ReadOnly;

		public GameResults MostRecentGameResults => mostRecentGameResults;

		public EventDirector EventDirector => eventDirector;

		public ICamaraderieManeuverManager CamaraderieManeuverManager => camaraderieManeuverManager;

		public GameElementCollection<Merchant>.ReadOnlyCollection ActiveMerchants => activeMerchants.ReadOnly;

		public GameElementCollection<Squad>.ReadOnlyCollection ActiveEnemySquads => activeEnemySquads.ReadOnly;

		public GameRulesData Rules => gameData.GameRulesData;

		/// <summary>
		/// These resource types are returned from cached fields and are not looked up on each call.
		/// </summary>
		public ResourceType UnitResourceType => cachedUnitResourceType;

		public ResourceType EquipmentResourceType => cachedEquipmentResourceType;

		public ResourceType SkillResourceType => cachedSkillResourceType;

		public ResourceType MetaPurchasedUnlockResourceType => cachedMetaPurchasedUnlockResourceType;

		public ResourceType MetaProgressionUnlockResourceType => cachedMetaProgressionUnlockResourceType;

		public ResourceType HeroPerkUpgradeResourceType => cachedHeroPerkUpgradeResourceType;

		public ResourceType SquadFocusResourceType => cachedSquadFocusResourceType;

		public ResourceCollection.ReadOnlyCollection CombatRetreatCost => cachedCombatRetreatCost.ReadOnly;

		public bool InRebelBase => inRebelBase;
		public BaseDialogueData AutoplayCanteenBaseDialogue => autoplayCanteenBaseDialogue;
		public BaseDialogueData AutoplayRebelBaseBaseDialogue => autoplayRebelBaseBaseDialogue;
		public IReadOnlyList<BaseDialogueData> CurrentBaseDialogues => currentBaseDialogues;
		public DialogueText CurrentDialogueText => currentDialogueText;
		public bool PreviousGameSuccess => previousGameSuccess;

		public int TechGainedDuringRun => techGainedDuringRun;

		public int DnaGainedDuringRun => dnaGainedDuringRun;

		public int CreditsGainedDuringRun => creditsGainedDuringRun;

		public int PrestigeGainedDuringRun => prestigeGainedDuringRun;

		/// <summary>
		/// Run statistics with public setters can be accumulated by code outside this class. The
		/// gained-resource and adversary and behemoth kill counts are read-only here and can only
		/// be changed inside SRRWGame.
		/// </summary>
		public int EnemiesKilledDuringRun
		{
			get => enemiesKilledDuringRun;
			set => enemiesKilledDuringRun = value;
		}

		public int AdversariesKilledDuringRun => adversariesKilledDuringRun;

		public int BehemothsKilledDuringRun => behemothsKilledDuringRun;

		public float DamageDealtDuringRun
		{
			get => damageDealtDuringRun;
			set => damageDealtDuringRun = value;
		}

		public float DamageReceivedDuringRun
		{
			get => damageReceivedDuringRun;
			set => damageReceivedDuringRun = value;
		}

		public float ArmorDamageDealtDuringRun
		{
			get => armorDamageDealtDuringRun;
			set => armorDamageDealtDuringRun = value;
		}

		public float TimeStaggeredDuringRun
		{
			get => timeStaggeredDuringRun;
			set => timeStaggeredDuringRun = value;
		}

		public float CriticalDamageDuringRun
		{
			get => criticalDamageDuringRun;
			set => criticalDamageDuringRun = value;
		}

		public int BreaksDuringRun
		{
			get => breaksDuringRun;
			set => breaksDuringRun = value;
		}

		public TimeSpan TotalRunTime => totalRunTime;

		public Dictionary<string, List<AdversaryTierData>> DefaultAdversaryTiers => defaultAdversaryTiers;

		public Dictionary<string, Dictionary<string, List<AdversaryTierData>>> AdversaryTiersByDifficulty => adversaryTiersByDifficulty;

		/// <summary>
		/// Handlers are removed from the old squad before the field changes, so a replaced squad no
		/// longer reaches the game. Disconnected is raised for the old squad, then Connected for
		/// the new one. Assigning null only detaches. Assigning the same squad again detaches,
		/// reattaches and raises both events.
		/// </summary>
		public Squad PlayerSquad
		{
			get => playerSquad;
			private set
			{
				if(playerSquad != null)
				{
					playerSquad.OnArriveIntoArea -= OnPlayerArriveIntoArea;
					playerSquad.OnFastTravel -= OnPlayerFastTravel;
					playerSquad.OnEnterAreaThroughDoor -= OnPlayerEnterAreaThroughDoor;
					playerSquad.OnEngageSquad -= OnPlayerEngageEnemy;
					playerSquad.OnLeaveArea -= OnPlayerLeaveArea;
					playerSquad.OnLeaveAreaThroughDoor -= OnPlayerLeaveAreaThroughDoor;
					OnPlayerSquadDisconnected.Invoke(playerSquad);
				}
				playerSquad = value;
				if(playerSquad != null)
				{
					playerSquad.OnArriveIntoArea += OnPlayerArriveIntoArea;
					playerSquad.OnFastTravel += OnPlayerFastTravel;
					playerSquad.OnEnterAreaThroughDoor += OnPlayerEnterAreaThroughDoor;
					playerSquad.OnEngageSquad += OnPlayerEngageEnemy;
					playerSquad.OnLeaveArea += OnPlayerLeaveArea;
					playerSquad.OnLeaveAreaThroughDoor += OnPlayerLeaveAreaThroughDoor;
					OnPlayerSquadConnected.Invoke(playerSquad);
				}
			}
		}

		public ResourceCollection.ReadOnlyCollection PlayerResources => playerResources.ReadOnly;
		public EquipmentInventory.ReadOnlyInventory PlayerInventory => playerInventory.ReadOnly;
		public PlanetSet CurrentPlanetSet => currentPlanetSet;
		public PlanetSet RootPlanetSet => rootPlanetSet;
		/// <summary>
		/// The old mission is unsubscribed, reported through OnMissionDisconnected and then
		/// detached with DisconnectFromGame. A new mission is subscribed, reported, and then given
		/// ConnectToGame, so listeners hear of it before it connects.
		/// </summary>
		public Mission ActiveMission
		{
			get => activeMission;
			private set
			{
				if(activeMission != null)
				{
					activeMission.OnMissionSuccess -= OnMissionSuccess;
					activeMission.OnMissionFail -= OnMissionFail;
					activeMission.OnPlanetSuccess -= OnPlanetSuccess;
					activeMission.OnGameSuccess -= OnGameSuccess;
					OnMissionDisconnected.Invoke(activeMission);
					activeMission.DisconnectFromGame(this);
				}
				activeMission = value;
				if(activeMission != null)
				{
					activeMission.OnMissionSuccess += OnMissionSuccess;
					activeMission.OnMissionFail += OnMissionFail;
					activeMission.OnPlanetSuccess += OnPlanetSuccess;
					activeMission.OnGameSuccess += OnGameSuccess;
					OnMissionConnected.Invoke(activeMission);
					activeMission.ConnectToGame(this);
				}
			}
		}
		public Mission LastMission => lastMission;

		public Merchant MerchantEncounter => merchantEncounter;

		/// <summary>
		/// Combat has no subscriptions here; the setter only reports the old and new combat through
		/// the disconnected and connected events.
		/// </summary>
		public Combat ActiveCombat
		{
			get => activeCombat;
			private set
			{
				if(activeCombat != null)
				{
					OnCombatDisconnected.Invoke(activeCombat);
				}
				activeCombat = value;
				if(activeCombat != null)
				{
					OnCombatConnected.Invoke(activeCombat);
				}
			}
		}
		public bool IsMapTravelBlocked => mapTravelBlocked;

		public string CurrentLevel { get => currentLevel; set => currentLevel = value; }
		public int CurrentGameProgress => currentGameProgress;
		public IAdversaryHierarchy AdversaryHierarchy => adversaryHierarchy;
		public ICamaraderieGame CurrentCamaraderieGame => currentCamaraderieGame;
		/// <summary>
		/// The first queued camaraderie unlock is the pending one, and the result is null when the
		/// queue is empty.
		/// </summary>
		public ICamaraderieUnlock PendingCamaraderieUnlock => pendingCamaraderieUnlocks.Count > 0 ? pendingCamaraderieUnlocks[0] : null;
		public int TotalAcquiredMetaPoints => acquiredMetaPoints;
		public int LastAcquiredMetaPoints => lastAcquiredMetaPoints;
		/// <summary>
		/// The setter does nothing unless the value changes. On a switch to false, any pending
		/// hierarchy event is taken and the field cleared before it is invoked, so it is delivered
		/// only once. OnLoadingStateChanged is raised after it.
		/// </summary>
		public bool IsLoading
		{
			get => isLoading;
			private set
			{
				if(isLoading != value)
				{
					isLoading = value;
					if (isLoading == false && hierarchyEventAfterLoading != null)
					{
						GameElementCollection<AdversaryHierarchyDelta> hierarchyEvent = hierarchyEventAfterLoading;
						hierarchyEventAfterLoading = null;
						OnTriggerHierarchyEvent.Invoke(hierarchyEvent);
					}
					OnLoadingStateChanged.Invoke(isLoading);
				}
			}
		}
		public bool IsPlayerVisible
		{
			get => isPlayerVisible;
			private set
			{
				if(isPlayerVisible != value)
				{
					isPlayerVisible = value;
					OnPlayerVisibilityChanged.Invoke(isPlayerVisible);
				}
			}
		}
		public bool IsPrologue
		{
			get => isPrologue;
			set
			{
				if(isPrologue != value)
				{
					isPrologue = value;
					OnPrologueStateChanged.Invoke(isPrologue);
				}
			}
		}
		public Map PlayerMapOverride => playerMapOverride;
		public GameElementCollection<Adversary.Adversary> ResurrectableAdversaries => resurrectableAdversaries;
		public Adversary.Adversary PreviouslySpeakingAdversary => previouslySpeakingAdversary;
		/// <summary>
		/// Waiting works as a counter, not a flag: true adds one and false takes one away. Two
		/// trues and one false leave 1 with no event, and the next false reaches 0 and raises
		/// OnFinishedWaiting. A false at 0 takes the count to -1, and the next true brings it back
		/// to 0 and raises the event.
		/// </summary>
		public bool Waiting
		{
			get => waitCount > 0;
			set
			{
				waitCount += value ? 1 : -1;
				if(waitCount == 0)
				{
					OnFinishedWaiting.Invoke();
				}
			}
		}

		/// <summary>
		/// Only the Full mode places the leader unit in the player squad. Leaving Full dismisses it
		/// and entering Full rewards it, and a switch between two other modes just stores the value
		/// and raises the event. PlayerSquad has to exist whenever either side of the change is
		/// Full.
		/// </summary>
		public SquadLeaderMode CurrentSquadLeaderMode
		{
			get => squadLeaderMode;
			set
			{
				if(squadLeaderMode != value)
				{
					if(squadLeaderMode == SquadLeaderMode.Full)
					{
						PlayerSquad.DismissUnit(SquadLeaderUnit);
					}
					squadLeaderMode = value;
					if(squadLeaderMode == SquadLeaderMode.Full)
					{
						PlayerSquad.RewardUnit(SquadLeaderUnit);
					}
					OnSquadLeaderModeChanged.Invoke(squadLeaderMode);
				}
			}
		}

		public Unit SquadLeaderUnit => squadLeaderUnit;

		public string SquadLeaderColorPaletteID
		{
			get => squadLeaderColorPaletteID;
			set => squadLeaderColorPaletteID = value;
		}

		public bool SuppressHierarchyDeaths
		{
			get => suppressHierarchyDeaths;
			set => suppressHierarchyDeaths = value;
		}
		
		public bool UsedRewind
		{
			get => usedRewind;
			set => usedRewind = value;
		}
		#endregion
		public bool IsGameOver()
		{
			return gameOver;
		}

		/// <summary>
		/// Clears the state of one run while keeping cross-run progress. The director, quest
		/// generator and maneuver manager are reset in place when they exist, and created only when
		/// null, as on a first game.
		/// </summary>
		public void ResetGame()
		{
			if(eventDirector != null)
			{
				eventDirector.Reset();
			}
			else
			{
				eventDirector = new EventDirector(this);
			}
			if(questGenerator != null)
			{
				questGenerator.Reset();
			}
			else
			{
				questGenerator = new QuestGenerator(this);
			}
			if(camaraderieManeuverManager != null)
			{
				camaraderieManeuverManager.Reset();
			}
			else
			{
				camaraderieManeuverManager = new CamaraderieManeuverManager(this);
			}
			hierarchyEventAfterLoading = null;
			activeMaps = new GameElementCollection<Map>(null);
			activeMerchants = new GameElementCollection<Merchant>(null);
			// Old enemy squads are cut from their adversary squads, and the hierarchy's squads are
			// reset, before the collection is replaced.
			if(activeEnemySquads != null)
			{
				foreach(var squad in activeEnemySquads)
				{
					squad.ClearCurrentAdversarySquad();
				}
			}
			adversaryHierarchy.ResetHierarchySquads();
			activeEnemySquads = new GameElementCollection<Squad>(null);
			currentBaseDialogues = new List<BaseDialogueData>();
			// Assigning null through the setter detaches the old squad's handlers and raises
			// OnPlayerSquadDisconnected.
			PlayerSquad = null;
			playerKillerSquad = null;
			//store the previous squad leader data so that their name doesn't change in the new game
			if(SquadLeaderUnit != null)
			{
				previousSquadLeaderFirstName = SquadLeaderUnit.FirstName;
				previousSquadLeaderLastName = SquadLeaderUnit.LastName;
			}
			currentPerformingTask = null;
			// Existing resources lose only their non-persistent entries. A new collection with the
			// rules' starting resources is built only when there is none yet.
			if(playerResources != null)
			{
				playerResources.ClearNonPersistentResources(this);
			}
			else
			{
				playerResources = new ResourceCollection(this, Rules.startingResources);
			}
			playerInventory = new EquipmentInventory(this, PLAYER_INVENTORY_SIZE, true);
			currentPlanetSet = null;
			rootPlanetSet = null;
			// Clearing through the setter unsubscribes the old mission and calls its
			// DisconnectFromGame before the reference is dropped.
			ActiveMission = null;
			lastMission = null;
			missionHoursElapsed = 0;
			carryoverMissionTriggers = new List<MissionTrigger.CarryoverData>();
			ActiveCombat = null;
			mapTravelBlocked = false;
			currentLevel = null;
			merchantEncounter = null;
			// Game progress restarts from the rules' initial value and not from zero.
			currentGameProgress = Rules.initialGameProgress;
			currentCamaraderieGame = null;
			unitAffections = new Dictionary<string, int>();
			unitMaxAffections = new Dictionary<string, int>();
			pendingCamaraderieUnlocks = new GameElementCollection<CamaraderieUnlock>(null);
			postRebelBaseMission = null;
			gameOver = false;
			playerMapOverride = null;
			techGainedDuringRun = 0;
			dnaGainedDuringRun = 0;
			creditsGainedDuringRun = 0;
			prestigeGainedDuringRun = 0;
			suppressHierarchyDeaths = false;
			usedRewind = false;
			enemiesKilledDuringRun = 0;
			adversariesKilledDuringRun = 0;
			behemothsKilledDuringRun = 0;
			damageDealtDuringRun = 0;
			damageReceivedDuringRun = 0;
			armorDamageDealtDuringRun = 0;
			timeStaggeredDuringRun = 0;
			criticalDamageDuringRun = 0;
			breaksDuringRun = 0;
			totalRunTime = TimeSpan.Zero;
		}
	}
}
