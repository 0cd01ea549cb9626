/*
 * Describes one quest step as serialized string fields. After Unity deserializes it, two of its
 * arrays become lookup sets: required planet ids and required mission difficulties.
 * OnBeforeSerialize writes nothing back, so the sets only flow one way, changes to them are not
 * saved, and the arrays stay the stored form.
 */
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Mission;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class QuestStepData : GameElementData, ISerializationCallbackReceiver
  {
    public HashSet<string> RequiredPlanets { get; private set; }
    public HashSet<Difficulty> RequiredMissionDifficulties { get; private set; }

    public string questID;
    public int step;
    public bool hidden;
    public string objectiveTrigger;
    public string[] missionTriggers;
    public string[] mapTasks;
    public string[] adversaryRanks;
    public string completedEvent;
    public string[] completedMissionLogic;
    public string[] completedRewardGenerationGroups;
    public string[] viableDungeonMapAssemblies;
    public string[] initialDungeonMissionLogic;
    public string[] initialDungeonMapTasks;
    public string initialDungeonEvent;
    public string[] returnMissionLogic;
    public string[] returnMapTasks;
    public string returnEvent;
    public bool retainPreviousPlanet;
    public string[] requiredPlanets;
    public string[] requiredMissionDifficulties;
    public string[] addMissionsToPlanet;

    public void OnAfterDeserialize()
    {
      // requiredPlanets and requiredMissionDifficulties must be non-null here, since the HashSet
      // constructor and foreach both throw on null. Duplicate entries collapse into one.
      RequiredPlanets = new HashSet<string>(requiredPlanets);

      RequiredMissionDifficulties = new HashSet<Difficulty>();

      foreach (string difficulty in requiredMissionDifficulties)
      {
        // Each string goes through ToEnum with Difficulty.None as its second argument.
        RequiredMissionDifficulties.Add(difficulty.ToEnum(Difficulty.None));
      }
    }

    public void OnBeforeSerialize()
    {
    }
  }
}
