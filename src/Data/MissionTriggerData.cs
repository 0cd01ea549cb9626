/*
 * Serializable mission trigger definition with display settings, lifetime flags, UI sort order and
 * tags. It also holds the logic and event fired on trigger, follow-up trigger changes, and context
 * IDs with two integer values. It carries no logic.
 */
namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MissionTriggerData : GameElementData
    {
        public string type;
        public string name;
        public string description;
        public string color;
        public int mode;
        public bool hidden;
        public bool persist;
        public bool carryover;
        public bool perpetual;
        public bool mainMission;
        public int uiSortOrder;
        public string[] uiTags;
        public string bossArrivalUnitID;
        public string[] triggerLogic;
        public string triggerEvent;
        public string[] onTriggerIncrementXOnMissionTriggers;
        public string[] onTriggerAddMissionTriggers;

        public string[] contextIDs;
        public int contextValueX;
        public int contextValueY;
    }
}
