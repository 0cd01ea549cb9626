using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// A mission trigger whose firing hour is counted from its creation hour. X adds whole days and
    /// Y adds hours. Type, squad, area and UI tags are derived from the data rather than stored.
    /// </summary>
    public class MissionTrigger : GameElement
    {
        /// <summary>
        /// Data about the mission trigger.
        /// </summary>
        private MissionTriggerData missionTriggerData;

        /// <summary>
        /// The type of this mission trigger.
        /// </summary>
        private TriggerType type;

        /// <summary>
        /// The UI tags for this mission trigger.
        /// </summary>
        private HashSet<string> uiTags;

        /// <summary>
        /// The ID of the squad associated with this trigger, if any.
        /// </summary>
        private string squadID;

        /// <summary>
        /// The ID of the area associated with this trigger, if any.
        /// </summary>
        private string areaID;

        /// <summary>
        /// Some numeric value associated with the mission trigger.
        /// </summary>
        private int x;

        /// <summary>
        /// Some numeric value associated with the mission trigger.
        /// </summary>
        private int y;

        /// <summary>
        /// The time at which this trigger is created, in hours.
        /// </summary>
        private int createdOn;

        /// <summary>
        /// The map where this mission trigger exists, if applicable.
        /// </summary>
        private Map map;

        /// <summary>
        /// The task that triggered this mission trigger, if applicable.
        /// </summary>
        private Map.MapTask task;

        /// <summary>
        /// X and Y start from the data's context values, and the creation time is the mission
        /// clock's current hour count.
        /// </summary>
        public MissionTrigger(Mission mission, Map map, MissionTriggerData missionTriggerData, Map.MapTask task = null)
            : this(mission, map, missionTriggerData, task, null, missionTriggerData.contextValueX, missionTriggerData.contextValueY, mission.Clock.HoursElapsed)
        {
        }

        /// <summary>
        /// Rebuilds a trigger from ExportCarryover output. The original createdOn is kept, so the
        /// trigger fires at the same absolute hour. The task is not carried over and is always null
        /// here.
        /// </summary>
        public MissionTrigger(Mission mission, Map map, CarryoverData carryover)
            : this(mission, map, mission.Game.GetMissionTriggerData(carryover.id), null, null, carryover.x, carryover.y, carryover.createdOn)
        {
        }

        /// <summary>
        /// Starts with an empty handler, so the setters can raise it without a null check when
        /// nobody subscribes.
        /// </summary>
        public event Action<MissionTrigger> OnMissionTriggerUpdated = m => { };

        private MissionTrigger(Mission mission, Map map, MissionTriggerData missionTriggerData, Map.MapTask task, Quest quest, int x, int y, int createdOn)
            : base(mission, missionTriggerData)
        {
            this.missionTriggerData = missionTriggerData;
            this.map = map;
            this.task = task;
            // LoadData reads missionTriggerData and must follow its assignment. It does not touch
            // x or y, so the values assigned next are not overwritten.
            LoadData();
            this.x = x;
            this.y = y;
            this.createdOn = createdOn;
        }

        public MissionTrigger(IGameContext context)
            : base(context)
        {
        }

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            SRRWGameSave.MissionTriggerSave missionTriggerSave = save as SRRWGameSave.MissionTriggerSave;
            this.missionTriggerData = missionTriggerSave.LoadMissionTriggerData();
            // Type, UI tags, squad ID and area ID are not saved; LoadData rebuilds them once the
            // data is loaded.
            LoadData();
            this.x = missionTriggerSave.LoadX();
            this.y = missionTriggerSave.LoadY();
            this.createdOn = missionTriggerSave.LoadCreatedOn();
            this.map = missionTriggerSave.LoadMap();
            this.task = missionTriggerSave.LoadTask();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.MissionTriggerSave).SaveMissionTriggerData(this.missionTriggerData);
            (save as SRRWGameSave.MissionTriggerSave).SaveX(this.x);
            (save as SRRWGameSave.MissionTriggerSave).SaveY(this.y);
            (save as SRRWGameSave.MissionTriggerSave).SaveCreatedOn(this.createdOn);
            (save as SRRWGameSave.MissionTriggerSave).SaveMap(this.map);
            (save as SRRWGameSave.MissionTriggerSave).SaveTask(this.task);
        }

        /// <summary>
        /// The underlying mission trigger data.
        /// </summary>
        public MissionTriggerData MissionTriggerData { get { return this.missionTriggerData; } }

        /// <summary>
        /// The type of this mission trigger.
        /// </summary>
        public TriggerType Type { get { return this.type; } }

        /// <summary>
        /// The name of the mission trigger.
        /// </summary>
        public string Name { get { return Game.GetMissionString(this.missionTriggerData.name); } }

        /// <summary>
        /// The description of the mission trigger.
        /// </summary>
        public string Description { get { return Game.GetMissionString(this.missionTriggerData.description); } }

        /// <summary>
        /// Whether this mission trigger should be hidden by default.
        /// </summary>
        public bool Hidden { get { return this.missionTriggerData.hidden; } }

        /// <summary>
        /// The ID of the squad associated with this trigger, if any.
        /// </summary>
        public string SquadID { get { return this.squadID; } }

        /// <summary>
        /// The ID of the area associated with this trigger, if any.
        /// </summary>
        public string AreaID { get { return this.areaID; } }

        /// <summary>
        /// The map associated with this trigger, if any.
        /// </summary>
        public Map Map { get { return this.map; } }

        /// <summary>
        /// The task associated with this trigger, if any.
        /// </summary>
        public Map.MapTask Task { get { return this.task; } }

        /// <summary>
        /// Some numeric value associated with the mission trigger.
        /// </summary>
        public int X { get { return this.x; } }

        /// <summary>
        /// Some numeric value associated with the mission trigger.
        /// </summary>
        public int Y { get { return this.y; } }

        /// <summary>
        /// The UI tags.
        /// </summary>
        public HashSet<string> UITags { get { return this.uiTags; } }

        /// <summary>
        /// Gets the hour since the game's global clock reset at which this mission trigger triggers.
        /// </summary>
        public int TriggerHoursElapsed { get { return this.createdOn + (this.x * 24) + this.y; } }

        /// <summary>
        /// Gets the day at which this mission trigger triggers.
        /// </summary>
        public int TriggerDay { get { return this.TriggerHoursElapsed / 24; } }

        /// <summary>
        /// Gets the hour at which this mission trigger triggers.
        /// </summary>
        public int TriggerHour { get { return this.TriggerHoursElapsed % 24; } }

        /// <summary>
        /// Sets the x value of this mission trigger.
        /// </summary>
        public void SetX(int x)
        {
            // In the firing time X counts days and Y counts hours. For example, createdOn 100 with
            // X 2 and Y 5 gives hour 100 + 48 + 5 = 153, which is day 6, hour 9. Y is not limited
            // to 0–23; Y 30 carries into the next day.
            this.x = x;
            // Raised after the change, so handlers already see the new value and the new trigger
            // time.
            this.OnMissionTriggerUpdated(this);
        }

        /// <summary>
        /// Modifies the x value of this mission trigger.
        /// </summary>
        public void ModX(int x)
        {
            // The argument is added, not assigned: ModX(-1) moves the trigger one day earlier.
            this.x += x;
            this.OnMissionTriggerUpdated(this);
        }

        /// <summary>
        /// Sets the y value of this mission trigger.
        /// </summary>
        public void SetY(int y)
        {
            this.y = y;
            this.OnMissionTriggerUpdated(this);
        }

        /// <summary>
        /// Modifies the y value of this mission trigger.
        /// </summary>
        public void ModY(int y)
        {
            // Each hour added here moves the trigger one hour later; adding 24 has the same effect
            // as ModX(1).
            this.y += y;
            this.OnMissionTriggerUpdated(this);
        }

        /// <summary>
        /// Gets the custom color for this mission trigger, if any, or default otherwise.
        /// </summary>
        public Color GetColor(Color dfault)
        {
            Color result;
            // A missing or unparseable colour string falls back to the caller's default.
            return ColorUtility.TryParseHtmlString(this.missionTriggerData.color, out result) ? result : dfault;
        }

        /// <summary>
        /// Exports some carryover data about this mission trigger.
        /// </summary>
        public CarryoverData ExportCarryover()
        {
            // Only the data ID, X, Y and creation hour are exported. The map and task are dropped,
            // and the carryover constructor rebuilds without a task.
            return new CarryoverData()
            {
                id = this.missionTriggerData.id,
                x = this.x,
                y = this.y,
                createdOn = this.createdOn,
            };
        }

        /// <summary>
        /// Loads some data.
        /// </summary>
        private void LoadData()
        {
            // An unrecognised type string is read as KillSquad.
            this.type = this.missionTriggerData.type.ToEnum<TriggerType>(TriggerType.KillSquad);
            // Copies the tags into a new set, so duplicates collapse and editing UITags never
            // changes the data array.
            this.uiTags = new HashSet<string>(this.missionTriggerData.uiTags);
            // Only the first context ID is used. Types other than KillSquad and VisitArea leave
            // both SquadID and AreaID null.
            if (this.missionTriggerData.contextIDs.Length > 0)
            {
                switch (this.type)
                {
                    case TriggerType.KillSquad:
                        {
                            this.squadID = this.missionTriggerData.contextIDs[0];
                            break;
                        }
                    case TriggerType.VisitArea:
                        {
                            this.areaID = this.missionTriggerData.contextIDs[0];
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// The type of a mission trigger.
        /// </summary>
        public enum TriggerType
        {
            /// <summary>
            /// A trigger tied to a specific squad.
            /// </summary>
            KillSquad,

            /// <summary>
            /// A trigger that activates when a specific Area is visited.
            /// </summary>
            VisitArea,

            /// <summary>
            /// A trigger that is activated by a timed event.
            /// </summary>
            TimedEvent,

            /// <summary>
            /// A trigger that is activated when a timer elapses.
            /// </summary>
            TimeElapsed,

            /// <summary>
            /// A trigger that is activated when a timer reaches zero.
            /// </summary>
            Countdown,

            /// <summary>
            /// A trigger that is activated when something is collected.
            /// </summary>
            Collect,
        }

        /// <summary>
        /// Some carryover data about a mission trigger.
        /// </summary>
        public class CarryoverData
        {
            /// <summary>
            /// Enough to place the trigger at the same absolute hour when rebuilt with the
            /// carryover constructor.
            /// </summary>
            public string id;
            public int x;
            public int y;
            public int createdOn;
        }
    }
}
