/*
 * Defines a squad as one flat serialized record. It has six unit slots named A1 to B3, each with
 * an id string, a tag list, a level range and a combat action. These are followed by event ids,
 * rewards, display and sprite fields, a locked flag and a sorting order.
 */
using System;

namespace Peltetix.SRRW.Data
{
  [Serializable]
  public class SquadData : GameElementData
  {
    public string name;
    public string description;

    /// <summary>
    /// A2, A3, B1, B2 and B3 repeat these four A1 fields exactly. Each slot's combat action is kept
    /// further down under its own name. A change to one slot's layout must therefore be repeated
    /// for the other five.
    /// </summary>
    public string A1;
    public string[] A1Tags;
    public int A1LevelMin;
    public int A1LevelMax;

    public string A2;
    public string[] A2Tags;
    public int A2LevelMin;
    public int A2LevelMax;

    public string A3;
    public string[] A3Tags;
    public int A3LevelMin;
    public int A3LevelMax;

    public string B1;
    public string[] B1Tags;
    public int B1LevelMin;
    public int B1LevelMax;

    public string B2;
    public string[] B2Tags;
    public int B2LevelMin;
    public int B2LevelMax;

    public string B3;
    public string[] B3Tags;
    public int B3LevelMin;
    public int B3LevelMax;

    public string type;

    public string leaderID;
    public string introText;

    public string initialMapSquadBehaviour;
    public string encounterEvent;
    public string postCombatEvent;
    public string playerVictoryEvent;
    public string defeatedPlayerEvent;

    public string[] combatRewards;
    public string maneuverCardReward;
    public string[] rewardGenerationGroups;
    public string A1CombatAction;
    public string A2CombatAction;
    public string A3CombatAction;
    public string B1CombatAction;
    public string B2CombatAction;
    public string B3CombatAction;

    public string fakeRankName;
    public string[] fakeHierarchyTraits;
    public string sprite;
    public string shipSprite;

    public bool locked;
    public int sortingOrder;
  }
}
