/*
 * Describes how targets are picked: a targeting type, proximity bounds, tags, and optional task
 * state, task faction and squad behaviour filters. Deserialization turns the filter strings into
 * enums with Has flags and the behaviour lists into sets. IsViableSquadBehaviour reads those sets,
 * so it must not run before deserialization.
 */
using static Peltetix.SRRW.Engine.Map;
using System.Collections.Generic;
using UnityEngine;

using Faction = Peltetix.SRRW.Engine.SRRWGame.Faction;

namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class TargetingLogicData : GameElementData, ISerializationCallbackReceiver
  {
    public enum Type
    {
      Task,
      Area,
      Squad,
    }

    public string type;
    public bool targetSource;
    public int minimumProximity;
    public int maximumProximity;
    public string[] tags;

    public string requiredTaskState;
    public string excludedTaskState;
    public string requiredTaskFaction;
    public int eventOptionLimit;
    public string[] requiredSquadBehaviours;
    public string[] excludedSquadBehaviours;

    /// <summary>
    /// The string is parsed on every call rather than cached, with Type.Task as ToEnum's second
    /// argument.
    /// </summary>
    public Type GetTargetingType()
    {
      return type.ToEnum(Type.Task);
    }

    public bool HasRequiredTaskState { get; private set; }
    public MapTask.TaskState RequiredTaskState { get; private set; }
    public bool HasExcludedTaskState { get; private set; }
    public MapTask.TaskState ExcludedTaskState { get; private set; }
    public bool HasRequiredTaskFaction { get; private set; }
    public Faction RequiredTaskFaction { get; private set; }
    public HashSet<string> RequiredSquadBehaviours { get; private set; }
    public HashSet<string> ExcludedSquadBehaviours { get; private set; }

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
      // Each Has flag records whether its string was set, because the enum beside it is assigned
      // even for an empty string. Read each enum only when its flag is true.
      HasRequiredTaskState = !string.IsNullOrEmpty(requiredTaskState);
      RequiredTaskState = requiredTaskState.ToEnum(MapTask.TaskState.Activated);

      HasExcludedTaskState = !string.IsNullOrEmpty(excludedTaskState);
      ExcludedTaskState = excludedTaskState.ToEnum(MapTask.TaskState.Activated);

      HasRequiredTaskFaction = !string.IsNullOrEmpty(requiredTaskFaction);
      RequiredTaskFaction = requiredTaskFaction.ToEnum(Faction.None);

      // Both arrays must be non-null, since the HashSet constructor throws on null.
      RequiredSquadBehaviours = new HashSet<string>(requiredSquadBehaviours);
      ExcludedSquadBehaviours = new HashSet<string>(excludedSquadBehaviours);
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
    }

    public bool IsViableSquadBehaviour(MapSquadBehaviourData behaviour)
    {
      // An empty required set lets any behaviour through, null included. A non-empty set rejects
      // null and any id outside it, so {"patrol"} rejects "guard".
      if (RequiredSquadBehaviours.Count > 0)
      {
        if (behaviour == null)
        {
          return false;
        }

        if (!RequiredSquadBehaviours.Contains(behaviour.id))
        {
          return false;
        }
      }

      // A null behaviour never matches an exclusion, so when only exclusions are set, null passes.
      if (ExcludedSquadBehaviours.Count > 0 && behaviour != null && ExcludedSquadBehaviours.Contains(behaviour.id))
      {
        return false;
      }

      return true;
    }
  }
}
