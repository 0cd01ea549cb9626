/*
 * Serializable behaviour profile for a map squad: visibility, engagement, patrol and attack
 * settings, movement targets and costs, and door-task filters. It also sets when to switch
 * behaviour, a follow-up behaviour, and hooks for completion or death.
 */
using System;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MapSquadBehaviourData : GameElementData
    {
        public bool hideSquad;
        public string engageLabel;
        public string engageEvent;

        public bool patrolZone;
        public bool attackPlayer;
        public int waitTime;

        public string moveToTask;
        public string moveToTaskTargetingLogic;
        public float travelTimeModifier;
        public int areaTravelCost;

        public bool ignoreAllDoorTasks;

        public string[] ignoreDoorTasksByTag;

        public bool changeBehaviourInPlayerZone;
        public bool changeBehaviourInPlayerArea;

        public string followUpBehaviour;

        public string triggerChatterOnBehaviourComplete;
        public string missionLogicOnBehaviourComplete;
        public string missionLogicOnSquadDeath;

        /// <summary>
        /// A zero or negative stored value reads as 1; for example, 0 or -2 give 1, while 1.5 stays
        /// 1.5.
        /// </summary>
        public float TravelTimeModifier => travelTimeModifier > 0 ? travelTimeModifier : 1f;
    }
}
