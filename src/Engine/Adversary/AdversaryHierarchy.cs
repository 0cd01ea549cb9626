/*
 * Keeps the adversary hierarchy, a tree of ranks under one top rank, and changes it after game
 * events. Trigger methods record a pending cascade type, and Cascade (or CheckPreviousCascade)
 * later applies it. Applying it produces an ordered list of deltas: kills, spawns, promotions,
 * deletions, chatter, traits and reveals. Every search walks the tree breadth-first from the top
 * rank through SearchForRanks or SearchForRanksFixed. Those two searches differ in whether they
 * descend below a rank that matches. The pending cascade type, top rank and legacy squad flag are
 * carried through Save and Load.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using UnityEngine;

namespace Peltetix.SRRW.Engine.Adversary {
    public class AdversaryHierarchy : GameElement, IAdversaryHierarchy {
        /// <summary>
        /// Scratch list reused by FillOnscreenRanks to hold one rank's occupied subordinates while
        /// it chooses whom to promote.
        /// </summary>
        private List<IAdversaryHierarchyRank> sortedSubordinates = new List<IAdversaryHierarchyRank>();
        /// <summary>
        /// Queue shared by every SearchForRanks enumeration. Each enumeration clears it when it
        /// starts.
        /// </summary>
        private List<AdversaryHierarchyRank> searchRanks = new List<AdversaryHierarchyRank>();

        /// <summary>
        /// Read from the save; RecoverHierarchy clears all squads only while this is false.
        /// </summary>
        private bool legacyResetAllAdversarySquads;

        private AdversaryRankData topRankData;
        private AdversaryHierarchyRank topRank;
        /// <summary>
        /// Cascade recorded by a Trigger method but not yet applied. DoPendingCascade applies it
        /// and resets it to None.
        /// </summary>
        private CascadeType pendingCascade;

        /// <summary>
        /// New-game constructor; Generate builds the top rank from the data stored here.
        /// </summary>
        public AdversaryHierarchy(SRRWGame game, AdversaryRankData topRankData) : base(game) {
            this.topRankData = topRankData;
        }

        /// <summary>
        /// Leaves the top rank data, top rank and pending cascade unset; Load assigns them.
        /// </summary>
        public AdversaryHierarchy(IGameContext context) : base(context) { }

        /// <summary>
        /// Reads back the same four values that Save writes.
        /// </summary>
        public override void Load(SRRWGameSave.GameElementSave save) {
            base.Load(save);

            var adversaryHierarchySave = save as SRRWGameSave.AdversaryHierarchySave;

            this.legacyResetAllAdversarySquads = adversaryHierarchySave.LoadLegacyResetAllAdversarySquads();
            this.topRankData = adversaryHierarchySave.LoadTopRankData();
            this.topRank = adversaryHierarchySave.LoadTopRank();
            this.pendingCascade = adversaryHierarchySave.LoadPendingCascade();
        }

        /// <summary>
        /// The legacy flag is always written as true. A hierarchy loaded from this save therefore
        /// skips the squad clearing in RecoverHierarchy.
        /// </summary>
        public override void Save(SRRWGameSave.GameElementSave save) {
            base.Save(save);

            (save as SRRWGameSave.AdversaryHierarchySave).SaveLegacyResetAllAdversarySquads(true); // Set legacy reset flag on save
            (save as SRRWGameSave.AdversaryHierarchySave).SaveTopRankData(this.topRankData);
            (save as SRRWGameSave.AdversaryHierarchySave).SaveTopRank(this.topRank);
            (save as SRRWGameSave.AdversaryHierarchySave).SavePendingCascade(this.pendingCascade);
        }

        /// <summary>
        /// The array holds pairs of rank ID and branch. With i starting at 1 and stepping by 2,
        /// ["a","x","b","y"] gives rank a branch x and rank b branch y. A trailing unpaired entry
        /// is ignored, and IDs with no matching rank are skipped.
        /// </summary>
        public void ProcessGameUpdates(string[] branches) {
            for (int i = 1, count = branches.Length; i < count; i += 2) {
                if (this.GetRank(branches[i - 1]) is AdversaryHierarchyRank rank) rank.AddBranch(branches[i]);
            }
        }

        public IAdversaryHierarchyRank TopRank => this.topRank;
        public CascadeType PendingCascade => this.pendingCascade;

        /// <summary>
        /// Returns the first rank with this ID in breadth-first order from the top, or null.
        /// </summary>
        public IAdversaryHierarchyRank GetRank(string id) {
            return this.SearchForRank((AdversaryHierarchyRank r) => {
                return r.ID == id;
            }, this.topRank);
        }

        /// <summary>
        /// Uses the fixed search, so adversaries below a matching rank are still checked. The
        /// results are lazy: nothing is searched until the caller enumerates them.
        /// </summary>
        public IEnumerable<Adversary> GetAllAdversariesWithRecentMissionBadges(string[] ids) {
            foreach (AdversaryHierarchyRank rank in this.SearchForRanksFixed((AdversaryHierarchyRank r) => {
                return r.Adversary != null && (r.Adversary as Adversary).HasRecentMissionBadges(ids);
            }, this.topRank)) {
                yield return rank.Adversary as Adversary;
            }
        }
        /// <summary>
        /// Visits every occupied rank in the tree, because the fixed search keeps descending past
        /// matches.
        /// </summary>
        public void ClearAllRecentMissionBadges() {
            foreach (AdversaryHierarchyRank rank in this.SearchForRanksFixed((AdversaryHierarchyRank r) => {
                return r.Adversary != null;
            }, this.topRank)) {
                (rank.Adversary as Adversary).ClearRecentMissionBadges();
            }
        }

        /// <summary>
        /// Same walk as the mission-badge query, testing planet badges instead.
        /// </summary>
        public IEnumerable<Adversary> GetAllAdversariesWithRecentPlanetBadges(string[] ids) {
            foreach (AdversaryHierarchyRank rank in this.SearchForRanksFixed((AdversaryHierarchyRank r) => {
                return r.Adversary != null && (r.Adversary as Adversary).HasRecentPlanetBadges(ids);
            }, this.topRank)) {
                yield return rank.Adversary as Adversary;
            }
        }
        /// <summary>
        /// Clears planet badges on every occupied rank's adversary.
        /// </summary>
        public void ClearAllRecentPlanetBadges() {
            foreach (AdversaryHierarchyRank rank in this.SearchForRanksFixed((AdversaryHierarchyRank r) => {
                return r.Adversary != null;
            }, this.topRank)) {
                (rank.Adversary as Adversary).ClearRecentPlanetBadges();
            }
        }

        /// <summary>
        /// Applies the pending cascade into a fresh collection and returns its deltas in the order
        /// they were added. mainAdversary is null for Death cascades and when nothing is pending.
        /// </summary>
        public IReadOnlyList<IAdversaryHierarchyDelta> Cascade(out Adversary mainAdversary) {
            GameElementCollection<AdversaryHierarchyDelta> deltas = new GameElementCollection<AdversaryHierarchyDelta>();
            this.DoPendingCascade(deltas, out mainAdversary);
            return deltas.ReadOnly;
        }

        /// <summary>
        /// Returns the first rank, breadth-first, whose adversary is flagged as player killer, or
        /// null if none is.
        /// </summary>
        public IAdversaryHierarchyRank GetPlayerKillerRank() {
            return this.SearchForRank((AdversaryHierarchyRank r) => {
                return r.Adversary != null && (r.Adversary as Adversary).PlayerKiller;
            }, this.topRank);
        }

        /// <summary>
        /// Matches by reference; passing null finds the first vacant rank.
        /// </summary>
        public AdversaryHierarchyRank GetRankForAdversary(Adversary adversary) {
            return this.SearchForRank((AdversaryHierarchyRank r) => {
                return r.Adversary == adversary;
            }, this.topRank);
        }

        /// <summary>
        /// Returns null when no rank passes the filters in GetAdversariesFromRanks.
        /// </summary>
        public Adversary GetRandomAdversary(string[] rankIDs, IEnumerable<Adversary> except = null, int minimumHierarchyValue = 0, AdversaryHierarchyRank startRank = null) {
            List<Adversary> adversaries = this.GetAdversariesFromRanks(rankIDs, except, minimumHierarchyValue, startRank);
            if (adversaries.Count > 0) return adversaries.RandomElement();
            return null;
        }

        /// <summary>
        /// Sorts descending, so index 0 holds the largest value. Among equal values, which one
        /// comes first is not fixed, because List.Sort is not stable.
        /// </summary>
        public Adversary GetHighestValuedAdversary(string[] rankIDs, IEnumerable<Adversary> except = null, int minimumHierarchyValue = 0, AdversaryHierarchyRank startRank = null) {
            List<Adversary> adversaries = this.GetAdversariesFromRanks(rankIDs, except, minimumHierarchyValue, startRank);
            if (adversaries.Count > 0) {
                adversaries.Sort((Adversary x, Adversary y) => { return y.Rank.HierarchyValue.CompareTo(x.Rank.HierarchyValue); });
                return adversaries[0];
            }
            return null;
        }

        /// <summary>
        /// Each ID resolves to its first breadth-first match under startRank, or under the top rank
        /// when startRank is null. A rank is kept only if it is occupied by an adversary that is
        /// not killed, that adversary is not in except, and the rank's value is at least the
        /// minimum. A repeated ID can add the same adversary twice.
        /// </summary>
        private List<Adversary> GetAdversariesFromRanks(string[] rankIDs, IEnumerable<Adversary> except, int minimumHierarchyValue, AdversaryHierarchyRank startRank) {
            List<Adversary> adversaries = new List<Adversary>();
            foreach (string rankID in rankIDs) {
                AdversaryHierarchyRank rank = this.SearchForRank(r => r.ID == rankID, startRank ?? topRank);
                if (rank != null && rank.Adversary != null && !rank.Adversary.Killed) {
                    if (except == null || !except.Contains(rank.Adversary as Adversary)) {
                        if (rank.HierarchyValue >= minimumHierarchyValue) adversaries.Add(rank.Adversary as Adversary);
                    }
                }
            }
            return adversaries;
        }

        /// <summary>
        /// Runs the Death cascade step directly, without touching pendingCascade. The deltas it
        /// builds are discarded.
        /// </summary>
        public void PerformSilentDeathCascade() {
            GameElementCollection<AdversaryHierarchyDelta> deltas = new GameElementCollection<AdversaryHierarchyDelta>();
            this.RemoveKilledRanks(this.topRank, deltas);
        }

        /// <summary>
        /// Any cascade already pending is applied first, so the new type does not overwrite it.
        /// </summary>
        public void TriggerDeathCascade() {
            this.CheckPreviousCascade();
            this.pendingCascade = CascadeType.Death;
        }

        public void TriggerDefeatCascade() {
            this.CheckPreviousCascade();
            this.pendingCascade = CascadeType.Defeat;
        }

        public void TriggerVictoryCascade() {
            this.CheckPreviousCascade();
            this.pendingCascade = CascadeType.Victory;
        }

        /// <summary>
        /// The order of steps matters. Non-resurrectable adversaries are pruned first, and the
        /// method returns before flushing a pending cascade if none remain. The chance roll comes
        /// only after viable ranks are known to exist. The whole method returns without setting a
        /// cascade on each early exit.
        /// </summary>
        public void TriggerResurrectionCheck(int modResurrectionChance, string[] viableRanks) {
            Game.ResurrectableAdversaries.RemoveWhere((Adversary a) => {
                return a.ResurrectionValue <= 0 || !a.AdversaryData.isResurrectable;
            });
            // Every remaining entry now has ResurrectionValue above zero, so the weighted pick
            // below always selects one.
            if (Game.ResurrectableAdversaries.Count == 0) return;

            CheckPreviousCascade();

            HashSet<string> viableRanksHash = new HashSet<string>(viableRanks);
            // Candidates are occupied, onscreen, non-top ranks in viableRanks whose adversary is
            // not revealed. The search does not descend below a matching rank.
            List<AdversaryHierarchyRank> killedViableRanks = new List<AdversaryHierarchyRank>(this.SearchForRanks((AdversaryHierarchyRank r) => {
                return viableRanksHash.Contains(r.AdversaryRankData.id) && r.Adversary != null && !r.Adversary.Revealed && !r.Offscreen && r != this.topRank;
            }, this.topRank));
            // Fallback candidates are vacant onscreen ranks in viableRanks.
            List<AdversaryHierarchyRank> offscreenViableRanks = new List<AdversaryHierarchyRank>(this.SearchForRanks((AdversaryHierarchyRank r) => {
                return viableRanksHash.Contains(r.AdversaryRankData.id) && r.Adversary == null && !r.Offscreen;
            }, this.topRank));

            if (killedViableRanks.Count == 0 && offscreenViableRanks.Count == 0) return;

            // Random.Range(0, 100) gives 0 to 99. With a rules base of 20 and a modifier of 10,
            // rolls 0 to 29 pass, which is a 30% chance.
            int chance = Game.Rules.baseAdversaryResurrectionChance + modResurrectionChance;
            if (Random.Range(0, 100) >= chance) return;

            // Weighted pick. With values 3, 5 and 2, the total is 10. A roll of 6 fails the first
            // entry (6 < 3 is false) and drops to 3, then 3 < 5 selects the second entry.
            int totalValue = 0;
            foreach (Adversary adversary in Game.ResurrectableAdversaries) {
                totalValue += adversary.ResurrectionValue.ClampMin(0);
            }

            int value = Random.Range(0, totalValue);
            Adversary resurrectedAdversary = null;
            foreach (Adversary adversary in Game.ResurrectableAdversaries) {
                if (value < adversary.ResurrectionValue) {
                    resurrectedAdversary = adversary;
                    // The list is modified during the foreach, but the loop breaks immediately
                    // after, so enumeration does not continue.
                    Game.ResurrectableAdversaries.Remove(adversary);
                    break;
                }
                value -= adversary.ResurrectionValue.ClampMin(0);
            }

            // Both lists are ordered by distance from the value the adversary died at. With a
            // death value of 40, ranks valued 30 and 55 sit 10 and 15 away, so the 30 rank comes
            // first.
            killedViableRanks.Sort((AdversaryHierarchyRank x, AdversaryHierarchyRank y) => {
                return (resurrectedAdversary.HierarchyValueOnDeath - x.AdversaryRankData.hierarchyValue).Abs().CompareTo((resurrectedAdversary.HierarchyValueOnDeath - y.AdversaryRankData.hierarchyValue).Abs());
            });
            offscreenViableRanks.Sort((AdversaryHierarchyRank x, AdversaryHierarchyRank y) => {
                return (resurrectedAdversary.HierarchyValueOnDeath - x.AdversaryRankData.hierarchyValue).Abs().CompareTo((resurrectedAdversary.HierarchyValueOnDeath - y.AdversaryRankData.hierarchyValue).Abs());
            });

            // Choose the killed rank with a hierarchyValue that is closest to rank the adversary died at. If killed ranks are not available pick the offscreen rank with the closest matching value
            ((killedViableRanks.Count > 0) ? killedViableRanks[0] : offscreenViableRanks[0]).QueueResurrection(resurrectedAdversary);

            // The queued resurrection is carried out by PerformResurrections when this cascade
            // runs.
            this.pendingCascade = CascadeType.Resurrection;
        }

        /// <summary>
        /// Tries four groups of ranks in turn and stops at the first that is non-empty: occupied
        /// onscreen unrevealed ranks, vacant onscreen ranks, vacant offscreen ranks, then occupied
        /// offscreen ranks. Only the first group uses the fixed search; the other searches stop
        /// descending at a matching rank.
        /// </summary>
        public void TriggerHeroAdversaryGeneration(Adversary adversary, int hierarchyValue) {
            List<AdversaryHierarchyRank> onscreenRanks = new List<AdversaryHierarchyRank>(
            this.SearchForRanksFixed((AdversaryHierarchyRank r) => r.Adversary != null && !r.Adversary.Revealed && !r.Offscreen, this.topRank));
            if (this.SpawnHeroAdversaryIntoRank(adversary, hierarchyValue, onscreenRanks)) return;

            List<AdversaryHierarchyRank> vacantRanks = new List<AdversaryHierarchyRank>(
            this.SearchForRanks((AdversaryHierarchyRank r) => r.Adversary == null && !r.Offscreen, this.topRank));
            if (this.SpawnHeroAdversaryIntoRank(adversary, hierarchyValue, vacantRanks)) return;

            List<AdversaryHierarchyRank> killedRanks = new List<AdversaryHierarchyRank>(
            this.SearchForRanks((AdversaryHierarchyRank r) => r.Adversary == null && r.Offscreen, this.topRank));
            if (this.SpawnHeroAdversaryIntoRank(adversary, hierarchyValue, killedRanks)) return;

            List<AdversaryHierarchyRank> revealedRanks = new List<AdversaryHierarchyRank>(
            this.SearchForRanks((AdversaryHierarchyRank r) => r.Adversary != null && r.Offscreen, this.topRank));
            this.SpawnHeroAdversaryIntoRank(adversary, hierarchyValue, revealedRanks);
        }
        /// <summary>
        /// Places the adversary in the rank whose data value is nearest hierarchyValue, and returns
        /// false only when the list is empty. Example: a target of 50 with ranks at 45 and 60 picks
        /// 45 (5 away rather than 10).
        /// </summary>
        private bool SpawnHeroAdversaryIntoRank(Adversary adversary, int hierarchyValue, List<AdversaryHierarchyRank> ranks) {
            if (ranks.Count > 0) {
                ranks.Sort((AdversaryHierarchyRank x, AdversaryHierarchyRank y) => {
                    return (hierarchyValue - x.AdversaryRankData.hierarchyValue).Abs().CompareTo((hierarchyValue - y.AdversaryRankData.hierarchyValue).Abs());
                });

                ranks[0].ReplaceWithAdversary(adversary);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the top rank with the overlord ID from the game; until this runs, topRank stays
        /// null.
        /// </summary>
        public void Generate() {
            this.topRank = new AdversaryHierarchyRank(this, this.topRankData, this.Game.GetOrGenerateOverlordID());
        }

        public void RefreshAllAdversarySquads() {
            this.RefreshAllAdversarySquads(topRank);
        }
        /// <summary>
        /// Pre-order walk: the rank's own adversary is refreshed before its subordinates.
        /// </summary>
        private void RefreshAllAdversarySquads(IAdversaryHierarchyRank rank) {
            if (rank.Adversary != null) (rank.Adversary as Adversary).RefreshCurrentSquad(false);
            foreach (IAdversaryHierarchyRank subrank in rank.Subordinates) {
                this.RefreshAllAdversarySquads(subrank);
            }
        }

        /// <summary>
        /// Fills every vacancy with a new spawn first, then clears squads only when the loaded
        /// legacy flag is false. The spawn deltas are discarded.
        /// </summary>
        public void RecoverHierarchy() {
            AdversaryHierarchyDelta _;
            this.FillAllRanks(topRank, new GameElementCollection<AdversaryHierarchyDelta>(), out _, HierarchyDeltaContext.Mission); // Fill all vacant ranks

            if (!legacyResetAllAdversarySquads) {
                // Clear all adversary squads so that leveling effects can be applied to all adversaries
                foreach (AdversaryHierarchyRank rank in this.SearchForRanksFixed((r) => {
                    return r.Adversary != null;
                }, this.topRank)) {
                    (rank.Adversary as Adversary).ClearCurrentSquad();
                }
            }
        }

        /// <summary>
        /// Offscreen ranks are included even when their adversary is revealed; onscreen ranks only
        /// when it is not.
        /// </summary>
        public void ResetHierarchySquads() {
            // Ignore adversaries that are not on the hierarchy yet
            if (this.topRank == null) return;

            // Clear all squads of undiscovered adversaries so that leveling updates can be applied to them
            foreach (AdversaryHierarchyRank rank in this.SearchForRanksFixed((r) => {
                return r.Adversary != null && (r.Offscreen || !r.Adversary.Revealed);
            }, this.topRank)) {
                (rank.Adversary as Adversary).ClearCurrentSquad();
            }
        }

        /// <summary>
        /// Applies a pending cascade with a throwaway delta collection, so its deltas are never
        /// shown. Trigger methods call this before recording a new cascade type.
        /// </summary>
        public void CheckPreviousCascade() {
            if (this.pendingCascade != CascadeType.None) {
                DoPendingCascade(new GameElementCollection<AdversaryHierarchyDelta>(), out _);
            }
        }
        /// <summary>
        /// Defeat order matters. A delete target is removed first, then vacancies are filled by
        /// promotion and the player killer is upjumped. Badge chatter is added before promotion
        /// chatter so that the latter can replace it for the same adversary. Only then are leftover
        /// vacancies spawned. Every path ends with pendingCascade reset to None.
        /// </summary>
        private void DoPendingCascade(GameElementCollection<AdversaryHierarchyDelta> deltas, out Adversary mainAdversary) {
            mainAdversary = null;

            switch (this.pendingCascade) {
                case CascadeType.Victory:
                    this.KillTopRank(deltas);
                    this.FillTopRank(deltas, this.Game.GetOrGenerateOverlordID());
                    this.FillAllRanks(this.topRank, deltas, out AdversaryHierarchyDelta highestSpawn, HierarchyDeltaContext.Victory);
                    // Chatter goes to the highest-valued new spawn, which FillAllRanks reports; if
                    // nothing spawned, this is null and no chatter is added.
                    this.AddPromotionChatter(highestSpawn?.Adversary as Adversary, deltas);
                    mainAdversary = this.topRank.Adversary as Adversary;
                    break;
                case CascadeType.Defeat:
                    this.DeletePlayerKillerTarget(deltas);
                    var newAdversaryTraits = new List<AdversaryTraitData>();
                    this.FillOnscreenRanks(this.topRank, deltas, out AdversaryHierarchyDelta highestPromotion, newAdversaryTraits);
                    var upjumpedAdversary = this.UpjumpPlayerKiller(deltas, newAdversaryTraits);
                    this.ShowRecentBadgeChatter(deltas);
                    // The promoted adversary reached here is the promotion's subject, which after
                    // PromoteTo sits in the target rank.
                    this.AddPromotionChatter(upjumpedAdversary ?? (highestPromotion as AdversaryHierarchyDelta)?.Adversary as Adversary, deltas); // If a player killer promotion occurred use that rank as the one to add chatter for otherwise check the rest of the hierarchy
                    this.ShowRecentTraitGains(upjumpedAdversary ?? (highestPromotion as AdversaryHierarchyDelta)?.Adversary as Adversary, newAdversaryTraits, deltas); // Similarly, if a player killer promotion occurred use that rank to show trait gain otherwise check the rest of the hierarchy
                    this.FillAllRanks(this.topRank, deltas, out AdversaryHierarchyDelta _, HierarchyDeltaContext.Defeat); // Make sure appropriate spawns occured if needed
                    mainAdversary = upjumpedAdversary ?? (highestPromotion as AdversaryHierarchyDelta)?.Adversary as Adversary;
                    break;
                case CascadeType.Resurrection:
                    AdversaryHierarchyRank highestResurrectedRank = null;
                    this.PerformResurrections(this.topRank, deltas, ref highestResurrectedRank);
                    mainAdversary = (highestResurrectedRank as AdversaryHierarchyRank)?.Adversary as Adversary;
                    break;
                case CascadeType.Death:
                    this.RemoveKilledRanks(this.topRank, deltas);
                    break;
            }

            this.pendingCascade = CascadeType.None;
        }

        /// <summary>
        /// The top rank is never cleared here. Onscreen ranks of killed adversaries are left vacant
        /// for later fills, while offscreen ones get an immediate replacement. Subordinates are
        /// visited after their parent has been handled.
        /// </summary>
        private void RemoveKilledRanks(AdversaryHierarchyRank rank, GameElementCollection<AdversaryHierarchyDelta> deltas) {
            if (rank != this.topRank && rank.Adversary != null && rank.Adversary.Killed) {
                deltas.Add(new AdversaryHierarchyDelta(this, HierarchyDeltaType.Kill, HierarchyDeltaContext.Death, rank.Adversary as Adversary, rank, null, (rank.Adversary as Adversary).DeathChatter, null, true));
                rank.Clear();
                if (rank.Offscreen) rank.GenerateReplacement(); // Replace any offscreen adversaries that die
            }

            foreach (IAdversaryHierarchyRank subrank in rank.Subordinates) {
                this.RemoveKilledRanks(subrank as AdversaryHierarchyRank, deltas);
            }
        }

        /// <summary>
        /// Pre-order walk. The delta is recorded before Resurrect runs, and the event is built from
        /// the adversary's current squad unit, passed as the fifth entry of options. On equal
        /// values the first rank visited stays the highest.
        /// </summary>
        private void PerformResurrections(AdversaryHierarchyRank rank, GameElementCollection<AdversaryHierarchyDelta> deltas, ref AdversaryHierarchyRank highestResurrectedRank) {
            if (rank.PendingResurrection) {
                string eventID = Game.Rules.adversaryResurrectionCutscenes.RandomElement();
                var options = new Unit[] { null, null, null, null, (rank.Adversary as Adversary).GetCurrentSquad().AdversaryUnit, null };
                var stage = this.Game.GenerateEvent(eventID, EventStage.EventPriority.EventOption, null, null, null, null, null, rank.Adversary as Adversary, null, options);

                deltas.Add(new AdversaryHierarchyDelta(this, HierarchyDeltaType.Reveal, HierarchyDeltaContext.Resurrection, rank.Adversary as Adversary, rank, null, null, stage));
                rank.Resurrect();

                if (highestResurrectedRank == null || rank.HierarchyValue > highestResurrectedRank.HierarchyValue) highestResurrectedRank = rank;
            }

            foreach (var subrank in rank.Subordinates) {
                this.PerformResurrections(subrank as AdversaryHierarchyRank, deltas, ref highestResurrectedRank);
            }
        }

        /// <summary>
        /// Returns without deleting anything as soon as any listed target rank is vacant. Otherwise
        /// it picks one unrevealed occupant at random, clears its rank and records a Delete delta.
        /// </summary>
        private void DeletePlayerKillerTarget(GameElementCollection<AdversaryHierarchyDelta> deltas) {
            AdversaryHierarchyRank playerKiller = this.GetPlayerKillerRank() as AdversaryHierarchyRank;
            if (playerKiller == null) return;

            List<AdversaryHierarchyRank> validTargets = new List<AdversaryHierarchyRank>();
            foreach (string rankID in playerKiller.AdversaryRankData.deleteTargetRanks) {
                AdversaryHierarchyRank targetRank = this.GetRank(rankID) as AdversaryHierarchyRank;
                if (targetRank.Adversary == null) return;
                if (!targetRank.Adversary.Revealed) validTargets.Add(targetRank);
            }

            if (validTargets.Count > 0) {
                AdversaryHierarchyRank targetRank = validTargets.RandomElement();
                Adversary targetAdversary = targetRank.Adversary as Adversary;
                targetRank.Clear();
                deltas.Add(new AdversaryHierarchyDelta(this, HierarchyDeltaType.Delete, HierarchyDeltaContext.Defeat, targetAdversary, targetRank, null));
            }
        }

        /// <summary>
        /// Post-order: vacancies deeper in the tree are filled before this rank, so promotions pull
        /// adversaries upward one level per rank. Offscreen subordinates are not entered, and a
        /// promotion into this rank replaces any reported from below.
        /// </summary>
        private void FillOnscreenRanks(AdversaryHierarchyRank rank, GameElementCollection<AdversaryHierarchyDelta> deltas, out AdversaryHierarchyDelta highestPromotion, List<AdversaryTraitData> playerKillerAdversaryTraits) {
            highestPromotion = null;

            foreach (var subrank in rank.Subordinates) {
                if (subrank.Offscreen) continue;
                this.FillOnscreenRanks(subrank as AdversaryHierarchyRank, deltas, out AdversaryHierarchyDelta subrankPromotion, playerKillerAdversaryTraits);
                if (subrankPromotion != null) {
                    // Subordinate results are compared by the value of the rank promoted into
                    // (Other).
                    if (highestPromotion == null || subrankPromotion.Other.HierarchyValue > highestPromotion.Other.HierarchyValue) highestPromotion = subrankPromotion;
                }
            }

            if (rank.Adversary == null) {
                // Build a list of subordinate ranks that have adversaries in them and sort that list by hierarchy value in descending order
                this.sortedSubordinates.Clear();
                this.sortedSubordinates.AddRange(rank.Subordinates);
                this.sortedSubordinates.RemoveAll(r => r.Adversary == null);
                this.sortedSubordinates.Sort((x, y) => y.HierarchyValue.CompareTo(x.HierarchyValue));

                // Step through all adversaries based on hierarchy value order and promote the first adversary that does not opt to remain in their current rank
                foreach (AdversaryHierarchyRank subrank in sortedSubordinates) {
                    if (subrank.Offscreen || subrank.AdversaryRankData.preventPromotion) continue;
                    bool playerKiller = (subrank.Adversary as Adversary).PlayerKiller;
                    // Only a player killer's promotion collects new traits into the shared list,
                    // which the Defeat cascade later shows as Trait deltas.
                    subrank.PromoteTo(rank, playerKiller ? playerKillerAdversaryTraits : null);
                    highestPromotion = new AdversaryHierarchyDelta(this, HierarchyDeltaType.Promote, HierarchyDeltaContext.Defeat, rank.Adversary as Adversary, subrank, rank, null, null, playerKiller);
                    deltas.Add(highestPromotion);
                    // The recursive call refills the rank just vacated, and it clears and reuses
                    // sortedSubordinates. The immediate return keeps this loop from reading that
                    // list again.
                    this.FillOnscreenRanks(subrank, deltas, out AdversaryHierarchyDelta _, playerKillerAdversaryTraits);
                    return;
                }
            }
        }

        /// <summary>
        /// Tries vacant viable ranks first, then occupied unrevealed ones, then occupied revealed
        /// ones, picking at random within the first non-empty group. The player killer is revealed
        /// and returned whether or not it moved.
        /// </summary>
        private Adversary UpjumpPlayerKiller(GameElementCollection<AdversaryHierarchyDelta> deltas, List<AdversaryTraitData> newAdversaryTraits) {
            AdversaryHierarchyRank playerKiller = this.GetPlayerKillerRank() as AdversaryHierarchyRank;
            if (playerKiller == null) {
                return null;
            }

            List<AdversaryHierarchyRank> vacantTargets = new List<AdversaryHierarchyRank>();
            List<AdversaryHierarchyRank> killedTargets = new List<AdversaryHierarchyRank>();
            List<AdversaryHierarchyRank> revealedTargets = new List<AdversaryHierarchyRank>();
            // Each ID is resolved to its first breadth-first match.
            foreach (string rankID in playerKiller.AdversaryRankData.viableUpjumpRanks) { // Find any valid upjump ranks and categorize them
                AdversaryHierarchyRank targetRank = this.GetRank(rankID) as AdversaryHierarchyRank;
                if (targetRank.Adversary == null) {
                    vacantTargets.Add(targetRank); // Vacant targets (NoAdversary)
                } else if (!targetRank.Adversary.Revealed) {
                    killedTargets.Add(targetRank); // Valid targets (AdversaryKilled)
                } else {
                    revealedTargets.Add(targetRank); // Hidden targets (DefeatedNotRemoved)
                }
            }

            Adversary newAdversary = playerKiller.Adversary as Adversary;

            if (vacantTargets.Count > 0) {
                AdversaryHierarchyRank targetRank = vacantTargets.RandomElement();
                playerKiller.PromoteTo(targetRank, newAdversaryTraits);
                var delta = new AdversaryHierarchyDelta(this, HierarchyDeltaType.Promote, HierarchyDeltaContext.Defeat, newAdversary, playerKiller, targetRank, null, null, true);
                deltas.Add(delta);
            } else if (killedTargets.Count > 0) {
                AdversaryHierarchyRank targetRank = killedTargets.RandomElement();

                // The occupant's Kill delta is recorded before its rank is cleared and taken over.
                deltas.Add(new AdversaryHierarchyDelta(this, HierarchyDeltaType.Kill, HierarchyDeltaContext.Defeat, targetRank.Adversary as Adversary, targetRank));
                targetRank.Clear();

                playerKiller.PromoteTo(targetRank, newAdversaryTraits);

                var delta = new AdversaryHierarchyDelta(this, HierarchyDeltaType.Promote, HierarchyDeltaContext.Defeat, newAdversary, playerKiller, targetRank, null, null, true);
                deltas.Add(delta);
            } else if (revealedTargets.Count > 0) {
                AdversaryHierarchyRank targetRank = revealedTargets.RandomElement();

                deltas.Add(new AdversaryHierarchyDelta(this, HierarchyDeltaType.Kill, HierarchyDeltaContext.Defeat, targetRank.Adversary as Adversary, targetRank));
                targetRank.Clear();

                playerKiller.PromoteTo(targetRank, newAdversaryTraits);

                var delta = new AdversaryHierarchyDelta(this, HierarchyDeltaType.Promote, HierarchyDeltaContext.Defeat, newAdversary, playerKiller, targetRank, null, null, true);
                deltas.Add(delta);
            } else {
                newAdversaryTraits = null; // If player killer couldn't upjump do not pass on new traits or flag as relating to a promotion
            }

            newAdversary.Reveal();
            return newAdversary;
        }

        /// <summary>
        /// Considers occupied onscreen ranks with revealed adversaries. The search stops descending
        /// at matches, so a revealed adversary's subordinates are not considered. Each adversary
        /// with recent mission badges gets chatter for one badge chosen at random.
        /// </summary>
        private void ShowRecentBadgeChatter(GameElementCollection<AdversaryHierarchyDelta> deltas) {
            List<string> badgeIDs = new List<string>();
            foreach (AdversaryHierarchyRank rank in this.SearchForRanks((AdversaryHierarchyRank r) => r.Adversary != null && r.Adversary.Revealed && !r.Offscreen, this.topRank)) {
                var adversary = rank.Adversary as Adversary;
                badgeIDs.Clear();
                badgeIDs.AddRange(adversary.GetRecentMissionBadges());

                if (badgeIDs.Count > 0) {
                    string badgeID = badgeIDs.RandomElement();
                    this.AddBadgeChatter(adversary, badgeID, deltas); // Chatters are added even if no promotion happened to raise aggression of the adversaries
                }
            }
        }

        /// <summary>
        /// The chatter is added only when the game returns one; a missing badge data entry passes
        /// null chatter data.
        /// </summary>
        private void AddBadgeChatter(Adversary adversary, string badgeID, GameElementCollection<AdversaryHierarchyDelta> deltas) {
            AdversaryBadgeData badgeData = Game.GetAdversaryBadgeData(badgeID);
            AdversaryChatter chatter = this.Game.GenerateChatter(adversary, null, badgeData?.chatter);
            if (chatter != null) {
                var delta = new AdversaryHierarchyDelta(this, HierarchyDeltaType.Chatter, HierarchyDeltaContext.Defeat, adversary, adversary.Rank as AdversaryHierarchyRank, null, chatter);
                deltas.Add(delta);
            }
        }

        /// <summary>
        /// Scans backwards so that removing by index does not skip the next entry.
        /// </summary>
        private void AddPromotionChatter(Adversary adversary, GameElementCollection<AdversaryHierarchyDelta> deltas) {
            if (adversary != null) {
                AdversaryChatter chatter = this.Game.GenerateChatter(adversary, null, (adversary.Rank as AdversaryHierarchyRank).AdversaryRankData.promotionChatter);
                if (chatter != null) {
                    for (int i = deltas.Count - 1; i >= 0; i--) {
                        if (deltas[i].Type == HierarchyDeltaType.Chatter && deltas[i].Adversary == adversary) deltas.Remove(i); // Remove existing chatter for adversary if there is one since we want promotion chatter instead
                    }

                    var delta = new AdversaryHierarchyDelta(this, HierarchyDeltaType.Chatter, HierarchyDeltaContext.Defeat, adversary, adversary.Rank as AdversaryHierarchyRank, null, chatter);
                    deltas.Add(delta);
                }
            }
        }

        /// <summary>
        /// Adds one Trait delta per trait, in list order, attributed to the adversary's current
        /// rank.
        /// </summary>
        private void ShowRecentTraitGains(Adversary adversary, List<AdversaryTraitData> newAdversaryTraits, GameElementCollection<AdversaryHierarchyDelta> deltas) {
            if (adversary != null && newAdversaryTraits != null) {
                foreach (AdversaryTraitData trait in newAdversaryTraits) {
                    var delta = new AdversaryHierarchyDelta(this, HierarchyDeltaType.Trait, HierarchyDeltaContext.Defeat, adversary, adversary.Rank as AdversaryHierarchyRank, null, null, null, false, trait);
                    deltas.Add(delta);
                }
            }
        }

        /// <summary>
        /// The Kill delta carries the adversary's death chatter and the success event, and is
        /// recorded before the rank is cleared.
        /// </summary>
        private void KillTopRank(GameElementCollection<AdversaryHierarchyDelta> deltas) {
            var successEvent = this.Game.GenerateEvent(this.Game.GetGameSuccessEventRebelBase(), EventStage.EventPriority.MissionTrigger);
            deltas.Add(new AdversaryHierarchyDelta(this, HierarchyDeltaType.Kill, HierarchyDeltaContext.Victory, topRank.Adversary as Adversary, topRank, null, (topRank.Adversary as Adversary).DeathChatter, successEvent, true));
            topRank.Clear();
        }

        /// <summary>
        /// The Spawn delta is created before the adversary is placed in the top rank.
        /// </summary>
        private void FillTopRank(GameElementCollection<AdversaryHierarchyDelta> deltas, string adversaryID) {
            Adversary adversary = this.Game.GenerateAdversary(adversaryID, true);
            deltas.Add(new AdversaryHierarchyDelta(this, HierarchyDeltaType.Spawn, HierarchyDeltaContext.Victory, adversary, topRank, null, null, null, true));
            topRank.ReplaceWithAdversary(adversary);
        }

        /// <summary>
        /// Post-order: subordinates are filled before their parent. Each vacancy gets a generated
        /// replacement and a Spawn delta. The spawn at this rank replaces any reported from below,
        /// otherwise the highest-valued one from below is kept.
        /// </summary>
        private void FillAllRanks(AdversaryHierarchyRank rank, GameElementCollection<AdversaryHierarchyDelta> deltas, out AdversaryHierarchyDelta highestPromotion, HierarchyDeltaContext context) {
            highestPromotion = null;

            foreach (var subrank in rank.Subordinates) {
                this.FillAllRanks(subrank as AdversaryHierarchyRank, deltas, out AdversaryHierarchyDelta subrankPromotion, context);
                if (subrankPromotion != null) {
                    if (highestPromotion == null || subrankPromotion.Rank.HierarchyValue > highestPromotion.Rank.HierarchyValue) highestPromotion = subrankPromotion;
                }
            }

            if (rank.Adversary == null) {
                rank.GenerateReplacement();
                highestPromotion = new AdversaryHierarchyDelta(this, HierarchyDeltaType.Spawn, context, rank.Adversary as Adversary, rank);
                deltas.Add(highestPromotion);
            }
        }

        /// <summary>
        /// Takes only the first breadth-first match and stops enumerating; this returns null when
        /// nothing matches.
        /// </summary>
        private AdversaryHierarchyRank SearchForRank(System.Func<AdversaryHierarchyRank, bool> predicate, AdversaryHierarchyRank startRank) {
            foreach(var rank in this.SearchForRanks(predicate, startRank)) {
                return rank;
            }
            return null;
        }

        /// <summary>
        /// Breadth-first from startRank, removing from the front of the list. A matching rank is
        /// yielded but its subordinates are not queued, so matches never include their own
        /// descendants.
        /// </summary>
        private IEnumerable<AdversaryHierarchyRank> SearchForRanks(System.Func<AdversaryHierarchyRank, bool> predicate, AdversaryHierarchyRank startRank) {
            this.searchRanks.Clear();
            this.searchRanks.Add(startRank);
            
            while (this.searchRanks.Count > 0) {
                AdversaryHierarchyRank rank = this.searchRanks[0];
                this.searchRanks.RemoveAt(0);

                if (predicate(rank)) {
                    // Return the rank if the predicate applies
                    yield return rank;
                } else {
                    // No match found. Add all subordinates to iteration
                    foreach (var subrank in rank.Subordinates) {
                        this.searchRanks.Add(subrank as AdversaryHierarchyRank);
                    }
                }
            }
        }

        /// <summary>
        /// Uses its own local queue and always queues subordinates, so every rank under startRank
        /// is tested, and nested matches are yielded in breadth-first order.
        /// </summary>
        private IEnumerable<AdversaryHierarchyRank> SearchForRanksFixed(System.Func<AdversaryHierarchyRank, bool> predicate, AdversaryHierarchyRank startRank) {
            var searchRanks = new List<AdversaryHierarchyRank>() { startRank };
            while (searchRanks.Count > 0) {
                AdversaryHierarchyRank rank = searchRanks[0];
                searchRanks.RemoveAt(0);

                // Add subordinates in fixed iteration even in the event that the current rank matches predicate
                foreach (var subrank in rank.Subordinates) {
                    searchRanks.Add(subrank as AdversaryHierarchyRank);
                }

                if (predicate(rank)) yield return rank;
            }
        }
    }
}
