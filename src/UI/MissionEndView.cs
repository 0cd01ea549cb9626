/*
 * Fills the end-of-run summary panel from a GameResults object. SetGameResults stores the results
 * and the current-run flag, and UpdateView then rebuilds every section from them. The sections are
 * the visible panel group; run date, time, difficulty and score; a pooled cell per squad unit;
 * resource and kill totals; camaraderie announcements; and, after a defeat, the adversary that
 * caused it. Both methods run Init first if the panel is not yet initialized, so either may be
 * called first.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MissionEndView : AnimatingPanel
    {
        [Header("Mission End View")]
        [SerializeField] List<GameObject> currentRunObjects;
        [SerializeField] List<GameObject> victoryObjects;
        [SerializeField] List<GameObject> defeatObjects;
        
        [Space(8)]
        [SerializeField] TextMeshProUGUI completedDateText;
        [SerializeField] TextMeshProUGUI completedRuntimeText;
        [SerializeField] TextMeshProUGUI scoreText;
        [SerializeField] TextMeshProUGUI difficultyText;

        [Space(8)]
        [SerializeField] ObjectPool unitCellPool;
        
        [Space(8)]
        [SerializeField] TextMeshProUGUI dnaText;
        [SerializeField] TextMeshProUGUI intelText;
        [SerializeField] TextMeshProUGUI techText;
        [SerializeField] TextMeshProUGUI creditsText;
        [SerializeField] TextMeshProUGUI enemiesKilledText;
        [SerializeField] TextMeshProUGUI adversariesKilledText;
        [SerializeField] TextMeshProUGUI behemothsKilledText;
        
        [Space(8)]
        [SerializeField] ObjectPool camaraderieTextCellPool;
        
        [Space(8)]
        [SerializeField] GameObject adversaryRoot;
        [SerializeField] TextMeshProUGUI adversaryTitleText;
        [SerializeField] TextMeshProUGUI adversaryNameText;
        [SerializeField] TextMeshProUGUI adversaryClassText;
        [SerializeField] TextMeshProUGUI adversaryRankText;
        [SerializeField] AdversaryUnitPortrait adversaryUnitPortrait;
        [SerializeField] UnitStatBars adversaryStatBars;

        [Space(8)]
        [SerializeField] NavigableButton continueButton;
        
        public GameResults GameResults { get; private set; }
        public bool IsCurrentRun { get; private set; }
        public NavigableButton ContinueButton => continueButton;
        
        /// <summary>
        /// Only stores the values; nothing is redrawn until UpdateView is called.
        /// </summary>
        public void SetGameResults(GameResults gameResults, bool isCurrentRun = false)
        {
            if (!isInitialized)
            {
                Init();
            }
            
            GameResults = gameResults;
            IsCurrentRun = isCurrentRun;
        }

        /// <summary>
        /// Sections are rebuilt in a fixed order, each reading GameResults directly.
        /// </summary>
        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            // With no results, the panel is left exactly as last drawn.
            if (GameResults == null)
            {
                return;
            }

            UpdateVictoryPanels();
            UpdateGameStats();
            UpdateUnitCells();
            UpdateResources();
            UpdateCamaraderieMilestones();
            UpdateAdversary();
        }

        /// <summary>
        /// At most one group is active. Example: IsCurrentRun false and Victory true turns on only
        /// the victory objects, while a current run shows the current-run objects whatever Victory
        /// holds.
        /// </summary>
        void UpdateVictoryPanels()
        {
            foreach (var obj in currentRunObjects)
            {
                obj.SetActive(IsCurrentRun);
            }
            
            foreach (var obj in victoryObjects)
            {
                obj.SetActive(GameResults.Victory && !IsCurrentRun);
            }
            
            foreach (var obj in defeatObjects)
            {
                obj.SetActive(!GameResults.Victory && !IsCurrentRun);
            }
        }

        void UpdateGameStats()
        {
            completedDateText.text = GameResults.EndDate.ToString();
            // Days are folded into hours. Example: 1 day, 3 hours and 20 minutes gives 27 and 20.
            completedRuntimeText.text = string.Format(
                GameController.GetUIString("titleScreenSaveSlotTotalTimeLabelFormat"), 
                (GameResults.TotalDuration.Days * 24) + GameResults.TotalDuration.Hours,  
                GameResults.TotalDuration.Minutes);
            difficultyText.text = GameResults.Difficulty.GetLocalizedName(Game);
            scoreText.text = GameResults.Score.ToString();
        }

        void UpdateUnitCells()
        {
            // Clearing first returns earlier cells to the pool, so the cell count matches this
            // squad.
            unitCellPool.Clear<UnitDetailsBar>();
            
            foreach (var unitInfo in GameResults.PlayerSquad)
            {
                var cell = unitCellPool.Obtain<UnitDetailsBar>();
                cell.SetUnit(unitInfo);
                cell.RefreshView();
            }
        }

        void UpdateResources()
        {
            // Each total is written through a pooled int string from Tools.
            dnaText.text = Tools.GetPooledStringFromInt(GameResults.TotalDNA);
            intelText.text = Tools.GetPooledStringFromInt(GameResults.TotalIntel);
            techText.text = Tools.GetPooledStringFromInt(GameResults.TotalTech);
            creditsText.text = Tools.GetPooledStringFromInt(GameResults.TotalCredits);
            enemiesKilledText.text = Tools.GetPooledStringFromInt(GameResults.TotalEnemiesKilled);
            adversariesKilledText.text = Tools.GetPooledStringFromInt(GameResults.TotalAdversariesKilled);
            behemothsKilledText.text = Tools.GetPooledStringFromInt(GameResults.TotalBehemothsKilled);
        }

        /// <summary>
        /// Each soulmate pair adds one announcement cell followed by one cell per unit it unlocked,
        /// all drawn from the same pool. Example: two pairs, the first with one unlock, give three
        /// cells in the order pair, unlock, pair.
        /// </summary>
        void UpdateCamaraderieMilestones()
        {
            camaraderieTextCellPool.Clear<BasicInfoCell>();
            
            foreach (GameResults.SoulmateInfo pair in GameResults.Soulmates)
            {
                var cell = camaraderieTextCellPool.Obtain<BasicInfoCell>();
                cell.SetView(string.Format(Game.GetUIString("missionCompleteCamaraderieSoulmatesAnnouncement"),
                    pair.unit1.GetFullName(Game), pair.unit2.GetFullName(Game)));

                foreach (GameResults.UnitInfo unlockedUnit in pair.unlockedUnits)
                {
                    var unlockCell = camaraderieTextCellPool.Obtain<BasicInfoCell>();
                    unlockCell.SetView(string.Format(
                        Game.GetUIString("missionCompleteCamaraderieUnlockedUnitAnnouncement"),
                        unlockedUnit.GetFullName(Game)));
                }
            }
        }

        void UpdateAdversary()
        {
            // The panel is shown only after a defeat with a failed adversary that has a non-empty
            // unit ID.
            var show = !GameResults.Victory && GameResults.FailedAdversary != null && 
                       !string.IsNullOrEmpty(GameResults.FailedAdversary.unitID);
            adversaryRoot.SetActive(show);
            if (show)
            {
                var unitName = GameResults.FailedAdversary.GetFullName(Game);
                var missionName = Game.GetMissionString(GameResults.FailedPlanet.name);
                var data = Game.GetUnitData(GameResults.FailedAdversary.unitID);
                // The unit data supplies the class ID, and the rank comes from the adversary's
                // hierarchy rank ID.
                var class_ = Game.GetUnitClassData(data.unitClass);
                var rank = Game.GetAdversaryRankData(GameResults.FailedAdversary.hierarchyRankID);
                
                var classText = class_.GetLocalizedName(Game);
                // The title falls back to the class name when the name is empty or only
                // whitespace, while the name line still gets the untrimmed name.
                var trimmedName = unitName.Trim();
                
                adversaryTitleText.text = string.Format(Game.GetUIString("missionCompleteDefeatedByAdversaryTitle"), 
                    string.IsNullOrEmpty(trimmedName) ? classText : unitName, missionName);
                adversaryNameText.text = unitName;
                adversaryClassText.text = classText;
                adversaryRankText.text = Game.GetAdversaryString(rank.name);
                
                adversaryUnitPortrait.SetPortrait(GameResults.FailedAdversary);
                // The adversary info is cast to UnitInfo for the stat bars, which then show
                // remaining and maximum values.
                adversaryStatBars.SetUnit((GameResults.UnitInfo)GameResults.FailedAdversary);
                adversaryStatBars.ShowText(UnitStatsList.TextMode.RemainingAndMax);
                adversaryStatBars.UpdateView();
            }
        }
    }
}
