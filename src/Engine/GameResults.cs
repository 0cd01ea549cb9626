/*
 * Records the outcome of a run: victory, a display snapshot of the surviving squad, pairs of units
 * at maximum affection, run totals, and where a defeat happened. The first constructor reads all
 * of this from the game, while Load restores the same fields from a save and Save writes them back
 * in matching order. Score is not stored but computed from the totals on first access and then
 * cached. The nested serializable classes keep plain copies of unit, adversary and soulmate
 * details.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;


namespace Peltetix.SRRW.Engine {
    public class GameResults : GameElement {

        bool victory;

        List<UnitInfo> playerSquad;
        List<SoulmateInfo> soulmates;

        DateTime endDate;
        TimeSpan totalDuration;
        DifficultyData difficulty;

        int totalDna, totalIntel, totalTech, totalCredits;
        int totalEnemiesKilled, totalAdversariesKilled, totalBehemothsKilled;
        float totalDamageDealt, totalDamageReceived, totalArmorDamageDealt, totalTimeStaggered, totalCriticalDamage;
        int totalBreaks;

        /// <summary>
        /// Set only on a defeat against an enemy squad on the player's current map; otherwise these
        /// stay null.
        /// </summary>
        PlanetData failedPlanet;
        AdversaryInfo failedAdversary;

        /// <summary>
        /// Not saved, so after Load it is false and the score is recomputed from the loaded totals
        /// when first read.
        /// </summary>
        bool hasScore;
        int score;

        #region Setup Methods

        public GameResults(SRRWGame game, bool victory, Squad enemySquad = null) : base(game) {
            this.victory = victory;

            this.playerSquad = new List<UnitInfo>();
            this.soulmates = new List<SoulmateInfo>();
            // Copied into a list so the nested loop can index pairs.
            var availablePlayerUnits = new List<Unit>(game.PlayerSquad.GetAvailableUnits());
            for (int i = 0, count = availablePlayerUnits.Count; i < count; i++) {
                // The unit whose data ID matches the squad leader ID is skipped both as an entry
                // and as a partner in a pair.
                if(availablePlayerUnits[i].UnitData.id == game.Rules.squadLeaderUnitID) {
                    continue;
                }
                playerSquad.Add(new UnitInfo(availablePlayerUnits[i]));

                // Starting at i+1 visits each unordered pair once. For non-leader units A, B and C
                // the pairs checked are (A,B), (A,C) and (B,C).
                for(int o = i+1; o < count; o++) {
                    if(availablePlayerUnits[o].UnitData.id == game.Rules.squadLeaderUnitID) {
                        continue;
                    }

                    // A pair is recorded when the highest affection reached is at least the
                    // maximum possible for that pair.
                    if(game.GetMaximumAffectionReached(availablePlayerUnits[i], availablePlayerUnits[o]) >= game.GetMaximumPossibleAffection(availablePlayerUnits[i], availablePlayerUnits[o])) {
                        soulmates.Add(new SoulmateInfo(availablePlayerUnits[i], availablePlayerUnits[o]));
                    }
                }
            }

            // Local wall-clock time.
            this.endDate = DateTime.Now;
            this.totalDuration = game.TotalRunTime;
            this.difficulty = game.GetCurrentDifficulty();

            this.totalDna = game.DnaGainedDuringRun;
            this.totalIntel = game.PrestigeGainedDuringRun;
            this.totalTech = game.TechGainedDuringRun;
            this.totalCredits = game.CreditsGainedDuringRun;

            this.totalEnemiesKilled = game.EnemiesKilledDuringRun;
            this.totalAdversariesKilled = game.AdversariesKilledDuringRun;
            this.totalBehemothsKilled = game.BehemothsKilledDuringRun;

            this.totalDamageDealt = game.DamageDealtDuringRun;
            this.totalDamageReceived = game.DamageReceivedDuringRun;
            this.totalArmorDamageDealt = game.ArmorDamageDealtDuringRun;
            this.totalTimeStaggered = game.TimeStaggeredDuringRun;
            this.totalCriticalDamage = game.CriticalDamageDuringRun;
            this.totalBreaks = game.BreaksDuringRun;

            // On a defeat against an enemy squad on the player's map, the planet is taken from the
            // currently selected planet, and adversary details are added only when the squad has
            // an adversary.
            if(!victory && enemySquad != null && enemySquad.CurrentMap == game.PlayerSquad.CurrentMap) {
                this.failedPlanet = game.CurrentPlanetSet.SelectedPlanet.PlanetData;
                if(enemySquad.Adversary != null) this.failedAdversary = new AdversaryInfo(enemySquad.Adversary as Adversary.Adversary, enemySquad.AdversaryUnit);
            }
            
        }
        public GameResults(IGameContext context) : base(context) {

        }

        #endregion Setup Methods


        #region Save and Load

        /// <summary>
        /// Reads fields in the same order Save writes them.
        /// </summary>
        public override void Load(SRRWGameSave.GameElementSave save) {
            base.Load(save);

            SRRWGameSave.GameResultsSave s = (SRRWGameSave.GameResultsSave)save;
            this.victory = s.LoadVictory();

            this.playerSquad = s.LoadPlayerSquad();
            this.soulmates = s.LoadSoulmates();

            this.endDate = s.LoadEndDate();
            this.totalDuration = s.LoadTotalDuration();
            this.difficulty = s.LoadDifficulty();

            this.totalDna = s.LoadTotalDna();
            this.totalIntel = s.LoadTotalIntel();
            this.totalTech = s.LoadTotalTech();
            this.totalCredits = s.LoadTotalCredits();

            this.totalEnemiesKilled = s.LoadTotalEnemiesKilled();
            this.totalAdversariesKilled = s.LoadTotalAdversariesKilled();
            this.totalBehemothsKilled = s.LoadTotalBehemothsKilled();

            this.totalDamageDealt = s.LoadTotalDamageDealt();
            this.totalDamageReceived = s.LoadTotalDamageReceived();
            this.totalArmorDamageDealt = s.LoadTotalArmorDamageDealt();
            this.totalTimeStaggered = s.LoadTotalTimeStaggered();
            this.totalCriticalDamage = s.LoadTotalCriticalDamage();
            this.totalBreaks = s.LoadTotalBreaks();

            this.failedPlanet = s.LoadFailedPlanet();
            this.failedAdversary = s.LoadFailedAdversary();
        }

        public override void Save(SRRWGameSave.GameElementSave save) {
            base.Save(save);
            ((SRRWGameSave.GameResultsSave)save).SaveVictory(this.victory);
            ((SRRWGameSave.GameResultsSave)save).SavePlayerSquad(this.playerSquad);
            ((SRRWGameSave.GameResultsSave)save).SaveSoulmates(this.soulmates);
            ((SRRWGameSave.GameResultsSave)save).SaveEndDate(this.endDate);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalDuration(this.totalDuration);
            ((SRRWGameSave.GameResultsSave)save).SaveDifficulty(this.difficulty);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalDna(this.totalDna);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalIntel(this.totalIntel);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalTech(this.totalTech);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalCredits(this.totalCredits);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalEnemiesKilled(this.totalEnemiesKilled);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalAdversariesKilled(this.totalAdversariesKilled);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalBehemothsKilled(this.totalBehemothsKilled);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalDamageDealt(this.totalDamageDealt);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalDamageReceived(this.totalDamageReceived);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalArmorDamageDealt(this.totalArmorDamageDealt);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalTimeStaggered(this.totalTimeStaggered);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalCriticalDamage(this.totalCriticalDamage);
            ((SRRWGameSave.GameResultsSave)save).SaveTotalBreaks(this.totalBreaks);
            ((SRRWGameSave.GameResultsSave)save).SaveFailedPlanet(this.failedPlanet);
            ((SRRWGameSave.GameResultsSave)save).SaveFailedAdversary(this.failedAdversary);
        }

        #endregion Save and Load


        #region Public Properties

        public bool Victory { get { return victory; } }

        public List<UnitInfo> PlayerSquad { get { return playerSquad; } }
        public List<SoulmateInfo> Soulmates { get { return soulmates; } }

        /// <summary>
        /// Computed on first read and cached through hasScore.
        /// </summary>
        public int Score { get { 
            if (!hasScore) {
                CalculateScore();
                hasScore = true;
            }
            return score; 
        } }
        public DateTime EndDate { get { return endDate; } }
        public TimeSpan TotalDuration { get { return totalDuration; } }
        public DifficultyData Difficulty { get { return difficulty; } }

        public int TotalDNA { get { return totalDna; } }
        public int TotalIntel { get { return totalIntel; } }
        public int TotalTech { get { return totalTech; } }
        public int TotalCredits { get { return totalCredits; } }

        public int TotalEnemiesKilled { get { return totalEnemiesKilled; } }
        public int TotalAdversariesKilled { get { return totalAdversariesKilled; } }
        public int TotalBehemothsKilled { get { return totalBehemothsKilled; } }

        public PlanetData FailedPlanet { get { return failedPlanet; } }
        public AdversaryInfo FailedAdversary { get { return failedAdversary; } }
        #endregion Public Properties


        #region Score Algorithm

        /// <summary>
        /// Only resources, adversary and behemoth kills, and victory affect the score. Regular
        /// kills and damage statistics do not. Example: DNA 500, credits 1000, intel 3, tech 10, 2
        /// adversaries, 1 behemoth and a victory give 500+1000+300+200+400+600+3000 = 6000, and a
        /// modifier of 1.5 gives 9000. The cast to int truncates.
        /// </summary>
        private void CalculateScore() {
            this.score =(int) ((this.totalDna +this.totalCredits+ this.totalIntel * 100+ this.totalTech*20 + this.totalAdversariesKilled * 200 + this.totalBehemothsKilled * 600 + (this.victory ? 3000 : 0)) * this.difficulty.scoreModifier);
        }

        #endregion Score Algorithm


        #region Embed Classes

        /// <summary>
        /// Plain copy of a unit's identity, level and defensive stats, taken at construction.
        /// </summary>
        [Serializable]
        public class UnitInfo {
            public string unitID;
            public string colorPalette;
            public string firstName;
            public string lastName;
            public int level;

            public int currentHealth;
            public int maximumHealth;
            public int currentArmor;
            public int maximumArmor;
            public int currentShield;
            public int maximumShield;

            public UnitInfo(Unit unit) {
                this.unitID = unit.UnitData.id;
                this.colorPalette = unit.ColorPalette;
                this.firstName = unit.FirstName;
                this.lastName = unit.LastName;
                this.level = unit.CurrentLevel;
                // Each cast to int drops any fractional part of the stat.
                currentHealth = (int)unit.CurrentHealth;
                maximumHealth = (int)unit.MaximumHealth;
                currentArmor = (int)unit.CurrentArmor;
                maximumArmor = (int)unit.ArmorMax;
                currentShield = (int)unit.CurrentShield;
                maximumShield = (int)unit.ShieldCap;
            }

            /// <summary>
            /// Fills only the ID and the localized names; level and stats stay 0 and colorPalette
            /// stays null.
            /// </summary>
            public UnitInfo(IGameContext context, UnitData unitData) {
                this.unitID = unitData.id;
                this.firstName = unitData.GetLocalizedFirstName(context);
                this.lastName = unitData.GetLocalizedLastName(context);
            }

            /// <summary>
            /// Builds the name from the UI format string for unitLocalizedNameFormat; returns an
            /// empty string when context is null.
            /// </summary>
            public string GetFullName(IGameContext context) {
                if (context != null) {
                    return string.Format(context.Game.GetUIString("unitLocalizedNameFormat"), this.firstName, this.lastName);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds the adversary data ID, hierarchy rank ID and stage to the snapshot of the unit that
        /// represented the adversary.
        /// </summary>
        [Serializable]
        public class AdversaryInfo : UnitInfo {
            public string adversaryID;
            public string hierarchyRankID;
            public int hierarchyStage;

            public AdversaryInfo(Adversary.Adversary adversary, Unit adversaryUnit) : base (adversaryUnit) {
                this.adversaryID = adversary.AdversaryData.id;
                this.hierarchyRankID = (adversary.Rank as AdversaryHierarchyRank).AdversaryRankData.id;
                this.hierarchyStage = adversary.HierarchyStage;
            }
        }

        /// <summary>
        /// A pair of units at maximum affection, with the units their camaraderie unlocks.
        /// </summary>
        [Serializable]
        public class SoulmateInfo {
            public UnitInfo unit1;
            public UnitInfo unit2;
            /// <summary>
            /// Filled by following each camaraderie unlock of the pair to its meta unlocks and then
            /// to their unit IDs. Unknown meta unlocks or unit IDs are skipped, and nothing is
            /// deduplicated, so a unit reached through two unlocks appears twice.
            /// </summary>
            public List<UnitInfo> unlockedUnits;

            public SoulmateInfo(Unit unit1, Unit unit2) {
                this.unit1 = new UnitInfo(unit1);
                this.unit2 = new UnitInfo(unit2);
                this.unlockedUnits = new List<UnitInfo>();
                foreach (var data in unit1.Game.GetCamaraderieUnlockData(unit1, unit2)) {
                    foreach (var id in data.unlockedMetaPurchasedUnlocks) {
                        MetaPurchasedUnlockData mpud = unit1.Game.GetMetaUnlockData(id);
                        if (mpud != null) {
                            foreach (var uID in mpud.unlockUnits) {
                                UnitData idat = unit1.Game.GetUnitData(uID);
                                if (idat != null) {
                                    // unit1 is passed as the context, so the unlocked units' names
                                    // are localized through it.
                                    this.unlockedUnits.Add(new UnitInfo(unit1, idat));
                                }
                            }
                        }
                    }
                }

            }
        }

        
        #endregion Embed Classes
    }
}
