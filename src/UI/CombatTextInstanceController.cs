/*
 * Shows one floating combat label for a unit. A caller gives the instance its controller and slot
 * number, then calls one ConfigureFor method. That method loads an in/out preset pair into the
 * inner label panel, places the label with SetTextPosition, and sets icon, text, colour and font
 * size. Most configure methods then start the show animation and a timed hide. The hide fades the
 * label out, raises OnTextAnimationComplete and destroys the object. Some methods also load an
 * Addressables effect prefab, optionally a size variant, and spawn it at UnitCenterPosition.
 * OnDestroy releases that load and notifies the controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Derives from AnimatingPanel, so SetVisible on this component drives the outer panel, while
	/// labelAnimatingPanel runs the label's own presets independently.
	/// </summary>
	public class CombatTextInstanceController : AnimatingPanel
	{
		/// <summary>
		/// The severity-scaled damage methods map High severity to LARGE, Med to NORMAL and any
		/// other result to SMALL.
		/// </summary>
		private const int LARGE_FONT_SIZE = 90;
		private const int NORMAL_FONT_SIZE = 72;
		private const int SMALL_FONT_SIZE = 60;
		/// <summary>
		/// EFFECT_FONT_SIZE is for status words and effect names; ABSORBED_DAMAGE_FONT_SIZE is for
		/// the deflected readout and the deflected label.
		/// </summary>
		private const int EFFECT_FONT_SIZE = 42;
		private const int ABSORBED_DAMAGE_FONT_SIZE = 36;

		[Header("Text Instance")]
		[SerializeField]
		private TextMeshProUGUI labelText;
		/// <summary>
		/// The inner panel whose in/out presets are swapped on every configure call; its fade-out
		/// timing decides when the object is destroyed.
		/// </summary>
		[SerializeField]
		private AnimatingPanel labelAnimatingPanel;
		/// <summary>
		/// Damage, gain and transfer methods set its sprite; text-only messages disable it, and
		/// ResetInstance clears and disables it.
		/// </summary>
		[SerializeField]
		private Image icon;

		[Header("Animations")]
		[SerializeField]
		private AnimatingPanelPresetAsset damageAnimatingInPreset;
		[SerializeField]
		private AnimatingPanelPresetAsset damageAnimatingOutPreset;
		[SerializeField]
		private AnimatingPanelPresetAsset statGainAnimatingInPreset;
		[SerializeField]
		private AnimatingPanelPresetAsset statGainAnimatingOutPreset;
		[SerializeField]
		private AnimatingPanelPresetAsset effectAnimatingInPreset;
		[SerializeField]
		private AnimatingPanelPresetAsset effectAnimatingOutPreset;
		[SerializeField]
		private AnimatingPanelPresetAsset miscellaneousAnimatingInPreset;
		[SerializeField]
		private AnimatingPanelPresetAsset miscellaneousAnimatingOutPreset;

		[Header("Effects")]
		[SerializeField]
		private GameObject damageNumberEffects;
		[SerializeField]
		private GameObject healNumberEffects;
		[SerializeField]
		private GameObject affectionNumberEffects;
		/// <summary>
		/// Base Addressables keys passed to LoadEffect; a size variant is looked up as the key plus
		/// "_" plus the size string.
		/// </summary>
		[SerializeField]
		private string shieldsDownEffectsAddress;
		[SerializeField]
		private string armorBreakEffectsAddress;
		[SerializeField]
		private string interruptEffectsAddress;
		[SerializeField]
		private string delayedEffectsAddress;
		[SerializeField]
		private string breakEffectsAddress;

		[Header("Absorbed Damage")]
		[SerializeField]
		private GameObject absorbedDamageRoot;
		[SerializeField]
		private TextMeshProUGUI absorbedDamageText;

		[Header("Text Materials")]
		[SerializeField]
		private Material damageMaterial;
		[SerializeField]
		private Material shieldDamageMaterial;
		[SerializeField]
		private Material armorDamageMaterial;

		[Header("Colours")]
		[SerializeField]
		private VertexGradient healthDamageColour;
		[SerializeField]
		private VertexGradient healthHealColour;
		[SerializeField]
		private VertexGradient shieldDamageColour;
		[SerializeField]
		private VertexGradient armorDamageColour;
		[SerializeField]
		private VertexGradient armorBreakColour;
		[SerializeField]
		private VertexGradient shieldsDownColour;
		[SerializeField]
		private VertexGradient interruptedColour;
		[SerializeField]
		private VertexGradient delayedColour;
		[SerializeField]
		private VertexGradient breakColour;
		[SerializeField]
		private VertexGradient counteredColour;
		[SerializeField]
		private VertexGradient guardedColour;
		[SerializeField]
		private VertexGradient tauntedColour;
		[SerializeField]
		private VertexGradient reflectedColour;
		[SerializeField]
		private VertexGradient deflectedColour;
		[SerializeField]
		private VertexGradient firstStrikeColour;
		[SerializeField]
		private VertexGradient criticalHitColour;
		[SerializeField]
		private VertexGradient effectAppliedColour;
		[SerializeField]
		private VertexGradient effectExpiredColour;
		[SerializeField]
		private VertexGradient affectionColour;
		[SerializeField]
		private VertexGradient cardGainedColour;
		[SerializeField]
		private VertexGradient cardLostColour;
		[SerializeField]
		private VertexGradient cardReactionAnnouncementColour;
		[SerializeField]
		private VertexGradient noActionAvailableColour;

		[Header("Audio")]
		[SerializeField]
		private AudioClip shieldsDownAudio;
		[SerializeField]
		private AudioClip armorBreakAudio;
		[SerializeField]
		private AudioClip interruptAudio;
		[SerializeField]
		private AudioClip breakAudio;

		/// <summary>
		/// Step size in local units for placement. With the default 15, SetTextPosition jitters x
		/// by up to ±30 and moves y by 15 per slot. ConfigureForAffection moves y by 90 or 105.
		/// </summary>
		[SerializeField]
		private float adjustmentAmount = 15f;

		private Transform cachedTransform;
		private Coroutine hideCoroutine;
		private Coroutine lastDitchHideCoroutine;
		/// <summary>
		/// Handle of the effect prefab load; OnEffectLoaded releases it on failure, otherwise
		/// OnDestroy releases it while still valid.
		/// </summary>
		private AsyncOperationHandle<GameObject> loadedEffectHandle;
		/// <summary>
		/// Lookup for a sized effect variant; OnResourceLocationLoaded releases the handle it is
		/// given once the asset load is started.
		/// </summary>
		private AsyncOperationHandle<IList<IResourceLocation>> resourceLocationHandle;
		/// <summary>
		/// Base effect address remembered so OnResourceLocationLoaded can fall back to it when no
		/// sized variant is found.
		/// </summary>
		private string defaultSizeLoadAddress;

		/// <summary>
		/// Set through SetController and told by OnDestroy that this instance is gone.
		/// </summary>
		private ICombatTextController controller;
		/// <summary>
		/// Vertical slot index; SetTextPosition multiplies it by adjustmentAmount. The default 0
		/// leaves y where it was.
		/// </summary>
		private int positionNumber;
		/// <summary>
		/// SetTextPosition randomises the position once and stores it in firstSetPosition. Later
		/// configure calls on the same instance reuse it, so the label doesn't jump.
		/// </summary>
		private bool hasPositionBeenSetOnce;
		private Vector3 firstSetPosition;

		/// <summary>
		/// Lazily cached transform, fetched on first access and reused every frame by Update.
		/// </summary>
		public Transform CachedTransform
		{
			get
			{
				if (cachedTransform == null)
				{
					cachedTransform = GetComponent<Transform>();
				}
				return cachedTransform;
			}
		}

		/// <summary>
		/// World position that a loaded effect clone is moved to; it must be set before the
		/// asynchronous load completes to take effect.
		/// </summary>
		public Vector3 UnitCenterPosition
		{
			get;
			set;
		}

		/// <summary>
		/// A disable destroys the instance, so this only matters when an enable comes before that
		/// destroy takes effect.
		/// </summary>
		void OnEnable()
		{
			if (lastDitchHideCoroutine != null)
			{
				StopCoroutine(lastDitchHideCoroutine);
			}
		}

		/// <summary>
		/// Disabling ends the instance's life. A pending hide has its outer panel snapped hidden
		/// with zero duration, all coroutines stop, completion is raised, and the object is
		/// destroyed unless isDestroyed is set.
		/// </summary>
		void OnDisable()
		{
			if (hideCoroutine != null)
			{
				SetVisible(false, 0);
			}
			StopAllCoroutines();
			hideCoroutine = null;
			lastDitchHideCoroutine = null;

			// Listeners hear completion here as well as from DoWaitThenHide, so a listener may be
			// called more than once for one instance.
			OnTextAnimationComplete();
			if (!isDestroyed)
			{
				Tools.SafeDestroy(gameObject);
			}
		}

		/// <summary>
		/// Resets world rotation every frame, so a rotating parent never tilts the label.
		/// </summary>
		private void Update()
		{
			// Ensure that the text is always facing forward
			CachedTransform.rotation = Quaternion.identity;
		}

		/// <summary>
		/// Releases the effect handle only while it is valid, then calls ReleaseTextInstance on the
		/// controller, if one was set.
		/// </summary>
		void OnDestroy()
		{
			if (loadedEffectHandle.IsValid())
			{
				Addressables.Release(loadedEffectHandle);
			}
			if (controller != null)
			{
				controller.ReleaseTextInstance();
			}
		}

		/// <summary>
		/// Clears text and icon, resets local transform and hides the absorbed readout. Font style,
		/// gradient, material and the remembered first position are left as they were.
		/// </summary>
		public void ResetInstance()
		{
			labelText.text = string.Empty;
			icon.sprite = null;
			icon.enabled = false;
			CachedTransform.localPosition = Vector3.zero;
			CachedTransform.localRotation = Quaternion.identity;
			CachedTransform.localScale = Vector3.one;
			absorbedDamageRoot.SetActive(false);
		}

		public void SetController(ICombatTextController controller)
		{
			this.controller = controller;
		}

		/// <summary>
		/// SetTextPosition reads this only on its first run, so it must be set before the first
		/// configure call to have any effect.
		/// </summary>
		public void SetTextPositionNumber(int position)
		{
			positionNumber = position;
		}

		/// <summary>
		/// For the configure methods that don't start the animation themselves: damage, armor
		/// damage, shield damage, deflected and energy damage. Holds 1.5 s, then fades out over the
		/// label's default time.
		/// </summary>
		public void PlayDamageTextAnimation()
		{
			StartShowAnimation();
			WaitThenHide(1.5f, -1);
		}

		/// <summary>
		/// Amounts arrive positive and are shown negated and truncated toward zero: 37.8 becomes
		/// (int)-37.8 = -37, shown as "-37". Severity uses the ratio amount / maxAmount.
		/// </summary>
		public void ConfigureForDamage(float amount, float maxAmount, float deflectedAmount, bool isCrit)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(damageAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(damageAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH_DAMAGE_TEXT);
			// On a crit only the gradient changes; the text keeps whatever shared material
			// labelText already holds.
			if (!isCrit)
			{
				labelText.fontSharedMaterial = damageMaterial;
				labelText.colorGradient = healthDamageColour;
			}
			else
			{
				labelText.colorGradient = criticalHitColour;
			}
			labelText.text = Tools.GetPooledStringFromInt((int)-amount);
			// Example: 45 damage against a max of 100 passes 0.45 as a health ratio. A maxAmount
			// of 0 gives an infinite or NaN ratio, whose handling lies with GetDamageSeverity.
			var severity = UIAtlasController.GetDamageSeverity(amount / maxAmount, UIAtlasController.DamageType.Health);
			labelText.fontSize = severity == UIAtlasController.DamageSeverity.High ? LARGE_FONT_SIZE : severity == UIAtlasController.DamageSeverity.Med ? NORMAL_FONT_SIZE : SMALL_FONT_SIZE;

			// Shown only for 1 or more, so 0.6 deflected stays hidden even though the "0" format
			// would print it as "1". The text is written either way.
			absorbedDamageRoot.SetActive(deflectedAmount >= 1);
			absorbedDamageText.text = deflectedAmount.ToString("0");
			absorbedDamageText.fontSize = ABSORBED_DAMAGE_FONT_SIZE;

			if (damageNumberEffects != null)
			{
				damageNumberEffects.SetActive(true);
			}
		}

		/// <summary>
		/// Same flow as ConfigureForDamage with the armor icon, material and gradient. Severity is
		/// scored as DamageType.Armor, and there is no crit or deflected handling.
		/// </summary>
		public void ConfigureForArmorDamage(float amount, float maxAmount)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(damageAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(damageAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR_DAMAGE_TEXT);
			labelText.fontSharedMaterial = armorDamageMaterial;
			labelText.colorGradient = armorDamageColour;
			labelText.text = Tools.GetPooledStringFromInt((int)-amount);
			var severity = UIAtlasController.GetDamageSeverity(amount / maxAmount, UIAtlasController.DamageType.Armor);
			labelText.fontSize = severity == UIAtlasController.DamageSeverity.High ? LARGE_FONT_SIZE : severity == UIAtlasController.DamageSeverity.Med ? NORMAL_FONT_SIZE : SMALL_FONT_SIZE;

			if (damageNumberEffects != null)
			{
				damageNumberEffects.SetActive(true);
			}
		}

		/// <summary>
		/// Same flow as ConfigureForArmorDamage with the shield icon, material and gradient, and
		/// severity scored as DamageType.Shield.
		/// </summary>
		public void ConfigureForShieldDamage(float amount, float maxAmount)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(damageAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(damageAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD_DAMAGE_TEXT);
			labelText.fontSharedMaterial = shieldDamageMaterial;
			labelText.colorGradient = shieldDamageColour;
			labelText.text = Tools.GetPooledStringFromInt((int)-amount);
			var severity = UIAtlasController.GetDamageSeverity(amount / maxAmount, UIAtlasController.DamageType.Shield);
			labelText.fontSize = severity == UIAtlasController.DamageSeverity.High ? LARGE_FONT_SIZE : severity == UIAtlasController.DamageSeverity.Med ? NORMAL_FONT_SIZE : SMALL_FONT_SIZE;

			if (damageNumberEffects != null)
			{
				damageNumberEffects.SetActive(true);
			}
		}

		/// <summary>
		/// Shows the localized deflected word at the small absorbed size and puts the rounded
		/// amount in the absorbed readout; no severity scaling.
		/// </summary>
		public void ConfigureForDamageDeflected(float amount)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(damageAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(damageAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR_DAMAGE_TEXT);
			labelText.text = Game.GetUIString("combatTextDamageDeflected");
			labelText.colorGradient = deflectedColour;
			labelText.fontSize = ABSORBED_DAMAGE_FONT_SIZE;

			absorbedDamageRoot.SetActive(true);
			absorbedDamageText.text = amount.ToString("0");
			absorbedDamageText.fontSize = ABSORBED_DAMAGE_FONT_SIZE;
		}

		/// <summary>
		/// The icon and top of the gradient take the energy colour, the bottom stays white. A
		/// positive amount is rounded with a plus: 2.6 gives "+3". Zero or less is truncated: -2.6
		/// gives "-2".
		/// </summary>
		public void ConfigureForEnergyDamage(float amount, float maxAmount, EnergyTypeData energyData)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(damageAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(damageAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetEnergySprite(energyData.icon);
			Color colour = Color.white;
			// TryParseHtmlString may overwrite the out value on failure, so white is reassigned
			// explicitly rather than relying on the initializer.
			if (!ColorUtility.TryParseHtmlString(energyData.colour, out colour)) colour = Color.white;
			icon.color = colour;
			VertexGradient textColour = new VertexGradient(colour, colour, Color.white, Color.white);
			labelText.colorGradient = textColour;
			labelText.text = amount > 0 ? "+" + amount.ToString("0") : Tools.GetPooledStringFromInt((int)amount);
			labelText.fontSize = 30;
		}

		/// <summary>
		/// Unlike the other damage methods this sets a flat labelText.color and starts the show and
		/// hide itself. Severity is scored as health damage.
		/// </summary>
		public void ConfigureForElementalDamage(float amount, float maxAmount, ElementalType elementalType, float elementalOffset)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(damageAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(damageAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetElementalSprite(elementalType.ElementalTypeData.icon);
			icon.color = elementalType.Color1;
			labelText.color = elementalType.Color1;
			labelText.text = Tools.GetPooledStringFromInt((int)-amount);
			var severity = UIAtlasController.GetDamageSeverity(amount / maxAmount, UIAtlasController.DamageType.Health);
			labelText.fontSize = severity == UIAtlasController.DamageSeverity.High ? LARGE_FONT_SIZE : severity == UIAtlasController.DamageSeverity.Med ? NORMAL_FONT_SIZE : SMALL_FONT_SIZE;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);

			if (damageNumberEffects != null)
			{
				damageNumberEffects.SetActive(true);
			}
		}

		/// <summary>
		/// Uses the stat-gain presets and the heal effect object; the amount is rounded with a
		/// leading plus, e.g. 4.5 gives "+4" or "+5" per the "0" format's midpoint rule.
		/// </summary>
		public void ConfigureForArmorGain(float amount)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(statGainAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(statGainAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR_DAMAGE_TEXT);
			labelText.fontSharedMaterial = armorDamageMaterial;
			labelText.colorGradient = armorDamageColour;
			labelText.text = "+" + amount.ToString("0");
			labelText.fontSize = NORMAL_FONT_SIZE;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);

			if (healNumberEffects != null)
			{
				healNumberEffects.SetActive(true);
			}
		}

		/// <summary>
		/// A gain of zero or less shows a localized string at the small size instead of a number.
		/// </summary>
		public void ConfigureForShieldGain(float amount)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(statGainAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(statGainAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD_DAMAGE_TEXT);
			labelText.fontSharedMaterial = shieldDamageMaterial;
			labelText.colorGradient = shieldDamageColour;
			labelText.text = amount > 0 ? "+" + amount.ToString("0") : Game.GetUIString("combatTextShieldGainZero");
			labelText.fontSize = amount > 0 ? NORMAL_FONT_SIZE : SMALL_FONT_SIZE;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);

			if (healNumberEffects != null)
			{
				healNumberEffects.SetActive(true);
			}
		}

		/// <summary>
		/// No sign prefix; heals share the health damage material and gradient and differ from
		/// damage only in presets, number format and effect object.
		/// </summary>
		public void ConfigureForHeal(float amount)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(statGainAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(statGainAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH_DAMAGE_TEXT);
			labelText.fontSharedMaterial = damageMaterial;
			labelText.colorGradient = healthDamageColour;
			labelText.text = amount.ToString("0");
			labelText.fontSize = NORMAL_FONT_SIZE;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);

			if (healNumberEffects != null)
			{
				healNumberEffects.SetActive(true);
			}
		}

		/// <summary>
		/// The plus is added only for positive amounts. Negative values already carry a minus from
		/// formatting, and 0 shows as "0".
		/// </summary>
		public void ConfigureForHealthTransfer(float amount)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(statGainAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(statGainAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH);
			labelText.fontSharedMaterial = damageMaterial;
			labelText.colorGradient = healthDamageColour;
			labelText.text = (amount > 0 ? "+" : "") + amount.ToString("0");
			labelText.fontSize = NORMAL_FONT_SIZE;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);
		}

		public void ConfigureForArmorTransfer(float amount)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(statGainAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(statGainAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR);
			labelText.fontSharedMaterial = armorDamageMaterial;
			labelText.colorGradient = armorDamageColour;
			labelText.text = (amount > 0 ? "+" : "") + amount.ToString("0");
			labelText.fontSize = NORMAL_FONT_SIZE;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);
		}

		public void ConfigureForShieldTransfer(float amount)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(statGainAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(statGainAnimatingOutPreset);

			SetTextPosition();

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD_DAMAGE_TEXT);
			labelText.fontSharedMaterial = shieldDamageMaterial;
			labelText.colorGradient = shieldDamageColour;
			labelText.text = (amount > 0 ? "+" : "") + amount.ToString("0");
			labelText.fontSize = NORMAL_FONT_SIZE;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);
		}

		/// <summary>
		/// With null energyTypeData the &amp;&amp; short-circuits, so the colour stays white. The
		/// icon and a flat text colour both take the colour.
		/// </summary>
		public void ConfigureForEnergyTransfer(float amount, EnergyTypeData energyTypeData)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(statGainAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(statGainAnimatingOutPreset);

			SetTextPosition();

			Color colour = Color.white;
			if (energyTypeData != null && !ColorUtility.TryParseHtmlString(energyTypeData.colour, out colour)) colour = Color.white;

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ENERGY);
			icon.color = colour;
			labelText.color = colour;
			labelText.text = (amount > 0 ? "+" : "") + amount.ToString("0");
			labelText.fontSize = 30;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);
		}

		/// <summary>
		/// Skips SetTextPosition and offsets y from the current position instead: with
		/// adjustmentAmount 15 that is +90 in a dining scene, +105 otherwise. Repeated calls stack
		/// the offset.
		/// </summary>
		public void ConfigureForAffection(float amount, bool isDiningScene)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(statGainAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(statGainAnimatingOutPreset);

			float modifier = isDiningScene ? 6f : 7f;
			transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y + adjustmentAmount * modifier, transform.localPosition.z);

			icon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_AFFECTION_DAMAGE_TEXT);
			labelText.colorGradient = affectionColour;
			labelText.text = amount.ToString("0");
			labelText.fontSize = NORMAL_FONT_SIZE;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);

			if (affectionNumberEffects != null)
			{
				affectionNumberEffects.SetActive(true);
			}
		}

		/// <summary>
		/// Status word with a 0.25 s hold. It also loads the interrupt effect, using effectSize as
		/// an optional variant suffix.
		/// </summary>
		public void ConfigureForInterruption(string effectSize = null)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextInterrupted");
			labelText.colorGradient = interruptedColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(0.25f, -1);

			LoadEffect(effectSize, interruptEffectsAddress);

			// Audio plays only when both AudioController and CombatController are non-null.
			if (AudioController != null && CombatController != null) 
				AudioController.Play(interruptAudio, 1, false, AudioController.MixerGroup.UIDucking);
		}

		/// <summary>
		/// Same flow as the interruption message, but at LARGE_FONT_SIZE with the break gradient,
		/// effect and clip.
		/// </summary>
		public void ConfigureForBreak(string effectSize = null)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextBreak");
			labelText.colorGradient = breakColour;
			labelText.fontSize = LARGE_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(0.25f, -1);

			LoadEffect(effectSize, breakEffectsAddress);

			if (AudioController != null && CombatController != null) 
				AudioController.Play(breakAudio, 1, false, AudioController.MixerGroup.UIDucking);
		}

		public void ConfigureForShieldsDown(string effectSize = null)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextShieldsDown");
			labelText.colorGradient = shieldsDownColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(0.25f, -1);

			LoadEffect(effectSize, shieldsDownEffectsAddress);

			if (AudioController != null && CombatController != null) 
				AudioController.Play(shieldsDownAudio, 1, false, AudioController.MixerGroup.UIDucking);
		}

		public void ConfigureForArmorBreak(string effectSize = null)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextArmorBreak");
			labelText.colorGradient = armorBreakColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(0.25f, -1);

			LoadEffect(effectSize, armorBreakEffectsAddress);

			if (AudioController != null && CombatController != null) 
				AudioController.Play(armorBreakAudio, 1, false, AudioController.MixerGroup.UIDucking);
		}

		/// <summary>
		/// Like the other effect-loading status words, but it plays no audio clip.
		/// </summary>
		public void ConfigureForDelayed(string effectSize = null)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextDelayed");
			labelText.colorGradient = delayedColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(0.25f, -1);

			LoadEffect(effectSize, delayedEffectsAddress);
		}

		/// <summary>
		/// Status word with no effect or audio; holds 1.5 s where the later status words hold 1 s.
		/// </summary>
		public void ConfigureForFirstStrike()
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextFirstStrike");
			labelText.colorGradient = firstStrikeColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);
		}

		public void ConfigureForCriticalHit()
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextCriticalHit");
			labelText.colorGradient = criticalHitColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1.5f, -1);
		}

		/// <summary>
		/// showDuration is split into quarters. The label fades in over 25% while the hide timer
		/// runs that same 25%, then fades out over 50%. For 1.3: in 0–0.325 s, out 0.325–0.975 s,
		/// then destroy.
		/// </summary>
		public void ConfigureForEffect(string name, bool applied, float showDuration = 1.3f)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(effectAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(effectAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = (applied ? "+ " : "- ") + name;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic;
			labelText.colorGradient = applied ? effectAppliedColour : effectExpiredColour;

			// The outer panel appears instantly; only the inner label animates with the computed
			// durations.
			SetVisible(true, 0);
			if (applied)
			{
				labelAnimatingPanel.SetVisible(true, showDuration * 0.25f);
				WaitThenHide(showDuration * 0.25f, showDuration * 0.5f);
			}
			else
			{
				labelAnimatingPanel.SetVisible(true, showDuration * 0.25f);
				WaitThenHide(showDuration * 0.25f, showDuration * 0.5f);
			}
		}

		/// <summary>
		/// Same text format as ConfigureForEffect but with the standard show animation and a fixed
		/// 1 s hold.
		/// </summary>
		public void ConfigureForTrait(string name, bool isGained, float showDuration = 1.3f)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(effectAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(effectAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = (isGained ? "+ " : "- ") + name;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic;
			labelText.colorGradient = isGained ? effectAppliedColour : effectExpiredColour;

			StartShowAnimation();
			WaitThenHide(1, -1);
		}

		/// <summary>
		/// This and the following miscellaneous messages share one pattern: a localized word, its
		/// own gradient, italic bold effect font, and a 1 s hold.
		/// </summary>
		public void ConfigureForCountered()
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextCountered");
			labelText.colorGradient = counteredColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1, -1);
		}

		public void ConfigureForGuarded()
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextGuarded");
			labelText.colorGradient = guardedColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1, -1);
		}

		public void ConfigureForTaunted()
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextTaunted");
			labelText.colorGradient = tauntedColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1, -1);
		}

		public void ConfigureForReflected()
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextReflected");
			labelText.colorGradient = reflectedColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1, -1);
		}

		/// <summary>
		/// The caller supplies both the text and the colour; the colour fills the gradient's top
		/// edge and white its bottom.
		/// </summary>
		public void ConfigureForVulnerability(string name, Color colour)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = name;
			VertexGradient textColour = new VertexGradient(colour, colour, Color.white, Color.white);
			labelText.colorGradient = textColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1, -1);
		}

		public void ConfigureForNoActionAvailable()
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = Game.GetUIString("combatTextNoActionAvailable");
			labelText.colorGradient = noActionAvailableColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1, -1);
		}

		/// <summary>
		/// The localized template receives the card name as its first format argument.
		/// </summary>
		public void ConfigureForCardGained(string name)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = string.Format(Game.GetUIString("combatTextCardGained"), name);
			labelText.colorGradient = cardGainedColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1, -1);
		}

		public void ConfigureForCardLost(string name)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = string.Format(Game.GetUIString("combatTextCardLost"), name);
			labelText.colorGradient = cardLostColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1, -1);
		}

		/// <summary>
		/// Text comes from the camaraderie string table. Here name resolves to the component's
		/// inherited object name, since the method has no parameter of that name.
		/// </summary>
		public void ConfigureForCardReactionAnnouncement(CamaraderieCardReactionData reactionData)
		{
			labelAnimatingPanel.SetAnimatingInFromPreset(miscellaneousAnimatingInPreset);
			labelAnimatingPanel.SetAnimatingOutToPreset(miscellaneousAnimatingOutPreset);

			SetTextPosition();

			icon.enabled = false;
			labelText.text = string.Format(Game.GetCamaraderieString(reactionData.blurb), name);
			labelText.colorGradient = cardReactionAnnouncementColour;
			labelText.fontSize = EFFECT_FONT_SIZE;
			labelText.fontStyle = FontStyles.Italic | FontStyles.Bold;

			StartShowAnimation();
			WaitThenHide(1);
		}

		/// <summary>
		/// On first use, x is drawn from [x - 2a, x + 2a] and y is raised by positionNumber × a,
		/// where a is adjustmentAmount. Example: local (0, 50, 0), a 15, slot 3 gives x in [-30,
		/// 30] and y 95. Later calls restore that point.
		/// </summary>
		private void SetTextPosition()
		{
			if (hasPositionBeenSetOnce)
			{
				transform.localPosition = firstSetPosition;
			}
			else
			{
				float xPos = UnityEngine.Random.Range(transform.localPosition.x - adjustmentAmount * 2, transform.localPosition.x + adjustmentAmount * 2);
				float yPos = transform.localPosition.y + adjustmentAmount * positionNumber;
				firstSetPosition = new Vector3(xPos, yPos, transform.localPosition.z);
				transform.localPosition = firstSetPosition;
				hasPositionBeenSetOnce = true;
			}
		}

		/// <summary>
		/// Snapping the label hidden before showing it restarts the in preset from its start, even
		/// if the label was already visible.
		/// </summary>
		private void StartShowAnimation()
		{
			SetVisible(true, 0);
			labelAnimatingPanel.SetVisible(false, 0);
			labelAnimatingPanel.SetVisible(true);
		}

		/// <summary>
		/// Starting a coroutine on an inactive object fails, so nothing is scheduled and this path
		/// never destroys the object. A pending hide is replaced, so the latest configure call's
		/// timing wins.
		/// </summary>
		private void WaitThenHide(float waitTime, float hideTime = -1)
		{
			if (!gameObject.activeInHierarchy)
			{
				return;
			}

			if (hideCoroutine != null)
			{
				StopCoroutine(hideCoroutine);
			}
			hideCoroutine = StartCoroutine(DoWaitThenHide(waitTime, hideTime));
		}

		/// <summary>
		/// A negative hideTime uses the label's default fade-out and waits for
		/// DefaultAnimateOutTime; otherwise both use hideTime. The object is destroyed right after
		/// completion is raised.
		/// </summary>
		private IEnumerator DoWaitThenHide(float waitTime, float hideTime)
		{
			yield return Tools.GetPooledWaitForSeconds(waitTime);
			if (hideTime < 0)
			{
				// If second hide time not specified use the default hide time
				labelAnimatingPanel.SetVisible(false);
				yield return Tools.GetPooledWaitForSeconds(labelAnimatingPanel.DefaultAnimateOutTime);
			}
			else
			{
				labelAnimatingPanel.SetVisible(false, hideTime);
				yield return Tools.GetPooledWaitForSeconds(hideTime);
			}
			OnTextAnimationComplete();
			Tools.SafeDestroy(gameObject);
		}

		/// <summary>
		/// Waits 10 s, fades the label out with its default time and destroys the object without
		/// raising OnTextAnimationComplete.
		/// </summary>
		private IEnumerator DoLastDitchHide()
		{
			yield return Tools.GetPooledWaitForSeconds(10);
			labelAnimatingPanel.SetVisible(false);
			yield return Tools.GetPooledWaitForSeconds(labelAnimatingPanel.DefaultAnimateOutTime);
			Tools.SafeDestroy(gameObject);
		}

		/// <summary>
		/// With a size, locations are looked up for the sized key first: base "A" and size "Large"
		/// look up "A_Large". Without a size, the base asset loads directly.
		/// </summary>
		private void LoadEffect(string desiredEffectSize, string defaultEffectAddress)
		{
			// Loading happens only when an address is given and the static timing multiplier on
			// CombatController is above zero.
			if (defaultEffectAddress != null && CombatController.DEBUG_TRAILER_TIMING_MULTIPLIER > 0f)
			{
				defaultSizeLoadAddress = defaultEffectAddress as string;
				if (!string.IsNullOrEmpty(desiredEffectSize))
				{
					resourceLocationHandle = Addressables.LoadResourceLocationsAsync(defaultEffectAddress + "_" + desiredEffectSize, typeof(GameObject));
					resourceLocationHandle.Completed += OnResourceLocationLoaded;
				}
				else
				{
					loadedEffectHandle = Addressables.LoadAssetAsync<GameObject>(defaultSizeLoadAddress);
					loadedEffectHandle.Completed += OnEffectLoaded;
				}
			}
		}

		/// <summary>
		/// The first matching location wins. With no match the stored base address is loaded
		/// instead.
		/// </summary>
		private void OnResourceLocationLoaded(AsyncOperationHandle<IList<IResourceLocation>> handle)
		{
			if (handle.Result.Count > 0)
			{
				loadedEffectHandle = Addressables.LoadAssetAsync<GameObject>(handle.Result[0]);
			}
			else if (!string.IsNullOrEmpty(defaultSizeLoadAddress))
			{
				loadedEffectHandle = Addressables.LoadAssetAsync<GameObject>(defaultSizeLoadAddress);
			}
			// The asset load is started from the location before the location handle is released
			// below, so the lookup result is used while still held.
			loadedEffectHandle.Completed += OnEffectLoaded;

			// Release the location handle
			Addressables.Release(handle);
		}

		/// <summary>
		/// The clone is parented to this label, so it is destroyed with the label, then moved to
		/// UnitCenterPosition in world space. A successful handle stays open until OnDestroy.
		/// </summary>
		private void OnEffectLoaded(AsyncOperationHandle<GameObject> handle)
		{
			if (handle.Status == AsyncOperationStatus.Succeeded)
			{
				GameObject clone = GameObject.Instantiate(handle.Result, CachedTransform);
				clone.transform.position = UnitCenterPosition;
				return;
			}
			// If load failed, release resource handle
			Addressables.Release(handle);
		}

		/// <summary>
		/// Initialised with an empty delegate, so raising it never needs a null check; raised
		/// before the object is destroyed.
		/// </summary>
		public event Action OnTextAnimationComplete = () => { };
	}
}
