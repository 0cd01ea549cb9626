/*
 * Builds a text report with one line per resource type and the player's amount of it, then one
 * line per available unit with name, class, level and health.
 */
using System.Text;

namespace Peltetix.SRRW
{
    // Prints the player's resources and squad.
    public class Print : SRConsoleCommand
    {
        public Print() : base(true, true, false, "print", "print")
        {
        }

        protected override bool Process(out string result)
        {
            var text = new StringBuilder();

            foreach (var resourceType in game.GetAllResourceTypes())
            {
                // Each line reads "ID: amount", and every line ends with a newline.
                text.AppendFormat("{0}: {1}\n", resourceType.ID, game.PlayerResources[resourceType]);
            }

            foreach (var unit in playerSquad.GetAvailableUnits())
            {
                // A unit line reads like "Name (Class) L3 HP 12/20": current level, then current
                // over maximum health.
                text.AppendFormat("{0} ({1}) L{2} HP {3}/{4}\n", unit.FullName, unit.UnitClassName, unit.CurrentLevel, unit.CurrentHealth, unit.MaximumHealth);
            }

            result = text.ToString();
            return true;
        }
    }
}
