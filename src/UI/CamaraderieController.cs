/*
 * Hosts the camaraderie UI: it holds the scene references, listens for the engine starting a
 * camaraderie game, and runs one state object at a time through GoToState. Toggle picks the
 * confirm-prompt or direct opening state, or the closing state, and raises OnToggled. Transitions
 * run as coroutines, so the old state's Exit finishes before the new state is stored and entered.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
	public partial class CamaraderieController : GameMonoBehaviour
	{
		/// <summary>
		/// When false, engine games that start are not forwarded to the current state, so the UI
		/// opens only through Toggle.
		/// </summary>
		[SerializeField] private bool							autoToggleWhenCamaraderieGameStarts = true;
		[SerializeField] private CamaraderieInputListener		inputListener			= null;
		/// <summary> Primary view object for the Camaraderie System; manages all 2D elements. </summary>
		[SerializeField] private CamaraderieView				view					= null;
		/// <summary> Secondary view object for 3D world elements. </summary>
		[SerializeField] private CamaraderieWorldView			worldView				= null;
		[SerializeField] private CamaraderieMissionSelectController	missionSelectCamaraderieController = null;
		[SerializeField] private DialoguePopup					dialoguePopup			= null;

		[Header("Audio")]
		[SerializeField] private AudioClip						cardUsedAudio				= null;
		[SerializeField] private AudioClip						cardBurnsAudio				= null;
		[SerializeField] private AudioClip						cardGivesBuffAudio			= null;
		[SerializeField] private AudioClip						relationshipLevelUpAudio	= null;

		/// <summary> Current transient state of the Camaraderie controller. </summary>
		private CamaraderieState								state						= null; // assigned in `Awake()`.

		// ------------------------------------------------------------
		// properties

		public bool IsDiningScene { get; private set; } = false;
		public CamaraderieInputListener InputListener { get { return inputListener; } }
		public CamaraderieView View { get { return view; } }
		public CamaraderieWorldView WorldView { get { return worldView; } }
		public CamaraderieMissionSelectController MissionSelectCamaraderieController { get { return missionSelectCamaraderieController; } }
		public ICamaraderieGame CamaraderieGame { get { return Game.CurrentCamaraderieGame; } }
		/// <summary>
		/// The current hand only while the engine is awaiting an action or selecting a target; null
		/// otherwise, including when no game exists.
		/// </summary>
		public IHand CurrentHand
		{
			get
			{
				if (CamaraderieGame != null)
				{
					if (CamaraderieGame.CurrentState is IAwaitingActionState)
					{
						return (CamaraderieGame.CurrentState as IAwaitingActionState).CurrentHand;
					}
					else if (CamaraderieGame.CurrentState is ISelectingTargetState)
					{
						return (CamaraderieGame.CurrentState as ISelectingTargetState).CurrentHand;
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Every state except hidden and closing counts as on, including the confirmation prompt.
		/// Because state changes only after the outgoing Exit completes, this still reports the old
		/// state during a transition.
		/// </summary>
		public bool IsToggledOn
		{
			get { return !(state is CamaraderieHiddenState) && !(state is CamaraderieClosingState); }
		}

		// ------------------------------------------------------------
		// events

		/// <summary> Raised when this is toggled on/off. </summary>
		public event System.Action<bool>						OnToggled = (bool a) => { };

		// ------------------------------------------------------------
		// mono

		private void Awake()
		{
			view.Controller = this;
			// With no previous state to exit, the hidden state is stored at once, before the game
			// handlers are connected.
			GoToState(new CamaraderieHiddenState(this));
			ConnectGameHandlers();
		}

		private void OnDestroy()
		{
			// Null runs the current state's Exit and leaves no state, provided the object is still
			// active.
			GoToState(null);
			DisconnectGameHandlers();
		}

		protected override void OnGameConnected(SRRWGame game)
		{
			game.OnCamaraderieGameStarted += OnCamaraderieGameStarted;
			// A game already running when the connection is made is handled as if it had just
			// started.
			if (game.CurrentCamaraderieGame != null)
			{
				OnCamaraderieGameStarted(game.CurrentCamaraderieGame);
			}
		}

		protected override void OnGameDisconnected(SRRWGame game)
		{
			game.OnCamaraderieGameStarted -= OnCamaraderieGameStarted;
		}

		// ------------------------------------------------------------
		// public methods

		/// <summary> Toggles this while in Camping mode. </summary>
		public void Toggle(bool enable, bool showConfirmationPrompt = true)
		{
			// Enabling needs the UI to be off and the game's permission; OnToggled is raised when
			// the transition is requested, not when it completes.
			if (enable && !IsToggledOn && Game.CanStartCamaraderieGame())
			{
				if (showConfirmationPrompt)
				{
					GoToState(new CamaraderieConfirmOpeningState(this));
				}
				else
				{
					GoToState(new CamaraderieOpeningState(this));
				}
				OnToggled(true);
			}
			else if (!enable && IsToggledOn)
			{
				GoToState(new CamaraderieClosingState(this));
				OnToggled(false);
			}
		}

		// ------------------------------------------------------------
		// system listeners

		/// <summary> Transitions to another state. </summary>
		private void GoToState(CamaraderieState next)
		{
			// Requests are dropped while the object is inactive, because coroutines cannot start
			// then.
			if ((gameObject != null) && gameObject.activeInHierarchy)
			{
				StartCoroutine(DoGoToState(next));
			}
		}

		private IEnumerator DoGoToState(CamaraderieState next)
		{
			if (state != null) yield return state.Exit();
			state = next;
			if (state != null) yield return state.Enter();
		}

		private void OnCamaraderieGameStarted(ICamaraderieGame camaraderieGame)
		{
			if (autoToggleWhenCamaraderieGameStarts)
			{
				// Only the hidden state acts on this; in any other state a newly started game is
				// ignored here.
				state.OnCamaraderieGameStarted(camaraderieGame);
			}
		}
	}
}
