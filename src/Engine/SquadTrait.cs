/*
 * Tracks one trait applied to a squad and when it runs out. Separate counters for elapsed hours,
 * combats and missions are advanced by the Elapse methods, zeroed by Refresh, and compared against
 * the limits in the trait data by HasExpired. Load and Save pass the data, the owning squad and
 * the three counters through a SquadTraitSave.
 */
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public class SquadTrait : GameElement
    {
        // Creation
        public SquadTrait(Squad squad, Data.SquadTraitData squadTraitData) : base(squad, squad.ID + "_" + squadTraitData.id + "_" + System.Guid.NewGuid())
        {
            // The base ID joins the squad ID, the data id and a new GUID, so the same trait data
            // applied twice to one squad still gives distinct IDs.
            this.squadTraitData = squadTraitData;
            this.squad = squad;
        }
		/// <summary>
		/// Used when restoring from a save; the fields stay unset until Load runs.
		/// </summary>
		public SquadTrait(IGameContext context) : base(context)
		{
		}

        // Loading/Saving
        public override void Load(SRRWGameSave.GameElementSave save)
		{
			base.Load(save);
			// Expects a SquadTraitSave and reads back the same five values that Save writes, so
			// the two methods must stay in step.
			SRRWGameSave.SquadTraitSave squadTraitSave = save as SRRWGameSave.SquadTraitSave;
            this.squadTraitData = squadTraitSave.LoadSquadTraitData();
            this.squad = squadTraitSave.LoadSquad();
            this.elapsedHours = squadTraitSave.LoadElapsedHours();
            this.elapsedCombats = squadTraitSave.LoadElapsedCombats();
            this.elapsedMissions = squadTraitSave.LoadElapsedMissions();
		}
		public override void Save(SRRWGameSave.GameElementSave save)
		{
			base.Save(save);
			(save as SRRWGameSave.SquadTraitSave).SaveSquadTraitData(this.squadTraitData);
            (save as SRRWGameSave.SquadTraitSave).SaveSquad(this.squad);
            (save as SRRWGameSave.SquadTraitSave).SaveElapsedHours(this.elapsedHours);
            (save as SRRWGameSave.SquadTraitSave).SaveElapsedCombats(this.elapsedCombats);
            (save as SRRWGameSave.SquadTraitSave).SaveElapsedMissions(this.elapsedMissions);
		}

        // Properties
        public Data.SquadTraitData SquadTraitData => (Data.SquadTraitData) squadTraitData;
        public Engine.Squad Squad => squad;
        public string Name => Game.GetTraitString(squadTraitData.name);
        public string Description => Game.GetTraitString(squadTraitData.description);
        /// <summary>
        /// A limit of zero or less means the trait never expires on that counter.
        /// </summary>
        public bool ExpiresInHours => squadTraitData.expiresInHours > 0;
        public bool ExpiresInCombats => squadTraitData.expiresInCombats > 0;
        public bool ExpiresInMissions => squadTraitData.expiresInMissions > 0;
        /// <summary>
        /// Not clamped: a limit of 24 with 30 elapsed hours gives -6, and a zero limit gives the
        /// negated count.
        /// </summary>
        public int HoursRemaining => squadTraitData.expiresInHours - elapsedHours;
        public int CombatsRemaining => squadTraitData.expiresInCombats - elapsedCombats;
        public int MissionsRemaining => squadTraitData.expiresInMissions - elapsedMissions;

        // Duration
        public void ElapseHours(int hoursElapsed)
        {
            elapsedHours += hoursElapsed;
        }
        public void ElapseCombats()
        {
            elapsedCombats++;
        }
        public void ElapseMissions()
        {
            elapsedMissions++;
        }
        public bool HasExpired()
        {
            // Any one active limit that is reached expires the trait; with limits of 0 hours and 3
            // combats, 3 elapsed combats returns true and hours are ignored.
            if(ExpiresInHours && elapsedHours >= squadTraitData.expiresInHours)
            {
                return true;
            }
            if(ExpiresInCombats && elapsedCombats >= squadTraitData.expiresInCombats)
            {
                return true;
            }
            if(ExpiresInMissions && elapsedMissions >= squadTraitData.expiresInMissions)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public void Refresh()
        {
            // Restarts every duration at its full limit and keeps the data and the squad.
            elapsedHours = 0;
            elapsedCombats = 0;
            elapsedMissions = 0;
        }

        // Members
        private Data.SquadTraitData squadTraitData;
        private Engine.Squad squad;
        private int elapsedHours;
        private int elapsedCombats;
        private int elapsedMissions;
    }
}
