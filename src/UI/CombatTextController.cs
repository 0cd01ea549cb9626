/*
 * Turns combat events into floating text above unit actors, taking each text from the actor's own
 * text controller through GetTextInstance. Most events configure an instance at once. With
 * doQueue, damage of each kind is summed per actor into one hidden instance that
 * ShowQueuedDamageTexts later plays in creation order, and status effects are gathered into
 * entries that ShowQueuedEffectTexts staggers per actor. Interruptions, shield and armor breaks,
 * delays and breaks go into a public list that callers replay by index through
 * ShowQueuedDamageEffectText. A running total lasts until its instance reports its animation
 * complete; that removes it from its dictionary, so the next hit starts a fresh text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// ShowQueuedEffectTexts starts its per-text coroutines on this component, so it must be active
    /// while a batch of effect texts is shown.
    /// </summary>
    public class CombatTextController : GameMonoBehaviour
    {
        /// <summary>
        /// Running total of normal damage per actor, created on the first queued hit and removed by
        /// AdditiveDamageText when its animation completes. The next four dictionaries do the same
        /// for deflected, armor, shield and energy damage, so one actor can carry up to five
        /// separate queued totals in one batch.
        /// </summary>
        private Dictionary<UnitActor, AdditiveDamageText> additiveDamageTexts = new Dictionary<UnitActor, AdditiveDamageText>();
        private Dictionary<UnitActor, AdditiveDamageText> additiveDeflectedDamageTexts = new Dictionary<UnitActor, AdditiveDamageText>();
        private Dictionary<UnitActor, AdditiveDamageText> additiveArmorDamageTexts = new Dictionary<UnitActor, AdditiveDamageText>();
        private Dictionary<UnitActor, AdditiveDamageText> additiveShieldDamageTexts = new Dictionary<UnitActor, AdditiveDamageText>();
        private Dictionary<UnitActor, AdditiveDamageText> additiveEnergyDamageTexts = new Dictionary<UnitActor, AdditiveDamageText>();
        /// <summary>
        /// Elemental totals keyed first by actor, then by elemental type ID; an actor's inner
        /// dictionary is deleted once its last entry is removed.
        /// </summary>
        private Dictionary<UnitActor, Dictionary<string, AdditiveDamageText>> additiveElementalDamageTexts = new Dictionary<UnitActor, Dictionary<string, AdditiveDamageText>>();

        /// <summary>
        /// Filled by ShowEffect when doQueue is set, then drained and cleared by
        /// ShowQueuedEffectTexts.
        /// </summary>
        private List<QueuedEffectText> queuedEffectTexts = new List<QueuedEffectText>();
        /// <summary>
        /// Entries stay here after being shown; in this class only ResetCombatTexts empties the
        /// list, and the public property hands out the list itself.
        /// </summary>
        private List<QueuedDamageEffectText> queuedDamageEffectTexts = new List<QueuedDamageEffectText>();
        /// <summary>
        /// Hidden additive texts in the order they were created; elemental texts never enter this
        /// queue.
        /// </summary>
        private Queue<AdditiveDamageText> damageTextQueue = new Queue<AdditiveDamageText>();

        /// <summary>
        /// Links one text instance to the dictionary entry that owns it, so that further queued
        /// hits update the same instance. It takes itself out of that dictionary when the
        /// instance's animation completes.
        /// </summary>
        private class AdditiveDamageText
        {
            private UnitActor unitActor;
            private ElementalType elementalType;
            private CombatTextInstanceController textInstance;
            private Dictionary<UnitActor, AdditiveDamageText> dict;
            private Dictionary<UnitActor, Dictionary<string, AdditiveDamageText>> elementalDict;
            /// <summary>
            /// Stacking position for elemental texts, fixed at construction and never recalculated.
            /// </summary>
            private float elementalOffset;

            /// <summary>
            /// Used for the single-level dictionaries; elementalDict stays null, so the handler
            /// only touches dict.
            /// </summary>
            public AdditiveDamageText(UnitActor unitActor, CombatTextInstanceController textInstance, Dictionary<UnitActor, AdditiveDamageText> dict)
            {
                this.unitActor = unitActor;
                this.textInstance = textInstance;
                this.dict = dict;
                textInstance.OnTextAnimationComplete += OnTextInstanceHidden;
            }

            /// <summary>
            /// The caller must already have created elementalDict[unitActor], or the indexer
            /// throws. The offset is the number of texts the actor already has, plus one: the first
            /// elemental text gets 1, and a second one made while the first is alive gets 2.
            /// </summary>
            public AdditiveDamageText(UnitActor unitActor, ElementalType elementalType, CombatTextInstanceController textInstance, Dictionary<UnitActor, Dictionary<string, AdditiveDamageText>> elementalDict)
            {
                this.unitActor = unitActor;
                this.elementalType = elementalType;
                this.textInstance = textInstance;
                this.elementalDict = elementalDict;
                elementalOffset = elementalDict[unitActor].Count + 1f;
                textInstance.OnTextAnimationComplete += OnTextInstanceHidden;
            }

            public CombatTextInstanceController TextInstance { get { return textInstance; } }

            /// <summary>
            /// Summed by the caller on every queued hit; for energy the sum is signed and can be
            /// negative.
            /// </summary>
            public float Amount { get; set; }
            /// <summary>
            /// Written only by ShowDamage; the other kinds pass their max straight to the instance.
            /// </summary>
            public float MaxAmount { get; set; }
            public float DeflectedAmount { get; set; }
            public float ElementalOffset { get { return elementalOffset; } }

            /// <summary>
            /// Runs when the instance finishes animating and frees the owning key, so a later hit
            /// on the same actor builds a new text instead of adding to a finished one.
            /// </summary>
            private void OnTextInstanceHidden()
            {
                textInstance.OnTextAnimationComplete -= OnTextInstanceHidden;   // raised again by the instance's OnDisable when its Destroy takes effect
                if (dict != null)
                {
                    dict.Remove(unitActor);
                }
                if (elementalDict != null)
                {
                    // Removal uses elementalType.ID, so it must equal the key the entry was stored
                    // under in ShowElementalDamage.
                    elementalDict[unitActor].Remove(elementalType.ID);
                    if (elementalDict[unitActor].Count == 0)
                    {
                        // Dropping the empty inner dictionary lets ShowElementalDamage recreate
                        // it, and makes the next offset start from 1 again.
                        elementalDict.Remove(unitActor);
                    }
                }
            }
        }

        /// <summary>
        /// A class, not a struct, so the entry returned by Find in ShowEffect can have its quantity
        /// raised in place.
        /// </summary>
        private class QueuedEffectText
        {
            public CombatUnit combatUnit;
            public UnitActor unitActor;
            public Effect effect;
            public bool applied;
            /// <summary>
            /// How many stacking applications were merged into this entry; when above 1 it is shown
            /// as a suffix on the label.
            /// </summary>
            public int quantity;
        }

        /// <summary>
        /// Callers read this list to get the count and the indices for ShowQueuedDamageEffectText.
        /// </summary>
        public List<QueuedDamageEffectText> QueuedDamageEffectTexts { get { return queuedDamageEffectTexts; } }

        public bool HasQueuedEffectTexts { get { return queuedEffectTexts.Count > 0; } }

        /// <summary>
        /// Clears the queues and per-kind damage dictionaries so the next batch starts new totals.
        /// Text instances already handed out are not played or hidden again here.
        /// </summary>
        public void ResetCombatTexts()
        {
            additiveDamageTexts.Clear();
            additiveDeflectedDamageTexts.Clear();
            additiveArmorDamageTexts.Clear();
            additiveShieldDamageTexts.Clear();
            additiveEnergyDamageTexts.Clear();
            queuedEffectTexts.Clear();
            queuedDamageEffectTexts.Clear();
            damageTextQueue.Clear();
        }

        /// <summary>
        /// Plays queued damage texts one at a time, in creation order, with a wait after each.
        /// Three queued texts with the default 0.2 s start at 0, 0.2 and 0.4 s, and the coroutine
        /// ends at 0.6 s. Count is checked on every pass, so texts queued while this runs are
        /// played as well. Dequeuing does not remove a total from its dictionary, so hits that
        /// arrive before its animation completes still add to the text already playing.
        /// </summary>
        public IEnumerator ShowQueuedDamageTexts(float timeBetweenTexts = 0.2f)
        {
            while (damageTextQueue.Count > 0)
            {
                AdditiveDamageText additiveDamageText = damageTextQueue.Dequeue();
                additiveDamageText.TextInstance.PlayDamageTextAnimation();
                yield return Tools.GetPooledWaitForSeconds(timeBetweenTexts);
            }
        }

        /// <summary>
        /// Starts one coroutine per queued effect text, giving each actor two independent timelines
        /// that both begin at zero: one for applied effects and one for expiring effects. It then
        /// waits until the latest start time across all actors.
        /// </summary>
        public IEnumerator ShowQueuedEffectTexts(float timeBetweenTexts = 1.3f)
        {
            Dictionary<UnitActor, float> appliedDelays = new Dictionary<UnitActor, float>();
            Dictionary<UnitActor, float> expiringDelays = new Dictionary<UnitActor, float>();

            float totalDelay = 0.0f;
            int count = queuedEffectTexts.Count;
            for (int i = 0; i < count; i++)
            {
                // Entries for units at zero health or below are skipped, add no delay, and are
                // thrown away by the Clear below.
                if (queuedEffectTexts[i].combatUnit.Unit.CurrentHealth <= 0f) { continue; }
                if (queuedEffectTexts[i].applied)
                {
                    if (!appliedDelays.ContainsKey(queuedEffectTexts[i].unitActor))
                    {
                        appliedDelays[queuedEffectTexts[i].unitActor] = 0f;
                    }
                    // Each text starts at the timeline's current value, and the timeline then
                    // advances. For one actor with two applied entries and one expiring entry, the
                    // applied texts start at 0 and 1.3 s, and the expiring text at 0 s.
                    StartCoroutine(DoShowQueuedEffectText(appliedDelays[queuedEffectTexts[i].unitActor], queuedEffectTexts[i], queuedEffectTexts[i].quantity, timeBetweenTexts));
                    appliedDelays[queuedEffectTexts[i].unitActor] += timeBetweenTexts;
                }
                else
                {
                    if (!expiringDelays.ContainsKey(queuedEffectTexts[i].unitActor))
                    {
                        expiringDelays[queuedEffectTexts[i].unitActor] = 0f;
                    }
                    StartCoroutine(DoShowQueuedEffectText(expiringDelays[queuedEffectTexts[i].unitActor], queuedEffectTexts[i], queuedEffectTexts[i].quantity, timeBetweenTexts));
                    expiringDelays[queuedEffectTexts[i].unitActor] += timeBetweenTexts;
                }
                // totalDelay ends as the largest advanced timeline. In the example above, the
                // applied timeline reaches 2.6 s and the expiring one 1.3 s, so the wait is 2.6 s,
                // which covers the last start plus one interval.
                if (appliedDelays.ContainsKey(queuedEffectTexts[i].unitActor))
                {
                    totalDelay = Mathf.Max(totalDelay, appliedDelays[queuedEffectTexts[i].unitActor]);
                }
                if (expiringDelays.ContainsKey(queuedEffectTexts[i].unitActor))
                {
                    totalDelay = Mathf.Max(totalDelay, expiringDelays[queuedEffectTexts[i].unitActor]);
                }
            }
            // The list is cleared before the wait, so effects queued during the wait belong to the
            // next call. The started coroutines keep their own references to the entries.
            queuedEffectTexts.Clear();

            yield return Tools.GetPooledWaitForSeconds(totalDelay);
        }

        /// <summary>
        /// Shows one stored entry without removing it from the list; an index outside the list is
        /// ignored silently.
        /// </summary>
        public void ShowQueuedDamageEffectText(int index)
        {
            if (index < 0 || index >= queuedDamageEffectTexts.Count) { return; }

            QueuedDamageEffectText queuedDamageEffect = queuedDamageEffectTexts[index];
            CombatTextInstanceController textInstance = queuedDamageEffect.unitActor.UI.TextController.GetTextInstance();
            // unitSize is null when the actor has no UnitClassData; it is passed on as it is.
            string unitSize = queuedDamageEffect.unitActor.UnitClassData?.unitSize;
            // The flags are checked in this fixed order and only the first true one is used. Each
            // Show method below sets exactly one flag, so an entry normally matches a single
            // branch. An entry with no flag set still takes a text instance but configures
            // nothing.
            if (queuedDamageEffect.isInterrupt)
            {
                textInstance.ConfigureForInterruption(unitSize);
            }
            else if (queuedDamageEffect.isShieldsDown)
            {
                textInstance.ConfigureForShieldsDown(unitSize);
            }
            else if (queuedDamageEffect.isArmorBreak)
            {
                textInstance.ConfigureForArmorBreak(unitSize);
            }
            else if (queuedDamageEffect.isDelayed)
            {
                textInstance.ConfigureForDelayed(unitSize);
            }
            else if (queuedDamageEffect.isBreak)
            {
                textInstance.ConfigureForBreak(unitSize);
            }
        }

        /// <summary>
        /// With doQueue, the hit is merged into the actor's hidden damage total. Without it, a new
        /// text is shown at once.
        /// </summary>
        public void ShowDamage(UnitActor unitActor, float amount, float maxAmount, float deflectedAmount, bool isCrit = false, bool doQueue = false)
        {
            // Anything below 1 is skipped, unless the deflected part alone reaches 1. For example,
            // amount 0.5 with deflected 3 is still shown.
            if (amount >= 1f || deflectedAmount >= 1f)
            {
                if (doQueue)
                {
                    AdditiveDamageText additiveDamageText;
                    if (!additiveDamageTexts.ContainsKey(unitActor))
                    {
                        additiveDamageText = new AdditiveDamageText(unitActor, unitActor.UI.TextController.GetTextInstance(), additiveDamageTexts);
                        // The text is hidden until ShowQueuedDamageTexts plays it; it is enqueued
                        // only once, when it is first created.
                        additiveDamageText.TextInstance.SetVisible(false);
                        damageTextQueue.Enqueue(additiveDamageText);
                        additiveDamageTexts[unitActor] = additiveDamageText;
                    }
                    else
                    {
                        additiveDamageText = additiveDamageTexts[unitActor];
                    }
                    additiveDamageText.Amount += amount;
                    // A later hit with maxAmount below 1 keeps the last valid maximum instead of
                    // overwriting it.
                    if (maxAmount >= 1f)
                    {
                        additiveDamageText.MaxAmount = maxAmount;
                    }
                    additiveDamageText.DeflectedAmount += deflectedAmount;
                    // Reconfigures with the running totals, so hits of 12 and 8 show 20. isCrit
                    // comes from the latest call only, so an earlier crit is not remembered.
                    additiveDamageText.TextInstance.ConfigureForDamage(additiveDamageText.Amount, additiveDamageText.MaxAmount, additiveDamageText.DeflectedAmount, isCrit);
                }
                else
                {
                    // The immediate path shows only this call's values and starts the animation
                    // right away.
                    CombatTextInstanceController textInstance = unitActor.UI.TextController.GetTextInstance();
                    textInstance.ConfigureForDamage(amount, maxAmount, deflectedAmount, isCrit);
                    textInstance.PlayDamageTextAnimation();
                }
            }
        }

        /// <summary>
        /// Same queued pattern as ShowDamage, but maxAmount is always the latest call's value and
        /// no deflected part is tracked.
        /// </summary>
        public void ShowArmorDamage(UnitActor unitActor, float amount, float maxAmount, bool doQueue = false)
        {
            if (amount >= 1f)
            {
                if (doQueue)
                {
                    AdditiveDamageText additiveDamageText;
                    if (!additiveArmorDamageTexts.ContainsKey(unitActor))
                    {
                        additiveDamageText = new AdditiveDamageText(unitActor, unitActor.UI.TextController.GetTextInstance(), additiveArmorDamageTexts);
                        additiveDamageText.TextInstance.SetVisible(false);
                        damageTextQueue.Enqueue(additiveDamageText);
                        additiveArmorDamageTexts[unitActor] = additiveDamageText;
                    }
                    else
                    {
                        additiveDamageText = additiveArmorDamageTexts[unitActor];
                    }
                    additiveDamageText.Amount += amount;
                    additiveDamageText.TextInstance.ConfigureForArmorDamage(additiveDamageText.Amount, maxAmount);
                }
                else
                {
                    CombatTextInstanceController textInstance = unitActor.UI.TextController.GetTextInstance();
                    textInstance.ConfigureForArmorDamage(amount, maxAmount);
                    textInstance.PlayDamageTextAnimation();
                }
            }
        }

        /// <summary>
        /// Mirrors ShowArmorDamage, using the shield dictionary and the shield configuration.
        /// </summary>
        public void ShowShieldDamage(UnitActor unitActor, float amount, float maxAmount, bool doQueue = false)
        {
            if (amount >= 1f)
            {
                if (doQueue)
                {
                    AdditiveDamageText additiveDamageText;
                    if (!additiveShieldDamageTexts.ContainsKey(unitActor))
                    {
                        additiveDamageText = new AdditiveDamageText(unitActor, unitActor.UI.TextController.GetTextInstance(), additiveShieldDamageTexts);
                        additiveDamageText.TextInstance.SetVisible(false);
                        damageTextQueue.Enqueue(additiveDamageText);
                        additiveShieldDamageTexts[unitActor] = additiveDamageText;
                    }
                    else
                    {
                        additiveDamageText = additiveShieldDamageTexts[unitActor];
                    }
                    additiveDamageText.Amount += amount;
                    additiveDamageText.TextInstance.ConfigureForShieldDamage(additiveDamageText.Amount, maxAmount);
                }
                else
                {
                    CombatTextInstanceController textInstance = unitActor.UI.TextController.GetTextInstance();
                    textInstance.ConfigureForShieldDamage(amount, maxAmount);
                    textInstance.PlayDamageTextAnimation();
                }
            }
        }

        /// <summary>
        /// Drains are shown as well as gains: any magnitude of 1 or more passes, so -0.5 is skipped
        /// and -2 is shown.
        /// </summary>
        public void ShowEnergyDamage(UnitActor unitActor, float amount, float maxAmount, EnergyTypeData energyTypeData, bool doQueue = false)
        {
            if (amount >= 1f || amount <= -1f)
            {
                if (doQueue)
                {
                    AdditiveDamageText additiveDamageText;
                    if (!additiveEnergyDamageTexts.ContainsKey(unitActor))
                    {
                        additiveDamageText = new AdditiveDamageText(unitActor, unitActor.UI.TextController.GetTextInstance(), additiveEnergyDamageTexts);
                        additiveDamageText.TextInstance.SetVisible(false);
                        damageTextQueue.Enqueue(additiveDamageText);
                        additiveEnergyDamageTexts[unitActor] = additiveDamageText;
                    }
                    else
                    {
                        additiveDamageText = additiveEnergyDamageTexts[unitActor];
                    }
                    // The sum is signed, so +5 followed by -3 displays 2. energyTypeData comes
                    // from the latest call.
                    additiveDamageText.Amount += amount;
                    additiveDamageText.TextInstance.ConfigureForEnergyDamage(additiveDamageText.Amount, maxAmount, energyTypeData);
                }
                else
                {
                    CombatTextInstanceController textInstance = unitActor.UI.TextController.GetTextInstance();
                    textInstance.ConfigureForEnergyDamage(amount, maxAmount, energyTypeData);
                    textInstance.PlayDamageTextAnimation();
                }
            }
        }

        /// <summary>
        /// Always additive, with no doQueue option. The text is neither hidden nor put in
        /// damageTextQueue, unlike the queued paths, and each actor gets one total per elemental
        /// type.
        /// </summary>
        public void ShowElementalDamage(UnitActor unitActor, string elementalTypeID, float amount, float maxAmount)
        {
            if (amount >= 1f)
            {
                // The inner dictionary must exist before the AdditiveDamageText constructor reads
                // its Count.
                if (!additiveElementalDamageTexts.ContainsKey(unitActor))
                {
                    additiveElementalDamageTexts[unitActor] = new Dictionary<string, AdditiveDamageText>();
                }
                ElementalType elementalType = Game.GetElementalType(elementalTypeID);
                if (!additiveElementalDamageTexts[unitActor].ContainsKey(elementalTypeID))
                {
                    CombatTextInstanceController textInstance = unitActor.UI.TextController.GetTextInstance();
                    additiveElementalDamageTexts[unitActor][elementalTypeID] = new AdditiveDamageText(unitActor, elementalType, textInstance, additiveElementalDamageTexts);
                }
                additiveElementalDamageTexts[unitActor][elementalTypeID].Amount += amount;
                // The offset set at creation is passed on every update, so the text keeps its
                // stacking position while it accumulates.
                additiveElementalDamageTexts[unitActor][elementalTypeID].TextInstance.ConfigureForElementalDamage(additiveElementalDamageTexts[unitActor][elementalTypeID].Amount, maxAmount, elementalType, additiveElementalDamageTexts[unitActor][elementalTypeID].ElementalOffset);

                // Play effect animation
                if (!string.IsNullOrEmpty(unitActor.UnitID))
                {
                    // The effect animation plays on every call, including calls that only add to
                    // an existing total, but only for actors with a non-empty UnitID.
                    UnitClassData unitClassData = unitActor.UnitClassData;
                    WorldController?.PlayEffectAnimation(unitActor, elementalType.ElementalTypeData.effectAnimation, unitClassData.unitSize);
                }
            }
        }

        /// <summary>
        /// Same queued pattern, for deflected-only hits, which have no maximum.
        /// </summary>
        public void ShowDamageDeflected(UnitActor unitActor, float amount, bool doQueue = false)
        {
            if (amount >= 1f)
            {
                if (doQueue)
                {
                    AdditiveDamageText additiveDamageText;
                    if (!additiveDeflectedDamageTexts.ContainsKey(unitActor))
                    {
                        additiveDamageText = new AdditiveDamageText(unitActor, unitActor.UI.TextController.GetTextInstance(), additiveDeflectedDamageTexts);
                        additiveDamageText.TextInstance.SetVisible(false);
                        damageTextQueue.Enqueue(additiveDamageText);
                        additiveDeflectedDamageTexts[unitActor] = additiveDamageText;
                    }
                    else
                    {
                        additiveDamageText = additiveDeflectedDamageTexts[unitActor];
                    }
                    additiveDamageText.Amount += amount;
                    additiveDamageText.TextInstance.ConfigureForDamageDeflected(additiveDamageText.Amount);
                }
                else
                {
                    CombatTextInstanceController textInstance = unitActor.UI.TextController.GetTextInstance();
                    textInstance.ConfigureForDamageDeflected(amount);
                    textInstance.PlayDamageTextAnimation();
                }
            }
        }

        /// <summary>
        /// First strike and critical hit texts are shown immediately and never queued.
        /// </summary>
        public void ShowFirstStrike(UnitActor unitActor)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForFirstStrike();
        }

        public void ShowCriticalHit(UnitActor unitActor)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForCriticalHit();
        }

        /// <summary>
        /// Interruptions are always appended, even when the unit already has an entry.
        /// </summary>
        public void ShowInterruption(UnitActor unitActor, CombatUnit unit)
        {
            var newEntry = new QueuedDamageEffectText
            {
                combatUnit = unit,
                unitActor = unitActor,
                isInterrupt = true
            };
            queuedDamageEffectTexts.Add(newEntry);
        }

        public void ShowShieldsDown(UnitActor unitActor, CombatUnit unit)
        {
            // check for existing Shields Down or Armor Break and don't double-up
            foreach (QueuedDamageEffectText entry in queuedDamageEffectTexts)
            {
                // Any existing entry for this unit blocks this one, whatever its flag, including
                // interrupt, delayed and break entries.
                if (entry.combatUnit == unit) { return; }
            }
            var newEntry = new QueuedDamageEffectText
            {
                combatUnit = unit,
                unitActor = unitActor,
                isShieldsDown = true
            };
            queuedDamageEffectTexts.Add(newEntry);
        }

        public void ShowArmorBreak(UnitActor unitActor, CombatUnit unit)
        {
            // check for existing Shields Down or Armor Break and don't double-up
            foreach (QueuedDamageEffectText entry in queuedDamageEffectTexts)
            {
                if (entry.combatUnit == unit) { return; }
            }
            var newEntry = new QueuedDamageEffectText
            {
                combatUnit = unit,
                unitActor = unitActor,
                isArmorBreak = true
            };
            queuedDamageEffectTexts.Add(newEntry);
        }

        /// <summary>
        /// Delayed and break entries are appended without a duplicate check, so one unit can
        /// collect several.
        /// </summary>
        public void ShowDelayed(UnitActor unitActor, CombatUnit unit)
        {
            var newEntry = new QueuedDamageEffectText
            {
                combatUnit = unit,
                unitActor = unitActor,
                isDelayed = true
            };
            queuedDamageEffectTexts.Add(newEntry);
        }

        public void ShowBreak(UnitActor unitActor, CombatUnit unit)
        {
            var newEntry = new QueuedDamageEffectText
            {
                combatUnit = unit,
                unitActor = unitActor,
                isBreak = true
            };
            queuedDamageEffectTexts.Add(newEntry);
        }

        /// <summary>
        /// isApplied defaults to false and isExpiring to true, so a bare call is treated as an
        /// expiry notice. Both suppression checks are independent, and a call that sets both flags
        /// can be hidden by either one.
        /// </summary>
        public void ShowEffect(UnitActor unitActor, CombatUnit unit, Effect effect, bool isApplied = false, bool isExpiring = true, bool doQueue = false)
        {
            if (isApplied && effect.EffectData.hideUIAnnouncement) { return; }
            if (isExpiring && effect.EffectData.hideUIExpiry) { return; }

            if (doQueue)
            {
                // check for existing effect application text
                QueuedEffectText queuedEffectText = queuedEffectTexts.Find(x => x.effect == effect && x.combatUnit == unit && x.applied == isApplied);
                // Queued entries are merged when they match on effect reference, unit and applied
                // flag. Applying and expiring the same effect therefore stay separate entries.
                if (queuedEffectText != null)
                {
                    // A non-stackable duplicate is dropped, so it shows only once, without a
                    // count.
                    if (effect.EffectData.isStackable)
                    {
                        // increment quantity
                        queuedEffectText.quantity += 1;
                    }
                }
                else
                {
                    // New entries start at quantity 1, which DoShowQueuedEffectText displays with
                    // no suffix.
                    var newEntry = new QueuedEffectText
                    {
                        combatUnit = unit,
                        unitActor = unitActor,
                        effect = effect,
                        applied = isApplied,
                        quantity = 1
                    };
                    queuedEffectTexts.Add(newEntry);
                }
            }
            else
            {
                // The immediate path always uses a 1.3 s duration and shows no quantity; the
                // animation plays only for actors with a UnitID.
                CombatTextInstanceController textInstance = unitActor.UI.TextController.GetTextInstance();
                textInstance.ConfigureForEffect(effect.Name, isApplied, 1.3f);

                if (!string.IsNullOrEmpty(unitActor.UnitID))
                {
                    UnitClassData unitClassData = unitActor.UnitClassData;
                    WorldController?.PlayEffectAnimation(unitActor, effect.EffectData.effectAnimation, unitClassData?.unitSize);
                }
            }
        }

        /// <summary>
        /// Gains, heals and affection show nothing for zero or negative amounts.
        /// </summary>
        public void ShowArmorGain(UnitActor unitActor, float amount)
        {
            if (amount > 0f)
            {
                unitActor.UI.TextController.GetTextInstance().ConfigureForArmorGain(amount);
            }
        }

        public void ShowShieldGain(UnitActor unitActor, float amount)
        {
            if (amount > 0f)
            {
                unitActor.UI.TextController.GetTextInstance().ConfigureForShieldGain(amount);
            }
        }

        public void ShowHeal(UnitActor unitActor, float amount)
        {
            if (amount > 0f)
            {
                unitActor.UI.TextController.GetTextInstance().ConfigureForHeal(amount);
            }
        }

        /// <summary>
        /// Transfers have no threshold and show a text pair: the source gets the negated amount and
        /// the target the amount as given, so 10 shows -10 and +10.
        /// </summary>
        public void ShowHealthTransfer(UnitActor sourceActor, UnitActor targetActor, float amount)
        {
            sourceActor.UI.TextController.GetTextInstance().ConfigureForHealthTransfer(-amount);
            targetActor.UI.TextController.GetTextInstance().ConfigureForHealthTransfer(amount);
        }

        public void ShowArmorTransfer(UnitActor sourceActor, UnitActor targetActor, float amount)
        {
            sourceActor.UI.TextController.GetTextInstance().ConfigureForArmorTransfer(-amount);
            targetActor.UI.TextController.GetTextInstance().ConfigureForArmorTransfer(amount);
        }

        public void ShowShieldTransfer(UnitActor sourceActor, UnitActor targetActor, float amount)
        {
            sourceActor.UI.TextController.GetTextInstance().ConfigureForShieldTransfer(-amount);
            targetActor.UI.TextController.GetTextInstance().ConfigureForShieldTransfer(amount);
        }

        public void ShowEnergyTransfer(UnitActor sourceActor, UnitActor targetActor, float amount, EnergyTypeData energyTypeData)
        {
            sourceActor.UI.TextController.GetTextInstance().ConfigureForEnergyTransfer(-amount, energyTypeData);
            targetActor.UI.TextController.GetTextInstance().ConfigureForEnergyTransfer(amount, energyTypeData);
        }

        public void ShowAffection(UnitActor unitActor, float amount, bool isDiningScene)
        {
            if (amount > 0f)
            {
                unitActor.UI.TextController.GetTextInstance().ConfigureForAffection(amount, isDiningScene);
            }
        }

        /// <summary>
        /// A null actor is ignored here; the other immediate methods dereference the actor
        /// directly.
        /// </summary>
        public void ShowCardReactionAnnouncement(UnitActor unitActor, CamaraderieCardReactionData reactionData)
        {
            if (unitActor != null)
            {
                unitActor.UI.TextController.GetTextInstance().ConfigureForCardReactionAnnouncement(reactionData);
            }
        }

        public void ShowCountered(UnitActor unitActor)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForCountered();
        }

        public void ShowGuarded(UnitActor unitActor)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForGuarded();
        }

        public void ShowTaunted(UnitActor unitActor)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForTaunted();
        }

        public void ShowReflected(UnitActor unitActor)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForReflected();
        }

        public void ShowVulnerability(UnitActor unitActor, Vulnerability vulnerability)
        {
            CombatTextInstanceController textInstance = unitActor.UI.TextController.GetTextInstance();
            // The data holds an HTML-style colour string; when parsing fails, white is used.
            if (!ColorUtility.TryParseHtmlString(vulnerability.VulnerabilityData.vulnLabelColor, out Color color)) { color = Color.white; }
            textInstance.ConfigureForVulnerability(vulnerability.VulnerableLabel, color);
        }

        public void ShowCardGained(UnitActor unitActor, string name)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForCardGained(name);
        }

        public void ShowCardLost(UnitActor unitActor, string name)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForCardLost(name);
        }

        /// <summary>
        /// Trait texts use the same fixed 1.3 s duration as immediate effect texts.
        /// </summary>
        public void ShowTrait(UnitActor unitActor, string name, bool isGained)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForTrait(name, isGained, 1.3f);
        }

        public void ShowNoActionAvailable(UnitActor unitActor)
        {
            unitActor.UI.TextController.GetTextInstance().ConfigureForNoActionAvailable();
        }

        /// <summary>
        /// Waits for the delay chosen by ShowQueuedEffectTexts, and only then asks for a text
        /// instance, so the instance is taken when the text actually appears.
        /// </summary>
        private IEnumerator DoShowQueuedEffectText(float delay, QueuedEffectText queuedEffectText, int quantity, float showDuration = 1.3f)
        {
            yield return Tools.GetPooledWaitForSeconds(delay);

            CombatTextInstanceController textInstance = queuedEffectText.unitActor.UI.TextController.GetTextInstance();
            // Merged stacks are shown as "Name (x3)"; a quantity of 1 shows the plain effect name.
            string effectLabel = quantity > 1 ? string.Format("{0} (x{1})", queuedEffectText.effect.Name, quantity) : queuedEffectText.effect.Name;
            textInstance.ConfigureForEffect(effectLabel, queuedEffectText.applied, showDuration);

            // Play effect animation
            if (!string.IsNullOrEmpty(queuedEffectText.unitActor.UnitID))
            {
                UnitClassData unitClassData = queuedEffectText.unitActor.UnitClassData;
                WorldController?.PlayEffectAnimation(queuedEffectText.unitActor, queuedEffectText.effect.EffectData.effectAnimation, unitClassData?.unitSize);
            }
        }

        /// <summary>
        /// A value type, so reading an entry from the list gives a copy; changing that copy leaves
        /// the stored entry as it was.
        /// </summary>
        public struct QueuedDamageEffectText
        {
            public CombatUnit combatUnit;
            public UnitActor unitActor;
            public bool isInterrupt;
            public bool isDelayed;
            public bool isShieldsDown;
            public bool isArmorBreak;
            public bool isBreak;
        }
    }
}
