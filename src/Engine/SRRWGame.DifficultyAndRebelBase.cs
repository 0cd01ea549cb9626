/*
 * Runs the start and flow of each game run: one-time content updates, difficulty choice, the rebel
 * base, base dialogue selection and unit creation. BeginGame moves the current run's outcome
 * records into the previous-run sets and uses them to filter base dialogues. It then fits the
 * chosen dialogues onto map task points, builds the squad and planet set, and may leave the rebel
 * base at once. The difficulty, rebel building and base dialogue unlock checks all let an explicit
 * unlockStates entry override the data's startsUnlocked default. The autoplay fields,
 * currentBaseDialogues and oldBaseDialogues are filled by BeginGame and read or changed by the
 * triggering methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;

namespace Peltetix.SRRW.Engine
{
	public partial class SRRWGame : IGameContext
	{
		#region Game Updates
		/// <summary>
		/// Applies each data-defined update at most once per id. An update skipped by its new-game
		/// or saved-game exclusion is not recorded, so a later call with the other flag can still
		/// apply it.
		/// </summary>
		private void ProcessGameUpdates(bool isNewGame)
		{
			foreach (var update in gameData.GameUpdateData)
			{
				if (processedGameUpdates.Contains(update.id))
				{
					continue;
				}

				if (isNewGame ? update.excludeNewGames : update.excludeSavedGames)
				{
					continue;
				}

				ChangePlayerResources(new ResourceCollection(this, update.addResources));
				adversaryHierarchy.ProcessGameUpdates(update.addHierarchyBranches);
				processedGameUpdates.Add(update.id);
			}
		}
		
		public void SetDifficulty(DifficultyData difficulty)
		{
			currentDifficulty = difficulty;
		}

		public DifficultyData GetCurrentDifficulty()
		{
			return currentDifficulty;
		}

		public IEnumerable<DifficultyData> GetAllDifficulties()
		{
			foreach (var kvp in gameData.DifficultyData)
			{
				yield return kvp.Value;
			}
		}

		public bool IsDifficultyUnlocked(DifficultyData difficulty)
		{
			// An explicit unlock entry, true or false, takes precedence over the data's
			// startsUnlocked default.
			if (unlockStates[UnlockType.Difficulty].ContainsKey(difficulty.id))
			{
				return unlockStates[UnlockType.Difficulty][difficulty.id];
			}

			return difficulty.startsUnlocked;
		}

		public DifficultyData GetDifficulty(string id)
		{
			if (string.IsNullOrEmpty(id) || !gameData.DifficultyData.ContainsKey(id))
			{
				return null;
			}

			return gameData.DifficultyData[id];
		}

		/// <summary>
		/// Example: with three difficulties, one starting unlocked and one set true in
		/// unlockStates, this returns 2.
		/// </summary>
		public int GetUnlockedDifficultyCount()
		{
			var count = 0;
			foreach (var d in GetAllDifficulties())
			{
				if (IsDifficultyUnlocked(d))
				{
					++count;
				}
			}

			return count;
		}

		/// <summary>
		/// Reads currentDifficulty, so a difficulty must be set before a successful game ends.
		/// </summary>
		private void UnlockDifficultiesOnGameSuccess()
		{
			TriggerUnlocks(UnlockType.Difficulty, currentDifficulty.unlocksDifficultiesOnGameSuccess, null, null);

			completedDifficulties.Add(currentDifficulty.id);
		}

		/// <summary>
		/// The lookup is keyed first by the current difficulty id and then by unit id. Null means
		/// no traits, not an empty list.
		/// </summary>
		public List<DifficultyTraitData> GetDifficultyTraitsForUnitID(string unitID)
		{
			if (difficultyTraits.ContainsKey(currentDifficulty.id) && difficultyTraits[currentDifficulty.id].ContainsKey(unitID))
			{
				return difficultyTraits[currentDifficulty.id][unitID];
			}

			return null;
		}
		#endregion


		#region Game Flow
		/// <summary>
		/// True while a mission chosen for after the rebel base is still waiting to be started.
		/// </summary>
		public bool SkipMissionSelection
		{
			get
			{
				return postRebelBaseMission != null;
			}
		}

		/// <summary>
		/// With no camaraderie game running, the mission starts at once if the player is already
		/// outside the base or the mission skips the base. Otherwise it stays pending until
		/// LeaveRebelBase runs. Inside the base the mission's skipRebelBase is read, so it must be
		/// non-null there.
		/// </summary>
		public void SetPostRebelBaseMission(MissionData mission)
		{
			postRebelBaseMission = mission;

			if (CurrentCamaraderieGame == null)
			{
				if (!InRebelBase || postRebelBaseMission.skipRebelBase)
				{
					LeaveRebelBase();
				}
			}
		}

		public void LeaveRebelBase()
		{
			adversaryHierarchy.CheckPreviousCascade();

			// Snapshots the resources the run leaves the base with by adding the current resources
			// to an empty collection.
			initialPlayerResources = new ResourceCollection() + playerResources;

			inRebelBase = false;

			if (postRebelBaseMission != null)
			{
				// The mission starts before the pending field is cleared, which also turns
				// SkipMissionSelection back to false.
				Game.BeginMission(postRebelBaseMission);
				postRebelBaseMission = null;
			}
		}
		
		public void BeginGame(bool isNewGame = false, bool dontStartWithAutoMission = false, bool startWithTutorialPlanetSet = false, bool startWithSkipToRebelBasePlanetSet = false, bool startWithTestingPlanetSet = false)
		{
			rebellionCount++;
			initialPlayerResources = new ResourceCollection() + playerResources;
			// Outcomes of the run that just ended become the previous-run data that the dialogue
			// conditions below test. The current slots are then reset for the new run.
			previousGameDefeatedByAdversary = currentGameDefeatedByAdversary;
			currentGameDefeatedByAdversary = null;

			// The previous-run sets are cleared and refilled rather than replaced, so the same set
			// objects are kept.
			previousGameHeroDeaths.Clear();
			previousGameHeroDeaths.UnionWith(currentGameHeroDeaths);
			currentGameHeroDeaths.Clear();

			previousGameHeroRescues.Clear();
			previousGameHeroRescues.UnionWith(currentGameHeroRescues);
			currentGameHeroRescues.Clear();

			previousGameHeroCaptures.Clear();
			previousGameHeroCaptures.UnionWith(currentGameHeroCaptures);
			currentGameHeroCaptures.Clear();

			previousGameHeroUnlocks.Clear();
			previousGameHeroUnlocks.UnionWith(currentGameHeroUnlocks);
			currentGameHeroUnlocks.Clear();

			inRebelBase = true;

			shouldStartRebelBaseInCanteen = true;
			// Only the first failed game after the tutorial skips the canteen. Example: failures
			// one and two raise the count to 1 and 2, so only the first start skips it.
			if (completedTutorial && previousGameFail && Rules.skipCanteenOnFirstGameFail)
			{
				postTutorialGameFailCount++;
				if (postTutorialGameFailCount == 1)
				{
					shouldStartRebelBaseInCanteen = false;
				}
			}

			previouslySpeakingAdversary = null;
			currentlySpeakingAdversary = null;

			// The available list takes every accepted non-autoplay dialogue, whatever its map
			// context, and is used only for the unit-overlap priority check. The selected lists
			// split those dialogues by map.
			var availableCanteenBaseDialogue = new List<BaseDialogueData>();
			var selectedCanteenBaseDialogue = new List<BaseDialogueData>();
			var selectedRebelBaseBaseDialogue = new List<BaseDialogueData>();
			var autoPlayCanteenBaseDialogue = new List<BaseDialogueData>();
			var autoPlayRebelBaseBaseDialogue = new List<BaseDialogueData>();
			var removeIndexes = new List<int>();
			foreach (var b in gameData.BaseDialogueData.Values)
			{
				// Non-repeatable dialogues that have already been shown are never offered again.
				if (!b.repeatable && oldBaseDialogues.Contains(b.id))
				{
					continue;
				}

				if (!IsBaseDialogueUnlocked(b))
				{
					continue;
				}

				var unitData = GetUnitData(b.unitID);
				// The non-player unit marker skips the unlock and overlord checks for dialogues
				// that have no player hero.
				if (b.unitID != BASE_DIALOGUE_NON_PLAYER_UNIT && !IsPlayerUnitUnlocked(unitData))
				{
					continue;
				}
				else if (b.unitID != BASE_DIALOGUE_NON_PLAYER_UNIT && IsBaseDialogueRestrictedByOverlord(unitData))
				{
					continue;
				}

				if (!string.IsNullOrEmpty(b.secondUnitID) && b.secondUnitID != BASE_DIALOGUE_NON_PLAYER_UNIT)
				{
					var secondUnitData = GetUnitData(b.secondUnitID);
					if (!IsPlayerUnitUnlocked(secondUnitData) || IsBaseDialogueRestrictedByOverlord(secondUnitData))
					{
						continue;
					}
				}

				// Dialogues for a hero who died last run are hidden unless they are written for
				// that death.
				if (previousGameHeroDeaths.Contains(b.unitID) && !b.Conditions.Contains(BaseDialogueData.Condition.PreviousGameHeroDied))
				{
					continue;
				}

				// Every listed condition must hold. Captured and unlocked conditions match the
				// conditionContextIDs list, not the dialogue's own unit.
				var conditionsMet = true;
				foreach (var c in b.Conditions)
				{
					switch (c)
					{
						case BaseDialogueData.Condition.LoadGameCrashed:
							if (!loadGameCrashed)
							{
								conditionsMet = false;
							}
							break;
						case BaseDialogueData.Condition.PreviousGameSuccess:
							if (!previousGameSuccess)
							{
								conditionsMet = false;
							}
							break;
						case BaseDialogueData.Condition.PreviousGameFail:
							if (!previousGameFail)
							{
								conditionsMet = false;
							}
							break;
						case BaseDialogueData.Condition.PreviousGameHeroDied:
							if (!previousGameHeroDeaths.Contains(b.unitID))
							{
								conditionsMet = false;
							}
							break;
						case BaseDialogueData.Condition.PreviousGameHeroRescued:
							if (!previousGameHeroRescues.Contains(b.unitID))
							{
								conditionsMet = false;
							}
							break;
						case BaseDialogueData.Condition.PreviousGameHeroCaptured:
							if (!previousGameHeroCaptures.Overlaps(b.conditionContextIDs))
							{
								conditionsMet = false;
							}
							break;
						case BaseDialogueData.Condition.PreviousGameHeroUnlocked:
							if (!previousGameHeroUnlocks.Overlaps(b.conditionContextIDs))
							{
								conditionsMet = false;
							}
							break;
						case BaseDialogueData.Condition.PreviousGameDefeatedByAdversary:
							if (previousGameDefeatedByAdversary == null || !b.conditionContextIDs.Contains(previousGameDefeatedByAdversary.AdversaryData.unitClass))
							{
								conditionsMet = false;
							}
							break;
					}
				}

				if (!conditionsMet)
				{
					continue;
				}

				var availableSlot = false;
				removeIndexes.Clear();
				// Scanning backward gathers the lower-priority overlapping indexes in descending
				// order. RemoveAt can then use them without shifting the indexes still to be
				// removed. An existing dialogue with equal or higher priority wins, so on a tie
				// the earlier one stays.
				for (var i = availableCanteenBaseDialogue.Count - 1; i >= 0; i--)
				{
					if (availableCanteenBaseDialogue[i].OverlapsUnitsWith(b))
					{
						if (availableCanteenBaseDialogue[i].priority >= b.priority)
						{
							availableSlot = true;
							break;
						}
						else
						{
							removeIndexes.Add(i);
						}
					}
				}

				// Example: if A (priority 2) is kept and B (priority 5) shares a unit, A is
				// dropped and B is kept. A later C with priority 5 that shares a unit with B is
				// then skipped.
				if (availableSlot)
				{
					continue;
				}

				// Removed dialogues are also taken out of the selected lists so they are not
				// placed on the maps.
				foreach (var i in removeIndexes)
				{
					selectedCanteenBaseDialogue.Remove(availableCanteenBaseDialogue[i]);
					selectedRebelBaseBaseDialogue.Remove(availableCanteenBaseDialogue[i]);
					availableCanteenBaseDialogue.RemoveAt(i);
				}

				// Autoplay dialogues can still evict lower-priority overlapping ones above. They
				// are not added to the available list, though, so they never block later
				// dialogues.
				if (!b.autoplay)
				{
					availableCanteenBaseDialogue.Add(b);
					switch (b.MapContext)
					{
						case BaseDialogueData.MapContextType.Canteen:
						{
							selectedCanteenBaseDialogue.Add(b);
							break;
						}
						case BaseDialogueData.MapContextType.RebelBase:
						{
							selectedRebelBaseBaseDialogue.Add(b);
							break;
						}
					}
					continue;
				}

				switch (b.MapContext)
				{
					case BaseDialogueData.MapContextType.Canteen:
					{
						autoPlayCanteenBaseDialogue.Add(b);
						break;
					}
					case BaseDialogueData.MapContextType.RebelBase:
					{
						autoPlayRebelBaseBaseDialogue.Add(b);
						break;
					}
				}
			}

			// One autoplay dialogue per map is picked at random. Taking it out of oldBaseDialogues
			// lets CanTriggerBaseDialogue accept a repeat of a seen one.
			if (autoPlayCanteenBaseDialogue.Count > 0)
			{
				this.autoplayCanteenBaseDialogue = autoPlayCanteenBaseDialogue.RandomElement();
				oldBaseDialogues.Remove(this.autoplayCanteenBaseDialogue.id);
			}

			if (autoPlayRebelBaseBaseDialogue.Count > 0)
			{
				this.autoplayRebelBaseBaseDialogue = autoPlayRebelBaseBaseDialogue.RandomElement();
				oldBaseDialogues.Remove(this.autoplayRebelBaseBaseDialogue.id);
			}

			// A one-shot flag lets the overlord's autoplay dialogue replace the random pick for
			// its map context.
			if (showOverlordBaseDialogue)
			{
				showOverlordBaseDialogue = false;

				var overlord = GetOverlordAdversaryData();
				var overlordBaseDialogue = GetBaseDialogueData(overlord.overlordAutoplayBaseDialogue);
				if (overlordBaseDialogue != null)
				{
					switch (overlordBaseDialogue.MapContext)
					{
						case BaseDialogueData.MapContextType.Canteen:
						{
							this.autoplayCanteenBaseDialogue = overlordBaseDialogue;
							break;
						}
						case BaseDialogueData.MapContextType.RebelBase:
						{
							this.autoplayRebelBaseBaseDialogue = overlordBaseDialogue;
							break;
						}
					}
				}
			}

			// The allowance is passed by ref, so canteen placements use it up first. Example: with
			// 4 allowed and 3 placed in the canteen, the rebel base can take at most 1.
			var maxAllowed = Rules.maxBaseDialogues;
			var taskPoints = new List<MapMetaData.TaskPointData>(MapMetaData.maps[BASE_DIALOGUE_CANTEEN_MAP_NAME].GetAllTaskPoints());
			selectedCanteenBaseDialogue.Randomize();
			SelectBaseDialogues(selectedCanteenBaseDialogue, taskPoints, ref maxAllowed);
			taskPoints = new List<MapMetaData.TaskPointData>(MapMetaData.maps[BASE_DIALOGUE_REBEL_BASE_MAP_NAME].GetAllTaskPoints());
			selectedRebelBaseBaseDialogue.Randomize();
			SelectBaseDialogues(selectedRebelBaseBaseDialogue, taskPoints, ref maxAllowed);

			loadGameCrashed = false;

			PlayerSquad = new Squad(this, GetPlayerSquadData("playerSquadA"), true);

			squadLeaderUnit = GenerateUnit(Rules.squadLeaderUnitID);
			// The previous leader's name is kept if either part was set; both parts are copied,
			// even an empty one.
			if (!string.IsNullOrEmpty(previousSquadLeaderFirstName) || !string.IsNullOrEmpty(previousSquadLeaderLastName))
			{
				squadLeaderUnit.FirstName = previousSquadLeaderFirstName;
				squadLeaderUnit.LastName = previousSquadLeaderLastName;
			}
			CurrentSquadLeaderMode = SquadLeaderMode.MapOnly;

			// Planet set precedence: testing, then tutorial, then skip-to-rebel-base, then new
			// game, then default.
			if (startWithTestingPlanetSet)
			{
				currentPlanetSet = new PlanetSet(this, GetPlanetSetData(Rules.testingPlanetSetID));
			}
			else if (startWithTutorialPlanetSet)
			{
				currentPlanetSet = new PlanetSet(this, GetPlanetSetData(Rules.tutorialPlanetSetID));
			}
			else if (startWithSkipToRebelBasePlanetSet)
			{
				currentPlanetSet = new PlanetSet(this, GetPlanetSetData(Rules.skipToRebelBasePlanetSetID));
			}
			else if (isNewGame)
			{
				currentPlanetSet = new PlanetSet(this, GetPlanetSetData(Rules.nonTutorialPlanetSetID));

			}
			else
			{
				currentPlanetSet = new PlanetSet(this, GetPlanetSetData(Rules.defaultPlanetSetID));
			}

			rootPlanetSet = currentPlanetSet;
			
			questGenerator.GenerateQuests();
			
			MissionData selectedMission = null;
			// The overlord starting mission is used for one game only and is passed to
			// SelectPlanet as the override.
			if (startWithOverlordMission)
			{
				startWithOverlordMission = false;

				selectedMission = GetMissionData(GetOverlordAdversaryData().overlordStartingMission);
			}

			if (currentPlanetSet.PlanetSetData.skipPlanetSelection)
			{
				// The loop handles only the first planet of the shuffled order. The game is
				// initialized here only if selecting it took the player out of the rebel base.
				foreach (var p in currentPlanetSet.Planets.Randomized)
				{
					SelectPlanet(p, dontStartWithAutoMission, selectedMission);
					if (InRebelBase)
					{
						break;
					}

					InitializeGame();
					break;
				}
			}
			else if(currentPlanetSet.PlanetSetData.skipRebelBase)
			{
				LeaveRebelBase();
				InitializeGame();
			}
			
			AnalyticsManager.StartNewRun();
		}

		/// <summary>
		/// Squad perks are applied before the difficulty's starting resources. Both add resources
		/// to the player's total.
		/// </summary>
		private void InitializeGame()
		{
			legacyGameResultsUpdate = true;
			ApplySquadPerks();
			ApplyDifficultyModifiers();
		}

        private bool IsBaseDialogueRestrictedByOverlord(UnitData unitData)
        {
			var overlord = GetOverlordAdversaryData();
            return IsUnitRestrictedByOverlord(unitData, overlord);
        }

		/// <summary>
		/// Stops when the list ends, the shared allowance reaches zero or the task points run out.
		/// A dialogue with no fitting points is skipped without using any allowance.
		/// </summary>
		private void SelectBaseDialogues(List<BaseDialogueData> availableBaseDialogues, List<MapMetaData.TaskPointData> availableTaskPoints, ref int maxAllowed)
		{
			for (int i = 0, count = availableBaseDialogues.Count; i < count && maxAllowed > 0 && availableTaskPoints.Count > 0; i++)
			{
				if (FindAndRemoveTaskPoints(availableBaseDialogues[i], availableTaskPoints))
				{
					currentBaseDialogues.Add(availableBaseDialogues[i]);
					oldBaseDialogues.Remove(availableBaseDialogues[i].id);
					--maxAllowed;
				}
			}
		}
		
		/// <summary>
		/// A point fits when its tags include all of the dialogue's placement tags. A dialogue with
		/// a second unit needs a second, distinct point for that unit's tags. If none is found, the
		/// search goes on with the next first point.
		/// </summary>
		private bool FindAndRemoveTaskPoints(BaseDialogueData baseDialogueData, List<MapMetaData.TaskPointData> taskPoints)
		{
			var count = taskPoints.Count;
			for (int i = count - 1; i >= 0; i--)
			{
				if (baseDialogueData.PlacementTags.IsSubsetOf(taskPoints[i].placementTags))
				{
					if (!string.IsNullOrEmpty(baseDialogueData.secondUnitID))
					{
						for (int j = count - 1; j >= 0; j--)
						{
							if (i == j)
							{
								continue;
							}

							if (baseDialogueData.SecondPlacementTags.IsSubsetOf(taskPoints[j].placementTags))
							{
								// The higher index is removed first so the lower one still refers
								// to the same point. Example: i=5 and j=2 removes 5 and then 2.
								if (i > j)
								{
									taskPoints.RemoveAt(i);
									taskPoints.RemoveAt(j);
								}
								else
								{
									taskPoints.RemoveAt(j);
									taskPoints.RemoveAt(i);
								}

								return true;
							}
						}
					}
					else
					{
						taskPoints.RemoveAt(i);

						return true;
					}
				}
			}

			return false;
		}

		private void ApplySquadPerks()
		{
			foreach (var st in GetCurrentDifficulty().playerSquadTraits)
			{
				PlayerSquad.AddSquadTrait(st);
			}

			foreach (var sp in activeSquadPerks)
			{
				foreach (var st in sp.Value.squadTraits)
				{
					PlayerSquad.AddSquadTrait(st);
				}

				ChangePlayerResources(new ResourceCollection(this, sp.Value.resources));

				foreach (var e in sp.Value.equipment)
				{
					if (HasEquipment(e))
					{
						var equipment = GenerateEquipment(e);
						AddEquipmentIntoPlayerInventory(equipment);
					}
				}
			}
		}

		private void ApplyDifficultyModifiers()
		{
			ChangePlayerResources(new ResourceCollection(this, currentDifficulty.startingResources));
		}

		public void SelectPlanet(Planet planet, bool dontStartWithAutoMission = false, MissionData overrideAutoMission = null)
		{
			// The camaraderie game starts before the planet is selected, unless the planet set
			// skips planet selection or the camaraderie game.
			if (!currentPlanetSet.PlanetSetData.skipPlanetSelection && !currentPlanetSet.PlanetSetData.skipCamaraderieGame)
			{
				StartCamaraderieGame(Rules.postCamaraderieGameEvent);
			}

			currentPlanetSet.SelectPlanet(planet, dontStartWithAutoMission, overrideAutoMission);

			adversaryHierarchy.ClearAllRecentPlanetBadges();
		}

		public void CompleteTutorial()
		{
			completedTutorial = true;

			AnalyticsManager.TutorialComplete();

			// Also saves the tutorial completion to the player profile, outside this run's state.
			PlayerProfile.SetCompletedTutorial(true);
		}
		#endregion

		#region Missions
		public void AllowMissionSuccess()
		{
			isMissionSuccessAllowed = true;
			OnMissionSuccessAllowed.Invoke();
		}

		public bool IsMissionSuccessAllowed()
		{
			// Besides the flag, success needs no pending camaraderie game and the squad on the
			// active mission's map.
			return isMissionSuccessAllowed && !isCamaraderieGameAllowed && PlayerSquad.CurrentMap == ActiveMission.Map;
		}

		public void TriggerMissionSuccess()
		{
			// The flag is cleared before triggering, so one allowance yields one success. Only the
			// flag and being on a mission are checked here, not the extra conditions of
			// IsMissionSuccessAllowed.
			if (isMissionSuccessAllowed && Game.IsOnMission())
			{
				isMissionSuccessAllowed = false;
				Game.ActiveMission.TriggerMissionSuccess();
			}
		}
		#endregion

		#region Rebel Buildings
		public bool HasRebelBuildingData(string id)
		{
			return !string.IsNullOrEmpty(id) && gameData.RebelBuildingData.ContainsKey(id);
		}

		public RebelBuildingData GetRebelBuildingData(string id)
		{
			if (HasRebelBuildingData(id))
			{
				return gameData.RebelBuildingData[id];
			}

			return null;
		}

		/// <summary>
		/// An id with no building data counts as unlocked.
		/// </summary>
		public bool IsRebelBuildingUnlocked(string id)
		{
			if (!HasRebelBuildingData(id))
			{
				return true;
			}

			var rebelBuildingData = GetRebelBuildingData(id);
			if (unlockStates[UnlockType.RebelBuildings].ContainsKey(rebelBuildingData.id))
			{
				return unlockStates[UnlockType.RebelBuildings][rebelBuildingData.id];
			}

			return rebelBuildingData.startsUnlocked;
		}
		#endregion

		#region Base Dialogue
		public bool IsBaseDialogueUnlocked(BaseDialogueData baseDialogueData)
		{
			if (unlockStates[UnlockType.BaseDialogues].ContainsKey(baseDialogueData.id))
			{
				return unlockStates[UnlockType.BaseDialogues][baseDialogueData.id];
			}

			return baseDialogueData.startsUnlocked;
		}

		public bool HasBaseDialogueData(string id)
		{
			return gameData.BaseDialogueData.ContainsKey(id);
		}

		public BaseDialogueData GetBaseDialogueData(string id)
		{
			if (string.IsNullOrEmpty(id) || !HasBaseDialogueData(id))
			{
				return null;
			}

			return gameData.BaseDialogueData[id];
		}

		/// <summary>
		/// A dialogue is unlocked when it shares at least one tag with the list. This only sets
		/// entries to true and never locks anything.
		/// </summary>
		public void UnlockBaseDialoguesByTag(string[] tags)
		{
			foreach (var d in gameData.BaseDialogueData.Values)
			{
				if (d.Tags.Overlaps(tags))
				{
					unlockStates[UnlockType.BaseDialogues][d.id] = true;
				}
			}
		}
		#endregion

		#region Dialogue Text
		public bool HasDialogueTextData(string id)
		{
			return gameData.DialogueTextData.ContainsKey(id);
		}

		public DialogueTextData GetDialogueTextData(string id)
		{
			return gameData.DialogueTextData[id];
		}

		public DialogueText GenerateDialogueText(string id, Unit overrideLeftUnit, Unit overrideRightUnit)
		{
			if (!gameData.DialogueTextData.ContainsKey(id))
			{
				Debug.LogErrorFormat("Dialogue Text \"{0}\" not found!", id);
			}

			// The previous run's defeating adversary is passed in so the dialogue text can refer
			// to it.
			return new DialogueText(
				this,
				gameData.DialogueTextData[id],
				overrideLeftUnit,
				overrideRightUnit,
				previousGameDefeatedByAdversary);
		}
		#endregion

		#region Dialogue Strings
		public string GetDialogueString(string id)
		{
			if (!gameData.DialogueStringData.ContainsKey(id))
			{
				// An unknown id is returned as is, so the raw id shows instead of localized text.
				return id;
			}
			return gameData.DialogueStringData[id].GetLocalizedString();
		}
		#endregion

		#region Base Dialogue Triggering
		/// <summary>
		/// A dialogue can fire only while it is offered (an autoplay pick or a placed dialogue) and
		/// is either unseen or repeatable.
		/// </summary>
		public bool CanTriggerBaseDialogue(BaseDialogueData baseDialogue)
		{
			return (autoplayCanteenBaseDialogue == baseDialogue
				|| autoplayRebelBaseBaseDialogue == baseDialogue
				|| currentBaseDialogues.Contains(baseDialogue))
				&& (!oldBaseDialogues.Contains(baseDialogue.id) || baseDialogue.repeatable);
		}

		public void TriggerAutoplayCanteenDialogue()
		{
			if (CanTriggerBaseDialogue(autoplayCanteenBaseDialogue))
			{
				// The return value replaces the autoplay pick, so a follow-up becomes the next
				// autoplay and a dialogue without one clears it. Example: A leads to B, so
				// triggering A makes B the pick, and triggering B leaves null.
				autoplayCanteenBaseDialogue = TriggerBaseDialogue(autoplayCanteenBaseDialogue);
			}
		}

		public void TriggerAutoplayRebelBaseDialogue()
		{
			if (CanTriggerBaseDialogue(autoplayRebelBaseBaseDialogue))
			{
				autoplayRebelBaseBaseDialogue = TriggerBaseDialogue(autoplayRebelBaseBaseDialogue);
			}
		}

		public BaseDialogueData TriggerBaseDialogue(BaseDialogueData baseDialogue)
		{
			if (CanTriggerBaseDialogue(baseDialogue))
			{
				// Marked as seen before the text is shown, so a non-repeatable dialogue fails
				// CanTriggerBaseDialogue from then on.
				oldBaseDialogues.Add(baseDialogue.id);
				currentDialogueText = GenerateDialogueText(baseDialogue.dialogue, null, null);
				OnDialogueTextTriggered.Invoke(currentDialogueText);
				var followUpBaseDialogue = GetBaseDialogueData(baseDialogue.followUpBaseDialogue);
				if (followUpBaseDialogue != null)
				{
					// The follow-up is added to the offered dialogues so CanTriggerBaseDialogue
					// accepts it next.
					currentBaseDialogues.Add(followUpBaseDialogue);
					return followUpBaseDialogue;
				}
			}

			return null;
		}

		/// <summary>
		/// Moves one step along the nextDialogue chain, raising the event for each new line, and
		/// clears the current text after the last one.
		/// </summary>
		public void ProcessCurrentDialogueText()
		{
			if (currentDialogueText == null)
			{
				return;
			}

			if (!string.IsNullOrEmpty(currentDialogueText.DialogueTextData.nextDialogue))
			{
				currentDialogueText = GenerateDialogueText(currentDialogueText.DialogueTextData.nextDialogue, null, null);
				OnDialogueTextTriggered.Invoke(currentDialogueText);
			}
			else
			{
				currentDialogueText = null;
			}
		}
		#endregion

		#region Tags
		public TagGroupData GetTagGroup(string id)
		{
			if (!gameData.TagGroupData.ContainsKey(id))
			{
				return null;
			}

			return gameData.TagGroupData[id];
		}
		#endregion

		#region Units
		public bool HasUnit(string unitID)
		{
			return !string.IsNullOrEmpty(unitID) && gameData.UnitData.ContainsKey(unitID);
		}

		public bool HasUnitData(string unitID)
		{
			return !string.IsNullOrEmpty(unitID) && gameData.UnitData.ContainsKey(unitID);
		}

		public UnitData GetUnitData(string unitID)
		{
			if (HasUnitData(unitID))
			{
				return gameData.UnitData[unitID];
			}

			// Logs and returns null for a missing id. Callers such as the dialogue filter pass
			// that null on to the unlock checks.
			Debug.LogErrorFormat("UnitData is missing for UnitID {0}", unitID);

			return null;
		}

		/// <summary>
		/// Logs on every miss, so GetUnitClassData and GetUnitClassDataForUnit log for a missing
		/// class as well.
		/// </summary>
		public bool HasUnitClass(string unitClassID)
		{
			if (!string.IsNullOrEmpty(unitClassID) && gameData.UnitClassData.ContainsKey(unitClassID))
			{
				return true;
			}

			Debug.LogErrorFormat("UnitClassData is missing for UnitClassID {0}", unitClassID);

			return false;
		}

		public UnitClassData GetUnitClassData(string unitClassID)
		{
			if (HasUnitClass(unitClassID))
			{
				return gameData.UnitClassData[unitClassID];
			}

			return null;
		}

		public UnitClassData GetUnitClassDataForUnit(string unitID)
		{
			if (!HasUnit(unitID))
			{
				return null;
			}

			var unitData = GetUnitData(unitID);
			if (!HasUnitClass(unitData.unitClass))
			{
				return null;
			}

			return GetUnitClassData(unitData.unitClass);
		}

		public string GetFullNameFromUnitData(UnitData unitData)
		{
			var unitClassData = GetUnitClassData(unitData.unitClass);
			// The unit's own name is used when set; otherwise the class default. The UI format
			// string gets the first name as argument 0 and the last name as 1.
			var firstName = !string.IsNullOrEmpty(unitData.firstName) ? unitData.GetLocalizedFirstName(this) : unitClassData.GetLocalizedDefaultFirstName(this);
			var lastName = !string.IsNullOrEmpty(unitData.lastName) ? unitData.GetLocalizedLastName(this) : unitClassData.GetLocalizedDefaultLastName(this);
			return string.Format(GetUIString("unitLocalizedNameFormat"), firstName, lastName);
		}

		public string GetUnitString(string id)
		{
			if (!gameData.UnitStringData.ContainsKey(id))
			{
				return id;
			}
			return gameData.UnitStringData[id].GetLocalizedString();
		}

		public Unit GenerateUnit(string unitID, bool isPlayerUnit = true)
		{
			return GenerateUnit(null, unitID, 0, 0, isPlayerUnit);
		}

		public Unit GenerateUnit(string unitID, int initialLevel, bool isPlayerUnit)
		{
			return GenerateUnit(null, unitID, initialLevel, initialLevel, isPlayerUnit);
		}

		public Unit GenerateUnit(string unitID, int initialLevelMin, int initialLevelMax, bool isPlayerUnit)
		{
			return GenerateUnit(null, unitID, initialLevelMin, initialLevelMax, isPlayerUnit);
		}

		public Unit GenerateUnit(string[] unitTags, string defaultUnitID, int initialLevelMin, int initialLevelMax, bool isPlayerUnit)
		{
			UnitData unitData = null;
			// The full unit list is cached once and shuffled on each call, so the first match is a
			// random unit with all the requested tags.
			if (unitTags != null && unitTags.Length > 0)
			{
				if (randomizedUnitList == null)
				{
					randomizedUnitList = new List <UnitData>(gameData.UnitData.Values);
				}
				randomizedUnitList.Randomize();

				foreach (var u in randomizedUnitList)
				{
					if (u.Tags.IsSupersetOf(unitTags))
					{
						// Planet-restricted units qualify only on one of their planets and are
						// skipped entirely while no planet is selected.
						if (u.ValidPlanetIDs.Count > 0 && (CurrentPlanetSet.SelectedPlanet == null || !u.ValidPlanetIDs.Contains(CurrentPlanetSet.SelectedPlanet.ID)))
						{
							continue;
						}

						unitData = u;
						break;
					}
				}
			}

			// The default id is used when no tags are given or no tagged unit matched. Null comes
			// back if neither gives data or the unit's class is missing.
			if (unitData == null && HasUnit(defaultUnitID))
			{
				unitData = gameData.UnitData[defaultUnitID];
			}

			if (unitData == null)
			{
				return null;
			}

			if (!HasUnitClass(unitData.unitClass))
			{
				return null;
			}

			return GenerateUnit(unitData, initialLevelMin, initialLevelMax, isPlayerUnit);
		}

		public Unit GenerateUnit(UnitData unitData, bool isPlayerUnit = true)
		{
			return GenerateUnit(unitData, 0, 0, isPlayerUnit);
		}

		public Unit GenerateUnit(UnitData unitData, int initialLevel, bool isPlayerUnit)
		{
			return GenerateUnit(unitData, initialLevel, initialLevel, isPlayerUnit);
		}

		public Unit GenerateUnit(UnitData unitData, int initialLevelMin, int initialLevelMax, bool isPlayerUnit)
		{
			var newUnit = new Unit(this, unitData);
			// Unity's integer Random.Range excludes the maximum unless both bounds are equal.
			// Example: 1 and 3 yield 1 or 2, while 0 and 0 yield 0.
			var initialLevel = UnityEngine.Random.Range(initialLevelMin, initialLevelMax);
			newUnit.Initialize(initialLevel, isPlayerUnit);

			return newUnit;
		}

		public Unit GenerateUnit(Adversary.Adversary adversary, int initialLevelMin, int initialLevelMax)
		{
			var newUnit = new Unit(this, adversary);
			var initialLevel = UnityEngine.Random.Range(initialLevelMin, initialLevelMax);
			// Units built from an adversary are never player units.
			newUnit.Initialize(initialLevel, false);

			return newUnit;
		}

		public Texture2D GetColorPaletteForUnit(string unitID)
		{
			// The squad leader is matched by unit data id here and by instance in the overload
			// below. Both use the leader's own palette instead of the unit data's.
			if (unitID == SquadLeaderUnit.UnitData.id)
			{
				return GetColorPalette(SquadLeaderColorPaletteID);
			}

			var unitData = GetUnitData(unitID);
			if (unitData == null)
			{
				Debug.LogErrorFormat("Unit ID {0} not found!", unitID);
				return null;
			}

			return GetColorPalette(unitData.colorPalette);
		}

		public Texture2D GetColorPaletteForUnit(Unit unit)
		{
			if (unit == SquadLeaderUnit)
			{
				return GetColorPalette(SquadLeaderColorPaletteID);
			}

			return GetColorPalette(unit.ColorPalette);
		}

		/// <summary>
		/// Returns null for an empty or unknown palette id rather than a fallback texture.
		/// </summary>
		public Texture2D GetColorPalette(string colorPaletteID)
		{
			if (string.IsNullOrEmpty(colorPaletteID))
			{
				return null;
			}

			if (!gameData.UnitColorPalettes.entries.ContainsKey(colorPaletteID))
			{
				return null;
			}
			
			return gameData.UnitColorPalettes.entries[colorPaletteID].texture;
		}
		#endregion
	}
}
