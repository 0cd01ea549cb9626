/*
 * Holds the available console commands and turns a line of text into a command call. Each line and
 * its result are appended to one rich-text log, exposed as Output.
 */
using System.Text;
using System.Collections.Generic;

using UnityEngine;

using UI = Peltetix.SRRW.UI;

namespace Peltetix.SRRW
{
    public class SRConsoleProcessor
    {
        private List<SRConsoleCommand> commands;
        private StringBuilder output;

        public string Output { get { return output.ToString(); } }

        public SRConsoleProcessor()
        {
            // Order matters: the first command whose aliases include the command word handles it.
            commands = new List<SRConsoleCommand>()
            {
                // General commands
                new TriggerRunFail(),
                new TriggerMissionWin(),
                new TriggerPlanetWin(),
                new TriggerRunWin(),
                new GiveResource(),
                new GiveRewardID(),
                new GenerateReward(),
                new GiveCard(),
                new StartCombat(),
                new SaveGameCustom(),
                new LoadGameCustom(),
                new ExportSaveCustom(),
                new Print(),
                new TriggerMissionLogic(),
                new TriggerEvent(),
                new InstanceMission(),
                new ShowTitleScreenDebugButtons(),
                new PostProcessTests(),
                new QuickJoystickCheatCodes(),
                new UITests()
            };

            output = new StringBuilder();
        }

        public void ProcessCommand(string commandText)
        {
            // Splits on single spaces, so repeated spaces produce empty tokens that commands
            // receive as parameters.
            string[] tokens = commandText.Split(' ');
            if (tokens.Length == 0)
            {
                return;
            }

            // Only the command word is lower-cased before matching; argument tokens keep their
            // case.
            string command = tokens[0].ToLower();

            // Handled before the scene lookup, so the log can be cleared without a game scene.
            if (command == "clear" || command == "clr")
            {
                output.Clear();

                return;
            }

            // Every other command needs a GameController in the scene, even commands that require
            // no active game.
            var gameController = UI.GameController.FindInScene();

            string result = "Unknown command.";
            if (gameController != null)
            {
                for (int i = 0; i < commands.Count; i++)
                {
                    if (commands[i].Check(command))
                    {
                        result = commands[i].Process(gameController, tokens);

                        break;
                    }
                }
            }
            else
            {
                result = "Requires valid game scene.";
            }

            // Each entry is the raw input in bold, then the result, then a blank line; the log
            // keeps growing until it is cleared.
            output.AppendLine(string.Format("<b>{0}</b>\n{1}\n", commandText, result));
        }
    }
}
