/*
 * Lists combat effects as pooled cells and accepts either engine effects or combat unit effects.
 * Showing a collection first clears the pool and both tracking lists, then adds each effect.
 * Hidden effects get no cell and are not tracked, so IsShowingEffects counts only visible ones.
 * Every public method runs initialization on first use.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class CombatEffectPanel : AnimatingPanel
    {
        [Header("Effect Panel")]
        [SerializeField] private RectTransform root = null;
        [SerializeField] private ObjectPool cellPool = null;

        public List<Effect> ShowingEffects {get; private set; } = new List<Engine.Effect>();
        public List<CombatUnitEffect> ShowingCombatUnitEffects { get; private set; } = new List<Engine.Combat.CombatUnitEffect>();
        public bool IsMinimized { get; private set; } = false;
        public bool IsShowingEffects => (ShowingEffects.Count > 0) || (ShowingCombatUnitEffects.Count > 0);

        protected override void Init()
        {
            // Any cells already obtained from the pool are cleared before base initialization
            // runs.
            cellPool.Clear<CombatEffectPanelCell>();

            base.Init();
        }

        public void ShowEffects(GameElementCollection<Effect> effects)
        {
            if (!isInitialized) { Init(); }
            
            Clear();
            
            for (int i = 0, n = effects.Count; i < n; ++i)
            {
                AddEffect(effects[i]);
            }
        }

        public void ShowEffects(GameElementCollection<CombatUnitEffect>.ReadOnlyCollection effects)
        {
            if (!isInitialized) { Init(); }

            Clear();

            for (int i = 0, n = effects.Count; i < n; ++i)
            {
                AddEffect(effects[i]);
            }
        }

        public void AddEffect(Effect effect)
        {
            if (!isInitialized) { Init(); }

            // A skipped effect leaves ShowingEffects unchanged, so a collection made up only of
            // hidden effects leaves the panel reporting nothing shown.
            if (effect.EffectData.hidden)
            {
                return;
            }

            CombatEffectPanelCell cell = cellPool.Obtain<CombatEffectPanelCell>();
            cell.UpdateView(effect);
            cell.SetVisible(true);
            ShowingEffects.Add(effect);
        }

        public void AddEffect(CombatUnitEffect effect)
        {
            if (!isInitialized) { Init(); }

            if (effect.Effect.Effect.EffectData.hidden)
            {
                return;
            }

            CombatEffectPanelCell cell = cellPool.Obtain<CombatEffectPanelCell>();
            cell.UpdateView(effect);
            cell.SetVisible(true);
            ShowingCombatUnitEffects.Add(effect);
        }

        public void ShowMinimized(bool isMinimized)
        {
            if (!isInitialized) { Init(); }

            IsMinimized = isMinimized;

            // The obtained cells are copied into a new list before iterating. IsMinimized is
            // applied to cells only here; AddEffect does not read it.
            List<CombatEffectPanelCell>cells = new List<CombatEffectPanelCell>(cellPool.GetAllObtainedObjects<CombatEffectPanelCell>());
            for (int i = 0, n = cells.Count; i < n; i++) 
            {
                CombatEffectPanelCell cell = cells[i];
                cell.ShowMinimized(isMinimized);
            }
        }

        public void Clear()
        {
            if (!isInitialized) { Init(); }

            // Cells and tracking lists are cleared together so the counts behind IsShowingEffects
            // match the pool.
            cellPool.Clear<CombatEffectPanelCell>();

            ShowingEffects.Clear();
            ShowingCombatUnitEffects.Clear();
        }

        public void UpdatePosition(RectTransform target)
        {
            if (!isInitialized) { Init(); }

            root.MatchPosition(target);
        }
    }
}
