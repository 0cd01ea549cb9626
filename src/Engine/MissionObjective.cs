using UnityEngine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// A single objective with a state that callers set directly. Name and description are looked
    /// up from the data on every read rather than cached.
    /// </summary>
    public class MissionObjective : GameElement
    {
        /// <summary>
        /// Data about the mission objective.
        /// </summary>
        private MissionObjectiveData missionObjectiveData;

        /// <summary>
        /// The state of this objective.
        /// </summary>
        private ObjectiveState state;

        /// <summary>
        /// State is not assigned here, so a new objective starts at the enum default, InProgress.
        /// </summary>
        public MissionObjective(IGameContext context, MissionObjectiveData missionObjectiveData)
            : base(context, missionObjectiveData)
        {
            this.missionObjectiveData = missionObjectiveData;
        }

        public MissionObjective(IGameContext context)
            : base(context)
        {
        }

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            SRRWGameSave.MissionObjectiveSave missionObjectiveSave = save as SRRWGameSave.MissionObjectiveSave;
            this.missionObjectiveData = missionObjectiveSave.LoadMissionObjectiveData();
            // The state is restored from the save, so an objective keeps its progress across
            // loads.
            this.state = missionObjectiveSave.LoadState();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.MissionObjectiveSave).SaveMissionObjectiveData(this.missionObjectiveData);
            (save as SRRWGameSave.MissionObjectiveSave).SaveState(this.state);
        }

        /// <summary>
        /// The underlying mission objective data.
        /// </summary>
        public MissionObjectiveData MissionObjectiveData { get { return this.missionObjectiveData; } }

        /// <summary>
        /// The name of the mission objective.
        /// </summary>
        public string Name { get { return Game.GetMissionString(this.missionObjectiveData.name); } }

        /// <summary>
        /// The description of the mission objective.
        /// </summary>
        public string Description { get { return Game.GetMissionString(this.missionObjectiveData.description); } }

        /// <summary>
        /// The state of this objective.
        /// </summary>
        public ObjectiveState State { get { return this.state; } set { this.state = value; } }

        /// <summary>
        /// The state of a mission objective.
        /// </summary>
        public enum ObjectiveState
        {
            /// <summary>
            /// Must stay first: as the zero value it is the state every new objective starts in.
            /// </summary>
            InProgress,
            Succeeded,
            Failed,
        }
    }
}
