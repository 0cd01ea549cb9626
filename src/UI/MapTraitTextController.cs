/*
 * Spawns pooled floating texts over the map for traits a squad gains or loses, and for plain
 * strings. Revival events from the game are not shown when they arrive. They are queued into two
 * lists, and the two ShowAllQueued methods later display and empty those lists at the player
 * squad's position. Each text instance builds its string, fades out and rises over fadeTime, and
 * then hands itself back to the controller, which returns it to the pool.
 */
using UnityEngine;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    public class MapTraitTextController : GameMonoBehaviour
    {
        [SerializeField] private MapController mapController = null;
        [SerializeField] private ObjectPool traitTextPool = null;

        /// <summary>
        /// Filled by the revival handler with one trait per event, and emptied by
        /// ShowAllQueuedRevivedTraitTexts.
        /// </summary>
        private List<QueuedMapTraitEvent> queuedUnitRevivedTraits = new List<QueuedMapTraitEvent>();
        /// <summary>
        /// Filled by the traits-removed handler, where each event may carry several traits, and
        /// emptied by ShowAllQueuedRevivedTraitsRemovedTexts.
        /// </summary>
        private List<QueuedMapTraitEvent> queuedUnitRevivedTraitsRemoved = new List<QueuedMapTraitEvent>();

        private void Awake()
        {
            traitTextPool.Clear<MapTraitTextInstance>();
            ConnectGameHandlers();
        }

        private void OnDestroy()
        {
            DisconnectGameHandlers();
        }

        protected override void OnGameConnected(SRRWGame game)
        {
            game.OnUnitRevived += Game_OnUnitRevived;
            game.OnUnitRevivalTraitsRemoved += Game_OnUnitRevivalTraitsRemoved;
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnUnitRevived -= Game_OnUnitRevived;
            game.OnUnitRevivalTraitsRemoved -= Game_OnUnitRevivalTraitsRemoved;
        }

        private void Game_OnUnitRevivalTraitsRemoved(Unit unit, List<UnitTrait> traits)
        {
            // The event keeps the caller's list reference rather than a copy, so later changes to
            // that list show up when the queue is drained.
            queuedUnitRevivedTraitsRemoved.Add(new QueuedMapTraitEvent(unit, traits));
        }

        private void Game_OnUnitRevived(Unit unit, UnitTrait trait)
        {
            queuedUnitRevivedTraits.Add(new QueuedMapTraitEvent(unit, trait));
        }

        public void ShowSquadGainedTraits(Squad squad, string[] traits)
        {
            for (int i = 0; i < traits.Length; ++i)
            {
                // Each name is looked up, and a null result is skipped by the null check in
                // ShowSquadTrait.
                Trait trait = Game.GetTrait(traits[i]);
                ShowSquadTrait(squad, trait, false);
            }
        }

        public void ShowSquadTrait(Squad squad, Trait trait, bool isRemoved)
        {
            if (trait == null)
            {
                return;
            }

            MapTraitTextInstance instance = traitTextPool.Obtain<MapTraitTextInstance>();
            
            // The player squad uses the player position and any other squad uses its own map
            // position.
            if (squad == Game.PlayerSquad)
            {
                instance.transform.position = mapController.GetPlayerPosition();
            }
            else
            {
                instance.transform.position = mapController.GetPositionForSquad(squad);
            }

            // The position is set before Configure starts the relative upward move, so the rise is
            // measured from the squad's spot.
            instance.Configure(this, trait, isRemoved);
        }

        public void ShowMapActorText(MapActor mapActor, string text)
        {
            ShowMapText(mapActor.Position, text);
        }

        public void ShowMapText(Vector3 position, string text)
        {
            MapTraitTextInstance instance = traitTextPool.Obtain<MapTraitTextInstance>();
            instance.transform.position = position;
            instance.ConfigurePlainText(this, text);
        }

        /// <summary>
        /// Every queued trait shows at the player squad's position whichever unit was revived,
        /// because the unit field is not read. Clearing after the loop means each event shows only
        /// once.
        /// </summary>
        public void ShowAllQueuedRevivedTraitTexts()
        {
            foreach (var traitEvent in queuedUnitRevivedTraits)
            {
                foreach (var trait in traitEvent.traits)
                {
                    ShowSquadTrait(Game.PlayerSquad, trait.Trait, false);
                }
            }

            queuedUnitRevivedTraits.Clear();
        }

        /// <summary>
        /// Same as the revived pass, but with isRemoved set, so each text gets a leading minus and
        /// no damage lines.
        /// </summary>
        public void ShowAllQueuedRevivedTraitsRemovedTexts()
        {
            foreach (var traitEvent in queuedUnitRevivedTraitsRemoved)
            {
                foreach (var trait in traitEvent.traits)
                {
                    ShowSquadTrait(Game.PlayerSquad, trait.Trait, true);
                }
            }

            queuedUnitRevivedTraitsRemoved.Clear();
        }

        /// <summary>
        /// Called by each instance once its fade time has elapsed.
        /// </summary>
        public void ReleaseText(MapTraitTextInstance instance)
        {
            traitTextPool.Release(instance);
        }
    }


    /// <summary>
    /// Pairs a unit with a list of traits. The single-trait constructor wraps its trait in a new
    /// list, so both queues are drained by the same nested loop.
    /// </summary>
    public class QueuedMapTraitEvent
    {
        public Unit unit;
        public List<UnitTrait> traits;

        public QueuedMapTraitEvent(Unit unit, List<UnitTrait> traits)
        {
            this.unit = unit;
            this.traits = traits;
        }

        public QueuedMapTraitEvent(Unit unit, UnitTrait trait)
        {
            this.unit = unit;
            this.traits = new List<UnitTrait>();
            this.traits.Add(trait);
        }
    }


    public class MapTraitTextInstance : GameMonoBehaviour, IPooledObject
    {
        [SerializeField] private TMPro.TextMeshProUGUI traitText = null;
        [SerializeField] private float fadeTime = 0f;
        [SerializeField] private float verticalDistance = 0f;
        [SerializeField] private AudioClip healAudio = null;

        private MapTraitTextController controller;
        /// <summary>
        /// Reused across pool reuses and cleared at the start of each configure.
        /// </summary>
        private System.Text.StringBuilder text = new System.Text.StringBuilder();

        public void Configure(MapTraitTextController controller, Trait trait, bool isRemoved = false)
        {
            this.controller = controller;

            text.Clear();

            if (isRemoved)
            {
                // A removed trait reads as a minus before its name, so a removed trait named
                // "Burn" gives "-Burn" and a newline.
                text.Append("-");
            }

            if (!string.IsNullOrEmpty(trait.Name))
            {
                text.AppendLine(trait.Name);
            }

            // Damage lines appear only for gained traits. damage and healthDamage share the same
            // UI string keys, so both pairs can produce identically worded lines.
            if (!isRemoved)
            {
                AppendDamage(trait.TraitData.shieldDamagePercent, "mapTraitShieldDamagePercent", UIColours.SHIELD_COLOUR_HEX);
                AppendDamage(trait.TraitData.shieldDamageAbsolute, "mapTraitShieldDamageAbsolute", UIColours.SHIELD_COLOUR_HEX);

                AppendDamage(trait.TraitData.armorDamagePercent, "mapTraitArmorDamagePercent", UIColours.ARMOR_COLOUR_HEX);
                AppendDamage(trait.TraitData.armorDamageAbsolute, "mapTraitArmorDamageAbsolute", UIColours.ARMOR_COLOUR_HEX);

                AppendDamage(trait.TraitData.damagePercent, "mapTraitHealthDamagePercent", UIColours.HEALTH_COLOUR_HEX);
                AppendDamage(trait.TraitData.damageAbsolute, "mapTraitHealthDamageAbsolute", UIColours.HEALTH_COLOUR_HEX);

                AppendDamage(trait.TraitData.healthDamagePercent, "mapTraitHealthDamagePercent", UIColours.HEALTH_COLOUR_HEX);
                AppendDamage(trait.TraitData.healthDamageAbsolute, "mapTraitHealthDamageAbsolute", UIColours.HEALTH_COLOUR_HEX);
            }

            // The heal sound plays at most once per text, however many modifiers heal, because of
            // the break.
            if (trait.UnitModifiers != null)
            {
                // Do healing audio
                foreach (var modifier in trait.UnitModifiers)
                {
                    if (modifier.HasHealingProperties)
                    {
                        AudioController.Play(healAudio, mixerGroup: Peltetix.SRRW.UI.AudioController.MixerGroup.UIDucking);
                        break;
                    }
                }
            }

            traitText.text = text.ToString();

            // The fade from 1 to 0 and the rise run for the same fadeTime, and DelayedRelease
            // waits fadeTime, so the instance returns to the pool as both tweens end.
            traitText.DOFade(0f, fadeTime).From(1f).SetEase(Ease.InQuad);
            transform.DOMoveY(verticalDistance, fadeTime).SetRelative().SetEase(Ease.OutQuad);
            
            StartCoroutine(DelayedRelease());
        }

        public void ConfigurePlainText(MapTraitTextController controller, string plainText)
        {
            this.controller = controller;
            text.Clear();

            if (!string.IsNullOrEmpty(plainText))
            {
                text.AppendLine(plainText);
            }

            traitText.text = text.ToString();

            traitText.DOFade(0f, fadeTime).From(1f).SetEase(Ease.InQuad);
            transform.DOMoveY(verticalDistance, fadeTime).SetRelative().SetEase(Ease.OutQuad);
            
            StartCoroutine(DelayedRelease());
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        /// <summary>
        /// The UI string is used as a format with the amount as argument 0. Amounts of 0 or less
        /// add nothing, so only damage types the trait actually has are listed.
        /// </summary>
        private void AppendDamage(float amount, string uiString, string hexColour)
        {
            if (amount > 0f)
            {
                string format = Game.GetUIString(uiString);
                text.Append(string.Format(format, amount));
                text.Append("\n");
            }
        }

        /// <summary>
        /// The wait object comes from a pool, and the release then goes through the controller so
        /// the pool owner reclaims the instance.
        /// </summary>
        private System.Collections.IEnumerator DelayedRelease()
        {
            yield return Tools.GetPooledWaitForSeconds(fadeTime);
            controller.ReleaseText(this);
        }
    }
}
