using System;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine
{
    public class MissionLogic : GameElement
    {
        /// <summary>
        /// Data about the mission logic.
        /// </summary>
        private MissionLogicData missionLogicData;

        /// <summary>
        /// The type of value change for the X value.
        /// </summary>
        private ValueChangeType xChangeType;

        /// <summary>
        /// The type of value change for the Y value.
        /// </summary>
        private ValueChangeType yChangeType;

        /// <summary>
        /// The source of this mission logic, which may or may not have a targeting group.
        /// </summary>
        private ITargetingLogicSource source;

        /// <summary>
        /// A target task for this mission logic.
        /// </summary>
        private Map.MapTask targetTask;

        /// <summary>
        /// A target squad for this mission logic.
        /// </summary>
        private Squad targetSquad;

        /// <summary>
        /// Whether this mission logic is suppressing mission chatter.
        /// </summary>
        private bool suppressAdversaryChatter;

        /// <summary>
        /// The event priority for this mission logic.
        /// </summary>
        private EventStage.EventPriority eventPriority;

        public MissionLogic(
            IGameContext context,
            MissionLogicData missionLogicData,
            ITargetingLogicSource source,
            Map.MapTask targetTask,
            Squad targetSquad,
            bool suppressAdversaryChatter,
            EventStage.EventPriority eventPriority)
            : base(context, missionLogicData.id + "_" + System.Guid.NewGuid())
        {
            this.missionLogicData = missionLogicData;
            this.source = source;
            this.targetTask = targetTask;
            this.targetSquad = targetSquad;
            this.suppressAdversaryChatter = suppressAdversaryChatter;
            this.eventPriority = eventPriority;
            LoadData();
        }

        public MissionLogic(IGameContext context)
            : base(context)
        {
        }

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            SRRWGameSave.MissionLogicSave missionLogicSave = save as SRRWGameSave.MissionLogicSave;
            this.missionLogicData = missionLogicSave.LoadMissionLogicData();
            this.source = missionLogicSave.LoadSource();
            this.targetTask = missionLogicSave.LoadTargetTask();
            this.targetSquad = missionLogicSave.LoadTargetSquad();
            this.suppressAdversaryChatter = missionLogicSave.LoadSuppressAdversaryChatter();
            this.eventPriority = missionLogicSave.LoadEventPriority();
            LoadData();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.MissionLogicSave).SaveMissionLogicData(this.missionLogicData);
            (save as SRRWGameSave.MissionLogicSave).SaveSource(this.source);
            (save as SRRWGameSave.MissionLogicSave).SaveTargetTask(this.targetTask);
            (save as SRRWGameSave.MissionLogicSave).SaveTargetSquad(this.targetSquad);
            (save as SRRWGameSave.MissionLogicSave).SaveSuppressAdversaryChatter(this.suppressAdversaryChatter);
            (save as SRRWGameSave.MissionLogicSave).SaveEventPriority(this.eventPriority);
        }

        /// <summary>
        /// The underlying mission logic data.
        /// </summary>
        public MissionLogicData MissionLogicData { get { return this.missionLogicData; } }

        /// <summary>
        /// The type of value change for the X value.
        /// </summary>
        public ValueChangeType XChangeType { get { return this.xChangeType; } }

        /// <summary>
        /// The type of value change for the Y value.
        /// </summary>
        public ValueChangeType YChangeType { get { return this.yChangeType; } }

        /// <summary>
        /// The source of this mission logic, which may or may not have a targeting group.
        /// </summary>
        public ITargetingLogicSource Source { get { return this.source; } }

        /// <summary>
        /// A target task for this mission logic.
        /// </summary>
        public Map.MapTask TargetTask { get { return this.targetTask; } }

        /// <summary>
        /// A target squad for this mission logic.
        /// </summary>
        public Squad TargetSquad { get { return this.targetSquad; } }

        /// <summary>
        /// Whether this mission logic is suppressing mission chatter.
        /// </summary>
        public bool SuppressAdversaryChatter { get { return this.suppressAdversaryChatter; } }

        /// <summary>
        /// The event priority for this mission logic.
        /// </summary>
        public EventStage.EventPriority EventPriority { get { return this.eventPriority; } }

        public void OverrideSource(ITargetingLogicSource source)
        {
            this.source = source;
        }

        /// <summary>
        /// Loads some value change data.
        /// </summary>
        private void LoadData()
        {
            this.xChangeType = this.missionLogicData.missionTriggerChangeX.ToEnum<ValueChangeType>(ValueChangeType.None);
            this.yChangeType = this.missionLogicData.missionTriggerChangeY.ToEnum<ValueChangeType>(ValueChangeType.None);
        }

        /// <summary>
        /// A type change for a value.
        /// </summary>
        public enum ValueChangeType
        {
            None,   // make no change
            Set,    // set the value
            Mod,    // modify the value
        }
    }
}
