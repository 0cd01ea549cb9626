/*
 * Holds everything a timeline cinematic reads: the controller, the playing instance, and the task
 * actors, squad actors and task points involved. MapCinematicInstance creates one for each
 * playback and binds it to every output of the timeline.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.UI
{
	public class MapCinematicData : ScriptableObject
	{
		public MapCinematicsController cinematicsController;

		public MapCinematicInstance cinematicInstance;
		public Graphics.TaskMapActor sourceTaskActor;
		public Graphics.TaskMapActor targetTaskActor;
		public List<Graphics.TaskMapActor> targetAllTasks;
		public List<Graphics.TaskMapActor> taskActorList;
		public Graphics.SquadMapActor targetEnemySquadActor;
		public Graphics.SquadMapActor adversaryActor;
		public Graphics.MapTaskPoint mainHierarchyRank;
		public Graphics.MapTaskPoint otherHierarchyRank;
	}
}
