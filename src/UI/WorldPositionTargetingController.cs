/*
 * Draws combat targeting feedback in the world: reticle cells per grid position, taken from a pool
 * and kept in visibleCells, and animated VectorLine curves between positions. Init registers one
 * Vectrosity end cap per LineStyle under the style's name, which DrawLines later selects by that
 * same name; Init runs lazily from Update and SetPositionContext, and OnDestroy removes the caps
 * only if Init ran. Cells and line ends resolve their world positions through the current
 * PositionContext. Each Set method first switches its reticle kind off on every visible cell and
 * then turns on the requested ones; the targeted family also clears all lines. Lines are pooled by
 * their active flag, and their texture offsets are looped by DOTween.
 */
using DG.Tweening;
using Peltetix.SRRW.Engine.Camaraderie;
using static Peltetix.SRRW.Engine.Combat;
using System;
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Peltetix.SRRW.UI
{
	public class WorldPositionTargetingController : GameMonoBehaviour
	{
		[SerializeField]
		private GameObject cellContainer;

        [SerializeField]
        private ObjectPool cellPool;

        [Header("Global Line Properties")]
        [SerializeField]
        private Transform lineContainer;

        [SerializeField]
        private int lineResolution = 50;

        [Space(height:8)]
        [SerializeField]
        private Vector3 bendOffsetFrontRow = new Vector3(8, 0, 0);

        [SerializeField]
        private Vector3 bendOffsetBackRow = new Vector3(12, 0, 0);

        [SerializeField]
        private Vector3 bendOffsetToSameRow = new Vector3(12, 0, 0);

        [SerializeField]
        private Vector3 afterBendOffset = new Vector3(0.5f, 0, 0);

        [Header("Line Definitions")]
        [SerializeField]
        private TargetingLineDefinition enemyTargetLineDefinition;

		[SerializeField]
		private TargetingLineDefinition enemyCriticalHitTargetLineDefinition;

        [SerializeField]
        private TargetingLineDefinition allyTargetLineDefinition;

        [SerializeField]
        private TargetingLineDefinition reflectLineDefinition;

        [SerializeField]
        private TargetingLineDefinition returnFireLineDefinition;

        [SerializeField]
        private TargetingLineDefinition guardingLineDefinition;

		[SerializeField]
		private TargetingLineDefinition contributingAgainstEnemyLineDefinition;

		[SerializeField]
		private TargetingLineDefinition contributingToAllyLineDefinition;

		[Header("Follow Ground Movement")]
		[SerializeField]
		private Transform unitsTransform;

        /// <summary>
        /// Keeps Init from running twice and tells OnDestroy whether the end caps were registered.
        /// </summary>
        private bool isInitialized;

        private Transform cachedTransform;

        /// <summary>
        /// One cell for each position requested since the last ClearAllReticles; the EnableAll
        /// methods act only on these cells.
        /// </summary>
        private Dictionary<Position, WorldPositionTargetingCell> visibleCells = new Dictionary<Position, WorldPositionTargetingCell>();

        /// <summary>
        /// Every line created so far; an inactive line is free for reuse by GetPooledLine, and none
        /// are destroyed here.
        /// </summary>
        private List<VectorLine> lines = new List<VectorLine>();

        /// <summary>
        /// The looping texture offset tween last started on each pooled line, kept so that a reused
        /// line's old tween is killed before a new one starts.
        /// </summary>
        private Dictionary<VectorLine, Tween> uvTweens = new Dictionary<VectorLine, Tween>();

        /// <summary>
        /// Scratch array reused for every bent line, holding the control points a, b, c, h and g in
        /// that order; the two-point array below serves straight lines.
        /// </summary>
        private Vector3[] splinePoints = new Vector3[5];

        private Vector3[] splinePointsStraightLine = new Vector3[2];

        /// <summary>
        /// Cap objects instantiated by DrawLines, destroyed as a group in ClearAllLines.
        /// </summary>
        private List<GameObject> endCapObjects = new List<GameObject>();

        public PositionContext PositionContext { get; private set; }

        /// <summary>
        /// Removes the eight end caps under the same style names Init registered them with, and
        /// only if Init has run.
        /// </summary>
        private void OnDestroy()
        {
            if (isInitialized)
            {
                VectorLine.RemoveEndCap(LineStyle.EnemyTarget.ToString());
                VectorLine.RemoveEndCap(LineStyle.AllyTarget.ToString());
                VectorLine.RemoveEndCap(LineStyle.Reflect.ToString());
                VectorLine.RemoveEndCap(LineStyle.ReturnFire.ToString());
                VectorLine.RemoveEndCap(LineStyle.Guarding.ToString());
                VectorLine.RemoveEndCap(LineStyle.ContributingAgainstEnemy.ToString());
                VectorLine.RemoveEndCap(LineStyle.ContributingToAlly.ToString());
                VectorLine.RemoveEndCap(LineStyle.CriticalHit.ToString());
            }
        }

        /// <summary>
        /// Clears pooled cells and lines, caches the transform, and registers one end cap per
        /// LineStyle keyed by the style's ToString name, built from that style's line texture and
        /// its two cap textures. DrawLines later sets vectorLine.endCap to the same name.
        /// </summary>
        public void Init()
        {
            if (isInitialized)
            {
                return;
            }

            // Runs before cachedTransform is set; it touches only the cell pool, the cell map and
            // the lines.
            ClearAllReticles();

            cachedTransform = GetComponent<Transform>();

            VectorLine.SetEndCap(LineStyle.EnemyTarget.ToString(), EndCap.Both,
                enemyTargetLineDefinition.texture, enemyTargetLineDefinition.startCapTexture, enemyTargetLineDefinition.endCapTexture);

            VectorLine.SetEndCap(LineStyle.AllyTarget.ToString(), EndCap.Both,
                allyTargetLineDefinition.texture, allyTargetLineDefinition.startCapTexture, allyTargetLineDefinition.endCapTexture);

            VectorLine.SetEndCap(LineStyle.Reflect.ToString(), EndCap.Both,
                reflectLineDefinition.texture, reflectLineDefinition.startCapTexture, reflectLineDefinition.endCapTexture);

            VectorLine.SetEndCap(LineStyle.ReturnFire.ToString(), EndCap.Both,
                returnFireLineDefinition.texture, returnFireLineDefinition.startCapTexture, returnFireLineDefinition.endCapTexture);

            VectorLine.SetEndCap(LineStyle.Guarding.ToString(), EndCap.Both,
                guardingLineDefinition.texture, guardingLineDefinition.startCapTexture, guardingLineDefinition.endCapTexture);

            VectorLine.SetEndCap(LineStyle.ContributingAgainstEnemy.ToString(), EndCap.Both,
                contributingAgainstEnemyLineDefinition.texture, contributingAgainstEnemyLineDefinition.startCapTexture, contributingAgainstEnemyLineDefinition.endCapTexture);

            VectorLine.SetEndCap(LineStyle.ContributingToAlly.ToString(), EndCap.Both,
                contributingToAllyLineDefinition.texture, contributingToAllyLineDefinition.startCapTexture, contributingToAllyLineDefinition.endCapTexture);

			VectorLine.SetEndCap(LineStyle.CriticalHit.ToString(), EndCap.Both,
				enemyCriticalHitTargetLineDefinition.texture, enemyCriticalHitTargetLineDefinition.startCapTexture, enemyCriticalHitTargetLineDefinition.endCapTexture);

			isInitialized = true;
        }

        /// <summary>
        /// Shows or hides the containers without touching cells or lines, so their state is kept
        /// while hidden.
        /// </summary>
        public void SetVisible(bool doShow)
        {
            cellContainer.SetActive(doShow);
            lineContainer.gameObject.SetActive(doShow);
        }

        public void SetPositionContext(PositionContext positionContext)
        {
            // Init runs first so the end caps exist before any line can be drawn in this context.
            Init();
            PositionContext = positionContext;
        }

        /// <summary>
        /// Switches every active reticle off, then marks each position in each group as active; a
        /// position that appears in several groups is simply set more than once.
        /// </summary>
        public void SetActiveUnitReticles(List<CombatUnitPower.TargetGroup> targetGroups)
        {
            EnableAllActiveUnitReticles(false);

            for (int i = 0, n = targetGroups.Count; i < n; i++)
            {
                CombatUnitPower.TargetGroup targetGroup = targetGroups[i];
                for (int j = 0, k = targetGroup.Count; j < k; j++)
                {
                    GetCell(targetGroup[j])
                        .ActiveReticleVisible
                        = true;
                }
            }
        }

        /// <summary>
        /// units and ready are read at the same index, so a unit whose ready flag is false still
        /// gets a cell, with its active reticle off.
        /// </summary>
        public void SetActiveUnitReticles(ScheduleUnitsEvent scheduleUnitsEvent)
        {
            EnableAllActiveUnitReticles(false);

            for (int i = 0, n = scheduleUnitsEvent.units.Count; i < n; i++)
            {
                GetCell(scheduleUnitsEvent.units[i].Position)
                    .ActiveReticleVisible = scheduleUnitsEvent.ready[i];
            }
        }

        public void SetHighlightedUnitReticle(Position position)
        {
            EnableAllHighlightedUnitReticles(false);

            GetCell(position)
                .HighlightedReticleVisible
                = true;
        }

        /// <summary>
        /// Clears all highlights, then highlights one or two units; a null second unit is skipped.
        /// </summary>
        public void SetHighlightedUnitReticle(CombatUnit unit, CombatUnit unit2 = null)
        {
            EnableAllHighlightedUnitReticles(false);

            GetCell(unit.Position)
                .HighlightedReticleVisible
                = true;

            if (unit2 != null)
            {
                GetCell(unit2.Position)
                    .HighlightedReticleVisible
                    = true;
            }
        }

        /// <summary>
        /// Hostility Any sets both isAlly and isEnemy, so both reticles show on each target; Ally
        /// or Enemy sets only its own. The user's line prefers AllyTarget while the combo partner's
        /// line prefers EnemyTarget, so with Any the user draws an ally line and the partner an
        /// enemy line to the same target.
        /// </summary>
        public void SetTargetedReticles(CombatPowerExecution powerExecution)
        {
            EnableAllTargetedReticles(false);

            CombatUnitPower.TargetGroup targetGroup = powerExecution.GetTargetGroup();

            bool isAlly = powerExecution.power.Power.Hostility == Engine.Power.PowerHostility.Ally ||
                powerExecution.power.Power.Hostility == Engine.Power.PowerHostility.Any;

            bool isEnemy = powerExecution.power.Power.Hostility == Engine.Power.PowerHostility.Enemy ||
                powerExecution.power.Power.Hostility == Engine.Power.PowerHostility.Any;

            for (int i = 0, n = targetGroup.Count; i < n; i++)
            {
                GetCell(targetGroup[i])
                    .TargetedByAllyReticleVisible
                    = isAlly;

                GetCell(targetGroup[i])
                    .TargetedByEnemyReticleVisible
                    = isEnemy;

                LineStyle style = isAlly
                    ? LineStyle.AllyTarget
                    : LineStyle.EnemyTarget;

                DrawLines(style, powerExecution.power.Unit.Position, targetGroup[i]);

                if (powerExecution.power.Power.IsComboPower)
                {
                    CombatUnit otherComboUnit = powerExecution.GetOtherUnitInCombo(powerExecution.power.Unit);

                    DrawLines(isEnemy ? LineStyle.EnemyTarget : LineStyle.AllyTarget, otherComboUnit.Position, targetGroup[i]);
                }
            }
        }

        /// <summary>
        /// Always uses ally reticles and AllyTarget lines from activeUnit to each unit. With
        /// showLinesOnly the old reticles and lines are still cleared, but only the lines are drawn
        /// and no target cells are created.
        /// </summary>
        public void SetTargetedReticles(Engine.Unit activeUnit, ITargetGroup targetGroup, bool showLinesOnly = false)
        {
            EnableAllTargetedReticles(false);

            foreach (Engine.Unit targetUnit in targetGroup.Units)
            {
                if (!showLinesOnly)
                {
                    GetCell(targetUnit.CombatPosition)
                        .TargetedByAllyReticleVisible
                        = true;
                }

                LineStyle style = LineStyle.AllyTarget;

                DrawLines(style, activeUnit.CombatPosition, targetUnit.CombatPosition);
            }
        }

        /// <summary>
        /// Unlike the group methods, this clears nothing else; it sets exactly one of the ally or
        /// enemy reticles on this cell.
        /// </summary>
        public void SetTargetedReticle(Position position, bool isAllyTarget = true)
        {
            WorldPositionTargetingCell cell = GetCell(position);
            if (cell != null)
            {
                cell.TargetedByAllyReticleVisible = isAllyTarget;
                cell.TargetedByEnemyReticleVisible = !isAllyTarget;
            }
        }

        /// <summary>
        /// Adds a reticle and a line without clearing earlier ones, so repeated calls build up
        /// several lines. Enemy targets use CriticalHit when isCriticalHit is set and EnemyTarget
        /// otherwise.
        /// </summary>
        public void SetTargetedRecticleAtPosition(Position sourceUnitPosition, Position targetedUnitPosition,
            bool isAlly, bool isCriticalHit = false)
        {
            GetCell(targetedUnitPosition)
                .TargetedByAllyReticleVisible
                = isAlly;

            GetCell(targetedUnitPosition)
                .TargetedByEnemyReticleVisible
                = !isAlly;

            LineStyle style = isAlly
				? LineStyle.AllyTarget
				: isCriticalHit ? LineStyle.CriticalHit : LineStyle.EnemyTarget;

            DrawLines(style, sourceUnitPosition, targetedUnitPosition);
        }

        /// <summary>
        /// Clears all potential-target reticles, then lights every position in every group.
        /// </summary>
        public void SetPotentialTargetReticles(List<CombatUnitPower.TargetGroup> targetGroup)
        {
            EnableAllPotentialTargetReticles(false);

            for (int i = 0, j = targetGroup.Count; i < j; i++)
            {
                for (int p = 0, q = targetGroup[i].Count; p < q; p++)
                {
                    Position position = targetGroup[i][p];
                    GetCell(position).PotentialTargetReticleVisible = true;
                }
            }
        }

        public void SetPotentialTargetReticles(CombatUnitPower power)
        {
            SetPotentialTargetReticles(power.GetValidTargets());
        }

        /// <summary>
        /// Uses the same hostility rule as SetTargetedReticles: Any lights both confirmed reticles
        /// on each target.
        /// </summary>
        public void SetTargetConfirmedReticles(CombatPowerExecution powerExecution)
        {
            EnableAllTargetConfirmedReticles(false);

            CombatUnitPower.TargetGroup targetGroup = powerExecution.GetTargetGroup();

            bool isAlly = powerExecution.power.Power.Hostility == Engine.Power.PowerHostility.Ally ||
                powerExecution.power.Power.Hostility == Engine.Power.PowerHostility.Any;

            bool isEnemy = powerExecution.power.Power.Hostility == Engine.Power.PowerHostility.Enemy ||
                powerExecution.power.Power.Hostility == Engine.Power.PowerHostility.Any;

            for (int i = 0, n = targetGroup.Count; i < n; i++)
            {
                GetCell(targetGroup[i])
                    .AllyTargetConfirmedReticleVisible
                    = isAlly;

                GetCell(targetGroup[i])
                    .EnemyTargetConfirmedReticleVisible
                    = isEnemy;
            }
        }

        /// <summary>
        /// With no power to read hostility from, every target is shown as ally-confirmed.
        /// </summary>
        public void SetTargetConfirmedReticles(CombatUnitPower.TargetGroup targetGroup)
        {
            EnableAllTargetConfirmedReticles(false);

            for (int i = 0, n = targetGroup.Count; i < n; i++)
            {
                GetCell(targetGroup[i])
                    .AllyTargetConfirmedReticleVisible
                    = true;
            }
        }

        public void SetDyingUnitReticles(List<CombatUnit> units)
        {
        }

        public void EnableAllActiveUnitReticles(bool doEnable)
        {
            foreach (WorldPositionTargetingCell cell in visibleCells.Values)
            {
                cell.ActiveReticleVisible = doEnable;
            }
        }

        public void EnableAllHighlightedUnitReticles(bool doEnable)
        {
            foreach (WorldPositionTargetingCell cell in visibleCells.Values)
            {
                cell.HighlightedReticleVisible = doEnable;
            }
        }

        /// <summary>
        /// Besides both targeted reticle kinds, this also deactivates all lines and destroys their
        /// cap objects, so each group targeting call starts with no lines.
        /// </summary>
        public void EnableAllTargetedReticles(bool doEnable)
        {
            EnableAllTargetedByEnemyReticles(doEnable);
            EnableAllTargetedByAllyReticles(doEnable);
            ClearAllLines();
        }

        public void EnableAllTargetedByEnemyReticles(bool doEnable)
        {
            foreach (WorldPositionTargetingCell cell in visibleCells.Values)
            {
                cell.TargetedByEnemyReticleVisible = doEnable;
            }
        }

        public void EnableAllTargetedByAllyReticles(bool doEnable)
        {
            foreach (WorldPositionTargetingCell cell in visibleCells.Values)
            {
                cell.TargetedByAllyReticleVisible = doEnable;
            }
        }

        public void EnableAllPotentialTargetReticles(bool doEnable)
        {
            foreach (WorldPositionTargetingCell cell in visibleCells.Values)
            {
                cell.PotentialTargetReticleVisible = doEnable;
            }
        }

        public void EnableAllTargetConfirmedReticles(bool doEnable)
        {
            foreach (WorldPositionTargetingCell cell in visibleCells.Values)
            {
                cell.AllyTargetConfirmedReticleVisible = doEnable;
                cell.EnemyTargetConfirmedReticleVisible = doEnable;
            }
        }

        /// <summary>
        /// Clears the pool's cells and forgets every cached cell, so the next GetCell for any
        /// position obtains a fresh cell and places it anew; lines are deactivated but kept for
        /// reuse.
        /// </summary>
        public void ClearAllReticles()
        {
            cellPool.Clear<WorldPositionTargetingCell>();
            visibleCells.Clear();
            ClearAllLines();
        }

        public void SetLineDrawingCamera(Camera camera)
        {
            VectorLine.SetCamera3D(camera);
        }

        /// <summary>
        /// Draws one animated line from the source to each destination, skipping destinations equal
        /// to the source, and adds these lines to any already drawn. It returns early when the
        /// debug flag disables combat lines or no destinations are given.
        /// </summary>
        public void DrawLines(LineStyle lineStyle, Position from, params Position[] to)
        {
            if (GameController.DEBUG_UI_COMBAT_LINES_DISABLED)
            {
                return;
            }

            if (to.Length == 0)
            {
                return;
            }

            TargetingLineDefinition lineDefinition = GetLineDefinition(lineStyle);

            for (int i = 0, n = to.Length; i < n; i++)
            {
                Position position = to[i];
                if (from != position)
                {
                    // a and g are the two ends; b, c and h start equal to them, so with skipBends
                    // the five-point spline has repeated points and stays straight.
                    Vector3 a = GetLineEndPosition(from) + lineDefinition.groundOffsetSource;
                    Vector3 b = a;
                    Vector3 c = a;
                    Vector3 g = GetLineEndPosition(position) + lineDefinition.groundOffsetDestination;
                    Vector3 h = g;

                    // Ends on one side that sit front-to-back of each other get no bends. Other
                    // pairs on one side loop out with bendOffsetToSameRow, and pairs on opposite
                    // sides bend at both ends by the row offsets.
                    bool areSameSide =
                        (WorldContextController.IsPlayerPosition(position) && WorldContextController.IsPlayerPosition(from))
                        || (WorldContextController.IsEnemyPosition(position) && WorldContextController.IsEnemyPosition(from));

                    bool skipBends = areSameSide && WorldContextController.ArePositionsFrontAndBackToEachOther(from, position);

                    // Example with the default offsets: a player front-row source crossing to the
                    // enemy side gets b = a + (8,0,0) and c = a + (8.5,0,0).
                    if (!skipBends)
                    {
                        //source
                        if (WorldContextController.IsPlayerPosition(from))
                        {
                            if (areSameSide)
                            {
                                c = a + bendOffsetToSameRow;
                            }
                            else
                            {
                                b = a + (WorldContextController.IsPositionFrontRow(from) ? bendOffsetFrontRow : bendOffsetBackRow);
                                c = b + afterBendOffset;
                            }
                        }
                        else
                        {
                            if (areSameSide)
                            {
                                c = a - bendOffsetToSameRow;
                            }
                            else
                            {
                                // Unlike a player source, an enemy source also takes the front-row
                                // offset when both ends share a row.
                                b = a - (WorldContextController.IsPositionFrontRow(from) || WorldContextController.ArePositionsSameRow(from, position) ? bendOffsetFrontRow : bendOffsetBackRow);
                                c = b - afterBendOffset;
                            }
                        }

                        //destination
                        if (WorldContextController.IsPlayerPosition(position))
                        {
                            if (areSameSide)
                            {
                                h = g + bendOffsetToSameRow;
                            }
                            else
                            {
                                h = g + (WorldContextController.IsPositionFrontRow(position) || WorldContextController.ArePositionsSameRow(from, position) ? bendOffsetFrontRow : bendOffsetBackRow);
                            }
                        }
                        else
                        {
                            if (areSameSide)
                            {
                                h = g - bendOffsetToSameRow;
                            }
                            else
                            {
                                h = g - (WorldContextController.IsPositionFrontRow(position) || WorldContextController.ArePositionsSameRow(from, position) ? bendOffsetFrontRow : bendOffsetBackRow);
                            }
                        }

                        //tweak same side to neater
                        if (areSameSide)
                        {
                            // Both loop points are moved to one x, the larger for player
                            // destinations and the smaller for enemy ones, so the stretch from c
                            // to h keeps one x. Example: player side with c.x = 14 and h.x = 12
                            // sets h.x to 14.
                            if (WorldContextController.IsPlayerPosition(position))
                            {
                                if (c.x < h.x)
                                {
                                    c.x = h.x;
                                }
                                else
                                {
                                    h.x = c.x;
                                }
                            }
                            else
                            {
                                if (c.x > h.x)
                                {
                                    c.x = h.x;
                                }
                                else
                                {
                                    h.x = c.x;
                                }
                            }
                        }
                    }

                    // Reuses the first inactive line or creates one; setting it active marks it as
                    // taken until ClearAllLines.
                    VectorLine vectorLine = GetPooledLine();
                    vectorLine.name = from.ToString() + " to " + position.ToString();
                    vectorLine.active = true;

                    // Straight front-to-back lines get no joins, while bent lines fill their
                    // joins.
                    vectorLine.joins = skipBends ? Joins.None : Joins.Fill;
                    // Width is given for a 1920-pixel-wide screen and scaled to the current width:
                    // a width of 15 at 1280 pixels gives 10.
                    vectorLine.lineWidth = lineDefinition.width * Screen.width / 1920f;

                    // Straight lines use only the two ends a and g and ignore any bend points.
                    if (lineDefinition.drawStraightLine)
                    {
                        splinePointsStraightLine[0] = a;
                        splinePointsStraightLine[1] = g;

                        vectorLine.MakeSpline(splinePointsStraightLine);
                    }
                    else
                    {
                        splinePoints[0] = a;
                        splinePoints[1] = b;
                        splinePoints[2] = c;
                        splinePoints[3] = h;
                        splinePoints[4] = g;

                        vectorLine.MakeSpline(splinePoints);
                    }

                    vectorLine.textureScale = lineDefinition.lineTextureScale;
                    vectorLine.material = lineDefinition.material;
                    // Selects the end cap registered in Init under this style's name.
                    vectorLine.endCap = lineStyle.ToString();
                    vectorLine.Draw3DAuto();

                    // The line's object is reparented into lineContainer, keeping its world
                    // position, so SetVisible hides it with the rest.
                    GameObject rectTransform = vectorLine.rectTransform.gameObject;
                    if (rectTransform != null)
                    {
                        rectTransform.transform.SetParent(lineContainer, true);
                    }

                    MeshRenderer meshRenderer = rectTransform.GetComponent<MeshRenderer>();
                    if (meshRenderer != null)
                    {
                        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        meshRenderer.receiveShadows = false;
                    }

                    // A reused line may still carry the tween from its last use; it is killed
                    // without completing before a new one is stored.
                    if (uvTweens.ContainsKey(vectorLine))
                    {
                        //Kill any tweens that may be on this line already
                        uvTweens[vectorLine].Kill(false);
                    }

                    // The offset restarts at 0 and moves linearly to lineOffsetTarget over
                    // lineOffsetAnimationTime seconds, looping forever; with the defaults it moves
                    // to -1 over one second, then jumps back to 0.
                    vectorLine.textureOffset = 0f;
                    Tween uvTween = DOTween.To(()=> vectorLine.textureOffset, x=> vectorLine.textureOffset = x, lineDefinition.lineOffsetTarget,
                        lineDefinition.lineOffsetAnimationTime).SetLoops(-1, LoopType.Restart).SetEase(Ease.Linear);
                    uvTweens[vectorLine] = uvTween;

                    // Cap objects are fresh instances placed at the ends a and g; ClearAllLines
                    // destroys them instead of pooling them.
                    if (lineDefinition.startCapObject != null)
                    {
                        GameObject startCapObject = Instantiate(lineDefinition.startCapObject, lineContainer);
                        startCapObject.transform.position = a;
                        endCapObjects.Add(startCapObject);
                    }

                    if (lineDefinition.endCapObject != null)
                    {
                        GameObject endCapObject = Instantiate(lineDefinition.endCapObject, lineContainer);
                        endCapObject.transform.position = g;
                        endCapObjects.Add(endCapObject);
                    }
                }
            }
        }

        /// <summary>
        /// Lines are only marked inactive so that GetPooledLine can reuse them; their tweens are
        /// left running until the line is drawn again.
        /// </summary>
        private void ClearAllLines()
        {
            foreach (VectorLine line in lines)
            {
                line.active = false;
            }

            foreach (GameObject lineEndCap in endCapObjects)
            {
                // Unity's null check skips caps whose objects were already destroyed.
                if (lineEndCap != null)
                {
                    Destroy(lineEndCap);
                }
            }
            endCapObjects.Clear();
        }

        /// <summary>
        /// Creates and caches one cell per position. The cell is placed only when it is created: at
        /// the unit actor's UI anchor when a unit stands there, otherwise at the position's world
        /// point from PositionContext. A cached cell is not moved again until ClearAllReticles
        /// drops it.
        /// </summary>
        private WorldPositionTargetingCell GetCell(Position position)
        {
            if (visibleCells.ContainsKey(position))
            {
                return visibleCells[position];
            }

            WorldPositionTargetingCell cell = cellPool.Obtain<WorldPositionTargetingCell>();
            Graphics.UnitActor ua = WorldContextController.GetUnitActor(position, PositionContext);

            if (ua != null)
            {
                cell.SetWorldPosition(ua.UI.UnitAnchorPosition);
            }
            else
            {
                cell.SetWorldPosition(WorldContextController.GetWorldPosition(PositionContext, position));
            }

            visibleCells[position] = cell;
            return cell;
        }

        /// <summary>
        /// Linear search for the first inactive line, so the pool grows to the largest number of
        /// lines drawn between clears. A new line's point list has capacity max(lineResolution, 6),
        /// which is 50 by default and 6 if the field is set to 3. New lines go on the
        /// LevelUIInFrontOfUnits layer, and their width of 15 is replaced in DrawLines.
        /// </summary>
        private VectorLine GetPooledLine()
        {
            foreach (VectorLine line in lines)
            {
                if (line.active == false)
                {
                    return line;
                }
            }

            List<Vector3> points = new List<Vector3>(lineResolution >= 6 ? lineResolution : 6);
            VectorLine newLine = new VectorLine(string.Empty, points, 15.0f, LineType.Continuous, Joins.Fill);
            newLine.layer = LayerMask.NameToLayer("LevelUIInFrontOfUnits");
            lines.Add(newLine);
            return newLine;
        }

        /// <summary>
        /// Starts from the position's world point and, when a unit actor stands there, replaces
        /// only x with the actor's UI anchor x; y and z still come from the position's world point.
        /// </summary>
        private Vector3 GetLineEndPosition(Position position)
        {
            Vector3 targetPosition = WorldContextController.GetWorldPosition(PositionContext, position);

            Graphics.UnitActor ua = WorldContextController.GetUnitActor(position, PositionContext);
            if (ua != null)
            {
                targetPosition = new Vector3(ua.UI.UnitAnchorPosition.x, targetPosition.y, targetPosition.z);
            }

            return targetPosition;
        }

        private TargetingLineDefinition GetLineDefinition(LineStyle style)
        {
            switch (style)
            {
                case LineStyle.AllyTarget:
                    return allyTargetLineDefinition;
                case LineStyle.EnemyTarget:
                    return enemyTargetLineDefinition;
                case LineStyle.Guarding:
                    return guardingLineDefinition;
                case LineStyle.Reflect:
                    return reflectLineDefinition;
                case LineStyle.ReturnFire:
                    return returnFireLineDefinition;
                case LineStyle.ContributingAgainstEnemy:
                    return contributingAgainstEnemyLineDefinition;
                case LineStyle.ContributingToAlly:
                    return contributingToAllyLineDefinition;
                // CriticalHit lands here, so its shape, width and animation come from
                // enemyTargetLineDefinition; only its end cap textures come from the critical hit
                // definition, registered in Init.
                default:
                    return enemyTargetLineDefinition;
            }
        }

        /// <summary>
        /// Init returns at once after the first call; calling it here ensures cachedTransform is
        /// set before it is used. Copying the units' position each frame makes this object, and
        /// anything parented under it, follow their ground movement.
        /// </summary>
        private void Update()
		{
			Init();

            if (unitsTransform != null)
            {
				cachedTransform.position = unitsTransform.position;
			}

		}

		/// <summary>
		/// Each member's name is also its end cap key through ToString, so renaming a member
		/// changes the key that Init registers and DrawLines selects.
		/// </summary>
		public enum LineStyle
        {
            EnemyTarget = 0,
            AllyTarget = 1,
            Reflect = 2,
            ReturnFire = 3,
            Guarding = 4,
            ContributingAgainstEnemy = 5,
            ContributingToAlly = 6,
			CriticalHit = 7,
		}
    }

    /// <summary>
    /// Settings for one line style, edited in the inspector. The line texture and the two cap
    /// textures build the end cap in Init, and the remaining fields are read for each line in
    /// DrawLines.
    /// </summary>
    [Serializable]
    public class TargetingLineDefinition
    {
        /// <summary>
        /// When set, the line runs straight from source to destination and all bend offsets are
        /// ignored.
        /// </summary>
        public bool drawStraightLine;

        public Material material;

        public Texture2D texture;

        public Texture2D startCapTexture;

        public Texture2D endCapTexture;

        /// <summary>
        /// Optional prefabs placed at the source and destination ends in addition to the textured
        /// caps.
        /// </summary>
        public GameObject startCapObject;

        public GameObject endCapObject;

        /// <summary>
        /// Line width for a 1920-pixel-wide screen, scaled in proportion to the actual screen
        /// width.
        /// </summary>
        public int width = 15;

        /// <summary>
        /// Added to the source end point before any bends are computed; the destination offset
        /// below does the same at the other end.
        /// </summary>
        public Vector3 groundOffsetSource = new Vector3(0, 0, 0);

        public Vector3 groundOffsetDestination = new Vector3(0, 0, 0);

        public float lineTextureScale = 1f;

        /// <summary>
        /// Texture offset that the looping tween moves toward from 0 during each cycle of
        /// lineOffsetAnimationTime seconds.
        /// </summary>
        public float lineOffsetTarget = -1f;

        public float lineOffsetAnimationTime = 1f;
    }
}
