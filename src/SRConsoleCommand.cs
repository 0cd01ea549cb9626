/*
 * Base for console commands. The processor matches a command word against a command's aliases with
 * Check, then calls the public Process. That method fills the protected game context, stores the
 * tokens and runs the subclass's Process. Subclasses read arguments through GetParameter, where
 * index 0 is the command word itself.
 */
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;

namespace Peltetix.SRRW
{
    public abstract class SRConsoleCommand
    {
        private bool requiresGame;
        private bool requiresPlayerSquad;
        private bool requiresMission;

        private string usage;

        private string[] validCommandTexts;

        private string[] tokens;

        protected GameController gameController;
        protected SRRWGame game;
        protected Squad playerSquad;
        protected Mission mission;

        /// <summary>
        /// Short form: requires game, squad and mission, and uses the first alias as usage text, so
        /// at least one alias must be given.
        /// </summary>
        protected SRConsoleCommand(params string[] validCommandTexts) : this(true, true, true, validCommandTexts[0], validCommandTexts)
        { }

        protected SRConsoleCommand(bool requiresGame, bool requiresPlayerSquad, bool requiresMission, string usage, params string[] validCommandTexts)
        {
            this.requiresGame = requiresGame;
            this.requiresPlayerSquad = requiresPlayerSquad;
            this.requiresMission = requiresMission;
            this.usage = usage;
            this.validCommandTexts = validCommandTexts;
        }

        protected abstract bool Process(out string result);

        /// <summary>
        /// Exact, case-sensitive comparison against each alias.
        /// </summary>
        public bool Check(string text)
        {
            for (int i = 0; i < validCommandTexts.Length; i++)
            {
                if (validCommandTexts[i] == text)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Context fields are reset on every call because one instance handles every invocation.
        /// The game check runs first; the squad and mission checks are nested inside it, so they
        /// are skipped when requiresGame is false.
        /// </summary>
        public string Process(GameController gameController, string[] tokens)
        {
            this.gameController = gameController;

            game = null;
            playerSquad = null;
            mission = null;

            if (requiresGame)
            {
                game = gameController.Game;
                if (game == null)
                {
                    return "Requires active game.";
                }

                if (requiresPlayerSquad)
                {
                    playerSquad = game.PlayerSquad;
                    if (playerSquad == null)
                    {
                        return "Requires player squad.";
                    }
                }

                if (requiresMission)
                {
                    mission = game.ActiveMission;
                    if (mission == null)
                    {
                        return "Requires active mission.";
                    }
                }
            }

            this.tokens = tokens;

            string output;
            if (Process(out output))
            {
                return output;
            }

            // When the subclass returns false, the usage text is added below its message.
            return output + "\nUSAGE:\n" + usage;
        }

        protected bool GetParameter(int index, out string value)
        {
            if (index < tokens.Length)
            {
                value = tokens[index];
                return true;
            }

            value = "";
            return false;
        }

        /// <summary>
        /// A missing or non-numeric token yields false and 0; for "give x", index 1 gives false.
        /// </summary>
        protected bool GetParameter(int index, out int value)
        {
            if (index < tokens.Length && int.TryParse(tokens[index], out value))
            {
                return true;
            }

            value = 0;
            return false;
        }
    }
}
