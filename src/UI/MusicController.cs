/*
 * Drives background music with a small state machine. Game events (combat, player squad,
 * camaraderie), scene checks in Start and public calls each pick a MusicState, and GoToState exits
 * the old state before entering the new one. Most states call the string TransitionTo, which loads
 * a playlist asset by address in a coroutine and passes it to the second TransitionTo. That one
 * plays a random track on one AudioSource and fades the mixer to that source's snapshot. After the
 * same fade time, DelayedStopAllExcept stops and clears every other source, so two tracks overlap
 * only during a crossfade.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;

namespace Peltetix.SRRW.UI
{
    public class MusicController : GameMonoBehaviour
    {
        #region SERIALIZED FIELDS

        [Header("Mixer Components")]
        [SerializeField]
        private AudioMixerSnapshot musicEnabledSnapshot;
        [SerializeField]
        private AudioMixerSnapshot musicDisabledSnapshot;
        [Space(8)]
        [SerializeField]
        private AudioMixerSnapshot titleSnapshot;
        [SerializeField]
        private AudioMixerSnapshot missionSelectSnapshot;
        [SerializeField]
        private AudioMixerSnapshot merchantSnapshot;
        [SerializeField]
        private AudioMixerSnapshot mapSnapshot;
        /// <summary>
        /// Second map snapshot, paired with mapAudioSource2. The map-source transition switches to
        /// this pair when mapAudioSource is still playing, so the old and new map tracks can
        /// crossfade.
        /// </summary>
        [SerializeField]
        private AudioMixerSnapshot mapSnapshot2;
        [SerializeField]
        private AudioMixerSnapshot combatSnapshot;
        [SerializeField]
        private AudioMixerSnapshot hierarchySnapshot;
        [SerializeField]
        private AudioMixerSnapshot operationsSnapshot;
        [SerializeField]
        private AudioMixerSnapshot rebellionEndSnapshot;
        [SerializeField]
        private AudioMixerSnapshot campingSnapshot;

        /// <summary>
        /// DelayedStopAllExcept calls Stop on each of these ten sources except the one it keeps, so
        /// each of them needs an assigned AudioSource.
        /// </summary>
        [Header("Audio Sources")]
        [SerializeField]
        private AudioSource titleAudioSource;
        [SerializeField]
        private AudioSource missionSelectAudioSource;
        [SerializeField]
        private AudioSource merchantAudioSource;
        [SerializeField]
        private AudioSource mapAudioSource;
        [SerializeField]
        private AudioSource mapAudioSource2;
        [SerializeField]
        private AudioSource combatAudioSource;
        [SerializeField]
        private AudioSource hierarchyAudioSource;
        [SerializeField]
        private AudioSource operationsAudioSource;
        [SerializeField]
        private AudioSource rebellionEndAudioSource;
        [SerializeField]
        private AudioSource campingAudioSource;
        /// <summary>
        /// Seconds MapMusicState waits after Enter before it requests its playlist; leaving the
        /// state within this window cancels the request.
        /// </summary>
        [SerializeField]
        private float mapMusicTransitionDelay = .5f;

        #endregion SERIALIZED FIELDS

        #region PRIVATE FIELDS

        private bool awake;
        private bool destroyed;
        /// <summary>
        /// Current state; null before the first GoToState and after OnDestroy.
        /// </summary>
        private MusicState state;
        /// <summary>
        /// Playlist most recently started by the playlist TransitionTo. It is compared by reference
        /// there, so a repeated request for the same asset is ignored. TransitionToStop clears it.
        /// </summary>
        private AudioClipPlaylistAsset activePlaylist;
        /// <summary>
        /// Address of the last playlist that loaded successfully, set in LoadPlaylist before
        /// playback starts. The string TransitionTo skips loading when asked for this address
        /// again.
        /// </summary>
        private string activePlaylistAddress;
        /// <summary>
        /// Squad whose map arrivals drive map music; OnPlayerSquadEnterMap ignores every other
        /// squad.
        /// </summary>
        private Squad playerSquad;
        /// <summary>
        /// While true, GoToState ignores every request, so the state chosen first during Start or
        /// OnGameConnected is not replaced by later restore steps.
        /// </summary>
        private bool disableMusicTransitions;
        /// <summary>
        /// Handle of the one pending playlist load. A newer request stops it, so only the latest
        /// address can start playing.
        /// </summary>
        private Coroutine loadPlaylistCoroutine;
        /// <summary>
        /// Pending stop of the other sources after a transition. It is canceled before each new
        /// track starts so it cannot cut off that track.
        /// </summary>
        private Coroutine delayedStopCoroutine;

        #endregion PRIVATE FIELDS

        #region DEBUG

        /// <summary>
        /// Debug mute toggled by Ctrl+M in Update.
        /// </summary>
        private bool debugMusicIsDisabled;

        #endregion

        #region MONOBEHAVIOUR METHODS

        private void Awake()
        {
            awake = true;
        }

        private IEnumerator Start()
        {
            // Waits one frame before reading the scene name and picking a state.
            yield return null;
            
            // All additional scenes will be considered a continuation of the other scene, since they are full-screen UI canvases now. 
            if (!GameController.CurrentSceneName.Equals("Title"))
            {
                // Each of these scenes gets its fixed state with no fade. The flag then makes
                // GoToState ignore any request made before it is cleared after
                // ConnectGameHandlers.
                if (GameController.CurrentSceneName.Equals("MissionSelection"))
                {
                    GoToState(new MissionSelectMusicState(this, 0f));
                    disableMusicTransitions = true;
                }
                else if (GameController.CurrentSceneName.Equals("RebellionEnd"))
                {
                    GoToState(new RebellionEndMusicState(this, 0f));
                    disableMusicTransitions = true;
                }
                else if (GameController.CurrentSceneName.Equals("Operations"))
                {
                    GoToState(new OperationsMusicState(this, 0f));
                    disableMusicTransitions = true;
                }
            }
            
            // The flag is cleared only after ConnectGameHandlers returns, so when a scene state
            // was set above, any GoToState call made during that call is still ignored.
            ConnectGameHandlers();
            disableMusicTransitions = false;
        }

        private void OnDestroy()
        {
            destroyed = true;
            // A null state runs the current state's Exit, which for map and stopped states stops
            // their pending coroutine, and leaves nothing to enter.
            GoToState(null);
            DisconnectGameHandlers();
        }

        #endregion MONOBEHAVIOUR METHODS

        #region GAME METHODS

        protected override void OnGameConnected(SRRWGame game)
        {
            // Assign game events.
            game.OnCombatConnected += OnCombatConnected;
            game.OnCombatDisconnected += OnCombatDisconnected;
            game.OnPlayerSquadConnected += OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected += OnPlayerSquadDisconnected;
            game.OnCamaraderieGameStarted += OnCamaraderieGameStarted;
            game.OnCamaraderieGameEnded += OnCamaraderieGameEnded;
            
            // Setup state.
            if(game.IsInCombat())
            {
                // Restore order sets priority: combat first, then the camaraderie game, then the
                // player squad. Setting the flag after a restore turns the later GoToState calls
                // into no-ops. If the flag was already set on entry, none of the three changes the
                // state, but the last line still clears it.
                OnCombatConnected(game.ActiveCombat);
                disableMusicTransitions = true;
            }
            if (game.CurrentCamaraderieGame != null)
            {
                OnCamaraderieGameStarted(game.CurrentCamaraderieGame);
                disableMusicTransitions = true;
            }
            if(game.PlayerSquad != null)
            {
                // The squad is still subscribed and stored even when the flag blocks its map
                // state, so later arrivals and combat endings can drive map music.
                OnPlayerSquadConnected(game.PlayerSquad);
                disableMusicTransitions = true;
            }
            
            // This will prevent the default music from playing over others while persisting from a previous scene load.
            disableMusicTransitions = false;
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnCombatConnected -= OnCombatConnected;
            game.OnCombatDisconnected -= OnCombatDisconnected;
            game.OnPlayerSquadConnected -= OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected -= OnPlayerSquadDisconnected;
            game.OnCamaraderieGameStarted -= OnCamaraderieGameStarted;
            game.OnCamaraderieGameEnded -= OnCamaraderieGameEnded;
            if (game.PlayerSquad != null)
            {
                // Unsubscribes the squad's map-arrival handler and clears the tracked squad.
                OnPlayerSquadDisconnected(game.PlayerSquad);
            }
        }

        private void OnCombatConnected(Combat combat)
        {
            // Combat replaces the current state with a 0.5-second fade; the playlist depends on
            // the enemy squad type.
            GoToState(new CombatMusicState(this, 0.5f, combat));
        }

        private void OnCombatDisconnected(Combat combat)
        {
            // Without a tracked player squad, the combat music keeps playing after combat ends.
            if (playerSquad != null)
            {
                OnPlayerSquadEnterMap(playerSquad, playerSquad.CurrentMap);
            }
        }

        private void OnPlayerSquadConnected(Squad playerSquad)
        {
            // The parameter hides the field. The handler is attached to the incoming squad and the
            // field is then set, so the EnterMap check below accepts this squad.
            playerSquad.OnArriveOntoMap += OnPlayerSquadEnterMap;
            this.playerSquad = playerSquad;
            if (this.playerSquad.CurrentMap != null)
            {
                OnPlayerSquadEnterMap(this.playerSquad, this.playerSquad.CurrentMap);
            }
        }

        private void OnPlayerSquadDisconnected(Squad playerSquad)
        {
            playerSquad.OnArriveOntoMap -= OnPlayerSquadEnterMap;
            // Clears the tracked squad only when it is the one leaving, so disconnecting another
            // squad keeps the current one.
            if(this.playerSquad == playerSquad)
            {
                this.playerSquad = null;
            }
        }

        private void OnPlayerSquadEnterMap(Squad squad, Map map)
        {
            // Example: for the tracked squad arriving on a map with a null or empty
            // musicPlaylistAddress, the map state later asks for DefaultMapPlaylist because it
            // uses mapAudioSource. A null map or another squad does nothing.
            if (playerSquad == squad && map != null)
            {
                GoToState(new MapMusicState(this, 2f, map.MapData.musicPlaylistAddress));
            }
        }

        private void OnCamaraderieGameStarted(ICamaraderieGame game)
        {
            GoToState(new CampingMusicState(this, 0.5f));
        }

        private void OnCamaraderieGameEnded(ICamaraderieGame game)
        {
            // Outside the MissionSelection scene, the music for the tracked squad's current map
            // comes back.
            if (GameController.CurrentSceneName.Equals("MissionSelection"))
            {
                GoToState(new MissionSelectMusicState(this, 0f));
            }
            else
            {
                OnPlayerSquadEnterMap(playerSquad, playerSquad.CurrentMap);
            }
        }

        #endregion GAME METHODS

        #region PUBLIC METHODS

        /// <summary>
        /// Only fades the mixer between the enabled and disabled snapshots over time seconds; the
        /// current state and the playing sources are unchanged.
        /// </summary>
        public void ToggleMusic(bool isEnabled, float time = 1f)
        {
            if (isEnabled)
            {
                musicEnabledSnapshot.TransitionTo(time);
            }
            else
            {
                musicDisabledSnapshot.TransitionTo(time);
            }
        }
        
        public void StopMusic(float time = 1f)
        {
            // Enters StoppedMusicState, which fades out over time seconds and then stops all
            // sources; leaving that state restores the enabled snapshot.
            GoToState(new StoppedMusicState(this, time));
        }

        public void TransitionToTitleScreenMusic()
        {
            GoToState(new TitleMusicState(this, 0f));
        }

        public void TransitionToRebelBaseMusic()
        {
            // Plays through the map source pair, so this address is recorded as
            // lastMapMusicAddress and crossfades with map music.
            GoToState(new RebelBaseMusicState(this, 1f, "RebelBasePlaylist"));            
        }

        public void TransitionToRebelBaseCanteenMusic()
        {
            GoToState(new RebelBaseCanteenMusicState(this, 1f, "RebelBaseCanteenPlaylist"));            
        }

        public void TransitionToHierarchyMusic()
        {
            GoToState(new HierarchyMusicState(this, 0.5f));
        }

        public void TransitionToLastPlayedMapMusic()
        {
            // Uses the address recorded by the last transition on mapAudioSource. This may be a
            // rebel base playlist, since those states share that source. If none was recorded yet,
            // the null address falls back to DefaultMapPlaylist.
            GoToState(new MapMusicState(this, 2f, lastMapMusicAddress));
        }

        #endregion

        #region PRIVATE METHODS

        private IEnumerator TransitionToStop(float time = 1f)
        {
            // Fades to the disabled snapshot and waits the same time while DelayedStopAllExcept
            // with null stops all ten sources. It then snaps the mixer back to enabled with
            // nothing playing.
            musicDisabledSnapshot.TransitionTo(time);
            yield return DelayedStopAllExcept(null, time);
            musicEnabledSnapshot.TransitionTo(0f);
            // Clearing both means the next request loads and plays, even for the playlist that was
            // active before.
            activePlaylist = null;
            activePlaylistAddress = string.Empty;
        }

        /// <summary>
        /// Address of the playlist most recently started on the map sources; read by
        /// TransitionToLastPlayedMapMusic.
        /// </summary>
        private string lastMapMusicAddress;
        
        void TransitionTo(string playlistAddress, AudioSource source, AudioMixerSnapshot snapshot, float time = 1f)
        {
            // Only the map source has a fallback playlist for a missing address.
            if (string.IsNullOrEmpty(playlistAddress) && source == mapAudioSource)
            {
                playlistAddress = "DefaultMapPlaylist";
            }
            
            // The pending load is canceled before the same-address check, so a request for the
            // playing address also drops a pending load of another. Example: A plays and B is
            // loading; a request for A cancels B, and A keeps playing.
            if (loadPlaylistCoroutine != null)
            {
                StopCoroutine(loadPlaylistCoroutine);
                loadPlaylistCoroutine = null;
            }

            // Repeating the active address does nothing, so the track is not restarted.
            if (!string.IsNullOrEmpty(activePlaylistAddress) && activePlaylistAddress.Equals(playlistAddress))
            {
                return;
            }

            loadPlaylistCoroutine = StartCoroutine(LoadPlaylist(playlistAddress, source, snapshot, time));
        }

        private IEnumerator LoadPlaylist(string playlistAddress, AudioSource source, AudioMixerSnapshot snapshot, float time)
        {
            // The loader is an enumerator that runs to completion when yielded; its final Current
            // holds the loaded asset.
            var loadEnumerator = MusicPlaylistAssetLoader.Load(gameObject, playlistAddress);
            yield return loadEnumerator;
            AudioClipPlaylistAsset playlist = loadEnumerator.Current as AudioClipPlaylistAsset;
            
            // A failed load, or a result of another type, leaves the address and the playing music
            // unchanged.
            if (playlist != null)
            {
                // Set before the next call so that the map branch there records this address.
                activePlaylistAddress = playlistAddress;
                TransitionTo(source, snapshot, playlist, time);
            }
        }
        
        void TransitionTo(AudioSource source, AudioMixerSnapshot snapshot, AudioClipPlaylistAsset playlist, float time = 1f)
        {
            // Same asset object already active, so there is nothing to do.
            if (activePlaylist == playlist)
            {
                return;
            }

            if (source == mapAudioSource)
            {
                lastMapMusicAddress = activePlaylistAddress;
            }

            // Map sources alternate. Example: A plays on mapAudioSource, and B goes to
            // mapAudioSource2 while A fades out and is stopped after time. C then finds
            // mapAudioSource stopped and goes back to it, and mapAudioSource2 is stopped.
            if (source == mapAudioSource && mapAudioSource.isPlaying) // if map source is already playing, then switch to the other map source instead
            {
                source = mapAudioSource2;
                snapshot = mapSnapshot2;
            }

            // If the playlist gives no track, nothing plays and activePlaylist stays as before.
            var clip = playlist.GetRandomTrack(true);
            if (clip != null)
            {
                // A stop still pending from an earlier transition could stop this source after it
                // starts, so it is canceled first.
                if (delayedStopCoroutine != null)
                {
                    StopCoroutine(delayedStopCoroutine);
                }
                source.clip = clip.clip;
                source.loop = clip.isLooping;
                source.Play();
                // The snapshot fade and the delayed stop use the same time, so the other sources
                // are stopped once the fade to this source is done.
                snapshot.TransitionTo(time);
                activePlaylist = playlist;
                delayedStopCoroutine = StartCoroutine(DelayedStopAllExcept(source, time));
            }
        }

        /// <summary>
        /// Called every time a source is played.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        IEnumerator DelayedStopAllExcept(AudioSource source, float time)
        {
            // TransitionToStop also calls this with a null source, which matches none of the
            // fields, so every source is stopped. A new AudioSource field has to be added to this
            // list to be stopped.
            yield return Tools.GetPooledWaitForSeconds(time);

            if (titleAudioSource != source)
            {
                titleAudioSource.Stop();
                titleAudioSource.clip = null;
            }

            if (missionSelectAudioSource != source)
            {
                missionSelectAudioSource.Stop();
                missionSelectAudioSource.clip = null;
            }

            if (merchantAudioSource != source)
            {
                merchantAudioSource.Stop();
                merchantAudioSource.clip = null;
            }

            if (mapAudioSource != source)
            {
                mapAudioSource.Stop();
                mapAudioSource.clip = null;
            }

            if (mapAudioSource2 != source)
            {
                mapAudioSource2.Stop();
                mapAudioSource2.clip = null;
            }

            if (combatAudioSource != source)
            {
                combatAudioSource.Stop();
                combatAudioSource.clip = null;
            }
            
            if (hierarchyAudioSource != source)
            {
                hierarchyAudioSource.Stop();
                hierarchyAudioSource.clip = null;
            }

            if (operationsAudioSource != source)
            {
                operationsAudioSource.Stop();
                operationsAudioSource.clip = null;
            }
            
            if (rebellionEndAudioSource != source)
            {
                rebellionEndAudioSource.Stop();
                rebellionEndAudioSource.clip = null;
            }

            if (campingAudioSource != source)
            {
                campingAudioSource.Stop();
                campingAudioSource.clip = null;
            }
        }

        private void GoToState(MusicState next)
        {
            // An ignored request does not run Exit on the current state either.
            if (disableMusicTransitions)
            {
                return;
            }
            
            if (state != null)
            {
                // Exit runs before the new state is set and entered, so a map or stopped state's
                // pending coroutine is canceled before the next state starts its own transition.
                state.Exit();
            }

            state = next;

            if (state != null)
            {
                state.Enter();
            }
        }

        #endregion

        #region DEBUG METHODS
        private void Update()
        {
            // Debug shortcut, active only when audio debug commands are enabled.
            if (!GameController.DEBUG_AUDIO_COMMANDS_ENABLED)
            {
                return;
            }

            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.M))
            {
                debugMusicIsDisabled = !debugMusicIsDisabled;
                // Zero time mutes or unmutes at once; the current state keeps running.
                ToggleMusic(!debugMusicIsDisabled, 0f);
            }
        }
        #endregion

        #region STATE CLASSES

        /// <summary>
        /// Base for the states. Subclasses hold their fade time and call the controller's private
        /// members from Enter, which nested classes can reach.
        /// </summary>
        abstract class MusicState
        {
            protected MusicController controller;

            public MusicState(MusicController controller)
            {
                this.controller = controller;
            }

            public virtual void Enter()
            {
            }

            public virtual void Exit()
            {
            }

            /// <summary>
            /// Returns the concrete class name, such as MapMusicState.
            /// </summary>
            public virtual string GetStateDebugInfo()
            {
                return GetType().Name;
            }

        }

        class CampingMusicState : MusicState
        {
            float transitionTime;

            public CampingMusicState(MusicController controller, float transitionTime) : base(controller)
            {
                this.transitionTime = transitionTime;
            }

            public override void Enter()
            {
                base.Enter();
                controller.TransitionTo("CampingPlaylist", controller.campingAudioSource, controller.campingSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        class CombatMusicState : MusicState
        {
            float transitionTime;
            Combat combat;

            public CombatMusicState(MusicController controller, float transitionTime, Combat combat) : base(controller)
            {
                this.transitionTime = transitionTime;
                this.combat = combat;
            }

            public override void Enter()
            {
                base.Enter();            
                // Boss and Overlord squads get their own playlists, and any other type gets
                // CombatPlaylist; all three share the combat source and snapshot.
                if(combat.EnemyTeam.Squad.Type == Squad.SquadType.Boss)
                {
                    controller.TransitionTo("BossPlaylist", controller.combatAudioSource, controller.combatSnapshot, transitionTime);
                }
                else if(combat.EnemyTeam.Squad.Type == Squad.SquadType.Overlord)
                {
                    controller.TransitionTo("OverlordPlaylist", controller.combatAudioSource, controller.combatSnapshot, transitionTime);
                }
                else
                    controller.TransitionTo("CombatPlaylist", controller.combatAudioSource, controller.combatSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        class DungeonMusicState : MusicState
        {
            float transitionTime;

            public DungeonMusicState(MusicController controller, float transitionTime) : base(controller)
            {
                this.transitionTime = transitionTime;
            }

            public override void Enter()
            {
                base.Enter();
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        class HierarchyMusicState : MusicState
        {
            float transitionTime;

            public HierarchyMusicState(MusicController controller, float transitionTime) : base(controller)
            {
                this.transitionTime = transitionTime;
            }

            public override void Enter()
            {
                base.Enter();
                controller.TransitionTo("HierarchyPlaylist", controller.hierarchyAudioSource, controller.hierarchySnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        class MapMusicState : MusicState
        {
            float transitionTime;
            private string playlistAddress;
            private Coroutine delayedStart;

            public MapMusicState(MusicController controller, float transitionTime, string playlistAddress) : base(controller)
            {
                this.transitionTime = transitionTime;
                this.playlistAddress = playlistAddress;
            }

            public override void Enter()
            {
                base.Enter();
                // Runs on the controller because states are not MonoBehaviours; the handle lets
                // Exit stop it.
                delayedStart = controller.StartCoroutine(DelayedStart());
            }

            IEnumerator DelayedStart()
            {
                // Example: with the default 0.5 delay, entering combat 0.2 seconds after arriving
                // on a map exits this state first, so the map playlist is never requested.
                yield return Tools.GetPooledWaitForSeconds(controller.mapMusicTransitionDelay);
                controller.TransitionTo(playlistAddress, controller.mapAudioSource, controller.mapSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
                if (delayedStart != null)
                {
                    controller.StopCoroutine(delayedStart);
                }
            }
        }

        class MerchantMusicState : MusicState
        {
            float transitionTime;

            public MerchantMusicState(MusicController controller, float transitionTime) : base(controller)
            {
                this.transitionTime = transitionTime;
            }

            public override void Enter()
            {
                base.Enter();
                controller.TransitionTo("", controller.merchantAudioSource, controller.merchantSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        class MissionSelectMusicState : MusicState
        {
            float transitionTime;

            public MissionSelectMusicState(MusicController controller, float transitionTime) : base(controller)
            {
                this.transitionTime = transitionTime;
            }

            public override void Enter()
            {
                base.Enter();
                // Same address, source and snapshot as CampingMusicState. Once the load has
                // finished, moving between the two states hits the same-address check and the
                // track continues.
                controller.TransitionTo("CampingPlaylist", controller.campingAudioSource, controller.campingSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        class OperationsMusicState : MusicState
        {
            float transitionTime;

            public OperationsMusicState(MusicController controller, float transitionTime) : base(controller)
            {
                this.transitionTime = transitionTime;
            }

            public override void Enter()
            {
                base.Enter();
                controller.TransitionTo("OperationsPlaylist", controller.operationsAudioSource, controller.operationsSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }
        
        class RebelBaseCanteenMusicState : MusicState
        {
            float transitionTime;
            string playlistAddress;

            public RebelBaseCanteenMusicState(MusicController controller, float transitionTime, string playlistAddress) : base(controller)
            {
                this.transitionTime = transitionTime;
                this.playlistAddress = playlistAddress; 
            }

            public override void Enter()
            {
                base.Enter();
                // Like RebelBaseMusicState, plays through the map source pair, so it crossfades
                // with map music and is recorded as the last map address.
                controller.TransitionTo(playlistAddress, controller.mapAudioSource, controller.mapSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        class RebelBaseMusicState : MusicState
        {
            float transitionTime;
            string playlistAddress;
        
            public RebelBaseMusicState(MusicController controller, float transitionTime, string playlistAddress) : base(controller)
            {
                this.transitionTime = transitionTime;
                this.playlistAddress = playlistAddress;
            }

            public override void Enter()
            {
                base.Enter();
                controller.TransitionTo(playlistAddress, controller.mapAudioSource, controller.mapSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        class RebellionEndMusicState : MusicState
        {
            float transitionTime;

            public RebellionEndMusicState(MusicController controller, float transitionTime) : base(controller)
            {
                this.transitionTime = transitionTime;
            }

            public override void Enter()
            {
                base.Enter();
                controller.TransitionTo("CelebrationPlaylist", controller.rebellionEndAudioSource, controller.rebellionEndSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        class StoppedMusicState : MusicState
        {
            float transitionTime;
            private Coroutine doStop;

            public StoppedMusicState(MusicController controller, float transitionTime) : base(controller)
            {
                this.transitionTime = transitionTime;
            }

            public override void Enter()
            {
                base.Enter();
                // Runs on the controller so that Exit can stop it.
                doStop = controller.StartCoroutine(DoStop());
            }

            public override void Exit()
            {
                base.Exit();
                if (doStop != null)
                {
                    controller.StopCoroutine(doStop);
                }
                // TransitionToStop restores the enabled snapshot only when it finishes. Leaving
                // this state early would leave the mixer fading to disabled, so Exit fades back to
                // enabled over one second.
                controller.ToggleMusic(true, 1f);
            }

            IEnumerator DoStop()
            {
                yield return controller.TransitionToStop(transitionTime);
            }
        }

        class TitleMusicState : MusicState
        {
            float transitionTime;

            public TitleMusicState(MusicController controller, float transitionTime) : base(controller)
            {
                this.transitionTime = transitionTime;
            }

            public override void Enter()
            {
                base.Enter();
                controller.TransitionTo("TitlePlaylist", controller.titleAudioSource, controller.titleSnapshot, transitionTime);
            }

            public override void Exit()
            {
                base.Exit();
            }
        }

        #endregion STATE CLASSES
    }
}
