/*
 * Builds game data from the assigned loader and starts a testing game on the assigned map as soon
 * as the scene starts.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Debug scene that loads the game data and starts a test game.
    /// </summary>
    public class DebugMelsatixTestScene : GameMonoBehaviour
    {
        [SerializeField]
        private Loader dataLoader;

        [SerializeField]
        private MapMetaData mapMetaData;

        void Start()
        {
            // All three references must be set; otherwise nothing starts and an error is logged.
            if (dataLoader != null && mapMetaData != null && GameController != null)
            {
                var glendasOffice = UI.GameController.PrepareNewGame(GameData.Initialize(dataLoader), mapMetaData, UI.GameController.NewGameType.Testing);
                GameController.StartGame(glendasOffice);
            }
            else
                Debug.LogError("Set up inspector values and try again!");
        }
    }
}
