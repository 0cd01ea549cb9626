// The read-only view of a combat team's units (CombatTeam.Units), by the name the combat AI gives it.
global using CombatUnitCollection = Peltetix.SRRW.Engine.GameElementCollection<Peltetix.SRRW.Engine.Combat.CombatUnit>.ReadOnlyCollection;
