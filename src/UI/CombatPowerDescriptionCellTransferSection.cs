/*
 * Shows one resource transfer line of a power description, and changes nothing on screen until
 * UpdateView runs. Configure only stores the values. UpdateView then picks an icon and colour from
 * the resource context and uses the sign of the amount to choose the to-target or from-target
 * arrow. It also shows the self or random target section according to the target kind, and writes
 * the magnitude as a whole number, with a percent sign when flagged.
 */
using System;
using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Rewired.Integration.UnityUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class CombatPowerDescriptionCellTransferSection : AnimatingPanel
	{
		public enum Context
		{
			Health,
			Shields,
			Armor
		}

		[Header("Transfers")]
		[SerializeField]
		TextMeshProUGUI transferText = null;
		[SerializeField]
		Image transferIcon;
		[SerializeField]
		Image transferTargetIcon;
		[SerializeField]
		GameObject transferToTargetArrow;
		[SerializeField]
		GameObject transferFromTargetArrow;
		[SerializeField]
		GameObject transferSelfTargetSection;
		[SerializeField]
		GameObject transferRandomTargetSection;

		/// <summary>
		/// The sign carries the direction: a positive amount flows toward the target, a negative
		/// one comes from it, and only the magnitude is printed.
		/// </summary>
		private float transferAmount = 0;
		private bool isPercent = false;
		private Power.PowerTarget target;
		private Power.PowerHostility hostility;
		private Sprite targetSprite = null;
		private Context context;

		/// <summary>
		/// Initialises lazily on first use and only stores the values; call UpdateView afterwards
		/// to apply them.
		/// </summary>
		public void Configure( Context context, float transferAmount, bool isPercent, Power.PowerTarget target, Power.PowerHostility hostility, Sprite targetSprite )
		{
			if ( !isInitialized )
			{
				Init();
			}

			this.context     = context;
			this.transferAmount = transferAmount;
			this.isPercent   = isPercent;
			this.target      = target;
			this.hostility   = hostility;
			this.targetSprite = targetSprite;
		}

		public void UpdateView()
		{
			if ( transferTargetIcon != null )
			{
				transferTargetIcon.sprite = targetSprite;
				// Only Ally hostility gets the ally tint; every other hostility value is drawn in
				// the enemy colour.
				transferTargetIcon.color  = ( ( hostility == Power.PowerHostility.Ally ) ? UIColours.ALLY_COLOUR : UIColours.ENEMY_COLOUR );
			}

			transferSelfTargetSection.SetActive( target == Power.PowerTarget.Self );
			// Random and OtherRandom share one section, and any other target kind leaves both
			// sections hidden unless it is Self.
			transferRandomTargetSection.SetActive( target == Power.PowerTarget.Random || target == Power.PowerTarget.OtherRandom );

			// Example: an amount of 25 shows only the to-target arrow, -25 shows only the
			// from-target arrow, and 0 hides both.
			transferToTargetArrow.SetActive( transferAmount > 0 );
			transferFromTargetArrow.SetActive( transferAmount < 0 );


			Color col    = Color.white;
			Sprite sprite = null;

			// A context outside these three cases leaves the icon sprite null and the icon and
			// text white.
			switch ( context )
			{
				case Context.Armor:
					sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR);
					col = UIColours.ARMOR_COLOUR;
					break;
				case Context.Health:
					sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH);
					col = UIColours.HEAL_COLOUR;
					break;
				case Context.Shields:
					sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD);
					col = UIColours.SHIELD_COLOUR;
					break;
			}

			transferIcon.sprite      = sprite;
			transferIcon.color       = col;
			transferText.color = col;

			if ( isPercent == false )
			{
				// The "0" format rounds the magnitude to a whole number, so -12.6 shows "13", and
				// the percent branch shows "13%".
				transferText.text = Mathf.Abs( transferAmount ).ToString( "0" );
			}
			else
			{
				transferText.text = string.Format( "{0}%", Mathf.Abs( transferAmount ).ToString( "0" ) );
			}
		}
	}
}
