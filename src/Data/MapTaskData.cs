/*
 * Holds the serialized definition of a map task and converts its string fields into typed values
 * once Unity deserializes it. The typed values are enums, HashSets of task states, a tag set and a
 * name-to-proximity dictionary. The public string fields are the serialized form. The get-only
 * properties are filled in OnAfterDeserialize and stay unset until that callback runs, which also
 * fills empty faction icons from icon. OnBeforeSerialize writes nothing back, so the string fields
 * are what gets saved.
 */
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.SRRWGame;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MapTaskData : GameElementData, ISerializationCallbackReceiver
    {
		public string label;
		public string icon;
		public string imperiumIcon;
		public string rebelIcon;
		public string type;
		public bool hidden;
		public bool suppressWithChatter;
		public string[] hiddenStates;
		public string[] invisibleStates;
		public string[] tags;
		public string[] uiTags;
		public string[] placementTags;
		public string initialFaction;
		public string contextID;
		public string contextTargetingLogic;
		public string[] imperiumToRebelMissionLogic;
		public string[] rebelToImperiumMissionLogic;
		public string[] areaClaimedMissionLogic;
		public string[] surroundingTasks;
		public string[] viableMapLinkStates;

		public string blockPanelDescription;
		public string blockingFaction;
		public string[] blockingStates;
		public string areaBlockingDoorTask;
		public int areaBlockingMinimumProximity;
		public int areaBlockingMaximumProximity;
		public string[] areaBlockingEntryMissionLogic;
		public string[] blockerPlayerEntryTraits;

		/// <summary>
		/// Paired index by index with operationBlockProximities; a pair is kept in OperationBlocks
		/// only when its proximity string parses as an integer.
		/// </summary>
		public string[] operationBlocks;
		public string[] operationBlockProximities;

		public string initialState;
		public string[] initialMissionTriggers;

		public string[] entryMissionLogic;

		#region Activation
		public string[] activatedMissionLogic;

		public string activatedEvent;

		public string onActivatedEvent;

		public string activatedDescription;
		#endregion

		#region Deactivation
		public string[] deactivatedMissionLogic;

		public string deactivatedEvent;

		public string onDeactivatedEvent;

		public string deactivatedDescription;
		#endregion

		#region Destruction
		public string[] destroyedMissionLogic;

		public string destroyedEvent;

		public string onDestroyedEvent;

		public string destroyedDescription;
		#endregion

		/// <summary>
		/// Set from type in OnAfterDeserialize, with Area given to ToEnum as the fallback.
		/// </summary>
		public MapTask.TaskType Type
		{
			get;
			private set;
		}

		public HashSet<MapTask.TaskState> HiddenStates
		{
			get;
			private set;
		}

		public HashSet<MapTask.TaskState> InvisibleStates
		{
			get;
			private set;
		}

		public HashSet<string> PlacementTags
		{
			get;
			private set;
		}

		public Faction InitialFaction
		{
			get;
			private set;
		}

		public HashSet<MapTask.TaskState> ViableMapLinkStates
		{
			get;
			private set;
		}

		/// <summary>
		/// True whenever blockingFaction is non-empty. It is kept apart from BlockingFaction
		/// because that property takes Faction.None as its fallback and cannot by itself show
		/// whether a faction was given.
		/// </summary>
		public bool HasBlockingFaction
		{
			get;
			private set;
		}

		public Faction BlockingFaction
		{
			get;
			private set;
		}

		public bool HasBlockingStates
		{
			get;
			private set;
		}

		public HashSet<MapTask.TaskState> BlockingStates
		{
			get;
			private set;
		}

		/// <summary>
		/// Maps each operation block name to its parsed proximity; a name listed twice keeps the
		/// proximity of its later entry.
		/// </summary>
		public Dictionary<string, int> OperationBlocks
		{
			get;
			private set;
		}

		void ISerializationCallbackReceiver.OnAfterDeserialize()
		{
			// The string arrays below are iterated without a null check, so each must be present
			// when this callback runs.
			Type = type.ToEnum(MapTask.TaskType.Area);
			HiddenStates = new HashSet<MapTask.TaskState>();
			// Each state string goes through ToEnum with Activated as its fallback; the HashSet
			// drops duplicates, so ["Activated","Activated"] yields a set of one.
			foreach (string state in hiddenStates)
			{
				HiddenStates.Add(state.ToEnum(MapTask.TaskState.Activated));
			}
			InvisibleStates = new HashSet<MapTask.TaskState>();
			foreach (string state in invisibleStates)
			{
				InvisibleStates.Add(state.ToEnum(MapTask.TaskState.Activated));
			}
			PlacementTags = new HashSet<string>(placementTags);
			InitialFaction = initialFaction.ToEnum(Faction.None);
			ViableMapLinkStates = new HashSet<MapTask.TaskState>();
			foreach (string state in viableMapLinkStates)
			{
				ViableMapLinkStates.Add(state.ToEnum(MapTask.TaskState.Activated));
			}
			// Overwrites the serialized field itself, so afterwards the rebel and imperium icons
			// are empty only if icon is.
			if (string.IsNullOrEmpty(rebelIcon))
			{
				rebelIcon = icon;
			}
			if (string.IsNullOrEmpty(imperiumIcon))
			{
				imperiumIcon = icon;
			}
			HasBlockingFaction = !string.IsNullOrEmpty(blockingFaction);
			BlockingFaction = blockingFaction.ToEnum(Faction.None);
			// Counts raw entries, so this is true for any non-empty array, whatever its strings
			// parse to.
			HasBlockingStates = (blockingStates.Length > 0);
			BlockingStates = new HashSet<MapTask.TaskState>();
			foreach (string state in blockingStates)
			{
				BlockingStates.Add(state.ToEnum(MapTask.TaskState.Activated));
			}
			OperationBlocks = new Dictionary<string, int>();
			// Stops at the shorter array. Blocks ["a","b","c"] with proximities ["2","x"] give
			// length 2: a maps to 2, "x" logs an error and b is skipped, and c is never read.
			for (int i = 0, length = Mathf.Min(operationBlocks.Length, operationBlockProximities.Length); i < length; ++i)
			{
				if (int.TryParse(operationBlockProximities[i], out int blockProximity))
				{
					OperationBlocks[operationBlocks[i]] = blockProximity;
				}
				else
				{
					Debug.LogErrorFormat("Failed to parse operationBlockProximity: {0}", operationBlockProximities[i]);
				}
			}
		}

		void ISerializationCallbackReceiver.OnBeforeSerialize()
		{
		}
	}
}
