using Peltetix.SRRW.Engine;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// A base class for map related events. Handles the connecting to the game.
	/// </summary>
	public abstract class BaseMapInfoPanel : GameMonoBehaviour
	{
		/// <summary>
		/// Set in OnDestroy so subclasses can tell that the panel has been destroyed.
		/// </summary>
		protected bool isDestroyed;
		bool showing;
		/// <summary>
		/// While true, Show and Hide only record the request in showing. The finish handlers apply
		/// it when suppression ends.
		/// </summary>
		bool suppressed;

		/// <summary>
		/// Called whenever the panel should be shown and whenever the game event state allows for it.
		/// </summary>
		protected abstract void ShowInternal();

		/// <summary>
		/// Called whenever the panel should be hidden.
		/// </summary>
		protected abstract void HideInternal();

		/// <summary>
		/// Show the cell.
		/// </summary>
		public void Show()
		{
			showing = true;

			if (!suppressed)
			{
				ShowInternal();
			}
		}

		/// <summary>
		/// Hide the cell.
		/// </summary>
		public void Hide()
		{
			showing = false;

			if (!suppressed)
			{
				HideInternal();
			}
		}

		/// <inheritdoc/>
		void Awake()
		{
			ConnectGameHandlers();
		}

		/// <inheritdoc/>
		void OnDestroy()
		{
			// Set before disconnecting, so it is already true while the handlers are being
			// removed.
			isDestroyed = true;
			DisconnectGameHandlers();
		}

		/// <inheritdoc/>
		protected override void OnGameConnected(SRRWGame game)
		{
			game.EventDirector.OnEventTriggered += OnEventTriggered;
			game.EventDirector.OnFinishedEventTriggers += OnFinishedEventTriggers;
			game.EventDirector.OnCinematicTriggered += OnCinematicTriggered;
			game.EventDirector.OnCinematicFinished += OnCinematicFinished;
		}

		/// <inheritdoc/>
		protected override void OnGameDisconnected(SRRWGame game)
		{
			game.EventDirector.OnEventTriggered -= OnEventTriggered;
			game.EventDirector.OnFinishedEventTriggers -= OnFinishedEventTriggers;
			game.EventDirector.OnCinematicTriggered -= OnCinematicTriggered;
			game.EventDirector.OnCinematicFinished -= OnCinematicFinished;
		}

		void OnEventTriggered(EventStage eventStage)
		{
			suppressed = true;

			if (showing)
			{
				HideInternal();
			}
		}

		void OnFinishedEventTriggers()
		{
			suppressed = false;

			// Re-shows whenever showing is true, including a Show requested during suppression.
			// One flag covers both events and cinematics.
			if (showing)
			{
				ShowInternal();
			}
		}

		void OnCinematicTriggered(MapCinematic mapCinematic)
		{
			suppressed = true;

			if (showing)
			{
				HideInternal();
			}
		}

		void OnCinematicFinished()
		{
			suppressed = false;

			if (showing)
			{
				ShowInternal();
			}
		}
	}
}
