/*
 * Keeps a pooled list of cells in step with the player squad's traits, one cell per trait ID, plus
 * an indicator shown while the squad has no traits. Init connects to the game. When the game's
 * player squad connects, the panel subscribes to its trait events and replays the traits already
 * present. When the squad or the game disconnects, it unsubscribes and releases those cells. Added
 * traits obtain a cell, refreshed ones are reconfigured, and removed or expired ones release
 * theirs.
 */
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class PlayerSquadTraitsPanel : AnimatingPanel
    {
        [Header("Player Squad Traits Panel")]
        [SerializeField] private ObjectPool cellPool;
        [SerializeField] private GameObject noTraitsIndicator;

        protected override void Init()
        {
            base.Init();
            // The pool is emptied before connecting, so replaying the squad's existing traits
            // starts from no cells.
            cellPool.Clear<PlayerSquadTraitsCell>();
            ConnectGameHandlers();
        }

        private void OnDestroy()
        {
            DisconnectGameHandlers();
        }

        private void RefreshNoTraitsIndicator()
        {
            noTraitsIndicator.SetActive(Game.PlayerSquad.SquadTraits.Count == 0);
        }

        protected override void OnGameConnected(SRRWGame game)
        {
            game.OnPlayerSquadConnected += OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected += OnPlayerSquadDisconnected;
            // A squad already set when the game connects raised its connected event earlier, so it
            // is handled directly here.
            if (game.IsPlayerSquadSet())
            {
                OnPlayerSquadConnected(game.PlayerSquad);
            }
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnPlayerSquadConnected -= OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected -= OnPlayerSquadDisconnected;
            // Releases the current squad's cells and handlers the same way when the game goes
            // away.
            if (game.IsPlayerSquadSet())
            {
                OnPlayerSquadDisconnected(game.PlayerSquad);
            }
        }

        private void OnPlayerSquadConnected(Squad playerSquad)
        {
            playerSquad.OnSquadTraitAdded += OnSquadTraitAdded;
            playerSquad.OnSquadTraitRemoved += OnSquadTraitRemoved;
            playerSquad.OnSquadTraitRefreshed += OnSquadTraitRefreshed;
            playerSquad.OnSquadTraitExpired += OnSquadTraitExpired;

            foreach (SquadTrait squadTrait in playerSquad.SquadTraits)
            {
                OnSquadTraitAdded(playerSquad, squadTrait);
            }

            RefreshNoTraitsIndicator();
        }

        private void OnPlayerSquadDisconnected(Squad playerSquad)
        {
            playerSquad.OnSquadTraitAdded -= OnSquadTraitAdded;
            playerSquad.OnSquadTraitRemoved -= OnSquadTraitRemoved;
            playerSquad.OnSquadTraitRefreshed -= OnSquadTraitRefreshed;
            playerSquad.OnSquadTraitExpired -= OnSquadTraitExpired;

            // Releases each trait's cell; the no-traits indicator is left as it was.
            foreach (SquadTrait squadTrait in playerSquad.SquadTraits)
            {
                OnSquadTraitRemoved(playerSquad, squadTrait);
            }
        }

        private void OnSquadTraitAdded(Squad squad, SquadTrait squadTrait)
        {
            // Cells are keyed by trait ID, the same key the other handlers use to look them up.
            cellPool.Obtain<PlayerSquadTraitsCell>(squadTrait.ID).Configure(squadTrait);
            RefreshNoTraitsIndicator();
        }

        private void OnSquadTraitRemoved(Squad squad, SquadTrait squadTrait)
        {
            // A trait with no cell is skipped; the indicator is refreshed either way.
            if (cellPool.Contains(squadTrait.ID))
            {
                PlayerSquadTraitsCell cell = cellPool.Get<PlayerSquadTraitsCell>(squadTrait.ID);
                cellPool.Release(cell);
            }
            RefreshNoTraitsIndicator();
        }

        private void OnSquadTraitRefreshed(Squad squad, SquadTrait squadTrait)
        {
            if (cellPool.Contains(squadTrait.ID))
            {
                PlayerSquadTraitsCell cell = cellPool.Get<PlayerSquadTraitsCell>(squadTrait.ID);
                cell.Configure(squadTrait);
            }
            RefreshNoTraitsIndicator();
        }

        private void OnSquadTraitExpired(Squad squad, SquadTrait squadTrait)
        {
            // Expiry is handled the same way as removal: the cell goes back to the pool.
            if (cellPool.Contains(squadTrait.ID))
            {
                PlayerSquadTraitsCell cell = cellPool.Get<PlayerSquadTraitsCell>(squadTrait.ID);
                cellPool.Release(cell);
            }
            RefreshNoTraitsIndicator();
        }
    }
}
