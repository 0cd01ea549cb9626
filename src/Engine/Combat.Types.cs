/*
 * Defines nested combat types: a position enum, a result enum, two small structs that pair data,
 * and two combat events. Each event hands one stored object back to the Combat that owns it when
 * processed. Their Load and Save round-trip that object through the combat event save, so a
 * pending event survives a save and reload.
 */
using System.Xml.Serialization;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Engine.Camaraderie;
using static Peltetix.SRRW.Engine.SRRWGameSave;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class Combat : GameElement
    {
        public enum Position
        {
            A1,
            A2,
            A3,
            B1,
            B2,
            B3,
            Z1,
            Z2,
            Z3,
            Y1,
            Y2,
            Y3
        }

        /// <summary>
        /// When a combat finishes, EventDirector reacts only to Victory and Defeat; Retreat and Tie
        /// raise no follow-up event there.
        /// </summary>
        public enum ResultType
        {
            Defeat,
            Retreat,
            Victory,
            Tie,
        }

        /// <summary>
        /// Pairs a camaraderie maneuver with two camaraderie cards.
        /// </summary>
        public struct SuccessfulManeuver
        {
            public CamaraderieManeuver maneuver;
            public CamaraderieCard card1;
            public CamaraderieCard card2;
        }

        /// <summary>
        /// Pairs a power with the unit it is aimed at.
        /// </summary>
        public struct PowerScheduling
        {
            public CombatUnitPower power;
            public CombatUnit target;
        }

        public class WarmupPowerEvent : CombatEvent
        {
            public CombatUnitPower power { get; private set; }

            public WarmupPowerEvent(Combat combat, CombatUnitPower power) : base(combat)
            {
                this.power = power;
            }

            /// <summary>
            /// Context-only constructor; power stays unset until Load fills it from the save.
            /// </summary>
            public WarmupPowerEvent(IGameContext context) : base(context)
            {
            }

            public override void Load(GameElementSave save)
            {
                base.Load(save);

                CombatSave.CombatEventSave combatSave = save as CombatSave.CombatEventSave;
                // Reads the power back from the combat-event save, so Process can warm it up after
                // a reload.
                power = combatSave.LoadPower();
            }

            public override void Save(GameElementSave save)
            {
                base.Save(save);

                CombatSave.CombatEventSave combatSave = save as CombatSave.CombatEventSave;
                combatSave.SavePower(power);
            }

            public override void Process()
            {
                // Warming up is delegated to the owning combat, which owns all the power state.
                combat.WarmupPower(power);
            }
        }

        public partial class UnitPreparationEvent : CombatEvent
        {
            /// <summary>
            /// The unit that Process prepares; Load restores it from the save.
            /// </summary>
            public CombatUnit unit { get; private set; }

            public override void Load(GameElementSave save)
            {
                base.Load(save);

                CombatSave.CombatEventSave combatSave = save as CombatSave.CombatEventSave;
                unit = combatSave.LoadUnit();
            }

            public override void Save(GameElementSave save)
            {
                base.Save(save);

                CombatSave.CombatEventSave combatSave = save as CombatSave.CombatEventSave;
                combatSave.SaveUnit(unit);
            }

            public override void Process()
            {
                // Preparation itself is done by the owning combat, not by the event.
                combat.PrepareUnit(unit);
            }
        }
    }
}
