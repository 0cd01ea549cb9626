/*
 * Lays out planet sets as groups of cells and draws lines between them, reusing pooled cells,
 * group roots and lines, each of which counts as free while hidden. UpdateView hides everything,
 * then places each set's non-hidden planets under a group root at configured positions, gives each
 * cell a state and enabled flag, and records it in cellsByPlanet. When the list is visible it
 * starts two coroutines: one waits until every cell's planet asset has loaded, the other draws
 * lines from the previous set's chosen planet to the current set and back along earlier chosen
 * planets, showing them once loading is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class PlanetSelectionPlanetList : AnimatingPanel
    {
        [Header("Planet Selection List")]
        [SerializeField] private PlanetSelectionPlanetListCell cellTemplate;
        [SerializeField] private AnimatingPanel planetSetRootTemplate;
        /// <summary>
        /// One entry per displayed set; sets past the end reuse the last entry, and within an entry
        /// extra planets stack on its last position.
        /// </summary>
        [SerializeField] private List<PlanetSetPositions> planetSetPositions;

        [Serializable]
        public class PlanetSetPositions
        {
            public List<RectTransform> positions;
        }

        [Header("Lines")]
        [SerializeField] private AnimatingPanel linesRoot;
        [SerializeField] private PlanetSelectionPlanetLine lineTemplate;
        [SerializeField] private Color normalLineColour = Color.white;
        [SerializeField] private Color travelledLineColour = Color.white;
        [SerializeField] private Color highlightedLineColour = Color.white;
        [SerializeField] private NavigableButtonGroup buttonGroup;

        [Header("Canvas Details")]
        [SerializeField] private Canvas canvas;
        [SerializeField] private CanvasScaler canvasScaler;

        // The loaded result of all planet sets
        public List<PlanetSet> PlanetSets { get; private set; }
        public NavigableButtonGroup ButtonGroup
        {
            get { return buttonGroup; }
        }

        /// <summary>
        /// Cleared by SetPlanetSets and set only by the loading coroutine; DoUpdateLines waits on
        /// it before showing lines.
        /// </summary>
        public bool AreAllPlanetsLoaded { get; private set; } = false;

        private List<AnimatingPanel> planetSetRootCells = new List<AnimatingPanel>();
        private List<PlanetSelectionPlanetListCell> cells = new List<PlanetSelectionPlanetListCell>();
        /// <summary>
        /// Maps each placed planet to its cell; hidden planets get no entry, which is how the line
        /// code skips them.
        /// </summary>
        private Dictionary<Planet, PlanetSelectionPlanetListCell> cellsByPlanet =
            new Dictionary<Planet, PlanetSelectionPlanetListCell>();
        private List<PlanetSelectionPlanetLine> lines = new List<PlanetSelectionPlanetLine>();
        /// <summary>
        /// Lines keyed first by the from planet and then by the to planet, so SetLineHighlight can
        /// recolour a line that DrawLine made.
        /// </summary>
        private Dictionary<Planet, Dictionary<Planet, PlanetSelectionPlanetLine>> activeLinesFromPlanetToPlanet =
            new Dictionary<Planet, Dictionary<Planet, PlanetSelectionPlanetLine>>();

        public event Action<PlanetSelectionPlanetListCell, bool> OnCellHighlighted = delegate { };
        public event Action<PlanetSelectionPlanetListCell, bool> OnCellSelected = delegate { };

        protected override void Init()
        {
            planetSetRootTemplate.SetVisible(false, 0.0f);
            cellTemplate.SetVisible(false);
            lineTemplate.SetVisible(false, 0.0f);

            base.Init();
        }

        public void SetPlanetSets(List<PlanetSet> planetSets)
        {
            if (isInitialized == false)
            {
                Init();
            }

            // The list is kept by reference, so later changes by the caller are seen on the next
            // UpdateView; clearing the flag makes the next view wait for fresh loads.
            PlanetSets = planetSets;
            AreAllPlanetsLoaded = false;
        }

        public void UpdateView()
        {
            if(isInitialized == false)
            {
                Init();
            }

            if (PlanetSets == null)
            {
                return;
            }

            // Hiding everything returns all pooled objects to the free state and clears the planet
            // and line maps, so each call rebuilds the view.
            EnableAllCells(false);
            EnableAllLines(false);
            EnableAllPlanetSetCells(false);

            // Becomes true after the current set is handled, so sets before it count as past and
            // sets after it as future.
            bool hasSetSelectedPlanet = false;
            AnimatingPanel rootCell = null;
            // Counts sets that had at least one visible planet.
            int i = 0;

            for (int j = 0, m = PlanetSets.Count; j < m; j++)
            {
                PlanetSet set = PlanetSets[j];
                bool isCurrentPlanetSet = set == Game.CurrentPlanetSet;

                PlanetSetPositions positions =
                    j < planetSetPositions.Count ? planetSetPositions[i] : planetSetPositions[planetSetPositions.Count - 1];

                int k = 0;
                bool isRelevantSet = false;

                foreach (Planet planet in set.Planets)
                {
                    if (planet.PlanetData.hidden == true)
                    {
                        continue;
                    }

                    isRelevantSet = true;

                    PlanetSelectionPlanetListCell cell = GetPooledCell();
                    cell.SetPlanet(planet);

                    // Sets with no visible planets never fetch a root; the first visible planet
                    // fetches one, and it is reset to null after the set.
                    if (rootCell == null)
                    {
                        rootCell = GetPooledPlanetSetCell();
                        rootCell.SetVisible(true);
                    }

                    cell.Transform.SetParent(rootCell.Transform, false);

                    if (k < positions.positions.Count)
                    {
                        cell.Transform.localPosition = positions.positions[k].localPosition;
                        ++k;
                    }
                    else
                    {
                        cell.Transform.localPosition = positions.positions[positions.positions.Count - 1].localPosition;
                    }

                    // State order counts here
                    cell.SetState(
                        isCurrentPlanetSet && planet.IsUnlocked() ?
                        PlanetSelectionPlanetListCell.State.Available :
                        !planet.IsUnlocked() ? PlanetSelectionPlanetListCell.State.Locked :
                        !isCurrentPlanetSet && !hasSetSelectedPlanet && planet == set.SelectedPlanet ?
                        PlanetSelectionPlanetListCell.State.Liberated :
                        !isCurrentPlanetSet && !hasSetSelectedPlanet && planet != set.SelectedPlanet ?
                        PlanetSelectionPlanetListCell.State.Lost :
                        PlanetSelectionPlanetListCell.State.Locked
                        );

                    // The state set above is Available for an unlocked planet in the current set
                    // and Locked for any locked planet; unlocked planets in earlier sets become
                    // Liberated if they are the set's selected planet and Lost otherwise, and
                    // unlocked planets in later sets become Locked. UpdateView then applies that
                    // state's colours and label.
                    cell.UpdateView();
                    cell.SetVisible(true);
                    // Only unlocked planets of the current set are enabled;
                    // NavigateToFirstEnabledPlanet and the panel's select button both depend on
                    // this flag.
                    cell.SetEnabled(isCurrentPlanetSet && planet.IsUnlocked());

                    // Assignment through the indexer, so a planet that appears twice keeps its
                    // last cell.
                    cellsByPlanet[planet] = cell;
                }

                if(isRelevantSet == true)
                {
                    ++i;
                }

                if (isCurrentPlanetSet && hasSetSelectedPlanet == false)
                {
                    hasSetSelectedPlanet = true;
                }

                rootCell = null;
            }

            // While hidden, neither coroutine starts, so AreAllPlanetsLoaded stays false and no
            // lines are drawn.
            if (IsVisible == true)
            {
                StartCoroutine(DoWaitForAllPlanetsLoaded());
                StartCoroutine(DoUpdateLines());
            }

            buttonGroup.RefreshButtonList();
        }

        public void SetLineHighlight(Planet from, Planet to, bool isHighlighted)
        {
            if(isInitialized == false)
            {
                Init();
            }

            // Nothing happens for a null end or for a pair with no drawn line; keys follow
            // DrawLine, so for the current set's lines, from is the previous set's selected
            // planet.
            if (from == null || to == null)
            {
                return;
            }

            if(activeLinesFromPlanetToPlanet.ContainsKey(from) == true &&
                activeLinesFromPlanetToPlanet[from].ContainsKey(to) == true)
            {
                activeLinesFromPlanetToPlanet[from][to].
                    SetColour(isHighlighted == true ? highlightedLineColour : normalLineColour);
            }
        }

        public void NavigateToFirstEnabledPlanet()
        {
            // Highlights the first enabled, visible cell that the dictionary enumerates; if there
            // is none, nothing is highlighted.
            foreach(PlanetSelectionPlanetListCell cell in cellsByPlanet.Values)
            {
                if(cell.IsEnabled == false || cell.IsVisible == false)
                {
                    continue;
                }

                cell.Highlight(true);
                break;
            }
        }

        /// <summary>
        /// Returns at once if already loaded; otherwise it polls every frame and always waits at
        /// least one frame, even when cellsByPlanet is empty.
        /// </summary>
        private IEnumerator DoWaitForAllPlanetsLoaded()
        {
            if(AreAllPlanetsLoaded == true)
            {
                yield break;
            }

            bool arePlanetsStillLoading = false;

            do
            {
                arePlanetsStillLoading = false;

                foreach (PlanetSelectionPlanetListCell cell in cellsByPlanet.Values)
                {
                    if (cell.IsPlanetAssetLoaded == false)
                    {
                        arePlanetsStillLoading = true;
                        break;
                    }
                }

                yield return null;
            }
            while (arePlanetsStillLoading == true);

            AreAllPlanetsLoaded = true;
        }

        private IEnumerator DoUpdateLines()
        {
            // Lines stay hidden until drawing and asset loading are done, and the one-frame yield
            // comes before any cell position is read.
            linesRoot.SetVisible(false, 0.0f);

            yield return null;

            PlanetSet currentPlanetSet = Game.CurrentPlanetSet;
            PlanetSet previousPlanetSet = currentPlanetSet.PreviousPlanetSet;

            // Without a previous set, or when its selected planet has no visible cell, no lines
            // are drawn and linesRoot stays hidden.
            if(previousPlanetSet == null)
            {
                yield break;
            }

            if(cellsByPlanet.ContainsKey(previousPlanetSet.SelectedPlanet) == false)
            {
                yield break;
            }

            PlanetSelectionPlanetListCell prevCell = cellsByPlanet[previousPlanetSet.SelectedPlanet];

            foreach (Planet planet in currentPlanetSet.Planets)
            {
                if (cellsByPlanet.ContainsKey(planet) == false)
                {
                    continue;
                }

                // Draws one normal-coloured line from the previous set's selected planet to each
                // visible planet of the current set.
                DrawLine(cellsByPlanet[planet], prevCell).SetColour(normalLineColour);
            }

            PlanetSet currentSet = previousPlanetSet;
            // The backward walk goes on only while the earlier set's selected planet has a cell:
            // for sets A, B, C with C current, C's lines fan from B, then one travelled-colour
            // line joins A's and B's selected planets, and the walk stops at A, which has no
            // previous set.
            PlanetSet previousSet = currentSet.PreviousPlanetSet != null &&
                cellsByPlanet.ContainsKey(currentSet.PreviousPlanetSet.SelectedPlanet) ? currentSet.PreviousPlanetSet : null;

            while(previousSet != null)
            {
                DrawLine(cellsByPlanet[currentSet.SelectedPlanet], cellsByPlanet[previousSet.SelectedPlanet]).
                    SetColour(travelledLineColour);

                currentSet = previousSet;
                previousSet = currentSet.PreviousPlanetSet != null &&
                cellsByPlanet.ContainsKey(currentSet.PreviousPlanetSet.SelectedPlanet) ? currentSet.PreviousPlanetSet : null;
            }

            // We need to wait here to make sure that the positions are correct
            while (AreAllPlanetsLoaded == false)
            {
                yield return null;
            }

            linesRoot.SetVisible(true);
        }

        private PlanetSelectionPlanetLine DrawLine(PlanetSelectionPlanetListCell toCell, PlanetSelectionPlanetListCell fromCell)
        {
            // These are world positions; direction and length are measured in screen pixels so the
            // rotation and size match what is seen.
            Vector3 to = toCell.Transform.position;
            Vector3 from = fromCell.Transform.position;

            PlanetSelectionPlanetLine line = GetPooledLine();
            line.SetVisible(true, 0.0f);
            // The line is placed at the from cell, then rotated and stretched toward the to cell.
            line.SetPosition(from, 0.0f, false);

            // Everything needs to be scaled! We can't just assume - 1 is the correct value
            Vector3 worldToScreen = canvas.worldCamera.WorldToScreenPoint(to);
            Vector3 dir = worldToScreen - canvas.worldCamera.WorldToScreenPoint(from);

            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

            line.Transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);

            // Converts screen pixels to canvas reference units: a reference height of 1080 on a
            // 2160-pixel screen gives 0.5, so a 400-pixel gap becomes a length of 200.
            float scale = canvasScaler.referenceResolution.y / Screen.height;

            line.SetLength(dir.magnitude * scale);

            // Creates the inner map for a from planet on first use; a later line for the same pair
            // overwrites the earlier entry.
            if(activeLinesFromPlanetToPlanet.ContainsKey(fromCell.Planet) == false ||
                activeLinesFromPlanetToPlanet[fromCell.Planet] == null)
            {
                activeLinesFromPlanetToPlanet[fromCell.Planet] = new Dictionary<Planet, PlanetSelectionPlanetLine>();
            }

            activeLinesFromPlanetToPlanet[fromCell.Planet][toCell.Planet] = line;

            return line;
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach (PlanetSelectionPlanetListCell cell in cells)
            {
                cell.SetVisible(doEnable);
            }

            // Clearing the map here and in EnableAllPlanetSetCells drops all planet lookups before
            // a rebuild.
            if(doEnable == false)
            {
                cellsByPlanet.Clear();
            }
        }

        private PlanetSelectionPlanetListCell GetPooledCell()
        {
            // A hidden cell counts as free; new cells start hidden and subscribe to events only
            // when created, so reused cells never subscribe twice.
            foreach (PlanetSelectionPlanetListCell cell in cells)
            {
                if (cell.IsVisible == false)
                {
                    return cell;
                }
            }

            PlanetSelectionPlanetListCell newCell = Instantiate(cellTemplate, cellTemplate.Transform.parent);
            newCell.SetVisible(false);
            cells.Add(newCell);

            newCell.OnHighlighted += Cell_OnHighlighted;
            newCell.OnSelected += Cell_OnSelected;

            return newCell;
        }

        private void EnableAllPlanetSetCells(bool doEnable)
        {
            foreach(AnimatingPanel cell in planetSetRootCells)
            {
                cell.SetVisible(doEnable);
            }

            if (doEnable == false)
            {
                cellsByPlanet.Clear();
            }
        }

        private AnimatingPanel GetPooledPlanetSetCell()
        {
            foreach (AnimatingPanel cell in planetSetRootCells)
            {
                if(cell.IsVisible == false)
                {
                    return cell;
                }
            }

            AnimatingPanel newCell = Instantiate(planetSetRootTemplate, planetSetRootTemplate.Transform.parent);
            // A new root is made visible at once, unlike new cells and lines.
            newCell.SetVisible(true);
            planetSetRootCells.Add(newCell);

            return newCell;
        }

        private void EnableAllLines(bool doEnable)
        {
            foreach(PlanetSelectionPlanetLine line in lines)
            {
                line.SetVisible(doEnable, 0.0f);
            }

            if(doEnable == false)
            {
                // Inner maps are emptied as well as removed.
                foreach(Dictionary<Planet, PlanetSelectionPlanetLine> dict in activeLinesFromPlanetToPlanet.Values)
                {
                    dict.Clear();
                }

                activeLinesFromPlanetToPlanet.Clear();
            }
        }

        private PlanetSelectionPlanetLine GetPooledLine()
        {
            foreach(PlanetSelectionPlanetLine line in lines)
            {
                if(line.IsVisible == false)
                {
                    return line;
                }
            }

            PlanetSelectionPlanetLine newLine = Instantiate(lineTemplate, lineTemplate.Transform.parent);
            newLine.SetVisible(false);
            lines.Add(newLine);

            return newLine;
        }

        private void Cell_OnSelected(NavigableButton button, bool isSelected)
        {
            // Button events arrive typed as NavigableButton; only planet cells are passed on.
            if(button is PlanetSelectionPlanetListCell)
            {
                OnCellSelected(button as PlanetSelectionPlanetListCell, isSelected);
            }
        }

        private void Cell_OnHighlighted(NavigableButton button, bool isHighlighted)
        {
            if (button is PlanetSelectionPlanetListCell)
            {
                OnCellHighlighted(button as PlanetSelectionPlanetListCell, isHighlighted);
            }
        }
    }
}
