/*
 * Extends the basic UI listener with one Rewired action: pressing it raises the enter-inspection
 * event and releasing it raises the exit event, so inspection lasts while the button is held. Both
 * events start with an empty handler, so they can be raised without a null check.
 */
namespace Peltetix.SRRW.UI
{
	public class CamaraderieInputListener : BasicUIInputListener
	{
		public const string ENGAGE_CAMARADERIE_MATRIX = "EngageCamaraderieMatrix";

		public event System.Action OnEnterCamaraderieInspectionMode = () => {};
		public event System.Action OnExitCamaraderieInspectionMode = () => {};

		protected override void UpdateInput(Rewired.Player player)
		{
			base.UpdateInput(player);

			if( player.GetButtonDown( ENGAGE_CAMARADERIE_MATRIX ) )
			{
				OnEnterCamaraderieInspectionMode();
			}

			if( player.GetButtonUp( ENGAGE_CAMARADERIE_MATRIX ) )
			{
				OnExitCamaraderieInspectionMode();
			}
		}
	}
}
