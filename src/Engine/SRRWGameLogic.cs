/*
 * Defines game objects that carry a reference to the running game and a string id, plus an
 * ordered, id-indexed container for them. Each element gets its game from whatever IGameContext
 * built it, and GameElement itself is such a context, so elements can be built from other
 * elements. Saving and loading go through virtual Save/Load: each subclass calls the base to write
 * or restore the id, then casts the save object to its own save type for its other fields.
 * Data-driven elements are built first and then have their references to other game objects filled
 * in by a separate LoadData or Load call. Equipment also rolls random traits once at creation and
 * keeps them through saves.
 */
using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.Engine
{
    #region Game Element Data
        /// <summary>
        /// A line of dialogue for one unit, with an emotion and an event priority, kept so it can
        /// be saved and restored with the game.
        /// </summary>
        public class HeroChatter : GameElement
        {
            private Unit unit;
            private string phrase;
            private string emotion;
            private EventStage.EventPriority eventPriority;

            /// <summary>
            /// The unit is passed to the base as the context, so the chatter uses the unit's game;
            /// the id becomes the type name joined to a new GUID.
            /// </summary>
            public HeroChatter(Unit unit, string phrase, string emotion, EventStage.EventPriority eventPriority)
                : base(unit)
            {
                this.unit = unit;
                this.phrase = phrase;
                this.emotion = emotion;
                this.eventPriority = eventPriority;
            }

            /// <summary>
            /// Restore path: the fields stay null and the id is only a placeholder until Load fills
            /// them from a save.
            /// </summary>
            public HeroChatter(IGameContext context)
                : base(context) { }

            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);

                // The save must be a HeroChatterSave; with `as`, any other type gives null here
                // and the next line throws.
                SRRWGameSave.HeroChatterSave heroChatterSave = save as SRRWGameSave.HeroChatterSave;
                unit = heroChatterSave.LoadUnit();
                phrase = heroChatterSave.LoadPhrase();
                emotion = heroChatterSave.LoadEmotion();
                eventPriority = heroChatterSave.LoadEventPriority();
            }

            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);

                (save as SRRWGameSave.HeroChatterSave).SaveUnit(unit);
                (save as SRRWGameSave.HeroChatterSave).SavePhrase(phrase);
                (save as SRRWGameSave.HeroChatterSave).SaveEmotion(emotion);
                (save as SRRWGameSave.HeroChatterSave).SaveEventPriority(eventPriority);
            }

            public Unit Unit { get { return unit; } }
            /// <summary>
            /// The stored phrase is passed through Game.GetUnitString on every read, so what is
            /// saved is the stored value, not the resolved text.
            /// </summary>
            public string Phrase { get { return Game.GetUnitString(phrase); } }
            public string Emotion { get { return emotion; } }
            public EventStage.EventPriority EventPriority { get { return eventPriority; } }
        }
        /// <summary>
        /// Wraps an event option; the option is also the context, so it supplies the game. With no
        /// Save/Load override, only the base id is written to a save.
        /// </summary>
        public class MapCinematic : GameElement
        {
            private EventOption eventOption;

            public MapCinematic(EventOption eventOption)
                : base(eventOption) { this.eventOption = eventOption; }

            public EventOption EventOption { get { return eventOption; } }
        }
    #endregion

    #region Power
        #region Elements
        /// <summary>
        /// Base for all game objects; since it implements IGameContext, any element can be handed
        /// to another element's constructor to pass on its game.
        /// </summary>
        public class GameElement : IGameContext
        {
            /// <summary>
            /// Set only in the constructors and never saved; Load restores the id alone, so the
            /// element must be built with the right context before loading.
            /// </summary>
            private SRRWGame game;
            private string id;

            protected GameElement(IGameContext context)
            {
                game = context.Game;

                // Gives a unique generated id, such as "HeroChatter_" followed by a GUID; the Load
                // path overwrites it with the saved id.
                id = GetType().Name + "_" + System.Guid.NewGuid();
            }

            protected GameElement(IGameContext context, string id)
            {
                game = context.Game;

                this.id = id;
            }

            /// <summary>
            /// Data-defined elements take the id from their data, so every element built from the
            /// same data record gets the same id.
            /// </summary>
            protected GameElement(IGameContext context, GameElementData data)
            {
                game = context.Game;

                id = data.id;
            }

            public virtual void Load(SRRWGameSave.GameElementSave save)
            {
                id = save.LoadID();
            }

            public virtual void Save(SRRWGameSave.GameElementSave save)
            {
                save.SaveID(id);
            }

            public SRRWGame Game { get { return game; } }
            public string ID { get { return id; } }

            public override string ToString()
            {
                return id;
            }
        }

        /// <summary>
        /// An ordered list kept in step with a dictionary from id to list position, so lookup by
        /// index and by id both work. The rule to keep is that indices[id] equals the position of
        /// that element in elements; every method that changes the list rewrites the affected
        /// entries.
        /// </summary>
        public class GameElementCollection<T> : IEnumerable<T> where T : GameElement
        {
            /// <summary>
            /// Chooses the key for an element; the default uses the element's ID, but a caller can
            /// key elements by something else.
            /// </summary>
            public delegate string GetElementIDDelegate(T element);

            #region ReadOnly
            /// <summary>
            /// A live view over the owning collection: it copies nothing, so later changes to the
            /// collection show through it, and it offers no way to change it.
            /// </summary>
            public class ReadOnlyCollection : IEnumerable<T>, IReadOnlyList<T>, IReadOnlyCollection<T>
            {
                private GameElementCollection<T> collection;

                public ReadOnlyCollection(GameElementCollection<T> collection)
                {
                    this.collection = collection;
                }

                public int Count { get { return collection.Count; } }
                public T this[int index] { get { return collection[index]; } }
                public T this[string id] { get { return collection[id]; } }

                public IEnumerable<T> Randomized { get { return collection.Randomized; } }

                public bool Has(T element) { return collection.Has(element); }
                public bool Has(string id) { return collection.Has(id); }

                public List<T> GetSortedList(Comparison<T> comparison) { return collection.GetSortedList(comparison); }

                public void ForEach(Action<T> action) { collection.ForEach(action); }
                
                public T Find(Predicate<T> predicate) { return collection.Find(predicate); }

                public IEnumerator<T> GetEnumerator() { return collection.GetEnumerator(); }
                IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
            }
            #endregion

            private GetElementIDDelegate idSelector;
            private List<T> elements = new List<T>();
            /// <summary>
            /// Maps each key from idSelector (or the explicit id given to Add) to its current
            /// position in elements.
            /// </summary>
            private Dictionary<string, int> indices = new Dictionary<string, int>();
            private ReadOnlyCollection readOnlyCollection;

            /// <summary>
            /// A scratch list reused by Randomized so each enumeration doesn't allocate a new list.
            /// </summary>
            private List<T> randomized;

            public GameElementCollection(GetElementIDDelegate idSelector = null)
            {
                if (idSelector != null)
                {
                    this.idSelector = idSelector;
                }
                else
                {
                    this.idSelector = element => element.ID;
                }

                // One view is made here and handed out by ReadOnly each time, so callers share the
                // same instance.
                readOnlyCollection = new ReadOnlyCollection(this);
            }

            #region Accessors
            public int Count { get { return elements.Count; } }

            public T this[int index] { get { return elements[index]; } }
            /// <summary>
            /// Throws KeyNotFoundException for an unknown id; use Has, IndexOf or SafeGet when the
            /// id may be missing.
            /// </summary>
            public T this[string id] { get { return elements[indices[id]]; } }

            public ReadOnlyCollection ReadOnly { get { return readOnlyCollection; } }

            /// <summary>
            /// Because of yield, nothing runs until enumeration starts; each enumeration then
            /// copies the current elements into the scratch list, shuffles it with Randomize and
            /// yields that order.
            /// </summary>
            public IEnumerable<T> Randomized { 
                get 
                {
                    if (randomized == null)
                    {
                        randomized = new List<T>();
                    }

                    randomized.Clear();
                    randomized.AddRange(elements);
                    randomized.Randomize();

                    foreach (T element in randomized)
                    {
                        yield return element;
                    }
                }
            }

            /// <summary>
            /// Returns the element for the id if it is known and its stored index is inside the
            /// list; otherwise it calls fallback and returns that, so fallback runs only on a miss.
            /// </summary>
            public T SafeGet(string id, Func<T> fallback)
            {
                if (indices.ContainsKey(id))
                {
                    int index = indices[id];
                    // Just for some extra safety in case something goes wrong somewhere.
                    if (index < elements.Count)
                    {
                        return elements[index];
                    }
                }

                return fallback();
            }
            #endregion
            #region Query
            /// <summary>
            /// Goes by key, not by reference: another element with the same key also counts as
            /// present.
            /// </summary>
            public bool Has(T element) { return Has(idSelector(element)); }
            public bool Has(string id) { return indices.ContainsKey(id); }

            public int IndexOf(T element) { return IndexOf(idSelector(element)); }
            /// <summary>
            /// Returns -1 for an unknown id instead of throwing.
            /// </summary>
            public int IndexOf(string id)
            {
                if (indices.ContainsKey(id))
                {
                    return indices[id];
                }

                return -1;
            }
            #endregion
            #region Modify
            public void Add(T element)
            { 
                elements.Add(element);
                // After appending, the new element sits at Count - 1; with two elements already
                // held, the third gets index 2. Adding a key that is already present appends the
                // element and points the key at the new position, while the earlier element stays
                // in the list.
                indices[idSelector(element)] = elements.Count - 1;
            }

            /// <summary>
            /// Stores the element under the given id instead of the one from idSelector.
            /// </summary>
            public void Add(T element, string id)
            {
                elements.Add(element);
                indices[id] = elements.Count - 1;
            }

            public void Add(IEnumerable<T> other)
            {
                foreach (T element in other)
                {
                    Add(element);
                }
            }

            /// <summary>
            /// Looks the element up by position, then removes it by its key.
            /// </summary>
            public void Remove(int index) { Remove(elements[index]); }

            public void Remove(T element) { Remove(idSelector(element)); }

            /// <summary>
            /// An unknown id does nothing. Otherwise every element after the removed slot moves
            /// down one, so their entries are rewritten: removing A from [A, B, C] leaves [B, C]
            /// with B at 0 and C at 1. The rewritten keys come from idSelector.
            /// </summary>
            public void Remove(string id)
            {
                if (indices.ContainsKey(id))
                {
                    int index = indices[id];
                    elements.RemoveAt(index);
                    indices.Remove(id);
                    for (int i = index, n = elements.Count; i < n; ++i)
                    {
                        indices[idSelector(elements[i])] = i;
                    }
                }
            }

            public void RemoveWhere(Func<T, bool> predicate)
            {
                // Going from the end means a removal only shifts elements that were already
                // checked, so none are skipped; each removal still rewrites the indices after it.
                for (int i = Count - 1; i >= 0; --i)
                {
                    // We do it one at a time to avoid weirdness with indices.
                    if (predicate(this[i]))
                    {
                        Remove(i);
                    }
                }
            }

            /// <summary>
            /// Every element from the insert point on moves up one: inserting X at 1 into [A, B]
            /// gives [A, X, B], with X at 1 and B at 2.
            /// </summary>
            public void Insert(int index, T element)
            { 
                elements.Insert(index, element);
                indices[idSelector(element)] = index;
                for (int i = index + 1, n = elements.Count; i < n; ++i)
                {
                    indices[idSelector(elements[i])] = i;
                }
            }
            #endregion
            /// <summary>
            /// Clears the list and the key map together so the index rule still holds; the
            /// read-only view stays valid and shows an empty collection.
            /// </summary>
            public void Clear()
            {
                elements.Clear();
                indices.Clear();
            }

            /// <summary>
            /// Sorts a copy, so the collection's order and its stored indices don't change.
            /// </summary>
            public List<T> GetSortedList(Comparison<T> comparison)
            {
                List<T> result = new List<T>(elements);
                result.Sort(comparison);

                return result;
            }

            public void ForEach(Action<T> action)
            {
                // The count is read once before the loop, so elements added by the action during
                // the loop are not visited.
                for (int i = 0, n = elements.Count; i < n; ++i)
                {
                    action(elements[i]);
                }
            }

            public T Find(Predicate<T> predicate)
            {
                return elements.Find(predicate);
            }

            /// <summary>
            /// Hands out the list's own enumerator, so changing the collection while enumerating it
            /// throws InvalidOperationException.
            /// </summary>
            public IEnumerator<T> GetEnumerator() { return elements.GetEnumerator(); }

            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }

        /// <summary>
        /// Pairs two units under combo data and resolves the combo's power from the game. Only the
        /// data and the two unit ids are saved; the power is looked up again after construction and
        /// after loading.
        /// </summary>
        public class Combo : GameElement
        {
            private ComboData comboData;
            private string primaryUnitID;
            private string secondaryUnitID;
            private Power comboPower;

            /// <summary>
            /// The id joins the combo data's string form with both unit ids in the order given, and
            /// the first unit supplies the game.
            /// </summary>
            public Combo(ComboData comboData, Unit firstUnit, Unit secondUnit)
                : base(firstUnit, comboData + "_" + firstUnit.ID + "_" + secondUnit.ID)
            {
                this.comboData = comboData;

                // The first unit becomes primary only when its class id matches the data's primary
                // class; otherwise the second unit is taken as primary without checking its class.
                if (firstUnit.UnitClassData.id == comboData.primaryUnitClassID)
                {
                    primaryUnitID = firstUnit.ID;
                    secondaryUnitID = secondUnit.ID;
                }
                else
                {
                    primaryUnitID = secondUnit.ID;
                    secondaryUnitID = firstUnit.ID;
                }

                LoadData();
            }
            
            public Combo(IGameContext context)
                : base(context) { }

            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);
                
                SRRWGameSave.ComboSave comboSave = save as SRRWGameSave.ComboSave;
                comboData = comboSave.LoadComboData();
                primaryUnitID = comboSave.LoadPrimaryUnitID();
                secondaryUnitID = comboSave.LoadSecondaryUnitID();

                LoadData();
            }

            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);

                (save as SRRWGameSave.ComboSave).SaveComboData(comboData);
                (save as SRRWGameSave.ComboSave).SavePrimaryUnitID(primaryUnitID);
                (save as SRRWGameSave.ComboSave).SaveSecondaryUnitID(secondaryUnitID);
            }

            public ComboData ComboData { get { return comboData; } }
            public string PrimaryUnitID { get { return primaryUnitID; } }
            public string SecondaryUnitID { get { return secondaryUnitID; } }
            public Power ComboPower { get { return comboPower; } }

            /// <summary>
            /// Resolves the power from the game by the id in the combo data; it must run after
            /// comboData is set, as both the constructor and Load do.
            /// </summary>
            public void LoadData()
            {
                comboPower = Game.GetPower(comboData.comboPower);
            }
        }

        /// <summary>
        /// A status effect built from EffectData. Most of its properties are null or default until
        /// Load resolves category, modifiers and the per-element tables from the game.
        /// </summary>
        public class Effect : GameElement
        {
            public enum EffectAnimationCategory
            {
                None,
                Defending
            }

            public enum ReturnFireSourceType
            {
                None,
                Target,
                Bestower,
                FlatDamage
            }

            private EffectData effectData;
            private EffectCategoryData category;
            private EffectAnimationCategory animationCategory;
            private Power deactivatesPowerOnExpiry;
            /// <summary>
            /// Paired by position with elementalDamagePerRound: the type at index i has the amount
            /// at index i. The two transfer and absorption pairs below follow the same rule.
            /// </summary>
            private GameElementCollection<ElementalType> elementalTypes;
            private List<float> elementalDamagePerRound;
            private GameElementCollection<ElementalType> energyElementalDamageTransferTypes;
            private List<float> energyElementalDamageTransfer;
            private GameElementCollection<ElementalType> energyElementalDamageAbsorptionTypes;
            private List<float> energyElementalDamageAbsorption;
            private bool hasTick;
            private ReturnFireSourceType returnFireSource;
            private List<UnitModifier> unitModifiers;
            private List<PowerModifier> powerModifiers;

            public Effect(IGameContext context, EffectData effectData)
                : base(context, effectData)
            {
                this.effectData = effectData;
            }

            public EffectData EffectData { get { return effectData; } }
            public string Name { get { return Game.GetEffectString(effectData.name); } }
            public string Description { get { return Game.GetEffectString(effectData.description); } }
            public EffectCategoryData Category { get { return category; } }
            public string CategoryName { get { return Game.GetEffectString(category.name); } }
            public EffectAnimationCategory AnimationCategory { get { return animationCategory; } }
            public int CombatDuration { get { return effectData.duration; } }
            public Power DeactivatesPowerOnExpiry { get { return deactivatesPowerOnExpiry; } }
            public GameElementCollection<ElementalType>.ReadOnlyCollection ElementalTypes { get { return elementalTypes.ReadOnly; } }
            public GameElementCollection<ElementalType>.ReadOnlyCollection EnergyElementalDamageTransferTypes { get { return energyElementalDamageTransferTypes.ReadOnly; } }
            public GameElementCollection<ElementalType>.ReadOnlyCollection EnergyElementalDamageAbsorptionTypes { get { return energyElementalDamageAbsorptionTypes.ReadOnly; } }
            public bool HasTick { get { return hasTick; } }
            public ReturnFireSourceType ReturnFireSource { get { return returnFireSource; } }
            public List<UnitModifier> UnitModifiers { get { return unitModifiers; } }
            public List<PowerModifier> PowerModifiers { get { return powerModifiers; } }

            /// <summary>
            /// Finds the type's position in the type collection and reads the amount at that
            /// position in the parallel list; types the effect doesn't list give 0.
            /// </summary>
            public float GetElementalDamagePerRound(ElementalType elementalType)
            {
                if (elementalTypes.Has(elementalType))
                {
                    int index = elementalTypes.IndexOf(elementalType);
                    return elementalDamagePerRound[index];
                }

                return 0f;
            }

            public float GetEnergyElementalDamageTransfer(ElementalType elementalType)
            {
                if (energyElementalDamageTransferTypes.Has(elementalType))
                {
                    int index = energyElementalDamageTransferTypes.IndexOf(elementalType);
                    return energyElementalDamageTransfer[index];
                }

                return 0f;
            }

            public float GetEnergyElementalDamageAbsorption(ElementalType elementalType)
            {
                if (energyElementalDamageAbsorptionTypes.Has(elementalType))
                {
                    int index = energyElementalDamageAbsorptionTypes.IndexOf(elementalType);
                    return energyElementalDamageAbsorption[index];
                }

                return 0f;
            }

            /// <summary>
            /// Returns null when the data names no known return-fire power. The firing unit is the
            /// source only when the return-fire source is Bestower; Target, FlatDamage and None all
            /// make the target fire. The combat always comes from the source unit.
            /// </summary>
            public Combat.CombatUnitPower GetReturnFirePowerWhenApplied(Combat.CombatUnit sourceUnit, Combat.CombatUnit targetUnit)
            {
                if (!Game.HasPower(effectData.returnFirePower))
                {
                    return null;
                }

                Power returnFirePower = Game.GetPower(effectData.returnFirePower);
                Combat.CombatUnit returnFireUnit = returnFireSource == ReturnFireSourceType.Bestower ? sourceUnit : targetUnit;

                return new Combat.CombatUnitPower(sourceUnit.Combat, returnFireUnit, new UnitPower(returnFireUnit.Unit, returnFirePower));
            }

            /// <summary>
            /// Unlike return fire, the overwatch power is always fired by the source unit; it
            /// returns null when the data names no known overwatch power.
            /// </summary>
            public Combat.CombatUnitPower GetOverwatchPowerWhenApplied(Combat.CombatUnit sourceUnit, Combat.CombatUnit targetUnit)
            {
                if (!Game.HasPower(effectData.overwatchPower))
                {
                    return null;
                }

                Power returnFirePower = Game.GetPower(effectData.overwatchPower);
                Combat.CombatUnit returnFireUnit = sourceUnit;

                return new Combat.CombatUnitPower(sourceUnit.Combat, returnFireUnit, new UnitPower(returnFireUnit.Unit, returnFirePower));
            }

            public void Load()
            {
                category = Game.GetEffectCategory(effectData.category);
                // Converts the data string to the enum, with None given as the default value.
                animationCategory = effectData.animationCategory.ToEnum(EffectAnimationCategory.None);
                deactivatesPowerOnExpiry = Game.GetPower(effectData.deactivatesPowerOnExpiry);
                elementalTypes = new GameElementCollection<ElementalType>();
                elementalDamagePerRound = new List<float>();

                energyElementalDamageTransferTypes = new GameElementCollection<ElementalType>();
                energyElementalDamageTransfer = new List<float>();

                energyElementalDamageAbsorptionTypes = new GameElementCollection<ElementalType>();
                energyElementalDamageAbsorption = new List<float>();

                bool hasElementalDamageTicks = false;

                // Only ids that are known elemental types are kept, and the type and its value are
                // added in the same step, so the two lists stay the same length and keep matching
                // positions.
                Game.ProcessElementalData(effectData.elementalDamagePerRound, (id, value) =>
                {
                    if (Game.HasElementalType(id))
                    {
                        elementalTypes.Add(Game.GetElementalType(id));
                        elementalDamagePerRound.Add(value);
                        // Only a known elemental type with damage data counts toward hasTick;
                        // unknown ids neither add entries nor set a tick.
                        hasElementalDamageTicks = true;
                    }
                });

                Game.ProcessElementalData(effectData.energyElementalDamageTransfer, (id, value) =>
                {
                    if (Game.HasElementalType(id))
                    {
                        energyElementalDamageTransferTypes.Add(Game.GetElementalType(id));
                        energyElementalDamageTransfer.Add(value);
                    }
                });

                Game.ProcessElementalData(effectData.energyElementalDamageAbsorption, (id, value) =>
                {
                    if (Game.HasElementalType(id))
                    {
                        energyElementalDamageAbsorptionTypes.Add(Game.GetElementalType(id));
                        energyElementalDamageAbsorption.Add(value);
                    }
                });

                // True when anything changes each round. Damage, heal, armor and shield values
                // count only when above zero, while energy, transfer and stagger values count when
                // nonzero: a healPerRound of -5 alone gives false, but an
                // energyGainAbsolutePerRound of -5 gives true.
                hasTick = effectData.damagePerRound > 0f
                    || effectData.healPerRound > 0f
                    || effectData.armorGainPerRound > 0f
                    || effectData.armorDamagePerRound > 0f
                    || effectData.shieldGainPerRound > 0f
                    || effectData.shieldDamagePerRound > 0f
                    || hasElementalDamageTicks
                    || effectData.energyDamagePercentPerRound != 0f
                    || effectData.energyDamageAbsolutePerRound != 0f
                    || effectData.energyGainPercentPerRound != 0f
                    || effectData.energyGainAbsolutePerRound != 0f
                    || effectData.transferHealthPercent != 0f
                    || effectData.transferShieldPercent != 0f
                    || effectData.transferArmorPercent != 0f
                    || effectData.transferEnergyPercent != 0f
                    || effectData.transferHealthAbsolute != 0f
                    || effectData.transferShieldAbsolute != 0f
                    || effectData.transferArmorAbsolute != 0f
                    || effectData.transferEnergyAbsolute != 0f
                    || effectData.staggerChangePerRound != 0;

                returnFireSource = effectData.returnFireSource.ToEnum(ReturnFireSourceType.None);

                // A null modifier array leaves an empty list, and unknown modifier ids are
                // skipped, so the list holds only resolved modifiers.
                unitModifiers = new List<UnitModifier>();
                if (effectData.unitModifiers != null)
                {
                    for (int i = 0, n = effectData.unitModifiers.Length; i < n; ++i)
                    {
                        if (Game.HasUnitModifier(effectData.unitModifiers[i]))
                        {
                            unitModifiers.Add(Game.GetUnitModifier(effectData.unitModifiers[i]));
                        }
                    }
                }

                powerModifiers = new List<PowerModifier>();
                if (effectData.powerModifiers != null)
                {
                    for (int i = 0, n = effectData.powerModifiers.Length; i < n; ++i)
                    {
                        if (Game.HasPowerModifier(effectData.powerModifiers[i]))
                        {
                            powerModifiers.Add(Game.GetPowerModifier(effectData.powerModifiers[i]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A damage element type, with a name and description resolved through the game's strings
        /// and two colors parsed by Load.
        /// </summary>
        public class ElementalType : GameElement
        {
            private ElementalTypeData elementalTypeData;
            private Color color1;
            private Color color2;

            public ElementalType(IGameContext context, ElementalTypeData elementalTypeData)
                : base(context, elementalTypeData)
            {
                this.elementalTypeData = elementalTypeData;
            }

            public ElementalTypeData ElementalTypeData { get { return elementalTypeData; } }
            public string Name { get { return Game.GetElementalString(elementalTypeData.name); } }
            public string Description { get { return Game.GetElementalString(elementalTypeData.description); } }
            public Color Color1 { get { return color1; } }
            public Color Color2 { get { return color2; } }
            
            /// <summary>
            /// Parses each color with Unity's HTML color parser, which takes forms such as
            /// "#RRGGBB" or color names; a string it can't parse gives a fully transparent color.
            /// </summary>
            public void Load()
            {
                if (!ColorUtility.TryParseHtmlString(elementalTypeData.color1, out color1))
                {
                    color1 = Color.clear;
                }

                if (!ColorUtility.TryParseHtmlString(elementalTypeData.color2, out color2))
                {
                    color2 = Color.clear;
                }
            }
        }

        /// <summary>
        /// An equipment item: fixed data plus traits rolled at creation. New items get a unique id
        /// and roll their traits once; restored items reload the same rolled traits from the save,
        /// so traits stay fixed across saves, and the derived values are recomputed by LoadData.
        /// </summary>
        public class Equipment : GameElement
        {
            private EquipmentData equipmentData;
            private List<Trait> generatedTraits;

            private EquipmentQualityData equipmentQualityData;
            private EquipmentSlotData requiredEquipmentSlot;
            private ResourceCollection resourceValue;
            private ResourceCollection resaleValue;
            private List<Trait> traits;

            private Color qualityColor;
            private bool setQualityColor = true;

            /// <summary>
            /// The id joins the data id with a new GUID, so two items from the same data still have
            /// distinct ids. LoadData runs before GenerateTraits.
            /// </summary>
            public Equipment(IGameContext context, EquipmentData equipmentData)
                : base(context, equipmentData.id + "_" + System.Guid.NewGuid())
            {
                this.equipmentData = equipmentData;

                LoadData();
                GenerateTraits();
            }

            public Equipment(IGameContext context)
                : base(context) { }

            /// <summary>
            /// GenerateTraits is not called here; the rolled traits come from the save, so a reload
            /// doesn't roll them again.
            /// </summary>
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);

                SRRWGameSave.EquipmentSave equipmentSave = save as SRRWGameSave.EquipmentSave;
                equipmentData = equipmentSave.LoadEquipmentData();
                generatedTraits = equipmentSave.LoadGeneratedTraits();

                LoadData();
            }

            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);

                (save as SRRWGameSave.EquipmentSave).SaveEquipmentData(equipmentData);
                (save as SRRWGameSave.EquipmentSave).SaveGeneratedTraits(generatedTraits);
            }

            public EquipmentData EquipmentData { get { return equipmentData; } }
            public string Name { get { return Game.GetEquipmentString(equipmentData.name); } }
            public string Description { get { return Game.GetEquipmentString(equipmentData.description); } }

            public string QualityName { get { return Game.GetEquipmentString(equipmentQualityData.name); } }
            public string QualityIcon { get { return equipmentQualityData.icon; } }
            /// <summary>
            /// Parsed on first read and cached; a color string that can't be parsed gives white.
            /// </summary>
            public Color QualityColor { 
                get 
                {
                    if (setQualityColor)
                    {
                        if (!ColorUtility.TryParseHtmlString(equipmentQualityData.color, out qualityColor))
                        {
                            qualityColor = Color.white;
                        }

                        setQualityColor = false;
                    }

                    return qualityColor;
                }
            }

            public EquipmentSlotData RequiredEquipmentSlot { get { return requiredEquipmentSlot; } }
            public ResourceCollection.ReadOnlyCollection ResourceValue { get { return resourceValue.ReadOnly; } }
            public int EquipmentResourceValue { get { return resourceValue[Game.EquipmentResourceType]; } }
            public ResourceCollection ResaleValue { get { return resaleValue; } }
            public int EquipmentResaleValue { get { return resaleValue[Game.EquipmentResourceType]; } }

            /// <summary>
            /// Yields the fixed traits from the data first, then the rolled ones.
            /// </summary>
            public IEnumerable<Trait> Traits
            {
                get
                {
                    foreach (Trait trait in traits)
                    {
                        yield return trait;
                    }

                    foreach (Trait trait in generatedTraits)
                    {
                        yield return trait;
                    }
                }
            }

            private void LoadData()
            {
                // Without data the derived fields stay null, and properties that read them will
                // fail.
                if (equipmentData == null)
                    return;

                // An unknown slot id leaves requiredEquipmentSlot null.
                if (Game.HasEquipmentSlot(equipmentData.requiredEquipmentSlot))
                {
                    requiredEquipmentSlot = Game.GetEquipmentSlot(equipmentData.requiredEquipmentSlot);
                }

                equipmentQualityData = Game.GetEquipmentQualityData(equipmentData.quality);
                resourceValue = new ResourceCollection();
                resourceValue[Game.EquipmentResourceType] = equipmentData.resourceValue;
                // Scales the value by the rules' resale percent divided by 100, so a percent of 50
                // gives half the value.
                resaleValue = resourceValue * Game.Rules.equipmentResaleValuePercent * 0.01f;

                // A positive value never resells for nothing: when scaling brings the resale down
                // to 0 or below, it is raised to 1.
                if (resourceValue[Game.EquipmentResourceType] > 0 && resaleValue[Game.EquipmentResourceType] <= 0)
                {
                    resaleValue[Game.EquipmentResourceType] = 1;
                }

                traits = new List<Trait>();
                // Trait ids that the game doesn't know are skipped.
                foreach (string traitID in equipmentData.traits)
                {
                    if (Game.HasTrait(traitID))
                    {
                        traits.Add(Game.GetTrait(traitID));
                    }
                }
            }

            /// <summary>
            /// For each tag group listed in the data, picks at most one random trait whose
            /// generation tags include every tag in the group.
            /// </summary>
            private void GenerateTraits()
            {
                generatedTraits = new List<Trait>();

                // We want all traits but we don't want to use these traits in other equipment generation.
                List<Trait> candidateTraits = new List<Trait>(Game.GetAllTraits());

                // A group id the game doesn't resolve is skipped; a group that no trait matches
                // adds nothing, so the rolled list can be shorter than the group list.
                foreach (string requiredTagGroupID in equipmentData.randomTraitsByTagGroups)
                {
                    TagGroupData requiredTagGroup = Game.GetTagGroup(requiredTagGroupID);
                    if (requiredTagGroup != null)
                    {
                        // Shuffling before the scan makes the first match a random one among all
                        // matches; the copy is reshuffled for every group.
                        candidateTraits.Randomize();

                        foreach (Trait candidate in candidateTraits)
                        {
                            // A subset test, so an empty tag group matches every trait and picks
                            // the first shuffled one. Candidates are not removed, so the same
                            // trait can be rolled for two groups.
                            if (requiredTagGroup.tagsHash.IsSubsetOf(candidate.TraitData.equipmentGenerationTags))
                            {
                                generatedTraits.Add(candidate);
                                break;
                            }
                        }
                    }
                }
            }
        }
        #endregion
    #endregion
}
