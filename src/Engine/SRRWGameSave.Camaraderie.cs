/*
 * Converts the runtime objects of the camaraderie card game and its maneuvers to and from
 * Unity-serializable save records, and back again. References to shared objects such as hands,
 * cards, target groups, units and camaraderie cards are stored as string keys. The key comes from
 * the matching saved collection's Save and is turned back into an object through its Load. Small
 * per-result records such as spawn cards, discards and the affection change are stored inline as
 * nested save objects. Game-data definitions such as traits, card data and maneuver data are
 * stored by ID and looked up again through save.context.Game. Runtime objects are rebuilt by
 * constructing them with save.context and then handing the save record to their own Load.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Camaraderie;
using System;
using System.Collections.Generic;
using UnityEngine;
using static Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame;
using static Peltetix.SRRW.Engine.Camaraderie.CamaraderieGame.CamaraderieGameState;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGameSave
    {
        public partial class CamaraderieGameSave : GameElementSave
        {
            public partial class CamaraderieGameStateSave : CamaraderieGameElementSave
            {
                /// <summary>
                /// Tags which concrete state subclass a CamaraderieGameStateSave holds. Load maps
                /// each member to exactly one state class, and Save picks the member from the
                /// runtime type.
                /// </summary>
                private enum CamaraderieGameStateType
                {
                    AwaitingAction, SelectingTarget, ExecutingCard
                }

                /// <summary>
                /// Rebuilds the runtime state in two steps: it constructs the subclass chosen by
                /// the stored tag, then calls that state's Load with this record so it can read its
                /// data through the accessors below.
                /// </summary>
                public CamaraderieGameState Load()
                {
                    CamaraderieGameState state;
                    switch (type)
                    {
                        case CamaraderieGameStateType.AwaitingAction:
                            state = new AwaitingActionState(save.context);
                            break;
                        case CamaraderieGameStateType.SelectingTarget:
                            state = new SelectingTargetState(save.context);
                            break;
                        case CamaraderieGameStateType.ExecutingCard:
                            state = new ExecutingCardState(save.context);
                            break;
                        // A tag that matches none of the three cases yields null, and no state
                        // Load is attempted.
                        default:
                            return null;
                    }

                    // The state is fully constructed before it reads back its fields, so its Load
                    // runs against an object that already has its context.
                    state.Load(this);
                    return state;
                }

                /// <summary>
                /// The tag is set before the state writes its own data, so a later Load constructs
                /// the same subclass that produced the data.
                /// </summary>
                public void Save(CamaraderieGameState state)
                {
                    // The type checks run in this order, and the first one that matches decides
                    // the tag.
                    if (state is AwaitingActionState)
                    {
                        type = CamaraderieGameStateType.AwaitingAction;
                    }
                    else if (state is SelectingTargetState)
                    {
                        type = CamaraderieGameStateType.SelectingTarget;
                    }
                    else if (state is ExecutingCardState)
                    {
                        type = CamaraderieGameStateType.ExecutingCard;
                    }
                    else
                    {
                        // For an unrecognised state the method exits without writing anything, so
                        // the record keeps whatever tag and data it already had.
                        return;
                    }

                    state.Save(this);
                }

                /// <summary>
                /// Each Load/Save pair below stores only the key returned by a shared saved
                /// collection and resolves it again through the same collection. For example,
                /// SaveHand writes savedHands.Save(hand), and LoadHand passes that key to
                /// savedHands.Load.
                /// </summary>
                public Hand LoadHand() => CamaraderieGame.savedHands.Load(hand);
                public Card LoadCard() => CamaraderieGame.savedCards.Load(card);
                /// <summary>
                /// The collection of target groups and the single target both go through
                /// savedTargetGroups, so they resolve to the same shared objects.
                /// </summary>
                public GameElementCollection<TargetGroup> LoadTargets() => CamaraderieGame.savedTargetGroups.Load(targets);
                /// <summary>
                /// Affection-restricted units are keyed in the root save's unit collection, not in
                /// a camaraderie-specific one.
                /// </summary>
                public GameElementCollection<Unit> LoadAffectionRestrictedUnits() => save.units.Load(affectionRestrictedUnits);
                public TargetGroup LoadTarget() => CamaraderieGame.savedTargetGroups.Load(target);
                public CardResults LoadResult() => CamaraderieGame.savedCardResults.Load(result);
                public GameElementCollection<CardResults> LoadResults() => CamaraderieGame.savedCardResults.Load(results);
                public void SaveHand(Hand hand) => this.hand = CamaraderieGame.savedHands.Save(hand);
                public void SaveCard(Card card) => this.card = CamaraderieGame.savedCards.Save(card);
                public void SaveTargets(GameElementCollection<TargetGroup> targets) => this.targets = CamaraderieGame.savedTargetGroups.Save(targets);
                public void SaveAffectionRestrictedUnits(GameElementCollection<Unit> affectionRestrictedUnits) => this.affectionRestrictedUnits = save.units.Save(affectionRestrictedUnits);
                public void SaveTarget(TargetGroup target) => this.target = CamaraderieGame.savedTargetGroups.Save(target);
                public void SaveResult(CardResults result) => this.result = CamaraderieGame.savedCardResults.Save(result);
                public void SaveResults(GameElementCollection<CardResults> results) => this.results = CamaraderieGame.savedCardResults.Save(results);
            }

            /// <summary>
            /// Records the outcome of playing one card: the hand and card as shared keys, the
            /// reaction definition by its data ID, and the per-target results as keys into
            /// savedTargetedResults.
            /// </summary>
            [Serializable]
            public class CardResultsSave : CamaraderieGameElementSave
            {
                [SerializeField]
                private string hand;
                [SerializeField]
                private string card;
                [SerializeField]
                private string reactionData;
                [SerializeField]
                private List<string> results;

                public CardResultsSave(SRRWGameSave save) : base(save)
                {

                }

                public Hand LoadHand() => CamaraderieGame.savedHands.Load(hand);
                public Card LoadCard() => CamaraderieGame.savedCards.Load(card);
                /// <summary>
                /// The reaction definition is game data, so it is looked up by ID through
                /// save.context.Game and not through a saved collection.
                /// </summary>
                public CamaraderieCardReactionData LoadReactionData() => save.context.Game.GetCamaraderieCardReactionData(reactionData);
                public GameElementCollection<TargetedResult> LoadResults() => CamaraderieGame.savedTargetedResults.Load(results);
                public void SaveHand(Hand hand) => this.hand = CamaraderieGame.savedHands.Save(hand);
                public void SaveCard(Card card) => this.card = CamaraderieGame.savedCards.Save(card);
                /// <summary>
                /// Only the ID is stored, so a null reactionData throws a NullReferenceException
                /// here.
                /// </summary>
                public void SaveReactionData(CamaraderieCardReactionData reactionData) => this.reactionData = reactionData.id;
                public void SaveResults(GameElementCollection<TargetedResult> results) => this.results = CamaraderieGame.savedTargetedResults.Save(results);
            }

            /// <summary>
            /// Holds one card entry: a key to its camaraderie card, plus an optional reaction
            /// target type.
            /// </summary>
            [Serializable]
            public class CardSave : CamaraderieGameElementSave
            {
                [SerializeField]
                private string card;
                /// <summary>
                /// Paired with reactionTargetType: the flag says whether the enum value carries
                /// meaning, because the enum field always holds some value.
                /// </summary>
                [SerializeField]
                private bool hasReactionTargetType;
                [SerializeField]
                private CardTargetType reactionTargetType;

                public CardSave(SRRWGameSave save) : base(save)
                {

                }

                /// <summary>
                /// The card key points into the root save's camaraderieCards collection, which is
                /// also used by CamaraderieCardSave.LoadLinkedCard.
                /// </summary>
                public CamaraderieCard LoadCard() => save.camaraderieCards.Load(card);
                public bool LoadHasReactionTargetType() => hasReactionTargetType;
                public CardTargetType LoadReactionTargetType() => reactionTargetType;
                public void SaveCard(CamaraderieCard card) => this.card = save.camaraderieCards.Save(card);
                public void SaveHasReactionTargetType(bool hasReactionTargetType) => this.hasReactionTargetType = hasReactionTargetType;
                public void SaveReactionTargetType(CardTargetType reactionTargetType) => this.reactionTargetType = reactionTargetType;
            }

            /// <summary>
            /// Stores a discard as a hand key and a card key. TargetedResultSave embeds these
            /// records directly in its discards list instead of referencing them through a shared
            /// collection.
            /// </summary>
            [Serializable]
            public class DiscardSave : CamaraderieGameElementSave
            {
                [SerializeField]
                private string hand;
                [SerializeField]
                private string card;

                public DiscardSave(SRRWGameSave save) : base(save)
                {

                }

                /// <summary>
                /// Each call builds a new Discard with save.context and fills it from this record,
                /// so calling it twice gives two separate instances.
                /// </summary>
                public Discard Load()
                {
                    Discard discard = new Discard(save.context);
                    discard.Load(this);
                    return discard;
                }

                /// <summary>
                /// The runtime Discard decides what to write, calling back into SaveHand and
                /// SaveCard on this record.
                /// </summary>
                public void Save(Discard discard) => discard.Save(this);
                public Hand LoadHand() => CamaraderieGame.savedHands.Load(hand);
                public Card LoadCard() => CamaraderieGame.savedCards.Load(card);
                public void SaveHand(Hand hand) => this.hand = CamaraderieGame.savedHands.Save(hand);
                public void SaveCard(Card card) => this.card = CamaraderieGame.savedCards.Save(card);
            }

            /// <summary>
            /// Stores a hand as its unit key and four lists of card keys (cards, played, spawned,
            /// discards), all resolved through savedCards.
            /// </summary>
            [Serializable]
            public class HandSave : CamaraderieGameElementSave
            {
                [SerializeField]
                private string unit;
                [SerializeField]
                private List<string> cards;
                [SerializeField]
                private List<string> played;
                [SerializeField]
                private List<string> spawned;
                [SerializeField]
                private List<string> discards;

                public HandSave(SRRWGameSave save) : base(save)
                {

                }

                /// <summary>
                /// Returns the raw unit key without resolving it, for callers that need the
                /// identifier rather than the Unit.
                /// </summary>
                public string UnitID => unit;
                public Unit LoadUnit() => save.units.Load(unit);
                public GameElementCollection<Card> LoadCards() => CamaraderieGame.savedCards.Load(cards);
                public GameElementCollection<Card> LoadPlayed() => CamaraderieGame.savedCards.Load(played);
                public GameElementCollection<Card> LoadSpawned() => CamaraderieGame.savedCards.Load(spawned);
                public GameElementCollection<Card> LoadDiscards() => CamaraderieGame.savedCards.Load(discards);
                public void SaveUnit(Unit unit) => this.unit = save.units.Save(unit);
                public void SaveCards(GameElementCollection<Card> cards) => this.cards = CamaraderieGame.savedCards.Save(cards);
                public void SavePlayed(GameElementCollection<Card> played) => this.played = CamaraderieGame.savedCards.Save(played);
                public void SaveSpawned(GameElementCollection<Card> spawned) => this.spawned = CamaraderieGame.savedCards.Save(spawned);
                public void SaveDiscards(GameElementCollection<Card> discards) => this.discards = CamaraderieGame.savedCards.Save(discards);
            }

            /// <summary>
            /// Same shape and flow as DiscardSave, but it rebuilds a SpawnCard; it is also stored
            /// inline inside TargetedResultSave.
            /// </summary>
            [Serializable]
            public class SpawnCardSave : CamaraderieGameElementSave
            {
                [SerializeField]
                private string hand;
                [SerializeField]
                private string card;

                public SpawnCardSave(SRRWGameSave save) : base(save)
                {

                }

                /// <summary>
                /// Constructs a new SpawnCard with the context, then lets it read the hand and card
                /// keys from this record.
                /// </summary>
                public SpawnCard Load()
                {
                    SpawnCard spawnCard = new SpawnCard(save.context);
                    spawnCard.Load(this);
                    return spawnCard;
                }

                public void Save(SpawnCard spawnCard) => spawnCard.Save(this);
                public Hand LoadHand() => CamaraderieGame.savedHands.Load(hand);
                public Card LoadCard() => CamaraderieGame.savedCards.Load(card);
                public void SaveHand(Hand hand) => this.hand = CamaraderieGame.savedHands.Save(hand);
                public void SaveCard(Card card) => this.card = CamaraderieGame.savedCards.Save(card);
            }

            /// <summary>
            /// Records what one card did to one target unit: the float amounts applied, traits
            /// added by ID, an optional affection change, and inline lists of spawn-card and
            /// discard records.
            /// </summary>
            [Serializable]
            public class TargetedResultSave : CamaraderieGameElementSave
            {
                [SerializeField]
                private string target;
                [SerializeField]
                private float healthHealed;
                [SerializeField]
                private float armorRepaired;
                [SerializeField]
                private float shieldsGained;
                [SerializeField]
                private float energyDamaged;
                [SerializeField]
                private float energyGained;
                [SerializeField]
                private List<string> traitsAdded;
                [SerializeField]
                private bool hasAffectionChange;
                [SerializeField]
                private AffectionChangeSave affectionChange;
                [SerializeField]
                private List<SpawnCardSave> spawnCards;
                [SerializeField]
                private List<DiscardSave> discards;

                /// <summary>
                /// The nested objects are created up front so that Initialize and the Load methods
                /// can walk them even when nothing has been saved into them yet.
                /// </summary>
                public TargetedResultSave(SRRWGameSave save) : base(save)
                {
                    affectionChange = new AffectionChangeSave(save);
                    spawnCards = new List<SpawnCardSave>();
                    discards = new List<DiscardSave>();
                }

                /// <summary>
                /// Nested records need the same root save as this one, so Initialize passes it down
                /// to the affection-change record and to every spawn-card and discard record. It
                /// must run before any Load call that goes through them.
                /// </summary>
                public override void Initialize(SRRWGameSave save)
                {
                    base.Initialize(save);
                    affectionChange.Initialize(save);
                    spawnCards.ForEach(s => s.Initialize(save));
                    discards.ForEach(d => d.Initialize(save));
                }

                public Unit LoadTarget() => save.units.Load(target);
                public float LoadHealthHealed() => healthHealed;
                public float LoadArmorRepaired() => armorRepaired;
                public float LoadShieldsGained() => shieldsGained;
                public float LoadEnergyDamaged() => energyDamaged;
                public float LoadEnergyGained() => energyGained;
                /// <summary>
                /// Maps each stored trait ID through save.context.Game.GetTrait, keeping the stored
                /// order. Two identical IDs give two entries, and an empty list gives an empty
                /// result.
                /// </summary>
                public List<Trait> LoadTraitsAdded() { List<Trait> traitsAdded = new List<Trait>(); this.traitsAdded.ForEach(t => traitsAdded.Add(save.context.Game.GetTrait(t))); return traitsAdded; }
                /// <summary>
                /// The hasAffectionChange flag, not the always-present nested object, decides
                /// whether an AffectionChange is returned or null.
                /// </summary>
                public AffectionChange LoadAffectionChange() => hasAffectionChange ? affectionChange.Load() : null;
                /// <summary>
                /// Each call rebuilds every SpawnCard from its record, so repeated loads return new
                /// instances. For example, two stored records give a collection of two new
                /// SpawnCards.
                /// </summary>
                public GameElementCollection<SpawnCard> LoadSpawnCards() { GameElementCollection<SpawnCard> spawnCards = new GameElementCollection<SpawnCard>(null); this.spawnCards.ForEach(s => spawnCards.Add(s.Load())); return spawnCards; }
                public GameElementCollection<Discard> LoadDiscards() { GameElementCollection<Discard> discards = new GameElementCollection<Discard>(null); this.discards.ForEach(d => discards.Add(d.Load())); return discards; }
                /// <summary>
                /// The target unit is stored as a key into the root save's unit collection.
                /// </summary>
                public void SaveTarget(Unit target) => this.target = save.units.Save(target);
                public void SaveHealthHealed(float healthHealed) => this.healthHealed = healthHealed;
                public void SaveArmorRepaired(float armorRepaired) => this.armorRepaired = armorRepaired;
                public void SaveShieldsGained(float shieldsGained) => this.shieldsGained = shieldsGained;
                public void SaveEnergyDamaged(float energyDamaged) => this.energyDamaged = energyDamaged;
                public void SaveEnergyGained(float energyGained) => this.energyGained = energyGained;
                /// <summary>
                /// Replaces the whole ID list on each call, storing each trait's ID in the same
                /// order.
                /// </summary>
                public void SaveTraitsAdded(List<Trait> traitsAdded) { this.traitsAdded = new List<string>(); traitsAdded.ForEach(t => this.traitsAdded.Add(t.ID)); }
                /// <summary>
                /// Sets the flag from the null check and always writes into a new nested record. A
                /// later Load then returns null whenever the saved change was null.
                /// </summary>
                public void SaveAffectionChange(AffectionChange affectionChange) { hasAffectionChange = affectionChange != null; this.affectionChange = new AffectionChangeSave(save); this.affectionChange.Save(affectionChange); }
                /// <summary>
                /// Starts a new list every time, so earlier spawn-card records are discarded. Each
                /// SpawnCard is then written into its own new record through SpawnCard.Save.
                /// </summary>
                public void SaveSpawnCards(GameElementCollection<SpawnCard> spawnCards) { this.spawnCards = new List<SpawnCardSave>(); foreach (SpawnCard spawnCard in spawnCards) { SpawnCardSave spawnCardSave = new SpawnCardSave(save); spawnCardSave.Save(spawnCard); this.spawnCards.Add(spawnCardSave); } }
                /// <summary>
                /// Works the same way as SaveSpawnCards, but for Discard records.
                /// </summary>
                public void SaveDiscards(GameElementCollection<Discard> discards) { this.discards = new List<DiscardSave>(); foreach (Discard discard in discards) { DiscardSave discardSave = new DiscardSave(save); discardSave.Save(discard); this.discards.Add(discardSave); } }
            }

            /// <summary>
            /// Stores a target group as a list of unit keys from the root save's unit collection.
            /// </summary>
            [Serializable]
            public class TargetGroupSave : CamaraderieGameElementSave
            {
                [SerializeField]
                private List<string> units;

                public TargetGroupSave(SRRWGameSave save) : base(save)
                {

                }

                public GameElementCollection<Unit> LoadUnits() => save.units.Load(units);
                public void SaveUnits(GameElementCollection<Unit> units) => this.units = save.units.Save(units);
            }
        }

        /// <summary>
        /// Stores a camaraderie card: its card data by data ID, a plain target ID string, and an
        /// optional link to another camaraderie card as a key in the same collection.
        /// </summary>
        [Serializable]
        public class CamaraderieCardSave : GameElementSave
        {
            [SerializeField]
            private string camaraderieCardData;
            [SerializeField]
            private string targetID;
            [SerializeField]
            private string linkedCard;

            public CamaraderieCardSave(SRRWGameSave save) : base(save)
            {

            }

            /// <summary>
            /// The card definition is game data, fetched by its stored ID through
            /// save.context.Game.
            /// </summary>
            public CamaraderieCardData LoadCamaraderieCardData() => save.context.Game.GetCamaraderieCardData(camaraderieCardData);
            public string LoadTargetID() => targetID;
            /// <summary>
            /// The linked card resolves through save.camaraderieCards, the same collection this
            /// card belongs to.
            /// </summary>
            public CamaraderieCard LoadLinkedCard() => save.camaraderieCards.Load(linkedCard);
            /// <summary>
            /// Only the data ID is kept, so a null definition throws a NullReferenceException here.
            /// </summary>
            public void SaveCamaraderieCardData(CamaraderieCardData camaraderieCardData) => this.camaraderieCardData = camaraderieCardData.id;
            public void SaveTargetID(string targetID) => this.targetID = targetID;
            public void SaveLinkedCard(CamaraderieCard linkedCard) => this.linkedCard = save.camaraderieCards.Save(linkedCard);
        }

        /// <summary>
        /// Holds the maneuver manager's state. It owns two saved collections, one of maneuvers and
        /// one of trackers, and stores the current maneuvers and trackers as keys into them.
        /// </summary>
        [Serializable]
        public class CamaraderieManeuverManagerSave : GameElementSave
        {
            /// <summary>
            /// A saved collection of maneuvers that knows how to create both the runtime objects
            /// and their save records.
            /// </summary>
            [Serializable]
            public class SavedCamaraderieManeuverCollection : SavedGameElementCollection<CamaraderieManeuver, CamaraderieManeuverSave>
            {
                public SavedCamaraderieManeuverCollection(SRRWGameSave save)
                {
                    // The constructor runs the same setup as the public Initialize, so a newly
                    // created collection can be used at once. Initialize can then be called again
                    // to attach a different root save.
                    Initialize(save);
                }

                public void Initialize(SRRWGameSave save)
                {
                    // Registers two factories. The first builds a runtime CamaraderieManeuver
                    // bound to save.context, and the second builds a CamaraderieManeuverSave bound
                    // to the same root.
                    Initialize(save, () => new CamaraderieManeuver(save.context), () => new CamaraderieManeuverSave(save));
                }
            }

            [Serializable]
            public class SavedCamaraderieManeuverTrackerCollection : SavedGameElementCollection<CamaraderieManeuverTracker, CamaraderieManeuverTrackerSave>
            {
                public SavedCamaraderieManeuverTrackerCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }

                public void Initialize(SRRWGameSave save)
                {
                    // Same pattern as the maneuver collection, for trackers and their save
                    // records.
                    Initialize(save, () => new CamaraderieManeuverTracker(save.context), () => new CamaraderieManeuverTrackerSave(save));
                }
            }

            [SerializeField]
            private SavedCamaraderieManeuverCollection savedManeuvers;
            [SerializeField]
            private SavedCamaraderieManeuverTrackerCollection savedManeuverTrackers;
            /// <summary>
            /// Marks whether currentManeuvers stood for an actual collection, so that a null
            /// collection on save comes back as null on load.
            /// </summary>
            [SerializeField]
            private bool hasCurrentManeuvers;
            [SerializeField]
            private List<string> currentManeuvers;
            [SerializeField]
            private List<string> currentTrackers;

            /// <summary>
            /// Both owned collections are created here, so Initialize and the load calls can use
            /// them right away.
            /// </summary>
            public CamaraderieManeuverManagerSave(SRRWGameSave save) : base(save)
            {
                savedManeuvers = new SavedCamaraderieManeuverCollection(save);
                savedManeuverTrackers = new SavedCamaraderieManeuverTrackerCollection(save);
            }

            /// <summary>
            /// Passes the root save down to both owned collections so that their factories use it.
            /// </summary>
            public override void Initialize(SRRWGameSave save)
            {
                base.Initialize(save);
                savedManeuvers.Initialize(save);
                savedManeuverTrackers.Initialize(save);
            }

            /// <summary>
            /// Builds a new manager with the context and lets it read its state from this record.
            /// </summary>
            public CamaraderieManeuverManager Load()
            {
                CamaraderieManeuverManager camaraderieManeuverManager = new CamaraderieManeuverManager(save.context);
                camaraderieManeuverManager.Load(this);
                return camaraderieManeuverManager;
            }

            public void Save(CamaraderieManeuverManager camaraderieManeuverManager)
            {
                camaraderieManeuverManager.Save(this);
            }

            public SavedCamaraderieManeuverCollection SavedManeuvers => savedManeuvers;
            public SavedCamaraderieManeuverTrackerCollection SavedManeuverTrackers => savedManeuverTrackers;
            /// <summary>
            /// Returns null when the flag is false. Otherwise it resolves every stored key through
            /// savedManeuvers.
            /// </summary>
            public GameElementCollection<CamaraderieManeuver> LoadCurrentManeuvers() => hasCurrentManeuvers ? savedManeuvers.Load(currentManeuvers) : null;
            /// <summary>
            /// Resolves the tracker keys into a new collection keyed by each tracker's maneuver ID,
            /// and also passes a selector that reads ManeuverID.
            /// </summary>
            public GameElementCollection<CamaraderieManeuverTracker> LoadCurrentTrackers() => savedManeuverTrackers.Load(currentTrackers, new GameElementCollection<CamaraderieManeuverTracker>(t => t.Maneuver.ID), t => t.ManeuverID);
            /// <summary>
            /// A null collection stores a null key list and clears the flag. For example, a
            /// collection with two maneuvers stores two keys and sets the flag to true.
            /// </summary>
            public void SaveCurrentManeuvers(GameElementCollection<CamaraderieManeuver> currentManeuvers) { this.currentManeuvers = currentManeuvers != null ? savedManeuvers.Save(currentManeuvers) : null; hasCurrentManeuvers = currentManeuvers != null; }
            public void SaveCurrentTrackers(GameElementCollection<CamaraderieManeuverTracker> currentTrackers) => this.currentTrackers = savedManeuverTrackers.Save(currentTrackers);
        }

        /// <summary>
        /// Stores one maneuver. The maneuver data is kept by ID, and the enemy and both player
        /// sides are each kept as a unit key plus a power ID.
        /// </summary>
        [Serializable]
        public class CamaraderieManeuverSave : GameElementSave
        {
            [SerializeField]
            private string maneuverData;
            [SerializeField]
            private string enemyUnit;
            [SerializeField]
            private string enemyPower;
            [SerializeField]
            private string playerUnit1;
            [SerializeField]
            private string playerPower1;
            [SerializeField]
            private string playerUnit2;
            [SerializeField]
            private string playerPower2;

            public CamaraderieManeuverSave(SRRWGameSave save) : base(save)
            {

            }

            /// <summary>
            /// Maneuver data is game data, looked up by its stored ID.
            /// </summary>
            public CamaraderieManeuverData LoadManeuverData() => save.context.Game.GetCamaraderieManeuverData(maneuverData);
            public Unit LoadEnemyUnit() => save.units.Load(enemyUnit);
            /// <summary>
            /// A null or empty power ID means the maneuver has no enemy power, and the method
            /// returns null. Otherwise it loads the enemy unit and indexes its Powers by the stored
            /// power ID.
            /// </summary>
            public UnitPower LoadEnemyPower() => string.IsNullOrEmpty(enemyPower) ? null : LoadEnemyUnit().Powers[enemyPower];
            /// <summary>
            /// The unit is resolved first, because power IDs are looked up within that unit's
            /// Powers.
            /// </summary>
            public UnitPower LoadPlayerPower1() => save.units.Load(playerUnit1).Powers[playerPower1];
            public UnitPower LoadPlayerPower2() => save.units.Load(playerUnit2).Powers[playerPower2];
            public void SaveManeuverData(CamaraderieManeuverData maneuverData) => this.maneuverData = maneuverData.id;
            public void SaveEnemyUnit(Unit enemyUnit) => this.enemyUnit = save.units.Save(enemyUnit);
            /// <summary>
            /// The null-conditional operator stores null when there is no enemy power, which
            /// LoadEnemyPower reads back as null.
            /// </summary>
            public void SaveEnemyPower(UnitPower enemyPower) => this.enemyPower = enemyPower?.Power.ID;
            /// <summary>
            /// Stores the power's own unit alongside the power ID, so that LoadPlayerPower1 can
            /// find the power again in that unit's Powers.
            /// </summary>
            public void SavePlayerPower1(UnitPower playerPower1) { playerUnit1 = save.units.Save(playerPower1.Unit); this.playerPower1 = playerPower1.Power.ID; }
            public void SavePlayerPower2(UnitPower playerPower2) { playerUnit2 = save.units.Save(playerPower2.Unit); this.playerPower2 = playerPower2.Power.ID; }
        }

        [Serializable]
        public partial class CamaraderieManeuverTrackerSave : GameElementSave
        {
            /// <summary>
            /// Tracker progress is stored as keys for the maneuver, combat and units, plus combat
            /// power execution IDs and their results as combat power result records, outcome flags,
            /// and the starting health and shield percentages.
            /// </summary>
            [SerializeField]
            private string maneuver;
            [SerializeField]
            private string combat;
            [SerializeField]
            private string enemyUnit;
            [SerializeField]
            private string playerUnit1;
            [SerializeField]
            private string playerUnit2;
            [SerializeField]
            private string enemyPowerExecution;
            /// <summary>
            /// The enemy's power results reuse CombatSave's per-result save type, and the same type
            /// serves both player powers.
            /// </summary>
            [SerializeField]
            private List<CombatSave.CombatPowerResultSave> enemyPowerResults;
            [SerializeField]
            private bool enemyPowerKillsPlayer;
            [SerializeField]
            private bool enemyPowerInterrupted;
            [SerializeField]
            private string playerPower1Execution;
            [SerializeField]
            private List<CombatSave.CombatPowerResultSave> playerPower1Results;
            [SerializeField]
            private string playerPower2Execution;
            [SerializeField]
            private List<CombatSave.CombatPowerResultSave> playerPower2Results;
            /// <summary>
            /// Kept as percentages, unlike the absolute amounts stored in TargetedResultSave.
            /// </summary>
            [SerializeField]
            private float initialHealthPercent;
            [SerializeField]
            private float initialShieldPercent;

            public CamaraderieManeuverTrackerSave(SRRWGameSave save) : base(save)
            {

            }
        }
    }
}
