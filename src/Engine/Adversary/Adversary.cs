/*
 * An enemy adversary is either built from AdversaryData by random picks of names, template,
 * progression and tier, or restored field by field from a save through Load. Badges are held by
 * id, and each badge adds its personality tags and its hierarchy, retreat and resurrection values
 * to running totals; Load rebuilds those totals by replaying the loaded badges. A squad is found
 * by taking the adversary's rank in the game hierarchy, adding the selected planet's tier
 * modifier, and looking up a squad id for that tier, first per difficulty and then in the default
 * tiers. SetProgression walks hierarchy stages, picks traits by tag and raises events for traits
 * added or removed. AdversaryChatter holds a phrase and formats it against the active mission and
 * a reply target.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine.Adversary {
public class Adversary : GameElement, IAdversary
	{
		/// <summary>
		/// The four trait events are raised only by SetProgression; a trait with a unit trait id
		/// raises only the unit event, even if it also has a squad trait id.
		/// </summary>
		public event Action<string> OnNewProgressionUnitTrait;
		public event Action<string> OnNewProgressionSquadTrait;
		public event Action<string> OnRemovedProgressionUnitTrait;
		public event Action<string> OnRemovedProgressionSquadTrait;
		/// <summary>
		/// Raised by AddBadge after the badge's modifiers have been added to the totals.
		/// </summary>
		public event Action<AdversaryBadgeData> OnBadgeAdded;
		private AdversaryData adversaryData;
		private string firstName;
		private string lastName;
		private AdversaryTemplateData templateData;
		private string progression;
		private AdversaryProgressionData currentProgressionData;
		private int hierarchyStage;
		/// <summary>
		/// Trait ids in the order they were gained; SetProgression builds a list of resolved trait
		/// data that stays index-aligned with this one.
		/// </summary>
		private List<string> adversaryTraits;
		/// <summary>
		/// Filled only by AddBadgeModifiers and never written by Save, so Load rebuilds it from the
		/// loaded badges.
		/// </summary>
		private HashSet<string> personalityTags = new HashSet<string>();
		private bool playerKiller;
		private bool revealed;
		private bool killed;
		/// <summary>
		/// Set only by Kill and not written by Save.
		/// </summary>
		private AdversaryChatter deathChatter;
		/// <summary>
		/// Keyed by badge id, so each badge is held at most once.
		/// </summary>
		private Dictionary<string, AdversaryBadgeData> badges;
		/// <summary>
		/// Ids of badges added since the last call to ClearRecentMissionBadges; recentPlanetBadges
		/// works the same way with its own clear method.
		/// </summary>
		private HashSet<string> recentMissionBadges;
		private HashSet<string> recentPlanetBadges;
		private int hierarchyValueOnDeath;
		private string heroUnitID;
		private string tierID;
		/// <summary>
		/// Squad id per tier index; a null or empty entry means nothing is picked for that tier,
		/// and the lookups skip it.
		/// </summary>
		private List<string> defaultSquadTiers;
		/// <summary>
		/// Per-difficulty squad ids by tier, keyed by difficulty id; these override
		/// defaultSquadTiers for a tier only when they hold a non-empty id there.
		/// </summary>
		private Dictionary<string, List<string>> squadTiersByDifficulty;
		/// <summary>
		/// Difficulty id and tier under which currentSquad was built; GetSquadForTier rebuilds the
		/// squad when either one changes.
		/// </summary>
		private string currentSquadDifficulty;
		private Squad currentSquad;
		/// <summary>
		/// These three totals are sums over all held badges and are not saved.
		/// </summary>
		private int modHierarchyValue;
		private int modRetreatThreshold;
		private int resurrectionValue;
		
		/// <summary>
		/// tierID must be set before RefreshSquadTiers, and the badge dictionary and both recent
		/// sets must exist before AddBadges, because AddBadge writes to all three.
		/// </summary>
		public Adversary(SRRWGame game, AdversaryData adversaryData, bool revealed, string heroUnitID) : base(game) {
			this.adversaryData = adversaryData;
			firstName = game.GetRandomAdversaryFirstName(adversaryData.candidateFirstNames.RandomElement()).name;
			lastName = game.GetRandomAdversaryLastName(adversaryData.candidateLastNames.RandomElement()).name;
			templateData = game.GetAdversaryTemplateData(adversaryData.candidateTemplates.RandomElement());
			progression = adversaryData.candidateProgressions.RandomElement();
			adversaryTraits = new List<string>();
			this.revealed = revealed;
			this.heroUnitID = heroUnitID;
			tierID = adversaryData.candidateTiers.RandomElement();
			RefreshSquadTiers();
			badges = new Dictionary<string, AdversaryBadgeData>();
			recentMissionBadges = new HashSet<string>();
			recentPlanetBadges = new HashSet<string>();
			AddBadges(templateData.badges, templateData.generatedBadges, templateData.generatedBadgeCount);
		}
		/// <summary>
		/// Leaves every field except personalityTags unset until Load fills them.
		/// </summary>
		public Adversary(IGameContext context) : base(context) {}
		public override void Load(SRRWGameSave.GameElementSave save) {
			base.Load(save);
			SRRWGameSave.AdversarySave adversarySave = (SRRWGameSave.AdversarySave)save;
			adversaryData = adversarySave.LoadAdversaryData();
			firstName = adversarySave.LoadFirstName();
			lastName = adversarySave.LoadLastName();
			templateData = adversarySave.LoadTemplateData();
			progression = adversarySave.LoadProgression();
			currentProgressionData = adversarySave.LoadCurrentProgressionData();
			hierarchyStage = adversarySave.LoadHierarchyStage();
			adversaryTraits = adversarySave.LoadAdversaryTraits();
			// Drops ids with no trait data, so the resolved list built in SetProgression never
			// holds a null entry.
			adversaryTraits.RemoveAll(t => Game.GetAdversaryTraitData(t) == null);
			playerKiller = adversarySave.LoadPlayerKiller();
			revealed = adversarySave.LoadRevealed();
			killed = adversarySave.LoadKilled();
			badges = adversarySave.LoadBadges();
			recentMissionBadges = adversarySave.LoadRecentMissionBadges();
			recentPlanetBadges = adversarySave.LoadRecentPlanetBadges();
			hierarchyValueOnDeath = adversarySave.LoadHierarchyValueOnDeath();
			heroUnitID = adversarySave.LoadHeroUnitID();
			tierID = adversarySave.LoadTierID();
			defaultSquadTiers = adversarySave.LoadDefaultSquadTiers();
			squadTiersByDifficulty = adversarySave.LoadSquadTiersByDifficulty();
			currentSquadDifficulty = adversarySave.LoadCurrentSquadDifficulty();
			currentSquad = adversarySave.LoadCurrentSquad();
			// The badge totals and personality tags are not saved. AddBadgeModifiers is used here
			// instead of AddBadge, so the recent-badge sets and OnBadgeAdded are left untouched.
			foreach (KeyValuePair<string, AdversaryBadgeData> badge in badges) {
				AddBadgeModifiers(badge.Value);
			}
			// Keeps the saved squad picks and only fills tier slots that are still null or empty.
			RefreshSquadTiers();
		}
		/// <summary>
		/// Writes every persisted field; deathChatter, personalityTags and the badge totals are
		/// left out, as Load rebuilds or does without them.
		/// </summary>
		public override void Save(SRRWGameSave.GameElementSave save) {
			base.Save(save);
			((SRRWGameSave.AdversarySave)save).SaveAdversaryData(adversaryData);
			((SRRWGameSave.AdversarySave)save).SaveFirstName(firstName);
			((SRRWGameSave.AdversarySave)save).SaveLastName(lastName);
			((SRRWGameSave.AdversarySave)save).SaveTemplateData(templateData);
			((SRRWGameSave.AdversarySave)save).SaveProgression(progression);
			((SRRWGameSave.AdversarySave)save).SaveCurrentProgressionData(currentProgressionData);
			((SRRWGameSave.AdversarySave)save).SaveHierarchyStage(hierarchyStage);
			((SRRWGameSave.AdversarySave)save).SaveAdversaryTraits(adversaryTraits);
			((SRRWGameSave.AdversarySave)save).SavePlayerKiller(playerKiller);
			((SRRWGameSave.AdversarySave)save).SaveRevealed(revealed);
			((SRRWGameSave.AdversarySave)save).SaveKilled(killed);
			((SRRWGameSave.AdversarySave)save).SaveBadges(badges);
			((SRRWGameSave.AdversarySave)save).SaveRecentMissionBadges(recentMissionBadges);
			((SRRWGameSave.AdversarySave)save).SaveRecentPlanetBadges(recentPlanetBadges);
			((SRRWGameSave.AdversarySave)save).SaveHierarchyValueOnDeath(hierarchyValueOnDeath);
			((SRRWGameSave.AdversarySave)save).SaveHeroUnitID(heroUnitID);
			((SRRWGameSave.AdversarySave)save).SaveTierID(tierID);
			((SRRWGameSave.AdversarySave)save).SaveDefaultSquadTiers(defaultSquadTiers);
			((SRRWGameSave.AdversarySave)save).SaveSquadTiersByDifficulty(squadTiersByDifficulty);
			((SRRWGameSave.AdversarySave)save).SaveCurrentSquadDifficulty(currentSquadDifficulty);
			((SRRWGameSave.AdversarySave)save).SaveCurrentSquad(currentSquad);
		}
		public AdversaryData AdversaryData {
			get {
				return adversaryData;
			}
		}
		public string FirstName {
			get {
				// The stored name is a key that is turned into display text on every read.
				return Game.GetAdversaryString(firstName);
			}
		}
		public string LastName {
			get {
				return Game.GetAdversaryString(lastName);
			}
		}
		public string FullName {
			get {
				// Fills the UI format string with the localized first and last names.
				return string.Format(Game.GetUIString("unitLocalizedNameFormat"), FirstName, LastName);
			}
		}
		public string Bio {
			get {
				return Game.GetAdversaryString(adversaryData.bio);
			}
		}
		public AdversaryTemplateData Template {
			get {
				return templateData;
			}
		}
		public AdversaryProgressionData CurrentProgressionData {
			get {
				return currentProgressionData;
			}
		}
		public IAdversaryHierarchyRank Rank {
			get {
				// Null when the hierarchy is not an AdversaryHierarchy or has no rank for this
				// adversary.
				return (Game.AdversaryHierarchy as AdversaryHierarchy)?.GetRankForAdversary(this);
			}
		}
		public int HierarchyStage {
			get {
				return hierarchyStage;
			}
		}
		public bool PlayerKiller {
			get {
				return playerKiller;
			}
		}
		public bool Revealed {
			get {
				return revealed;
			}
		}
		public bool Killed {
			get {
				return killed;
			}
			// Unlike Kill, this setter leaves deathChatter as it is.
			set {
				killed = value;
			}
		}
		public AdversaryChatter DeathChatter {
			get {
				return deathChatter;
			}
		}
		/// <summary>
		/// Yields lazily in dictionary order, so changing badges while iterating throws.
		/// </summary>
		public IEnumerable<AdversaryBadgeData> Badges {
			get {
				foreach (KeyValuePair<string, AdversaryBadgeData> badge in badges) {
					yield return badge.Value;
				}
			}
		}
		/// <summary>
		/// Returns the live set, so caller changes alter this adversary's tags.
		/// </summary>
		public HashSet<string> PersonalityTags {
			get {
				return personalityTags;
			}
		}
		public int ModHierarchyValue {
			get {
				return modHierarchyValue;
			}
		}
		public int ModRetreatThreshold {
			get {
				return modRetreatThreshold;
			}
		}
		public int ResurrectionValue {
			get {
				return resurrectionValue;
			}
		}
		public int HierarchyValueOnDeath {
			get {
				return hierarchyValueOnDeath;
			}
			set {
				hierarchyValueOnDeath = value;
			}
		}
		public string HeroUnitID {
			get {
				return heroUnitID;
			}
		}
		/// <summary>
		/// Does nothing when there is no rank, or when the rank is offscreen and includeOffscreen
		/// is false. Otherwise it refreshes the cached squad through GetCurrentSquad and discards
		/// the result.
		/// </summary>
		public void RefreshCurrentSquad(bool includeOffscreen = false) {
			AdversaryHierarchyRank adversary = ((AdversaryHierarchy)Game.AdversaryHierarchy).GetRankForAdversary(this);
			if (adversary == null || !includeOffscreen && adversary.Offscreen) {
				return;
			}
			GetCurrentSquad(false);
		}
		public Squad GetCurrentSquad(bool useActiveSquadIfAvailable = false) {
			// An active enemy squad led by this adversary takes priority over the cached one.
			if (useActiveSquadIfAvailable) {
				Squad activeSquad = Game.ActiveEnemySquads.Find(s => s.Adversary == this);
				if (activeSquad != null) {
					return activeSquad;
				}
			}
			AdversaryHierarchyRank rankData = ((AdversaryHierarchy)Game.AdversaryHierarchy).GetRankForAdversary(this);
			if (rankData == null) {
				return null;
			}
			// With no current planet set or selected planet, the modifier is 0. For example,
			// InitialTier 2 with a planet modifier of 1 gives tier 3.
			int adversaryTierDistrictModifier = Game.CurrentPlanetSet?.SelectedPlanet != null ? Game.CurrentPlanetSet.SelectedPlanet.PlanetData.adversaryTierModifier : 0;
			int tier = rankData.InitialTier + adversaryTierDistrictModifier;
			return GetSquadForTier(tier, true);
		}
		public void ClearCurrentSquad() {
			currentSquadDifficulty = null;
			currentSquad = null;
		}
		/// <summary>
		/// Caches one squad and rebuilds it only when there is none, or when the difficulty id or
		/// the tier differs from the cached one. Each rebuild gets a fresh id of the form ID_guid.
		/// </summary>
		public Squad GetSquadForTier(int tier, bool dontConnectToGame = false) {
			DifficultyData difficulty = Game.GetCurrentDifficulty();
			if (currentSquad == null || currentSquadDifficulty != difficulty.id || currentSquad.Tier != tier) {
				SquadData tierSquadData = GetTierSquadData(tier);
					// The error is only logged; a squad is still built with null squad data.
					if (tierSquadData == null) {
						UnityEngine.Debug.LogErrorFormat("No enemy squad data found for adversary {0} and tier {1}.", AdversaryData.id, tier);
					}
				currentSquad = new Squad(this, this, tierSquadData, tier, string.Format("{0}_{1}", ID, Guid.NewGuid().ToString()), dontConnectToGame);
				currentSquadDifficulty = difficulty.id;
			}
			// Runs on cached and new squads alike, so a dead cached squad has its units
			// regenerated instead of being replaced.
			if (!currentSquad.IsSquadAlive) {
				currentSquad.RegenerateAdversarySquadUnits();
			}
			return currentSquad;
		}
		/// <summary>
		/// The difficulty list decides only when it has a non-empty id at this index. If that id
		/// resolves to no data, null is returned without falling back to the default tiers.
		/// </summary>
		public SquadData GetTierSquadData(int tier) {
			string currentDifficultyID = Game.GetCurrentDifficulty().id;
			if (squadTiersByDifficulty.ContainsKey(currentDifficultyID) && tier < squadTiersByDifficulty[currentDifficultyID].Count && !string.IsNullOrEmpty(squadTiersByDifficulty[currentDifficultyID][tier])) {
				SquadData squadData = Game.GetEnemySquadData(squadTiersByDifficulty[currentDifficultyID][tier]);
					if (squadData == null) {
						UnityEngine.Debug.LogErrorFormat("Enemy squad data {0} not found for tier {1} of {2} for difficulty {3}.", squadTiersByDifficulty[currentDifficultyID][tier], tier, tierID, currentDifficultyID);
					}
				return squadData;
			}
			return GetDefaultTierSquadData(tier);
		}
		/// <summary>
		/// Searches downward from the requested tier to 0 and takes the first non-empty id. For
		/// example, tier 4 with defaults [a, null, c] skips 4 and 3 as out of range and returns c.
		/// A negative tier skips the loop.
		/// </summary>
		private SquadData GetDefaultTierSquadData(int tier) {
			for (int n = tier; n >= 0; n--) {
				if (n < defaultSquadTiers.Count && !string.IsNullOrEmpty(defaultSquadTiers[n])) {
					SquadData squadData = Game.GetEnemySquadData(defaultSquadTiers[n]);
					if (squadData == null) {
						UnityEngine.Debug.LogErrorFormat("Enemy squad data {0} not found for tier {1} of {2}.", defaultSquadTiers[n], tier, tierID);
					}
					return squadData;
				}
			}
			UnityEngine.Debug.LogErrorFormat("No enemy squad data found for tier {0} of {1}.", tier, tierID);
			// Reached only when no id exists at or below the tier.
			return GetFallbackTierSquadData(tier);
		}
		/// <summary>
		/// Searches upward from tier + 1 and returns the first non-empty id, still logging an error
		/// because the tier is wrong; null when none is found.
		/// </summary>
		private SquadData GetFallbackTierSquadData(int tier) {
			for (int squadTier = tier + 1, tiers = defaultSquadTiers.Count; squadTier < tiers; squadTier++) {
				if (!string.IsNullOrEmpty(defaultSquadTiers[squadTier])) {
					SquadData squadData = Game.GetEnemySquadData(defaultSquadTiers[squadTier]);
					if (squadData == null) {
						UnityEngine.Debug.LogErrorFormat("Enemy squad data {0} not found for tier {1} of {2}.", defaultSquadTiers[squadTier], tier, tierID);
					}
					UnityEngine.Debug.LogErrorFormat("Using fallback enemy squad data {0} found at tier {1} of {2}.", defaultSquadTiers[squadTier], tier, tierID);
					return squadData;
				}
			}
			return null;
		}
		/// <summary>
		/// The lists are created only when missing, so after Load the saved lists are topped up
		/// rather than replaced. Only difficulties in the game's list are checked.
		/// </summary>
		private void RefreshSquadTiers() {
			if (defaultSquadTiers == null) {
				defaultSquadTiers = new List<string>();
			}
			if (Game.DefaultAdversaryTiers.ContainsKey(tierID)) {
				RefreshSquadTiers(Game.DefaultAdversaryTiers[tierID], defaultSquadTiers);
			}
			if (squadTiersByDifficulty == null) {
				squadTiersByDifficulty = new Dictionary<string, List<string>>();
			}
			if (Game.AdversaryTiersByDifficulty.ContainsKey(tierID)) {
				foreach (DifficultyData difficulty_ in Game.GetAllDifficulties()) {
					if (Game.AdversaryTiersByDifficulty[tierID].ContainsKey(difficulty_.id)) {
						if (!squadTiersByDifficulty.ContainsKey(difficulty_.id)) {
							squadTiersByDifficulty[difficulty_.id] = new List<string>();
						}
						RefreshSquadTiers(Game.AdversaryTiersByDifficulty[tierID][difficulty_.id], squadTiersByDifficulty[difficulty_.id]);
					}
				}
			}
		}
		/// <summary>
		/// Pads squadTiers with nulls up to the length of the tier data, then fills each null or
		/// empty slot with a random squad id from its tier. Existing picks are never changed, and a
		/// null tier entry leaves its slot null. For example, 3 tiers and 1 saved pick pads to 3
		/// and fills slots 1 and 2.
		/// </summary>
		private void RefreshSquadTiers(List<AdversaryTierData> adversaryTierData, List<string> squadTiers) {
			for (int i = 0, n = adversaryTierData.Count; i < n; i ++) {
				while (i >= squadTiers.Count) {
					squadTiers.Add(null);
				}
				if (adversaryTierData[i] != null && string.IsNullOrEmpty(squadTiers[i])) {
					squadTiers[i] = adversaryTierData[i].enemySquadIDs.RandomElement();
				}
			}
		}
		public void Reveal() {
			revealed = true;
		}
		/// <summary>
		/// Marks the adversary dead and keeps the chatter for DeathChatter.
		/// </summary>
		public void Kill(AdversaryChatter deathChatter) {
			killed = true;
			this.deathChatter = deathChatter;
		}
		public IEnumerable<string> GetProgressionUnitTraits() {
			foreach (string t in adversaryTraits) {
				AdversaryTraitData adversaryTrait = Game.GetAdversaryTraitData(t);
				if (adversaryTrait != null && !string.IsNullOrEmpty(adversaryTrait.unitTraitID)) {
					yield return adversaryTrait.unitTraitID;
				}
			}
		}
		/// <summary>
		/// Skips any trait with a unit trait id, so each trait appears in at most one of these two
		/// sequences.
		/// </summary>
		public IEnumerable<string> GetProgressionSquadTraits() {
			foreach (string t in adversaryTraits) {
				AdversaryTraitData adversaryTrait = Game.GetAdversaryTraitData(t);
				if (adversaryTrait != null && string.IsNullOrEmpty(adversaryTrait.unitTraitID) && !string.IsNullOrEmpty(adversaryTrait.squadTraitID)) {
					yield return adversaryTrait.squadTraitID;
				}
			}
		}
		/// <summary>
		/// Advances one stage at a time from hierarchyStage + 1 up to the rank's stage, and does
		/// nothing if the rank's stage is not higher. At each stage, every tag in
		/// generateAdversaryTraitsByTag draws at most one random trait. The chosen traits are also
		/// appended to newAdversaryTraits when given.
		/// </summary>
		public void SetProgression(AdversaryRankData adversaryRankData, List<AdversaryTraitData> newAdversaryTraits = null) {
			// Kept index-aligned with adversaryTraits so the removal loop below can remove the
			// same index from both.
			List<AdversaryTraitData> adversaryTraits_ = new List<AdversaryTraitData>();
			foreach (string adversaryTrait in adversaryTraits) {
				adversaryTraits_.Add(Game.GetAdversaryTraitData(adversaryTrait));
			}
			for (var n = hierarchyStage + 1; n <= adversaryRankData.hierarchyStage; n++) {
				currentProgressionData = Game.GetAdversaryProgressionDataForHierarchyStage(progression, n);
				hierarchyStage = n;
				foreach (var tag in currentProgressionData.generateAdversaryTraitsByTag) {
					List<AdversaryTraitData> viableTraits = new List<AdversaryTraitData>();
					foreach (AdversaryTraitData t in Game.GetAllAdversaryTraits()) {
						// A trait qualifies when it has the tag, its required traits are all held,
						// its required tier is at most the rank's initial tier, and no held trait
						// blocks any of its tags. Held traits include those picked earlier in this
						// call.
						if (t.Tags.Contains(tag)) {
							if (t.RequiredTraits.IsSubsetOf(adversaryTraits)) {
								if (t.requiredTier <= adversaryRankData.initialTier) {
									bool blocked = false;
									foreach (AdversaryTraitData adversaryTrait_ in adversaryTraits_) {
										if (adversaryTrait_.BlockTraitsByTag.Overlaps(t.Tags)) {
											blocked = true;
											break;
										}
									}
									if (!blocked) {
										viableTraits.Add(t);
									}
								}
							}
						}
					}
					// A tag with no candidates is logged and skipped, and the stage still
					// advances.
					if (viableTraits.Count == 0) {
						UnityEngine.Debug.LogWarningFormat("No viable trait found!\nAdversary: {0}\nRank: {1}\nProgression: {2}, {3}\nTag: {4}\nTraits: {5}", adversaryData.id, adversaryRankData.id, currentProgressionData.id, currentProgressionData.hierarchyStage, tag, adversaryTraits.ToPrettyString(s => s, ", "));
						continue;
					}
					AdversaryTraitData chosenTrait = viableTraits.RandomElement();
					adversaryTraits.Add(chosenTrait.id);
					if (newAdversaryTraits != null) {
						newAdversaryTraits.Add(chosenTrait);
					}
					adversaryTraits_.Add(chosenTrait);
					// Runs backwards so RemoveAt does not shift the indices not yet checked, and
					// every copy of a listed trait is removed. Removal events fire before the
					// event for the new trait.
					foreach (string removeTrait in chosenTrait.RemoveTraits) {
						for (int i = adversaryTraits.Count - 1; i >= 0; i --) {
							if (adversaryTraits[i] == removeTrait) {
								AdversaryTraitData oldAdversaryTrait = adversaryTraits_[i];
								adversaryTraits.RemoveAt(i);
								adversaryTraits_.RemoveAt(i);
								if (!string.IsNullOrEmpty(oldAdversaryTrait.unitTraitID)) {
									OnRemovedProgressionUnitTrait?.Invoke(oldAdversaryTrait.unitTraitID);
								}
								else if (!string.IsNullOrEmpty(oldAdversaryTrait.squadTraitID)) {
									OnRemovedProgressionSquadTrait?.Invoke(oldAdversaryTrait.squadTraitID);
								}
							}
						}
					}
					if (!string.IsNullOrEmpty(chosenTrait.unitTraitID)) {
						OnNewProgressionUnitTrait?.Invoke(chosenTrait.unitTraitID);
					}
					else if (!string.IsNullOrEmpty(chosenTrait.squadTraitID)) {
						OnNewProgressionSquadTrait?.Invoke(chosenTrait.squadTraitID);
					}
				}
			}
		}
		public void SetPlayerKiller() {
			playerKiller = true;
		}
		public void ClearPlayerKiller() {
			playerKiller = false;
		}
		/// <summary>
		/// Fixed badges are added first, so any that also appear among generated badges are left
		/// out of the random pool. Up to generatedBadgeCount distinct generated badges are then
		/// drawn without replacement. For example, 5 candidates with 2 already held and a count of
		/// 4 yields 3 badges.
		/// </summary>
		public void AddBadges(string[] badges, string[] generatedBadges, int generatedBadgeCount) {
			if (badges != null) {
				foreach (string badge in badges) {
					if (!HasBadge(badge)) {
						AddBadge(badge);
					}
				}
			}
			if (generatedBadges != null) {
				List<string> badges_ = new List<string>();
				foreach (string badge in generatedBadges) {
					if (!HasBadge(badge)) {
						badges_.Add(badge);
					}
				}
				while (badges_.Count > 0 && generatedBadgeCount > 0) {
					generatedBadgeCount--;
					// The integer overload of UnityEngine.Random.Range excludes its upper bound,
					// so the index is always valid.
					int index = UnityEngine.Random.Range(0, badges_.Count);
					AddBadge(badges_[index]);
					badges_.RemoveAt(index);
				}
			}
		}
		public bool HasBadge(string id) {
			return badges.ContainsKey(id);
		}
		/// <summary>
		/// Ids with no badge data are ignored. Callers check HasBadge first, because calling this
		/// for a held id would add its modifiers to the totals a second time.
		/// </summary>
		public void AddBadge(string id) {
			AdversaryBadgeData adversaryBadgeData = Game.GetAdversaryBadgeData(id);
			if (adversaryBadgeData != null) {
				badges[id] = adversaryBadgeData;
				recentMissionBadges.Add(id);
				recentPlanetBadges.Add(id);
				AddBadgeModifiers(adversaryBadgeData);
				OnBadgeAdded?.Invoke(adversaryBadgeData);
			}
		}
		/// <summary>
		/// True when every given id is in the set, so an empty array returns true.
		/// </summary>
		public bool HasRecentMissionBadges(string[] ids) {
			return recentMissionBadges.IsSupersetOf(ids);
		}
		public IEnumerable<string> GetRecentMissionBadges() {
			return recentMissionBadges;
		}
		public void ClearRecentMissionBadges() {
			recentMissionBadges.Clear();
		}
		public bool HasRecentPlanetBadges(string[] ids) {
			return recentPlanetBadges.IsSupersetOf(ids);
		}
		public IEnumerable<string> GetRecentPlanetBadges() {
			return recentPlanetBadges;
		}
		public void ClearRecentPlanetBadges() {
			recentPlanetBadges.Clear();
		}
		/// <summary>
		/// The three values add up across badges, and tags are merged as a set union.
		/// </summary>
		private void AddBadgeModifiers(AdversaryBadgeData badge) {
			foreach (string personalityTag in badge.personalityTags) {
				personalityTags.Add(personalityTag);
			}
			modHierarchyValue += badge.modHierarchyValue;
			modRetreatThreshold += badge.modRetreatThreshold;
			resurrectionValue += badge.resurrectionValue;
		}
	}
	public class AdversaryChatter : GameElement, IAdversaryChatter {
		private Adversary adversary;
		private string phrase;
		private Adversary replyTarget;
		/// <summary>
		/// The adversary is passed as the context for the base GameElement.
		/// </summary>
		public AdversaryChatter(Adversary adversary, string phrase, Adversary replyTarget) : base(adversary) {
			this.adversary = adversary;
			this.phrase = phrase;
			this.replyTarget = replyTarget;
		}
		public AdversaryChatter(IGameContext context) : base(context) { }
		public override void Load(SRRWGameSave.GameElementSave save) {
			base.Load(save);
			SRRWGameSave.AdversaryChatterSave adversaryChatterSave = (SRRWGameSave.AdversaryChatterSave)save;
			adversary = adversaryChatterSave.LoadAdversary();
			phrase = adversaryChatterSave.LoadPhrase();
			replyTarget = adversaryChatterSave.LoadReplyTarget();
		}
		public override void Save(SRRWGameSave.GameElementSave save) {
			base.Save(save);
			((SRRWGameSave.AdversaryChatterSave)save).SaveAdversary(adversary);
			((SRRWGameSave.AdversaryChatterSave)save).SavePhrase(phrase);
			((SRRWGameSave.AdversaryChatterSave)save).SaveReplyTarget(replyTarget);
		}
		public IAdversary Adversary {
			get {
				return adversary;
			}
		}
		public string Phrase {
			get {
				// Formatted on every read against the current active mission and the reply target.
				return AdversaryTextFormatter.Format(Game.GetAdversaryString(phrase), Game.ActiveMission, replyTarget, null);
			}
		}
	}
}
