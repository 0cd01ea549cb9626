using Peltetix.SRRW.Engine;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// A base class for map related events. Handles the connecting to the game.
	/// </summary>
	public abstract class BaseAnimatingMapInfoPanel : AnimatingPanel
	{
		bool showing;
		bool suppressed;
		/// <summary>
		/// Set only when an event or cinematic hides a visible panel, so the finish handlers
		/// re-show just what they hid and never a panel the caller hid.
		/// </summary>
		bool forceHidden;

		/// <summary>
		/// Called whenever the panel should be shown and whenever the game event state allows for it.
		/// </summary>
		/// <param name="time">The amount of time to show the panel.</param>
		protected abstract void ShowInternal(float time = -1);

		/// <summary>
		/// Called whenever the panel should be hidden.
		/// </summary>
		/// <param name="time">The amount of time to hide the panel.</param>
		protected abstract void HideInternal(float time = -1);

		/// <summary>
		/// Show the cell.
		/// </summary>
		public void Show(float time = -1)
		{
			// The caller's request is stored even while suppressed. A Show made during suppression
			// leaves forceHidden false, so the finish handlers will not show it.
			showing = true;

			if (!suppressed)
			{
				ShowInternal(time);
			}
		}

		/// <summary>
		/// Hide the cell.
		/// </summary>
		public void Hide(float time = -1)
		{
			showing = false;

			if (!suppressed)
			{
				HideInternal(time);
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
			// One suppressed flag serves both events and cinematics, so whichever finish handler
			// runs first lifts suppression.
			suppressed = true;

			if (showing)
			{
				forceHidden = true;
				HideInternal();
			}
		}

		void OnFinishedEventTriggers()
		{
			suppressed = false;

			if (forceHidden && showing)
			{
				// Cleared before showing so a second finish handler does not show the panel again.
				forceHidden = false;
				ShowInternal();
			}
		}

		void OnCinematicTriggered(MapCinematic mapCinematic)
		{
			suppressed = true;

			if (showing)
			{
				forceHidden = true;
				HideInternal();
			}
		}

		void OnCinematicFinished()
		{
			suppressed = false;

			if (forceHidden && showing)
			{
				forceHidden = false;
				ShowInternal();
			}
		}
	}
}
