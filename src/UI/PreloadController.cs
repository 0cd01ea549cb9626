using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Place this script on a 3D object in your scene to preload unit, equipment, and levels assets
    /// for the currently active squad.
    /// Useful in the rebel base when you have time to wait for things to load, or on your world map to preload
    /// area-specific assets as soon as you arrive.
    /// </summary>
    public class PreloadController : GameMonoBehaviour
    {
        [SerializeField] private GameObject musicPlaylistRoot;
        [SerializeField] private GameObject levelRoot;
        [SerializeField] private GameObject unitRoot;

        /// <summary>
        /// Keyed by background asset name. Each value is the child created under levelRoot for that
        /// load, and an entry is removed when that child is destroyed.
        /// </summary>
        private Dictionary<string, GameObject> levelLoaders = new Dictionary<string, GameObject>();
        /// <summary>
        /// These scratch sets are cleared and refilled on each pass and hold nothing meaningful
        /// between passes.
        /// </summary>
        private HashSet<string> levelsToUnload = new HashSet<string>();
        private Dictionary<string, GameObject> unitLoaders = new Dictionary<string, GameObject>();
        private HashSet<string> unitsToUnload = new HashSet<string>();

        #region Unity Lifecycle

        /// <summary>
        /// Unity lifecycle callback when the object is initialized.
        /// </summary>
        private void Awake()
        {
            // Connect the game so we can track changes.
            ConnectGameHandlers();
        }

        /// <summary>
        /// Unity lifecycle callback when the object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            // When this object is destroyed, we should release our event handlers.
            DisconnectGameHandlers();
        }

        #endregion

        /// <summary>
        /// GameMonoBehaviour callback when the game is connected.
        /// </summary>
        /// <param name="game">The game that was connected.</param>
        protected override void OnGameConnected(SRRWGame game)
        {
            // Connect to when player squad changes, next mission changes, and when units change.  We'll want to preload all the supported assets for the player squad.
            game.OnPlayerSquadConnected += Game_OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected += Game_OnPlayerSquadDisconnected;

            // Initialize the squad on connect.  This is a hack because it might not have been set yet by the time we received OnGameConnected.
            if (game.IsPlayerSquadSet())
            {
                Game_OnPlayerSquadConnected(game.PlayerSquad);
            }

            // Connect to the mission to track units that don't belong to the player squad to unload them.
            game.OnMissionConnected += Game_OnMissionConnected;

            // Handle the case where we're starting in the rebel base.
            if (game.InRebelBase)
            {
                // In the rebel base, both unlocked and locked player units are preloaded.
                game.GetPlayerUnitList().ForEach(u => { PreloadUnit(u); });
                game.GetLockedPlayerUnitList().ForEach(u => { PreloadUnit(u); });
            }

            // Initialize the mission on connect.  This is a hack because it might not have been set yet by the time we received OnGameConnected.
            if (game.IsOnMission())
            {
                Game_OnMissionConnected(game.ActiveMission);
            }

            // Preload the playlist music.
            PreloadMusicPlaylist("CombatPlaylist");
        }

        /// <summary>
        /// GameMonoBehaviour callback when the game is disconnected.
        /// </summary>
        /// <param name="game">The game that was disconnected.</param>
        protected override void OnGameDisconnected(SRRWGame game)
        {
            // Disconnect from the game (this isn't really necessary, since nothing else connects to the game directly)
            game.OnPlayerSquadConnected -= Game_OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected -= Game_OnPlayerSquadDisconnected;

            // Clean up the squad if connected.
            if (game.IsPlayerSquadSet())
            {
                // This only unsubscribes from the squad. Loaded assets are kept.
                Game_OnPlayerSquadDisconnected(game.PlayerSquad);
            }

            // Disconnect from the game (this isn't really necessary, since nothing else connects to the game directly)
            game.OnMissionConnected -= Game_OnMissionConnected;
        }

        /// <summary>
        /// This callback is called when the game connects to a new player squad.
        /// </summary>
        /// <param name="playerSquad">The squad that we connected to.</param>
        private void Game_OnPlayerSquadConnected(Squad playerSquad)
        {
            // Connect to the squad's arrive events to preload area changes.
            playerSquad.OnArriveIntoArea += PlayerSquad_OnArriveIntoArea;
            playerSquad.OnEnterAreaThroughDoor += PlayerSquad_OnEnterAreaThroughDoor;
            playerSquad.OnFastTravel += PlayerSquad_OnFastTravel;
            // If the squad has no area yet, the level preload is skipped. Arrival events fill it
            // in later.
            if (playerSquad.CurrentArea != null)
            {
                PreloadLevelsForArea(playerSquad.CurrentArea);
            }

            // Connect to the squad's unit changes to preload new units.
            playerSquad.OnUnitsSet += PlayerSquad_OnUnitsSet;
            playerSquad.OnUnitRewarded += PlayerSquad_OnUnitRewarded;

            // Do the initial preload.  This is a hack because the squad might already have been initialized by now.
            PlayerSquad_OnUnitsSet();
        }

        /// <summary>
        /// This callback is called when the game disconnects to a player squad (i.e. the game is shutting down).
        /// </summary>
        /// <param name="playerSquad">The squad that we connected to.</param>
        private void Game_OnPlayerSquadDisconnected(Squad playerSquad)
        {
            // Disconnect to the squad's events that we connected to above.
            playerSquad.OnArriveIntoArea -= PlayerSquad_OnArriveIntoArea;
            playerSquad.OnEnterAreaThroughDoor -= PlayerSquad_OnEnterAreaThroughDoor;
            playerSquad.OnFastTravel -= PlayerSquad_OnFastTravel;
            playerSquad.OnUnitRewarded -= PlayerSquad_OnUnitRewarded;
            playerSquad.OnUnitsSet -= PlayerSquad_OnUnitsSet;
        }

        /// <summary>
        /// This callback is called when the player squad finishes traveling to the specified area.  Use this as an opportunity to preload all areas 1 hop away.
        /// </summary>
        /// <param name="playerSquad">The player squad.</param>
        /// <param name="currentArea">The area the squad has arrived to.</param>
        private void PlayerSquad_OnArriveIntoArea(Squad playerSquad, MapArea currentArea)
        {
            PreloadLevelsForArea(currentArea);
        }

        /// <summary>
        /// This callback is called when the player squad finishes heading through the given door to the specified area.  Use this as an opportunity to preload all areas 1 hop away.
        /// </summary>
        /// <param name="playerSquad">The player squad.</param>
        /// <param name="currentArea">The area the squad has arrived to.</param>
        private void PlayerSquad_OnEnterAreaThroughDoor(Squad playerSquad, MapDoor door, MapArea currentArea, MapDoor destinationDoor, Squad.DoorTravelType type)
        {
            PreloadLevelsForArea(currentArea);
        }

        /// <summary>
        /// This callback is called when the player squad finishes fast traveling to the specified area.  Use this as an opportunity to preload all areas 1 hop away.
        /// </summary>
        /// <param name="playerSquad">The player squad.</param>
        /// <param name="currentArea">The area the squad has arrived to.</param>
        private void PlayerSquad_OnFastTravel(Squad playerSquad, MapArea previousArea, MapArea currentArea, MapDoor door, MapTask task)
        {
            PreloadLevelsForArea(currentArea);
        }

        /// <summary>
        /// This callback is called when the player squad's units are set.
        /// </summary>
        private void PlayerSquad_OnUnitsSet()
        {
            // Reads Game.PlayerSquad because OnUnitsSet passes no squad.
            Game.PlayerSquad.ForEachAvailableUnit(u => { PreloadUnit(u); });
        }

        /// <summary>
        /// This callback is called when the player squad earns a reward unit.
        /// </summary>
        /// <param name="unit">The unit that was awarded.</param>
        private void PlayerSquad_OnUnitRewarded(Unit unit)
        {
            PreloadUnit(unit);
        }

        /// <summary>
        /// This callback is called when the game enters a mission.
        /// </summary>
        /// <param name="mission">The mission we entered.</param>
        private void Game_OnMissionConnected(Mission mission)
        {
            // Entering a mission drops preloaded units whose sprite no available squad unit uses,
            // such as locked rebel-base units.
            UnloadNonPlayerSquadUnits();
        }

        /// <summary>
        /// Preload a music playlist with the given address.
        /// </summary>
        /// <param name="address">The address of the music playlist.</param>
        private void PreloadMusicPlaylist(string address)
        {
            GameObject level = Tools.AddChild(musicPlaylistRoot, address);
            // Music loads as a coroutine owned by this component, so destroying or deactivating
            // this object stops an unfinished load. Levels and units are loaded with direct calls
            // instead.
            StartCoroutine(MusicPlaylistAssetLoader.Load(level, address));
        }

        /// <summary>
        /// Preload backgrounds for all levels one jump from the given location.
        /// </summary>
        /// <param name="origin">The origin area.</param>
        private void PreloadLevelsForArea(MapArea origin)
        {
            // Prepare
            levelsToUnload.Clear();
            // Every loaded background starts out marked for unloading. Backgrounds still in range
            // are taken off the set below, so only out-of-range ones are dropped at the end.
            levelsToUnload.UnionWith(levelLoaders.Keys);

            // Find all connected areas
            MapData mapData = origin.Map.MapData;
            string mapAsset = mapData.mapAsset;
            // A map without metadata keeps nothing, so every loaded background is unloaded.
            if (Game.MapMetaData.maps.ContainsKey(mapAsset))
            {
                MapMetaData.MapData mapMetaData = Game.MapMetaData.maps[mapAsset];
                List<MapArea> connections = mapMetaData.FindAreas(origin, 0, 1);
                foreach (MapArea connection in connections)
                {
                    // Determine background asset
                    string background = mapMetaData.areas[connection.ID].background;
                    if (string.IsNullOrEmpty(background))
                    {
                        // Areas without their own background share the map's fallback. The
                        // fallback is loaded once and keyed like any other background.
                        background = mapData.fallbackBackground;
                    }

                    // Preload all backgrounds
                    if (!levelLoaders.ContainsKey(background))
                    {
                        // If we haven't started loading this asset already, do so now
                        GameObject level = Tools.AddChild(levelRoot, background);
                        LevelAssetLoader.Load(level, background);
                        // A background started in this pass was never in levelsToUnload, so it
                        // survives the unload loop.
                        levelLoaders[background] = level;
                    }
                    else
                    {
                        // Otherwise, don't unload this asset this pass
                        levelsToUnload.Remove(background);
                    }
                }
            }

            // Unload unnecessary levels
            foreach (string asset in levelsToUnload)
            {
                // Removing from levelLoaders here is allowed because the loop enumerates
                // levelsToUnload, not the dictionary.
                Tools.SafeDestroy(levelLoaders[asset]);
                levelLoaders.Remove(asset);
            }
        }

        /// <summary>
        /// Preload all the assets for the given unit.
        /// </summary>
        /// <param name="unit">The unit.</param>
        private void PreloadUnit(Unit unit)
        {
            PreloadUnit(unit.UnitClassData);
        }

        /// <summary>
        /// Preload all the assets for the given unit data.
        /// </summary>
        /// <param name="unitData">The unit data.</param>
        private void PreloadUnit(UnitData unitData)
        {
            // Class data is resolved by the unit's id. A null result is skipped by the overload
            // below.
            PreloadUnit(Game.GetUnitClassDataForUnit(unitData.id));
        }

        /// <summary>
        /// Preload all the assets for the given unit class data.
        /// </summary>
        /// <param name="unitClassData">The unit class data.</param>
        private void PreloadUnit(UnitClassData unitClassData)
        {
            if (unitClassData != null)
            {
                string sprite = unitClassData.sprite;
                // Loaders are keyed by sprite, so units that share a sprite load it once.
                if (!unitLoaders.ContainsKey(sprite))
                {
                    // If we haven't started loading this asset already, do so now

                    // Special: for 3D units, preload all assets
                    GameObject unit = Tools.AddChild(unitRoot, sprite);
                    // Requests every listed sub-asset, not only the one for the current screen.
                    UnitAssetLoader.Load(unit, sprite, null, new[]
                        {
                            UnitAssetLoader.SubAsset.UI,
                            UnitAssetLoader.SubAsset.Map,
                            UnitAssetLoader.SubAsset.Combat,
                            UnitAssetLoader.SubAsset.Camping,
                            UnitAssetLoader.SubAsset.Recruitment,
                        });

                    unitLoaders[sprite] = unit;
                }
            }
        }

        /// <summary>
        /// Unload all assets whose units don't belong directly to the player's squad.
        /// </summary>
        private void UnloadNonPlayerSquadUnits()
        {
            unitsToUnload.Clear();
            unitsToUnload.UnionWith(unitLoaders.Keys);

            Game.PlayerSquad.ForEachAvailableUnit(u =>
            {
                // Only sprites of available squad units survive. Sprites used only by locked or
                // non-squad units are unloaded.
                unitsToUnload.Remove(u.UnitClassData.sprite);
            });

            foreach (string asset in unitsToUnload)
            {
                // The loop enumerates unitsToUnload, so removing from unitLoaders doesn't disturb
                // it.
                Tools.SafeDestroy(unitLoaders[asset]);
                unitLoaders.Remove(asset);
            }
        }
    }
}
