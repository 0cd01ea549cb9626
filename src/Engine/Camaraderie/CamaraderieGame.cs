/*
 * Runs a turn-based card minigame over a squad's living units, where each unit gets a Hand of Card
 * wrappers and every play spends from one shared pool of points seeded from the squad's
 * CamaraderiePoints. Play moves through nested state objects that each replace the game's state
 * field: AwaitingActionState picks a hand and card, SelectingTargetState previews CardResults and
 * reactions for a highlighted TargetGroup, and ExecutingCardState applies that same preview
 * through ExecuteCard. Effects are always calculated first and applied later, so nothing in the
 * game changes until Finish or EndGame executes a play. Reactions from cards held in any hand are
 * gathered recursively, chaining through reaction cards. EndGame autoplays flagged cards, ends the
 * game and may trigger a follow-up event, and each element persists through paired Save and Load
 * calls on typed save objects.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.UI;
using UnityEngine;

namespace Peltetix.SRRW.Engine.Camaraderie {
    /// <summary>
    /// Owns the hands, the remaining points and the current state. Nested element types keep a
    /// reference back to it through camaraderieGame, which lets the states mutate state and call
    /// its private rule methods.
    /// </summary>
    public class CamaraderieGame : GameElement, ICamaraderieGame {
        /// <summary>
        /// Shared by all hands. A card whose cost exceeds it cannot be selected, and ExecuteCard
        /// subtracts each executed card's cost from it.
        /// </summary>
        private int pointsRemaining;
        private int zeroCostCards;
        /// <summary>
        /// Keyed by unit ID through the selector given in the constructor, so hands[unit.ID] finds
        /// a unit's hand; it is also indexed by position, as hands[0] in the constructor shows.
        /// </summary>
        private GameElementCollection<Hand> hands;
        /// <summary>
        /// Outside construction and loading, only the nested state classes assign this, and they
        /// always replace it with a new state object rather than changing the current one.
        /// </summary>
        private CamaraderieGameState state;
        /// <summary>
        /// Names the event raised after EndGame, provided the game knows an event with this ID.
        /// </summary>
        private string postEventID;
        // Cache
        private List<Unit> cachedUnits;

        /// <summary>
        /// Builds a fresh game. Only units passing the CurrentHealth &gt; 0 predicate get a hand,
        /// so a squad member left out can be neither source nor target of any card. The first hand
        /// starts in AwaitingActionState and Load then fills the unit cache.
        /// </summary>
        public CamaraderieGame(Squad squad, string postEventID) : base(squad) {
            this.postEventID = postEventID;
            pointsRemaining = squad.CamaraderiePoints;
            hands = new GameElementCollection<Hand>(h => h.Unit.ID);
            squad.ForEachAvailableUnit(u => hands.Add(new Hand(this, u)), u => u.CurrentHealth > 0);
            state = new AwaitingActionState(this, hands[0]);
            Load();
        }

        /// <summary>
        /// Empty shell used when restoring from a save; its fields stay unset until Load(save)
        /// runs.
        /// </summary>
        public CamaraderieGame(IGameContext context) : base(context) {}

        /// <summary>
        /// Restores every field from the typed save and then rebuilds the unit cache, which is not
        /// itself persisted.
        /// </summary>
        public override void Load(SRRWGameSave.GameElementSave save) {
            base.Load(save);

            var s = save as SRRWGameSave.CamaraderieGameSave;
            pointsRemaining = s.LoadPointsRemaining();
            hands = s.LoadHands();
            state = s.LoadState();
            postEventID = s.LoadPostEventID();
            // Must come after LoadHands, because the cache is built by walking hands.
            Load();
        }

        /// <summary>
        /// Writes points, hands, state and the post-event ID; the cached unit list is rebuilt on
        /// load rather than saved.
        /// </summary>
        public override void Save(SRRWGameSave.GameElementSave save) {
            base.Save(save);
            (save as SRRWGameSave.CamaraderieGameSave).SavePointsRemaining(pointsRemaining);
            (save as SRRWGameSave.CamaraderieGameSave).SaveHands(hands);
            (save as SRRWGameSave.CamaraderieGameSave).SaveState(state);
            (save as SRRWGameSave.CamaraderieGameSave).SavePostEventID(postEventID);
        }

        // <summary>
        // Returns the cards consumed in the gameplay for each unit.
        // </summary>
        public Dictionary<Unit, List<CamaraderieCard>> GetConsumedCards() {
            // A card counts as consumed when it was played and its data lacks returns, when it is
            // still held and fades, or when it was discarded. A held card that does not fade and a
            // played card that returns are both left out. Every hand gets an entry keyed by its
            // unit, even when the list is empty, and the lists hold BaseCard values rather than
            // the Card wrappers.
            var results = new Dictionary<Unit, List<CamaraderieCard>>();
            foreach (var hand in hands) {
                results[hand.Unit] = new List<CamaraderieCard>();
                
                foreach (var card in hand.Played) {
                    if (!card.BaseCard.CamaraderieCardData.returns) {
                        results[hand.Unit].Add(card.BaseCard);
                    }
                }
                
                foreach (var card in hand.Cards) {
                    if (card.BaseCard.CamaraderieCardData.fades) {
                        results[hand.Unit].Add(card.BaseCard);
                    }
                }
                
                foreach (var card in hand.Discards) {
                    results[hand.Unit].Add(card.BaseCard);
                }
            }
            return results;
        }

        // <summary>
        // Returns the cards spawned in the gameplay for each unit.
        // </summary>
        public Dictionary<Unit, List<CamaraderieCard>> GetSpawnedCards() {
            // Only spawned cards still in the hand are reported. A spawned card that was later
            // played or discarded stays in Spawned but leaves Cards, so it is dropped here.
            var results = new Dictionary<Unit, List<CamaraderieCard>>();
            foreach (var hand in hands) {
                results[hand.Unit] = new List<CamaraderieCard>();
                
                foreach (var card in hand.Spawned) {
                    if (hand.Cards.Has(card)) {
                        results[hand.Unit].Add(card.BaseCard);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Builds candidate TargetGroups from the card's target type, then removes restricted units
        /// and drops groups left empty. Single-target types give one group per unit, while All and
        /// AllOther give one shared group, so a restricted unit shrinks that group instead of
        /// blocking the card. The out collection gathers units removed only for lacking affection;
        /// units cut by energy type or tag rules are not added. A target type with no case here
        /// leaves the result empty, which CanSelectCard reports as NoValidTarget.
        /// </summary>
        private GameElementCollection<TargetGroup> CalculatePotentialTargets(
            Hand hand, 
            Card card,
            // Out
            out GameElementCollection<Unit> affectionRestrictedUnits
        ) {
            var potentialTargets = new GameElementCollection<TargetGroup>();
            var targetType = card.BaseCard.CamaraderieCardData.GetTargetType();
            switch (targetType) {
                case CardTargetType.Any: 
                    foreach (var target in hands) {
                        potentialTargets.Add(new TargetGroup(this, target.Unit));
                    }
                    break;
                // The source hand is skipped, so with a single hand this case yields no group.
                case CardTargetType.AnyOther: 
                    foreach (var target in hands) {
                        if (target != hand) {
                            potentialTargets.Add(new TargetGroup(this, target.Unit));
                        }
                    }
                    break;
                case CardTargetType.All:
                    // One group covering the unit of every hand, including the player's own, so
                    // choosing it reaches all of them at once.
                    potentialTargets.Add(new TargetGroup(this, hands));
                    break;
                case CardTargetType.AllOther:
                    // The except hand is left out of the group; an empty group is not added, so a
                    // lone hand gets no target.
                    var allOthers = new TargetGroup(this, hands, hand);
                    if (allOthers.Units.Count > 0) {
                        potentialTargets.Add(allOthers);
                    }
                    break;
                case CardTargetType.Self: 
                    potentialTargets.Add(new TargetGroup(this, hand.Unit));
                    break;
                // Every unit whose class id equals the card's TargetID becomes its own group, so
                // several units of the same class give several choices and none gives no target.
                case CardTargetType.ID:
                    foreach (var target in hands) {
                        if (target.Unit.UnitClassData.id == card.BaseCard.TargetID) {
                            potentialTargets.Add(new TargetGroup(this, target.Unit));
                        }
                    }
                    break;
            }

            affectionRestrictedUnits = new GameElementCollection<Unit>();
            // l and m cache the counts, so each removal lowers both the index and the bound.
            // Example: units [A, B, C] with B restricted; at j = 1 B is removed, j drops to 0 and
            // m to 2, then the loop steps j back to 1 and checks C.
            for (int i = 0, l = potentialTargets.Count; i < l; i++) {
                var targetGroup = potentialTargets[i];
                for (int j = 0, m = targetGroup.Units.Count; j < m; j++) {
                    var target = targetGroup.Units[j];
                    // Units in every group were taken from hands, so the lookup by ID finds the
                    // matching hand.
                    var handTarget = hands[target.ID];
                    if (IsTargetRestricted(card, hand, handTarget, ref affectionRestrictedUnits)) {
                        targetGroup.Units.Remove(target);
                        j--; m--;
                    }
                }
                
                // A group emptied by restrictions is removed with the same index adjustment, so an
                // Any card whose every target is blocked ends with zero groups.
                if (targetGroup.Units.Count == 0) {
                    potentialTargets.Remove(targetGroup);
                    i--; l--;
                }
            }

            return potentialTargets;
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure is returned: not held or flagged
        /// unplayable, cost above the remaining points, blocked by a tag, then no surviving target.
        /// Example: with 2 points left, a cost-3 card returns NotEnoughResources even if it also
        /// has no valid target.
        /// </summary>
        private CanSelectCardReason CanSelectCard(Hand hand, Card card) {
            if (!hand.Cards.Has(card) || card.BaseCard.CamaraderieCardData.unplayable) {
                return CanSelectCardReason.CannotSelect;
            }
                
            if (card.BaseCard.CamaraderieCardData.cost > pointsRemaining) {
                return CanSelectCardReason.NotEnoughResources;
            }

            // Every held card is checked, the candidate itself included, so a card whose
            // unplayableCardsByTag shares a tag with its own tags blocks itself.
            foreach (var otherCard in hand.Cards) {
                if (otherCard.UnplayableCardsByTag.Overlaps(card.Tags)) {
                   return CanSelectCardReason.BlockedByOtherCard;
                }
            }

            GameElementCollection<Unit> affectionRestrictedUnits;
            // Only the count matters here; the groups are built again when the card is actually
            // selected or autoplayed.
            var targets = CalculatePotentialTargets(hand, card, out affectionRestrictedUnits);
            if (targets.Count == 0) {
                return CanSelectCardReason.NoValidTarget;
            }

            return CanSelectCardReason.CanSelect;
        }

        /// <summary>
        /// Base restriction without affection. A card with an EnergyType can only reach units of
        /// that same energy type; when that check passes, any card held by the target whose
        /// RestrictTargetByTag overlaps the card's tags blocks it instead. Spawned cards are
        /// filtered through this overload, so affection never stops a spawn.
        /// </summary>
        private bool IsTargetRestricted(Card card, Hand target) {
            bool isRestricted = false;
            if (card.BaseCard.EnergyType != null && target.Unit.EnergyType != card.BaseCard.EnergyType) {
                isRestricted = true;
            } else {
                foreach (var targetCard in target.Cards) {
                    if (targetCard.RestrictTargetByTag.Overlaps(card.Tags)) {
                        isRestricted = true;
                        break;
                    }
                }
            }
            return isRestricted;
        }

        /// <summary>
        /// Adds the affection rule on top of the base checks. A requiredAffection of zero or less
        /// disables it; otherwise the source's affection toward the target must be at least the
        /// requirement, so 3 required passes with affection 3 and fails with 2. Only affection
        /// failures are recorded, letting the selecting state show which units are held back by
        /// affection.
        /// </summary>
        private bool IsTargetRestricted(Card card, Hand source, Hand target, ref GameElementCollection<Unit> affectionRestrictedUnits) {
            if (IsTargetRestricted(card, target)) {
                return true;
            }
            
            if (card.BaseCard.CamaraderieCardData.requiredAffection > 0 && card.BaseCard.CamaraderieCardData.requiredAffection > Game.GetAffection(source.Unit, target.Unit)) {
                affectionRestrictedUnits.Add(target.Unit);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Computes the played card's per-target results, merges any self-spawns and collects
        /// reactions, all without changing game state. The played card is still in its hand at this
        /// point, so it is among the cards checked for reactions. The reactedCards set is shared by
        /// the whole chain, so each card is examined at most once per play, which also bounds the
        /// recursion in CheckReaction.
        /// </summary>
        private void CalculateResults(
            Hand hand, 
            Card card, 
            TargetGroup target, 
            // Out
            out CardResults results,
            out GameElementCollection<CardResults> reactions
        ) {
            results = new CardResults(this, hand, card);
            
            // Results keep the order of the group's units, and each is calculated against the
            // unit's hand.
            foreach (var t in target.Units) {
                results.Results.Add(CalculateResultAgainstTarget(hand, card, hands[t.ID]));
            }

            // Runs after the target loop so that a source which was also targeted gets its spawns
            // merged into its existing result.
            CheckSourceSpawnCard(hand, card, results);
            
            reactions = new GameElementCollection<CardResults>();
            var reactedCards = new HashSet<Card>();
            
            // Every hand is scanned, the player's own included, so both teammates' cards and the
            // player's other cards can respond.
            foreach (var otherHand in hands) {
                foreach (var otherCard in otherHand.Cards) {
                    CheckReaction(otherHand, otherCard, hand, card, target, reactions, reactedCards);
                }
            }
        }

        /// <summary>
        /// Turns card data into one unit's deltas without changing the unit; ApplyResults does that
        /// later. Healing, armor and shields each combine a flat amount with a percent of the
        /// unit's maximum: healHealth 10 plus healHealthPercent 5 on a MaximumHealth of 200 gives
        /// 20.
        /// </summary>
        private TargetedResult CalculateResultAgainstTarget(Hand source, Card card, Hand target) {
            var result = new TargetedResult(this, target.Unit);
            
            result.HealthHealed += card.BaseCard.CamaraderieCardData.healHealth +
                target.Unit.MaximumHealth * card.BaseCard.CamaraderieCardData.healHealthPercent * 0.01f;
            
            result.ArmorRepaired += card.BaseCard.CamaraderieCardData.repairArmor +
                target.Unit.ArmorMax * card.BaseCard.CamaraderieCardData.repairArmorPercent * 0.01f;
            
            result.ShieldsGained += card.BaseCard.CamaraderieCardData.gainShields + 
                target.Unit.ShieldCap * card.BaseCard.CamaraderieCardData.gainShieldsPercent * 0.01f;
            
            // Energy is only touched by cards that have an EnergyType, which the restriction
            // checks have already matched against the target's own.
            if (card.BaseCard.EnergyType != null) {
                float energyDamage = target.Unit.MaximumEnergy * 
                    card.BaseCard.CamaraderieCardData.energyDamagePercent * 0.01f +
                    card.BaseCard.CamaraderieCardData.energyDamageAbsolute;
                // roundUp picks Ceil and otherwise Floor, so 12.5 becomes 13 or 12.
                energyDamage = card.BaseCard.EnergyType.roundUp ? 
                    MathExtensions.Ceil(energyDamage) : 
                    MathExtensions.Floor(energyDamage);
                // Damage is bounded so that current energy stays between zero and the maximum.
                // Example: maximum 100, current 30 and energyDamagePercent -20 give -20, which
                // lies inside [-30, 70].
                energyDamage = MathExtensions.Clamp(energyDamage, -target.Unit.CurrentEnergy, target.Unit.MaximumEnergy - target.Unit.CurrentEnergy);
                result.EnergyDamaged = energyDamage;
                
                float energyGain =
                    target.Unit.MaximumEnergy * card.BaseCard.CamaraderieCardData.energyGainPercent * 0.01f +
                    card.BaseCard.CamaraderieCardData.energyGainAbsolute;
                energyGain = card.BaseCard.EnergyType.roundUp ? 
                    MathExtensions.Ceil(energyGain) : 
                    MathExtensions.Floor(energyGain);
                // Gain is bounded against the energy left after damage, so both changes together
                // keep energy in range. Continuing the example: energyResult is 10, an absolute
                // gain of 5 stays inside [-10, 90], and ApplyResults changes energy by -15 in one
                // step.
                float energyResult = target.Unit.CurrentEnergy + energyDamage;
                energyGain = MathExtensions.Clamp(energyGain, -energyResult, target.Unit.MaximumEnergy - energyResult);
                result.EnergyGained = energyGain;
            }
            
            // Trait IDs the game does not know are skipped without a log.
            foreach (var traitID in card.BaseCard.CamaraderieCardData.addTraits) {
                if (Game.HasTrait(traitID)) {
                    var trait = Game.GetTrait(traitID);
                    result.TraitsAdded.Add(trait);
                }
            }
            
            // Affection only moves between different units, and the gain is capped at the room
            // left below the pair's maximum: maximum 10, current 8 and gainAffection 5 give 2.
            if (card.BaseCard.CamaraderieCardData.gainAffection > 0 && source != target) {
                var maximumAffection = Game.GetMaximumPossibleAffection(source.Unit, target.Unit) - Game.GetAffection(source.Unit, target.Unit);
                result.AffectionChange = new AffectionChange(
                    this,
                    source.Unit,
                    target.Unit,
                    card.BaseCard.CamaraderieCardData.gainAffection.ClampMax(maximumAffection)
                );
            }
            
            // Each spawn is a fresh Card kept only if the target's restrictions allow it; an
            // unknown ID is logged and skipped.
            foreach (var cardID in card.BaseCard.CamaraderieCardData.spawnCardsOnTarget) {
                var cardData = Game.GetCamaraderieCardData(cardID);
                if (cardData != null) {
                    var spawnCard = new Card(this, new CamaraderieCard(this, cardData));
                    if (!IsTargetRestricted(spawnCard, target)) {
                        result.SpawnCards.Add(new SpawnCard(this, target, spawnCard));
                    }
                } else {
                    Debug.LogErrorFormat("Camaraderie Card {0} not found!", cardID);
                }
            }

            // Every held card with a matching id is discarded, so all copies of the same card go
            // at once.
            foreach (var cardID in card.BaseCard.CamaraderieCardData.discardCardsByID) {
                foreach (var targetCard in target.Cards) {
                    if (targetCard.BaseCard.CamaraderieCardData.id == cardID) {
                        result.Discards.Add(new Discard(this, target, targetCard));
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Spawns listed for the card's own player are attached to that player's TargetedResult.
        /// When the source was also a target its existing result is reused, otherwise a new result
        /// is appended just to carry the spawns. Nothing is added when every spawn is restricted or
        /// unknown. Reactions call this with the reaction card and the reacting hand.
        /// </summary>
        private void CheckSourceSpawnCard(Hand source, Card card, CardResults results) {
            if (card.BaseCard.CamaraderieCardData.spawnCardsOnSource.Length > 0) {
                var sourceSpawnCards = new List<SpawnCard>();
                foreach (var cardID in card.BaseCard.CamaraderieCardData.spawnCardsOnSource) {
                    var cardData = Game.GetCamaraderieCardData(cardID);
                    if (cardData != null) {
                        var spawnCard = new Card(this, new CamaraderieCard(this, cardData));
                        if (!IsTargetRestricted(spawnCard, source)) {
                            sourceSpawnCards.Add(new SpawnCard(this, source, spawnCard));
                        }
                    } else {
                        Debug.LogErrorFormat("Camaraderie Card {0} not found!", cardID);
                    }
                }

                if (sourceSpawnCards.Count > 0) {
                    TargetedResult sourceResult = null;
                    foreach (var result in results.Results) {
                        if (result.Target == source.Unit) {
                            sourceResult = result;
                            break;
                        }
                    }

                    if (sourceResult == null) {
                        sourceResult = new TargetedResult(this, source.Unit);
                        results.Results.Add(sourceResult);
                    }
                    
                    sourceResult.SpawnCards.Add(sourceSpawnCards);
                }
            }
        }

        /// <summary>
        /// Decides whether one held card reacts to a played card and, if so, records a CardResults
        /// carrying the reaction data. The card's reactions are tried in order, and the source,
        /// target, tag, id and type filters must all pass. The first reaction that yields any
        /// result is recorded and ends the method, so a card fires at most one reaction per call.
        /// When that reaction has its own card, every held card is checked again against it, with
        /// the reacting hand as the new played hand.
        /// </summary>
        private void CheckReaction(
            Hand hand, 
            Card card, 
            Hand playedHand, 
            Card playedCard, 
            TargetGroup target,
            GameElementCollection<CardResults> results,
            HashSet<Card> reactedCards
        ) {
            // The card is marked before any of its reactions are tested, so a card that declined
            // the original play cannot react later in the same chain and the recursion never
            // revisits it.
            if (reactedCards.Contains(card)) {
                return;
            }
            reactedCards.Add(card);

            foreach (var reactionID in card.BaseCard.CamaraderieCardData.reactions) {
                var reaction = Game.GetCamaraderieCardReactionData(reactionID);
                if (reaction != null) {
                    bool checkSource = false;
                    switch (reaction.GetSourceType()) {
                        case ReactionType.Any:
                            checkSource = true;
                            break;
                        case ReactionType.Self:
                            checkSource = playedHand == hand;
                            break;
                        case ReactionType.NotSelf:
                            checkSource = playedHand != hand;
                            break;
                        // Affection must strictly exceed requiredAffection, unlike card targeting
                        // where equality passes, and a hand never reacts this way to its own
                        // plays.
                        case ReactionType.Affection:
                            checkSource = playedHand != hand && 
                                Game.GetAffection(hand.Unit, playedHand.Unit) > reaction.requiredAffection;
                            break;
                    }

                    if (checkSource) {
                        bool checkTarget = false;
                        switch (reaction.GetTargetType()) {
                            case ReactionType.Any:
                                checkTarget = true;
                                break;
                            case ReactionType.Self:
                                // Self means the reacting hand's unit was among the play's
                                // targets; NotSelf means it was not.
                                checkTarget = target.Units.Has(hand.Unit);
                                break;
                            case ReactionType.NotSelf:
                                checkTarget = !target.Units.Has(hand.Unit);
                                break;
                            // Reads the first unit, so it only applies when the play is
                            // single-target; reaction cards get that status from
                            // SetReactionTargetType.
                            case ReactionType.Affection:
                                checkTarget = playedCard.IsSingleTarget() &&
                                    target.Units[0] != hand.Unit && 
                                    Game.GetAffection(hand.Unit, target.Units[0]) > reaction.requiredAffection;
                                break;
                        }
                        
                        if (checkTarget) {
                            // An empty tag list matches any played card; continue moves on to this
                            // card's next reaction.
                            if (reaction.reactsToCardTags.Length == 0 || playedCard.Tags.Overlaps(reaction.reactsToCardTags)) {
                                if (reaction.reactsToCardIDs.Length > 0) {
                                    if (!Array.Exists(reaction.reactsToCardIDs, c => c == playedCard.BaseCard.CamaraderieCardData.id)) {
                                        continue;
                                    }
                                }
                                
                                if (reaction.reactsToCardTypes.Length > 0) {
                                    if (!Array.Exists(reaction.reactsToCardTypes, t => t == playedCard.BaseCard.CamaraderieCardData.type)) {
                                        continue;
                                    }
                                }
                                
                                // A reaction may have no card, in which case only modAffection can
                                // produce a result.
                                Card reactionCard = null;
                                var newTargets = new TargetGroup(this);
                                if (!string.IsNullOrEmpty(reaction.reactionCard)) {
                                    var cardData = Game.GetCamaraderieCardData(reaction.reactionCard);
                                    if (cardData != null) {
                                        reactionCard = new Card(this, new CamaraderieCard(this, cardData));
                                    } else {
                                        Debug.LogErrorFormat("Camaraderie Card {0} not found!", reaction.reactionCard);
                                    }
                                }

                                var result = new CardResults(this, hand, card, reaction);
                                // reactsOnSource aims the reaction at the hand that played,
                                // reactsOnTarget at each unit the play reached; every unit that
                                // receives something joins newTargets for the chain.
                                if (reaction.reactsOnSource) {
                                    var reactionResult = GetReactionResult(hand, playedHand, reaction, reactionCard);
                                    if (reactionResult != null) {
                                        result.Results.Add(reactionResult);
                                        newTargets.Units.Add(playedHand.Unit);
                                    }
                                }

                                if (reaction.reactsOnTarget) {
                                    foreach (var unit in target.Units) {
                                        // Maps each targeted unit back to its hand for the
                                        // calculation.
                                        var reactionResult = GetReactionResult(hand, hands[unit.ID], reaction, reactionCard);
                                        if (reactionResult != null) {
                                            result.Results.Add(reactionResult);
                                            newTargets.Units.Add(unit);
                                        }
                                    }
                                }

                                // The reaction card's target type is set from how many units it
                                // reached, more than one counting as AllOther and otherwise Self,
                                // which decides IsSingleTarget for Affection-type reactions
                                // further down the chain. Its source spawns are merged into the
                                // same result.
                                if (reactionCard != null) {
                                    reactionCard.SetReactionTargetType(newTargets.Units.Count > 1 ? 
                                                                        CardTargetType.AllOther : 
                                                                        CardTargetType.Self);
                                    CheckSourceSpawnCard(hand, reactionCard, result);
                                }
                                
                                // A reaction that affected nobody is not recorded, and the loop
                                // goes on to the card's next reaction.
                                if (result.Results.Count > 0) {
                                    results.Add(result);
                                    
                                    if (reactionCard != null) {
                                        // The chain passes the reaction card and newTargets in
                                        // place of the original play, with the reacting hand as
                                        // the new played hand.
                                        foreach (var otherHand in hands) {
                                            foreach (var otherCard in otherHand.Cards) {
                                                CheckReaction(otherHand, otherCard, hand, reactionCard, newTargets, results, reactedCards);
                                            }
                                        }
                                    }
                                
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Combines the reaction card's effect with modAffection for one target, returning null
        /// when neither applies so the caller skips that unit. Affection from the reaction card and
        /// modAffection are summed before the cap: a reaction card giving 2 plus modAffection 1
        /// with room 2 results in 2. Nothing affection-related is added when source and target are
        /// the same hand.
        /// </summary>
        private TargetedResult GetReactionResult(
            Hand sourceHand, 
            Hand targetHand,
            CamaraderieCardReactionData reactionData, 
            Card reactionCard) 
        {
            TargetedResult result = null;
            
            if (reactionCard != null) {
                result = CalculateResultAgainstTarget(sourceHand, reactionCard, targetHand);
            }
            
            if (reactionData.modAffection != 0 && sourceHand != targetHand) {
                if (result == null) {
                    result = new TargetedResult(this, targetHand.Unit);
                }
                
                if (result.AffectionChange == null) {
                    result.AffectionChange = new AffectionChange(this, sourceHand.Unit, targetHand.Unit, 0);
                }

                var maximumAffection = Game.GetMaximumPossibleAffection(sourceHand.Unit, targetHand.Unit) - Game.GetAffection(sourceHand.Unit, targetHand.Unit);
                result.AffectionChange.Amount = (result.AffectionChange.Amount + reactionData.modAffection).ClampMax(maximumAffection);
            }
            
            return result;
        }

        /// <summary>
        /// Commits a play whose results were calculated earlier: spends the cost, moves the card to
        /// Played, moves linked copies, then applies the main results followed by each reaction in
        /// recorded order. The results are not recalculated, so they reflect the state at the time
        /// they were built.
        /// </summary>
        private void ExecuteCard(Hand hand, Card card, CardResults results, GameElementCollection<CardResults> reactions) {
            pointsRemaining -= card.BaseCard.CamaraderieCardData.cost;
            hand.Cards.Remove(card);
            hand.Played.Add(card);
            
            // Each hand's cards are copied into linkedCards before the inner loop, so removing
            // from Cards does not disturb the enumeration. Every card in any hand, the player's
            // own included, whose BaseCard is the linked card moves to Played alongside without
            // its cost being spent.
            var linkedCards = new List<Card>();
            if (card.BaseCard.LinkedCard != null) {
                foreach (var otherHand in hands) {
                    linkedCards.Clear();
                    linkedCards.AddRange(otherHand.Cards);
                    
                    foreach (var otherCard in linkedCards) {
                        if (otherCard.BaseCard == card.BaseCard.LinkedCard) {
                            otherHand.Cards.Remove(otherCard);
                            otherHand.Played.Add(otherCard);
                        }
                    }
                }
            }
            
            ApplyResults(results);
            foreach (var reaction in reactions) {
                ApplyResults(reaction);
            }
        }

        /// <summary>
        /// Writes one CardResults into game state. Heal, armor and shield amounts apply only when
        /// positive, energy only when either part is nonzero, and traits, affection, spawns and
        /// discards only when present.
        /// </summary>
        private void ApplyResults(CardResults results) {
            foreach (var result in results.Results) {
                if (result.HealthHealed > 0) {
                    result.Target.HealAbsolute(result.HealthHealed);
                }
                if (result.ArmorRepaired > 0) {
                    result.Target.RepairArmor(result.ArmorRepaired);
                }
                if (result.ShieldsGained > 0) {
                    result.Target.GainShields(result.ShieldsGained);
                }
                // Damage and gain are applied as one summed change, matching how
                // CalculateResultAgainstTarget bounded them together.
                if (result.EnergyDamaged != 0 || result.EnergyGained != 0) {
                    result.Target.ChangeEnergy(result.EnergyDamaged + result.EnergyGained);
                }
                if (result.TraitsAdded.Count > 0) {
                    foreach (var trait in result.TraitsAdded) {
                        result.Target.AddTrait(trait, UnitTrait.TraitPriority.Normal);
                    }
                }
                // The amount may be zero after capping; the change is still passed to
                // ModAffection.
                if (result.AffectionChange != null) {
                    Game.ModAffection(result.AffectionChange.Source, result.AffectionChange.Target, result.AffectionChange.Amount);
                }
                if (result.SpawnCards.Count > 0) {
                    foreach (var spawnCard in result.SpawnCards) {
                        // Spawned cards enter both Cards and Spawned, which is how GetSpawnedCards
                        // later finds them.
                        spawnCard.Hand.Cards.Add(spawnCard.Card);
                        spawnCard.Hand.Spawned.Add(spawnCard.Card);
                    }
                }
                if (result.Discards.Count > 0) {
                    foreach (var discard in result.Discards) {
                        // An earlier result or reaction may already have removed this card, so it
                        // is moved only while still held.
                        if (discard.Hand.Cards.Has(discard.Card)) {
                            discard.Hand.Cards.Remove(discard.Card);
                            discard.Hand.Discards.Add(discard.Card);
                        }
                    }
                }
            }
        }

        // <summary>
        // Ends the camaraderie game, autoplays the cards marked to play at the end
        // and returns the cards that were autoplayed.
        // </summary>
        private List<AutoplayedCard> EndGame() {
            // Returns null and changes nothing unless this is the game's current camaraderie game.
            // Candidates are gathered into a list first, so executing them does not alter a
            // collection being enumerated. Each one is rechecked with CanSelectCard because
            // earlier autoplays spend points and change hands, then calculated and executed
            // immediately. The game is ended and the post event raised only after all autoplays.
            if (this == Game.CurrentCamaraderieGame) {
                List<AutoplayedCard> autoplays = new List<AutoplayedCard>();
                
                foreach (var hand in hands) {
                    foreach (var card in hand.Cards) {
                        if (card.BaseCard.CamaraderieCardData.autoplaysAtEnd) {
                            autoplays.Add(new AutoplayedCard(this, hand, card));
                        }
                    }
                }
                
                // Randomize runs before the sort, whose comparer puts y before x, so higher
                // autoplayPriority plays first.
                autoplays.Randomize();
                autoplays.Sort((x, y) => y.Card.BaseCard.CamaraderieCardData.autoplayPriority.CompareTo(x.Card.BaseCard.CamaraderieCardData.autoplayPriority));
                
                var playedCards = new List<AutoplayedCard>();
                foreach (var autoplay in autoplays) {
                    if (CanSelectCard(autoplay.Hand, autoplay.Card) == CanSelectCardReason.CanSelect) {
                        GameElementCollection<Unit> affectionRestrictedUnits;
                        var potentialTargets = CalculatePotentialTargets(autoplay.Hand, autoplay.Card, out affectionRestrictedUnits);
                        if (potentialTargets.Count > 0) {
                            // The target group is drawn with RandomElement instead of being chosen
                            // by a player.
                            var target = potentialTargets.RandomElement();
                            CalculateResults(autoplay.Hand, autoplay.Card, target, out var results, out var reactions);
                            autoplay.Results = results;
                            autoplay.Reactions = reactions;
                            ExecuteCard(autoplay.Hand, autoplay.Card, results, reactions);
                            playedCards.Add(autoplay);
                        }
                    }
                }
                
                // The game is ended before the post event is generated and triggered.
                Game.EndCamaraderieGame();

                if (Game.HasEvent(postEventID)) {
                    var director = Game.EventDirector;
                    // Generated with PostCamaraderieGame priority and handed to the event director
                    // to trigger.
                    var stage = Game.GenerateEvent(postEventID, EventStage.EventPriority.PostCamaraderieGame);
                    director.TriggerEvent(stage);
                }
                
                return playedCards;
            }
            return null;
        }
        
        // <summary>
        // Sets up the cached data of the camaraderie game.
        // </summary>
        private void Load() {
            // Set up caches
            cachedUnits = new List<Unit>();
            // Units are cached in hand order so the Units property can hand out a read-only view
            // without rebuilding a list on each call.
            foreach (var hand in hands) {
                cachedUnits.Add(hand.Unit);
            }
        }
        
        int ICamaraderieGame.PointsRemaining => pointsRemaining;

        /// <summary>
        /// Counts held cards across all hands that are not hidden, cost nothing and are not quirks.
        /// </summary>
        int ICamaraderieGame.ZeroCostCardsCount {
            get {
                int count = 0;
                foreach (var hand in hands) {
                    foreach (var card in hand.Cards) {
                        var data = card.BaseCard.CamaraderieCardData;
                        if (!data.hidden && data.cost == 0 && !((ICard)card).IsQuirk) {
                            count++;
                        }
                    }
                }
                return count;
            }
        }
        
        /// <summary>
        /// AsReadOnly wraps the cached list, so callers cannot change it but see the units Load
        /// collected.
        /// </summary>
        IReadOnlyList<Unit> ICamaraderieGame.Units => cachedUnits.AsReadOnly();
        
        ICamaraderieGameState ICamaraderieGame.CurrentState => state;
        
        /// <summary>
        /// Returns null when this game is not current, otherwise the autoplayed cards in the order
        /// they were played.
        /// </summary>
        IReadOnlyList<IAutoplayedCard> ICamaraderieGame.EndGame() {
            return EndGame();
        }

// *********** CLASSES IN CLASSES BELOW

        public class AffectionChange : CamaraderieGameElement, IAffectionChange {
            /// <summary>
            /// Records an affection delta from source to target. Amount stays settable so
            /// GetReactionResult can add modAffection to a change a reaction card already produced.
            /// </summary>
            private Unit source;
            private Unit target;
            
            public AffectionChange(CamaraderieGame camaraderieGame, Unit source, Unit target, int amount) : base(camaraderieGame) {
                this.source = source;
                this.target = target;
                Amount = amount;
            }

            public AffectionChange(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.AffectionChangeSave;
                source = s.LoadSource();
                target = s.LoadTarget();
                Amount = s.LoadAmount();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.AffectionChangeSave).SaveSource(source);
                (save as SRRWGameSave.CamaraderieGameSave.AffectionChangeSave).SaveTarget(target);
                (save as SRRWGameSave.CamaraderieGameSave.AffectionChangeSave).SaveAmount(Amount);
            }

            public Unit Source => source;
            public Unit Target => target;
            public int Amount { get; set; }

            Unit IAffectionChange.Source => source;
            Unit IAffectionChange.Target => target;
            int IAffectionChange.Amount => Amount;
        }
        
        /// <summary>
        /// Pairs an autoplayed card with its hand. Results and Reactions stay unset until EndGame
        /// calculates them.
        /// </summary>
        public class AutoplayedCard : CamaraderieGameElement, IAutoplayedCard {
            private Hand hand;
            private Card card;
            private CardResults results;
            private GameElementCollection<CardResults> reactions;

            public AutoplayedCard(CamaraderieGame camaraderieGame, Hand hand, Card card) : base(camaraderieGame) {
                this.hand = hand;
                this.card = card;
            }

            public Hand Hand => hand;
            public Card Card => card;

            public CardResults Results {
                get => results;
                set => results = value;
            }

            public GameElementCollection<CardResults> Reactions {
                get => reactions;
                set => reactions = value;
            }

            IHand IAutoplayedCard.Hand => hand;
            ICard IAutoplayedCard.Card => card;
            /// <summary>
            /// Reports the card's cost, the amount ExecuteCard subtracted.
            /// </summary>
            int IAutoplayedCard.PointsConsumed => card.BaseCard.CamaraderieCardData.cost;
            ICardResults IAutoplayedCard.Results => results;
            IReadOnlyList<ICardResults> IAutoplayedCard.Reactions => reactions.ReadOnly;
        }

        /// <summary>
        /// The idle state for one viewed hand. Selecting a card that passes CanSelectCard moves to
        /// SelectingTargetState with the first potential target highlighted, and viewing another
        /// hand swaps in a fresh AwaitingActionState. Interface calls with objects not of this
        /// game's types are ignored or answered CannotSelect.
        /// </summary>
        public class AwaitingActionState : CamaraderieGameState, IAwaitingActionState {
            private Hand currentHand;
            
            public AwaitingActionState(CamaraderieGame camaraderieGame, Hand currentHand) : base(camaraderieGame) {
                this.currentHand = currentHand;
            }
            
            public AwaitingActionState(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave;
                currentHand = s.LoadHand();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveHand(currentHand);
            }

            private void SelectCard(Card card) {
                if (camaraderieGame.CanSelectCard(currentHand, card) == CanSelectCardReason.CanSelect) {
                    GameElementCollection<Unit> affectionRestrictedUnits;
                    var potentialTargets = camaraderieGame.CalculatePotentialTargets(currentHand, card, out affectionRestrictedUnits);
                    // CanSelect means at least one group survived, so potentialTargets[0] exists;
                    // the groups are built again here rather than reused from the check.
                    camaraderieGame.state = new SelectingTargetState(camaraderieGame, currentHand, card, potentialTargets, affectionRestrictedUnits, potentialTargets[0]);
                }
            }
            
            private void SwitchHand(Hand hand) {
                camaraderieGame.state = new AwaitingActionState(camaraderieGame, hand);
            }

            IHand IAwaitingActionState.CurrentHand => currentHand;

            IReadOnlyList<IHand> IAwaitingActionState.Hands => camaraderieGame.hands.ReadOnly;

            CanSelectCardReason IAwaitingActionState.CanSelectCard(ICard card) {
                if (card is Card c) {
                    return camaraderieGame.CanSelectCard(currentHand, c);
                }
                return CanSelectCardReason.CannotSelect;
            }

            void IAwaitingActionState.SelectCard(ICard card) {
                if (card is Card c) {
                    SelectCard(c);
                }
            }

            void IAwaitingActionState.ViewHand(IHand hand) {
                if (hand is Hand h) {
                    SwitchHand(h);
                }
            }
        }

        /// <summary>
        /// Base for nested elements: keeps the owning game so states and results can reach its
        /// private members, and saves that reference so loading reconnects it.
        /// </summary>
        public abstract class CamaraderieGameElement : GameElement {
            protected CamaraderieGame camaraderieGame;
            
            public CamaraderieGameElement(CamaraderieGame camaraderieGame) : base(camaraderieGame) {
                this.camaraderieGame = camaraderieGame;
            }
            
            public CamaraderieGameElement(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameElementSave;
                camaraderieGame = s.LoadCamaraderieGame();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameElementSave).SaveCamaraderieGame(camaraderieGame);
            }
        }

        /// <summary>
        /// Common base of the three states stored in the game's state field.
        /// </summary>
        public abstract class CamaraderieGameState : CamaraderieGameElement, ICamaraderieGameState {
            public CamaraderieGameState(CamaraderieGame camaraderieGame) : base(camaraderieGame) {}
            public CamaraderieGameState(IGameContext context) : base(context) {}
        }

        /// <summary>
        /// Per-game wrapper around a CamaraderieCard, so the same base card in two hands stays two
        /// distinct elements. Tag lists from the data are copied into HashSets for the Overlaps
        /// checks, and a reaction target type can override the data's target type for
        /// IsSingleTarget.
        /// </summary>
        public class Card : CamaraderieGameElement, ICard {
            private CamaraderieCard card;
            private HashSet<string> tags;
            private HashSet<string> unplayableCardsByTag;
            private HashSet<string> restrictTargetByTag;
            private bool hasReactionTargetType;
            private CardTargetType reactionTargetType;
            
            public Card(CamaraderieGame camaraderieGame, CamaraderieCard card) : base(camaraderieGame) {
                this.card = card;
                LoadData();
            }
            
            public Card(IGameContext context) : base(context) {}

            /// <summary>
            /// Only the base card and the reaction override are saved; LoadData rebuilds the tag
            /// sets from card data.
            /// </summary>
            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.CardSave;
                card = s.LoadCard();
                hasReactionTargetType = s.LoadHasReactionTargetType();
                reactionTargetType = s.LoadReactionTargetType();
                
                LoadData();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.CardSave).SaveCard(card);
                (save as SRRWGameSave.CamaraderieGameSave.CardSave).SaveHasReactionTargetType(hasReactionTargetType);
                (save as SRRWGameSave.CamaraderieGameSave.CardSave).SaveReactionTargetType(reactionTargetType);
            }

            public CamaraderieCard BaseCard => card;
            
            public HashSet<string> Tags => tags;
            
            public HashSet<string> UnplayableCardsByTag => unplayableCardsByTag;
            
            public HashSet<string> RestrictTargetByTag => restrictTargetByTag;

            /// <summary>
            /// Any target type except All and AllOther counts as single-target; the override is
            /// used only after SetReactionTargetType has been called.
            /// </summary>
            public bool IsSingleTarget() {
                var targetType = hasReactionTargetType ? reactionTargetType : card.CamaraderieCardData.GetTargetType();
                return targetType != CardTargetType.All && targetType != CardTargetType.AllOther;
            }
            
            public void SetReactionTargetType(CardTargetType targetType) {
                hasReactionTargetType = true;
                reactionTargetType = targetType;
            }

            private void LoadData() {
                tags = new HashSet<string>(card.CamaraderieCardData.tags);
                unplayableCardsByTag = new HashSet<string>(card.CamaraderieCardData.unplayableCardsByTag);
                restrictTargetByTag = new HashSet<string>(card.CamaraderieCardData.restrictTargetByTag);
            }
            
            string ICard.Name => Game.GetCamaraderieString(card.CamaraderieCardData.name);
            string ICard.Image => card.CamaraderieCardData.image;
            string ICard.Description => Game.GetCamaraderieString(card.CamaraderieCardData.description);
            string ICard.Type => Game.GetCamaraderieString(card.CamaraderieCardTypeData.name);
            /// <summary>
            /// Matched against the type id; ZeroCostCardsCount uses it to leave quirks out.
            /// </summary>
            bool ICard.IsQuirk => card.CamaraderieCardTypeData.id.Equals("quirk");
            string ICard.Frame => card.CamaraderieCardTypeData.frame;
            float ICard.Priority => card.CamaraderieCardTypeData.priority;
            int ICard.Cost => card.CamaraderieCardData.cost;
            int ICard.GainAffection => card.CamaraderieCardData.gainAffection;

            /// <summary>
            /// Uses the data's target type, not the reaction override. Single-unit types describe
            /// the required affection; a type with no case yields an empty string.
            /// </summary>
            string ICard.TargetDescription {
                get {
                    switch (card.CamaraderieCardData.GetTargetType()) {
                        case CardTargetType.All:
                        case CardTargetType.AllOther:
                            return Game.GetUIString("camaraderieCardTargetTypeAll");
                        case CardTargetType.Any:
                        case CardTargetType.AnyOther:
                        case CardTargetType.ID:
                            return UIStrings.GetRelationshipTargetDescription(
                                Game, 
                                card.CamaraderieCardData.requiredAffection
                            );
                        case CardTargetType.Self:
                            return Game.GetUIString("camaraderieCardTargetTypeSelf");
                    }
                    return string.Empty;
                }
            }

            bool ICard.Hidden => card.CamaraderieCardData.hidden;
            float ICard.TargetRequiredAffectionLevel => card.CamaraderieCardData.requiredAffection;
        }

        /// <summary>
        /// Groups one card's per-unit results under the hand that played it. reactionData is null
        /// for a direct play and set for a reaction, which tells the two apart.
        /// </summary>
        public class CardResults : CamaraderieGameElement, ICardResults {
            private Hand hand;
            private Card card;
            private CamaraderieCardReactionData reactionData;
            private GameElementCollection<TargetedResult> results;
            
            public CardResults(CamaraderieGame camaraderieGame, Hand hand, Card card, CamaraderieCardReactionData reactionData = null) : base(camaraderieGame) {
                this.hand = hand;
                this.card = card;
                this.reactionData = reactionData;
                results = new GameElementCollection<TargetedResult>();
            }
            
            public CardResults(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.CardResultsSave;
                hand = s.LoadHand();
                card = s.LoadCard();
                reactionData = s.LoadReactionData();
                results = s.LoadResults();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.CardResultsSave).SaveHand(hand);
                (save as SRRWGameSave.CamaraderieGameSave.CardResultsSave).SaveCard(card);
                (save as SRRWGameSave.CamaraderieGameSave.CardResultsSave).SaveReactionData(reactionData);
                (save as SRRWGameSave.CamaraderieGameSave.CardResultsSave).SaveResults(results);
            }

            public GameElementCollection<TargetedResult> Results => results;
            
            Unit ICardResults.Source => hand.Unit;
            ICard ICardResults.Card => card;
            CamaraderieCardReactionData ICardResults.ReactionData => reactionData;
            IReadOnlyList<ITargetedResult> ICardResults.Results => results.ReadOnly;
        }

        /// <summary>
        /// Names a held card to be moved to its hand's discards when results are applied.
        /// </summary>
        public class Discard : CamaraderieGameElement, IDiscard {
            private Hand hand;
            private Card card;

            public Discard(CamaraderieGame camaraderieGame, Hand hand, Card card) : base(camaraderieGame) {
                this.hand = hand;
                this.card = card;
            }

            public Discard(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.DiscardSave;
                hand = s.LoadHand();
                card = s.LoadCard();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.DiscardSave).SaveHand(hand);
                (save as SRRWGameSave.CamaraderieGameSave.DiscardSave).SaveCard(card);
            }

            public Hand Hand => hand;
            public Card Card => card;

            IHand IDiscard.Hand => hand;
            ICard IDiscard.Card => card;
        }
        
        /// <summary>
        /// Holds a chosen play and its precalculated results until Finish executes them and returns
        /// to AwaitingActionState for the same hand. Until Finish runs, no points or cards change.
        /// </summary>
        public class ExecutingCardState : CamaraderieGameState, IExecutingCardState {
            private Hand hand;
            private Card card;
            private TargetGroup target;
            private CardResults results;
            private GameElementCollection<CardResults> reactions;
            
            public ExecutingCardState(CamaraderieGame camaraderieGame, Hand hand, Card card, TargetGroup target, CardResults results, GameElementCollection<CardResults> reactions) : base(camaraderieGame) { 
                this.hand = hand;
                this.card = card;
                this.target = target;
                this.results = results;
                this.reactions = reactions;
            }
            
            public ExecutingCardState(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave;
                hand = s.LoadHand();
                card = s.LoadCard();
                target = s.LoadTarget();
                results = s.LoadResult();
                reactions = s.LoadResults();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveHand(hand);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveCard(card);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveTarget(target);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveResult(results);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveResults(reactions);
            }

            private void Finish() {
                camaraderieGame.ExecuteCard(hand, card, results, reactions);
                camaraderieGame.state = new AwaitingActionState(camaraderieGame, hand);
            }

            int IExecutingCardState.PointsConsumed => card.BaseCard.CamaraderieCardData.cost;
            ICardResults IExecutingCardState.Results => results;
            IReadOnlyList<ICardResults> IExecutingCardState.Reactions => reactions.ReadOnly;

            void IExecutingCardState.Finish() {
                Finish();
            }
        }
        
        /// <summary>
        /// One unit's cards in four collections: Cards is what is held, Played and Discards receive
        /// cards leaving it, and Spawned records every card added during play, including ones that
        /// have since left Cards.
        /// </summary>
        public class Hand : CamaraderieGameElement, IHand {
            private Unit unit;
            private GameElementCollection<Card> cards;
            private GameElementCollection<Card> played;
            private GameElementCollection<Card> spawned;
            private GameElementCollection<Card> discards;
            
            /// <summary>
            /// Each of the unit's CamaraderieCards is wrapped in a new Card; the other collections
            /// start empty.
            /// </summary>
            public Hand(CamaraderieGame camaraderieGame, Unit unit) : base(camaraderieGame) { 
                this.unit = unit;
                cards = new GameElementCollection<Card>();
                foreach (var card in unit.CamaraderieCards) {
                    cards.Add(new Card(camaraderieGame, card));
                }
                played = new GameElementCollection<Card>();
                spawned = new GameElementCollection<Card>();
                discards = new GameElementCollection<Card>();
            }
            
            public Hand(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.HandSave;
                unit = s.LoadUnit();
                cards = s.LoadCards();
                played = s.LoadPlayed();
                spawned = s.LoadSpawned();
                discards = s.LoadDiscards();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.HandSave).SaveUnit(unit);
                (save as SRRWGameSave.CamaraderieGameSave.HandSave).SaveCards(cards);
                (save as SRRWGameSave.CamaraderieGameSave.HandSave).SavePlayed(played);
                (save as SRRWGameSave.CamaraderieGameSave.HandSave).SaveSpawned(spawned);
                (save as SRRWGameSave.CamaraderieGameSave.HandSave).SaveDiscards(discards);
            }

            public Unit Unit => unit;
            public GameElementCollection<Card> Cards => cards;
            public GameElementCollection<Card> Played => played;
            public GameElementCollection<Card> Spawned => spawned;
            public GameElementCollection<Card> Discards => discards;

            Unit IHand.Unit => unit;
            IReadOnlyList<ICard> IHand.Cards => cards.ReadOnly;
        }
        
        /// <summary>
        /// Previews a chosen card against one highlighted target. The constructor calculates
        /// results and reactions at once, so each highlight change builds a new state with a fresh
        /// preview, and SelectTarget hands that same preview to ExecutingCardState. Cancel returns
        /// to the hand without spending anything.
        /// </summary>
        public class SelectingTargetState : CamaraderieGameState, ISelectingTargetState {
            private Hand currentHand;
            private Card currentCard;
            private GameElementCollection<TargetGroup> potentialTargets;
            private TargetGroup currentTarget;
            private CardResults potentialResults;
            GameElementCollection<Unit> affectionRestrictedUnits;
            GameElementCollection<CardResults> potentialReactions;
            
            public SelectingTargetState(CamaraderieGame camaraderieGame, Hand currentHand, Card currentCard, GameElementCollection<TargetGroup> potentialTargets, GameElementCollection<Unit> affectionRestrictedUnits, TargetGroup currentTarget) : base(camaraderieGame) {
                this.currentHand = currentHand;
                this.currentCard = currentCard;
                this.potentialTargets = potentialTargets;
                this.affectionRestrictedUnits = affectionRestrictedUnits;
                this.currentTarget = currentTarget;
                // Recalculated for each highlight; on load the preview comes from the save
                // instead.
                camaraderieGame.CalculateResults(currentHand, currentCard, currentTarget, out potentialResults, out potentialReactions);
            }
            
            public SelectingTargetState(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave;
                currentHand = s.LoadHand();
                currentCard = s.LoadCard();
                potentialTargets = s.LoadTargets();
                affectionRestrictedUnits = s.LoadAffectionRestrictedUnits();
                currentTarget = s.LoadTarget();
                potentialResults = s.LoadResult();
                potentialReactions = s.LoadResults();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveHand(currentHand);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveCard(currentCard);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveTargets(potentialTargets);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveAffectionRestrictedUnits(affectionRestrictedUnits);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveTarget(currentTarget);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveResult(potentialResults);
                (save as SRRWGameSave.CamaraderieGameSave.CamaraderieGameStateSave).SaveResults(potentialReactions);
            }

            private void Cancel() {
                camaraderieGame.state = new AwaitingActionState(camaraderieGame, currentHand);
            }
            
            /// <summary>
            /// Keeps the same candidate list and affection-restricted units, changing only the
            /// highlighted group.
            /// </summary>
            private void SwitchTarget(TargetGroup target) {
                camaraderieGame.state = new SelectingTargetState(camaraderieGame, currentHand, currentCard, potentialTargets, affectionRestrictedUnits, target);
            }
            
            private void SelectTarget() {
                camaraderieGame.state = new ExecutingCardState(camaraderieGame, currentHand, currentCard, currentTarget, potentialResults, potentialReactions);
            }

            IHand ISelectingTargetState.CurrentHand => currentHand;
            ICard ISelectingTargetState.SelectedCard => currentCard;
            ITargetGroup ISelectingTargetState.CurrentTarget => currentTarget;
            IReadOnlyList<ITargetGroup> ISelectingTargetState.PotentialTargets => potentialTargets.ReadOnly;
            IReadOnlyList<Unit> ISelectingTargetState.AffectionRestrictedUnits => affectionRestrictedUnits.ReadOnly;
            int ISelectingTargetState.SelectedCardRequiredAffection => currentCard.BaseCard.CamaraderieCardData.requiredAffection;
            ICardResults ISelectingTargetState.PotentialResults => potentialResults;
            IReadOnlyList<ICardResults> ISelectingTargetState.PotentialReactions => potentialReactions.ReadOnly;

            void ISelectingTargetState.Cancel() {
                Cancel();
            }

            void ISelectingTargetState.HighlightTarget(ITargetGroup target) {
                if (target is TargetGroup t) {
                    SwitchTarget(t);
                }
            }

            void ISelectingTargetState.SelectTarget() {
                SelectTarget();
            }
        }
        
        /// <summary>
        /// Names a new card and the hand it joins; ApplyResults adds it to both Cards and Spawned.
        /// </summary>
        public class SpawnCard : CamaraderieGameElement, ISpawnCard {
            private Hand hand;
            private Card card;

            public SpawnCard(CamaraderieGame camaraderieGame, Hand hand, Card card) : base(camaraderieGame) {
                this.hand = hand;
                this.card = card;
            }

            public SpawnCard(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.SpawnCardSave;
                hand = s.LoadHand();
                card = s.LoadCard();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.SpawnCardSave).SaveHand(hand);
                (save as SRRWGameSave.CamaraderieGameSave.SpawnCardSave).SaveCard(card);
            }

            public Hand Hand => hand;
            public Card Card => card;

            IHand ISpawnCard.Hand => hand;
            ICard ISpawnCard.Card => card;
        }
        
        /// <summary>
        /// All effects one play has on one unit. Numeric fields default to zero and AffectionChange
        /// to null, so a result created only to carry spawns or affection changes nothing else when
        /// applied.
        /// </summary>
        public class TargetedResult : CamaraderieGameElement, ITargetedResult {
            private Unit target;
            private List<Trait> traitsAdded;
            private GameElementCollection<SpawnCard> spawnCards;
            private GameElementCollection<Discard> discards;
            
            public TargetedResult(CamaraderieGame camaraderieGame, Unit target) : base(camaraderieGame) { 
                this.target = target;
                traitsAdded = new List<Trait>();
                spawnCards = new GameElementCollection<SpawnCard>();
                discards = new GameElementCollection<Discard>();
            }
            
            public TargetedResult(IGameContext context) : base(context) {}

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var s = save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave;
                target = s.LoadTarget();
                HealthHealed = s.LoadHealthHealed();
                ArmorRepaired = s.LoadArmorRepaired();
                ShieldsGained = s.LoadShieldsGained();
                EnergyDamaged = s.LoadEnergyDamaged();
                EnergyGained = s.LoadEnergyGained();
                traitsAdded = s.LoadTraitsAdded();
                AffectionChange = s.LoadAffectionChange();
                spawnCards = s.LoadSpawnCards();
                discards = s.LoadDiscards();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveTarget(target);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveHealthHealed(HealthHealed);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveArmorRepaired(ArmorRepaired);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveShieldsGained(ShieldsGained);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveEnergyDamaged(EnergyDamaged);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveEnergyGained(EnergyGained);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveTraitsAdded(traitsAdded);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveAffectionChange(AffectionChange);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveSpawnCards(spawnCards);
                (save as SRRWGameSave.CamaraderieGameSave.TargetedResultSave).SaveDiscards(discards);
            }

            public float HealthHealed { get; set; }
            public float ArmorRepaired { get; set; }
            public float ShieldsGained { get; set; }
            public float EnergyDamaged { get; set; }
            public float EnergyGained { get; set; }
            public List<Trait> TraitsAdded => traitsAdded;
            public AffectionChange AffectionChange { get; set; }
            public GameElementCollection<SpawnCard> SpawnCards => spawnCards;
            public GameElementCollection<Discard> Discards => discards;
            public Unit Target => target;
            
            Unit ITargetedResult.Target => target;
            float ITargetedResult.HealHealth => HealthHealed;
            float ITargetedResult.RepairArmor => ArmorRepaired;
            float ITargetedResult.GainShields => ShieldsGained;
            float ITargetedResult.EnergyDamage => EnergyDamaged;
            float ITargetedResult.EnergyGain => EnergyGained;
            IReadOnlyList<Trait> ITargetedResult.AddTraits => traitsAdded.AsReadOnly();
            IAffectionChange ITargetedResult.AffectionChange => AffectionChange;
            IReadOnlyList<ISpawnCard> ITargetedResult.SpawnCards => spawnCards.ReadOnly;
            IReadOnlyList<IDiscard> ITargetedResult.Discards => discards.ReadOnly;
        }

        /// <summary>
        /// A set of units one play affects together. The constructors build an empty group, a
        /// single unit, every hand's unit, or every hand's unit but one, and
        /// CalculatePotentialTargets then removes restricted units from it in place.
        /// </summary>
        public class TargetGroup : CamaraderieGameElement, ITargetGroup {
            private GameElementCollection<Unit> units;
            
            public TargetGroup(CamaraderieGame game) : base(game) { 
                units = new GameElementCollection<Unit>();
            }

            public TargetGroup(CamaraderieGame game, Unit unit) : this(game) {
                units.Add(unit);
            }
            
            public TargetGroup(CamaraderieGame game, GameElementCollection<Hand> hands) : this(game) {
                foreach (var hand in hands) {
                    units.Add(hand.Unit);
                }
            }
            
            public TargetGroup(CamaraderieGame game, GameElementCollection<Hand> hands, Hand except) : this(game) {
                foreach (var hand in hands) {
                    if (hand != except) {
                        units.Add(hand.Unit);
                    }
                }
            }
            
            public TargetGroup(IGameContext context) : base(context) { }

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);
                
                var s = save as SRRWGameSave.CamaraderieGameSave.TargetGroupSave;
                units = s.LoadUnits();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);
                (save as SRRWGameSave.CamaraderieGameSave.TargetGroupSave).SaveUnits(units);
            }

            public GameElementCollection<Unit> Units => units;

            IReadOnlyList<Unit> ITargetGroup.Units => units.ReadOnly;
        }
    }
}
