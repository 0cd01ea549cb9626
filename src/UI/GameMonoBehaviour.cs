using UnityEngine;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Extends MonoBehavior with common access to controllers and controller methods.
    /// </summary>
    public class GameMonoBehaviour : MonoBehaviour
    {
        /// <summary>
        /// A missing GameController counts as closing, so DisconnectGameHandlers skips
        /// unsubscribing when none can be found.
        /// </summary>
        protected bool IsGameClosing => GameController == null || GameController.IsGameClosing();

        /// <summary>
        /// Get the game controller object.
        /// </summary>
        protected GameController GameController
        {
            get
            {
                // The lookup is cached and repeated only while the field compares equal to null;
                // Unity's null check is also true for a destroyed object, so a destroyed
                // controller is looked up again.
                if (gameController == null)
                {
                    gameController = GameController.FindInScene();
                }

                return gameController;
            }
        }

        /// <summary>
        /// The title controller object.
        /// </summary>
        protected TitleController TitleController => GameController == null ? null : GameController.TitleController;

        /// <summary>
        /// The world controller object.
        /// </summary>
        protected WorldController WorldController => GameController == null ? null : GameController.WorldController;

        /// <summary>
        /// The worldmap controller object.
        /// </summary>
        protected MapController MapController => GameController == null ? null : GameController.MapController;

        /// <summary>
        /// The mission selection controller object.
        /// </summary>
        protected MissionSelectionController MissionSelectionController => GameController == null ? null : GameController.MissionSelectionController;

        /// <summary>
        /// The mission controller object.
        /// </summary>
        protected MissionController MissionController => GameController == null ? null : GameController.MissionController;

        /// <summary>
        /// The mision complete controller object.
        /// </summary>
        protected MissionCompleteController MissionCompleteController => GameController == null ? null : GameController.MissionCompleteController;

        /// <summary>
        /// The EventController object.
        /// </summary>
        protected EventController EventController => GameController == null ? null : GameController.EventController;

        /// <summary>
        /// The OptionsController object.
        /// </summary>
        protected OptionsController OptionsController => GameController == null ? null : GameController.OptionsController;

        /// <summary>
        /// The MusicController object.
        /// </summary>
        protected MusicController MusicController => GameController == null ? null : GameController.MusicController;

        /// <summary>
        /// The UIAtlasController object.
        /// </summary>
        protected UIAtlasController UIAtlasController => GameController == null ? null : GameController.UIAtlasController;

        /// <summary>
        /// The UILocalizationController object.
        /// </summary>
        protected UILocalizationController UILocalizationController => GameController == null ? null : GameController.UILocalizationController;

        /// <summary>
        /// The CamaraderieController object.
        /// </summary>
        protected CamaraderieController CamaraderieController => GameController == null ? null : GameController.CamaraderieController;

        /// <summary>
        /// The TutorialTakeoverController object.
        /// </summary>
        protected TutorialTakeoverController TutorialTakeoverController => GameController == null ? null : GameController.TutorialTakeoverController;

        /// <summary>
        /// The GameMenuController object.
        /// </summary>
        protected GameMenuController GameMenuController => GameController == null ? null : GameController.GameMenuController;

        /// <summary>
        /// The CursorController object.
        /// </summary>
        protected CursorController CursorController => GameController == null ? null : GameController.CursorController;

        /// <summary>
        /// The CamaraderieMissionSelectController object.
        /// </summary>
        protected CamaraderieMissionSelectController CamaraderieMissionSelectController => GameController == null ? null : GameController.CamaraderieMissionSelectController;

        /// <summary>
        /// The LevelTesterController object.
        /// </summary>
        protected LevelTester LevelTesterController => GameController == null ? null : GameController.LevelTesterController;

        /// <summary>
        /// The IWorldContextController object.
        /// </summary>
        protected IWorldContextController WorldContextController => WorldController != null ? WorldController as IWorldContextController : CamaraderieMissionSelectController as IWorldContextController;

        /// <summary>
        /// The CombatController object.
        /// </summary>
        protected CombatController CombatController => GameController?.CombatController;
        
        /// <summary>
        /// The AudioController object.
        /// </summary>
        protected AudioController AudioController => GameController?.AudioController;

        /// <summary>
        /// The SRRWGame object.
        /// </summary>
        protected SRRWGame Game => GameController?.Game;

        private GameController gameController;
        /// <summary>
        /// True only between ConnectGameHandlers and the next disconnect; guards against
        /// unsubscribing or raising OnGameDisconnected twice.
        /// </summary>
        private bool isConnectedToGameController;

        /// <summary>
        /// Connect to the named game data events and offer abstraction over this connection.
        /// </summary>
        protected void ConnectGameHandlers()
        {
            // Call once per connection; a second call before disconnecting adds each handler
            // again.
            GameController.OnGameConnected += OnGameConnected;
            GameController.OnGameDisconnected += OnGameDisconnected;
            GameController.OnPrepareForSceneExit += OnPrepareForSceneExit;
            // A game already running when this connects would fire no connect event, so the
            // handler is called directly.
            if (GameController.IsGameActive())
            {
                OnGameConnected(GameController.Game);
            }
            // Set after subscribing so DisconnectFromGameController only undoes a connection that
            // was made.
            isConnectedToGameController = true;
        }

        /// <summary>
        /// Disconnect the GameController event handlers unless the game is closing.
        /// </summary>
        protected void DisconnectGameHandlers()
        {
            // While the game is closing, handlers stay attached and OnGameDisconnected is not
            // called.
            if (IsGameClosing)
                return;

            DisconnectFromGameController();
        }

        /// <summary>
        /// OnGameConnected can be overridden by child classes.
        /// </summary>
        protected virtual void OnGameConnected(SRRWGame game)
        {
        }

        /// <summary>
        /// OnGameDisconnected can be overridden by child classes.
        /// </summary>
        protected virtual void OnGameDisconnected(SRRWGame game)
        {
        }

        /// <summary>
        /// Scene exit disconnects even while closing, unlike DisconnectGameHandlers.
        /// </summary>
        private void OnPrepareForSceneExit()
        {
            DisconnectFromGameController();
        }

        private void DisconnectFromGameController()
        {
            // Makes repeated disconnects, or a disconnect without a prior connect, do nothing.
            if (!isConnectedToGameController)
                return;

            GameController.OnGameConnected -= OnGameConnected;
            GameController.OnGameDisconnected -= OnGameDisconnected;
            GameController.OnPrepareForSceneExit -= OnPrepareForSceneExit;
            // Mirrors connect: OnGameDisconnected runs only if a game is still active.
            if (GameController.IsGameActive())
            {
                OnGameDisconnected(Game);
            }
            isConnectedToGameController = false;
        }
    }
}
