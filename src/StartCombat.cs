/*
 * Console command that starts a combat against the enemy squad whose ID is its first parameter,
 * after checking that the game has data for that ID.
 */
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW
{
    public class StartCombat : SRConsoleCommand
    {
        public StartCombat() : base(true, true, true, "combat enemySquadID", "combat")
        {
        }

        protected override bool Process(out string result)
        {
            string squadID;
            if (!GetParameter(1, out squadID))
            {
                result = "Missing enemy squad ID.";
                return false;
            }

            var squadData = game.GetEnemySquadData(squadID);
            if (squadData == null)
            {
                result = string.Format("Unknown enemy squad: {0}", squadID);
                return false;
            }

            // Each call builds a fresh Squad from the looked-up data and the ID before the combat
            // starts.
            game.StartCombatAgainst(new Squad(game, squadData, squadID), null, null);
            result = string.Format("Combat against {0} started.", squadID);
            return true;
        }
    }
}
