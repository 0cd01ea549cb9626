/*
 * Flashes damage vignettes at the screen edges. The left images are used for damage against the
 * player and the right ones otherwise, with separate images for health, shield and armor. Each
 * Show method turns damage over the unit's maximum into a severity and asks the UI atlas for a
 * matching sprite. If one is found, the image fades in instantly, holds, then fades out. Setup
 * happens on the first Show call and also subscribes to combat connection, which activates the
 * object during combat and deactivates it afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    public class CombatDamageVignetteController : GameMonoBehaviour
    {
        [Header("Left Side")]
        [SerializeField] private Image leftHealth = null;
        [SerializeField] private Image leftShield = null;
        [SerializeField] private Image leftArmor = null;
        [Header("Right Side")]
        [SerializeField] private Image rightHealth = null;
        [SerializeField] private Image rightShield = null;
        [SerializeField] private Image rightArmor = null;
        [Header("Timing")]
        [SerializeField] private float timeUntilDisappear = 0.2f;
        [SerializeField] private float timeToDisappear = 0.3f;
        [SerializeField] private Ease easeType = Ease.Linear;

        /// <summary>
        /// Set by Init, which every Show method runs on first use.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// Set before DisconnectGameHandlers in OnDestroy, so the disconnect path that call
        /// triggers skips SetActive on the object being destroyed.
        /// </summary>
        private bool destroyed;

        // stack up dictionary so we can execute a imageSequence again that is not complete yet.
        // if we restart it its not smooth and fades out
        private Dictionary<Image, Sequence> imageSequences;

        void Init()
        {
            // All six images start hidden; each is enabled only while its sequence plays.
            DisableAll();

            imageSequences = new Dictionary<Image, Sequence>();

            ConnectGameHandlers();
            this.isInitialized = true;
        }

        private void OnDestroy()
        {
            destroyed = true;

            DisconnectGameHandlers();
        }

        protected override void OnGameConnected(Engine.SRRWGame game)
        {
            game.OnCombatConnected += OnCombatConnected;
            game.OnCombatDisconnected += OnCombatDisconnected;
            // When combat is already running at connect time, the handler runs at once so the
            // object is activated without waiting for the event.
            if (game.IsInCombat())
            {
                OnCombatConnected(game.ActiveCombat);
            }
        }

        protected override void OnGameDisconnected(Engine.SRRWGame game)
        {
            game.OnCombatConnected -= OnCombatConnected;
            game.OnCombatDisconnected -= OnCombatDisconnected;
            if (game.IsInCombat())
            {
                OnCombatDisconnected(game.ActiveCombat);
            }
        }

        private void OnCombatConnected(Engine.Combat combat)
        {
            gameObject.SetActive(true);
        }

        private void OnCombatDisconnected(Engine.Combat combat)
        {
            if (destroyed)
            {
                return;
            }

            gameObject.SetActive(false);
        }

        public void ShowHealthDamageVignette(float damageAmount, float unitMaxHealth, bool isAgainstPlayer, bool isInterstital = false)
        {
            if (!isInitialized) { Init(); }

            Image image = isAgainstPlayer ? leftHealth : rightHealth;
            // For example, 30 damage against a maximum of 120 gives 0.25. A maximum of zero gives
            // Infinity or NaN, which is passed on unchanged.
            float percentageOfZeroToOne = damageAmount / unitMaxHealth;
            
            UIAtlasController.DamageSeverity damageSeverity = GameController.UIAtlasController.GetDamageSeverity(percentageOfZeroToOne, UIAtlasController.DamageType.Health);

            Sprite sprite = GameController.UIAtlasController.GetDamageVignetteSprite(isAgainstPlayer, UIAtlasController.DamageType.Health, damageSeverity, isInterstital);
            // If the atlas has no sprite for this side, type and severity, no vignette is shown.
            if (sprite != null)
            {
                PlayAnimation(image, sprite);
            }
        }

        public void ShowShieldDamageVignette(float damageAmount, float unitMaxShield, bool isAgainstPlayer, bool isInterstital = false)
        {
            if (!isInitialized) { Init(); }

            Image image = isAgainstPlayer ? leftShield : rightShield;
            float percentageOfZeroToOne = damageAmount / unitMaxShield;
            
            UIAtlasController.DamageSeverity damageSeverity = GameController.UIAtlasController.GetDamageSeverity(percentageOfZeroToOne, UIAtlasController.DamageType.Shield);

            Sprite sprite = GameController.UIAtlasController.GetDamageVignetteSprite(isAgainstPlayer, UIAtlasController.DamageType.Shield, damageSeverity, isInterstital);
            if (sprite != null)
            {
                PlayAnimation(image, sprite);
            }
        }

        public void ShowArmorDamageVignette(float damageAmount, float unitMaxArmor, bool isAgainstPlayer, bool isInterstital = false)
        {
            if (!isInitialized) { Init(); }

            Image image = isAgainstPlayer ? leftArmor : rightArmor;
            float percentageOfZeroToOne = damageAmount / unitMaxArmor;

            UIAtlasController.DamageSeverity damageSeverity = GameController.UIAtlasController.GetDamageSeverity(percentageOfZeroToOne, UIAtlasController.DamageType.Armor);

            Sprite sprite = GameController.UIAtlasController.GetDamageVignetteSprite(isAgainstPlayer, UIAtlasController.DamageType.Armor, damageSeverity, isInterstital);
            if (sprite != null)
            {
                PlayAnimation(image, sprite);
            }

        }

        private void PlayAnimation(Image image, Sprite sprite)
        {
            image.sprite = sprite;
            image.enabled = true;

            // A sequence is built once per image and kept, so timing fields changed later don't
            // affect that image. Each later hit restarts the sequence from the beginning, delay
            // included.
            if (imageSequences.ContainsKey(image))
            {
                imageSequences[image].Restart(true, -1);
            }
            else
            {   
                Sequence imageSequence = DOTween.Sequence();
                // Auto-kill is off so the completed sequence stays alive and can be restarted.
                imageSequence.SetAutoKill(false);
                imageSequence.Append(image.DOFade(1, 0));
                imageSequence.AppendInterval(timeUntilDisappear);
                // With the default timings, the image is fully visible for 0.2 seconds and then
                // fades over 0.3 seconds, 0.5 seconds in all. It is disabled when the fade
                // completes.
                imageSequence.Append(image.DOFade(0, timeToDisappear).SetEase(easeType).OnComplete(() =>
                {
                    image.enabled = false;
                }));
                imageSequences[image] = imageSequence;
            }
        }

        private void DisableAll()
        {
            leftArmor.enabled = false;
            leftHealth.enabled = false;
            leftShield.enabled = false;
            rightArmor.enabled = false;
            rightHealth.enabled = false;
            rightShield.enabled = false;
        }
    }
}
