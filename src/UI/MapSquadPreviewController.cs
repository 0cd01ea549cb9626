/*
 * Previews enemy squad threats on the map in one of two modes: the enemy squads that would engage
 * the player on entering an area, or the step-by-step route of a single squad. Each show method
 * calls Hide first, which returns pooled objects, stops pulse coroutines and resets the attack
 * flag. It then obtains arrow indicators, keyed by squad ID or step index, and in one case info
 * panels. DoPathTween coroutines loop a pulse marker along transforms. While willBeAttacked is
 * set, Update keeps the warning marker at the entry door or the player, and Type lets callers hide
 * only the kind of preview they opened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.Mission;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class MapSquadPreviewController : GameMonoBehaviour
	{
		public enum PreviewType
		{
			None,
			PlayerEntersArea,
			SquadPath
		}

		/// <summary>
		/// Pairs an enemy squad with the hours it needs to reach the player, so squads can be
		/// sorted soonest first.
		/// </summary>
		private struct EngagedSquad
		{
			public Squad enemySquad;
			public int hoursToEngage;

			/// <summary>
			/// Sorts by hoursToEngage ascending and settles ties with
			/// MissionClock.SortEngagedSquads. For example, 3 hours against 5 hours returns a
			/// negative value, so the 3-hour squad comes first.
			/// </summary>
			public static int Compare(EngagedSquad x, EngagedSquad y)
			{
				if (x.hoursToEngage == y.hoursToEngage) {
					return MissionClock.SortEngagedSquads(x.enemySquad, y.enemySquad);
				}
				return x.hoursToEngage.CompareTo(y.hoursToEngage);
			}
		}

		[SerializeField]
		private ObjectPool squadPanelPool;

		[SerializeField]
		private ObjectPool indicatorPool;

		[SerializeField]
		private ObjectPool pulsePool;

		[SerializeField]
		private float pulseMoveSpeed = 1f;

		[SerializeField]
		private AnimatingPanel willBeAttackedIndicator;

		[SerializeField]
		private Vector2 willBeAttackedOffset;

		/// <summary>
		/// Set in OnDestroy; Hide checks it and skips all pool and indicator work once teardown has
		/// begun.
		/// </summary>
		private bool destroyed;

		/// <summary>
		/// While true, Update moves willBeAttackedIndicator every frame.
		/// </summary>
		private bool willBeAttacked;

		/// <summary>
		/// The point the player enters from; when null, the player's own transform is used as the
		/// arrow target and as the marker anchor.
		/// </summary>
		private MapDoor enteringFromDoor;

		public PreviewType Type { get; private set; }

		/// <summary>
		/// Immediate version that counts only squads already standing in playerArea on the same
		/// map. With no such squads it returns before Hide, so any preview already on screen stays.
		/// Each squad gets an arrow to the entry point and an info panel with its buttons hidden.
		/// </summary>
		public void ShowPlayerEntersAreaPreview(MapArea playerArea, MapDoor enteringFromDoor = null)
		{
			List<Squad> list = new List<Squad>();
			foreach (Squad activeEnemySquad in Game.ActiveEnemySquads) {
				if (activeEnemySquad.CurrentMap == playerArea.Map && activeEnemySquad.CurrentArea == playerArea) {
					list.Add(activeEnemySquad);
				}
			}
			if (list.Count <= 0) {
				return;
			}
			// Hide resets enteringFromDoor, so the door must be stored after this call.
			Hide();
			this.enteringFromDoor = enteringFromDoor;
			Type = PreviewType.PlayerEntersArea;
			int count = list.Count;
			for (int i = 0; i < count; i++) {
				MapSquadPreviewIndicator mapSquadPreviewIndicator = indicatorPool.Obtain<MapSquadPreviewIndicator>(list[i].ID);
				Transform transform = MapController.GetTransformForSquad(list[i]);
				Transform transform2 = ((enteringFromDoor != null) ? MapController.GetDoorTransform(enteringFromDoor) : MapController.GetPlayerTransform());
				// Arrows are numbered 1..n only when there are several squads; -1 hides the
				// number. A -1 time cost keeps the time label hidden, because Configure shows it
				// only when the cost is positive.
				mapSquadPreviewIndicator.Configure(transform, transform2, (list.Count > 1) ? (i + 1) : (-1), -1);
				MapSquadInfoPanel mapSquadInfoPanel = squadPanelPool.Obtain<MapSquadInfoPanel>(list[i].ID);
				mapSquadInfoPanel.HideAllButtons(true);
				mapSquadInfoPanel.Configure(list[i], transform.position, false);
			}
			willBeAttackedIndicator.SetVisible(isVisible: true);
			willBeAttacked = true;
		}

		/// <summary>
		/// Forecast version: for hours &gt; 0, asks each squad on the same map whether it can
		/// engage within that time and records the hours it needs. It shows no info panels; each
		/// arrow gets its own looping pulse instead.
		/// </summary>
		public void ShowPlayerEntersAreaPreview(int hours, MapArea playerArea, MapDoor enteringFromDoor = null)
		{
			if (hours <= 0) {
				return;
			}
			List<EngagedSquad> list = new List<EngagedSquad>();
			foreach (Squad activeEnemySquad in Game.ActiveEnemySquads) {
				if (activeEnemySquad.CurrentMap == playerArea.Map && activeEnemySquad.CalculatePlayerEngagement(hours, playerArea, out var hoursRequiredToEngage)) {
					list.Add(new EngagedSquad
					{
						enemySquad = activeEnemySquad,
						hoursToEngage = hoursRequiredToEngage
					});
				}
			}
			if (list.Count <= 0) {
				return;
			}
			Hide();
			this.enteringFromDoor = enteringFromDoor;
			Type = PreviewType.PlayerEntersArea;
			// Sorting makes the arrow numbers follow engagement time; squads needing 4 and 2 hours
			// are labelled 2 and 1.
			list.Sort(EngagedSquad.Compare);
			int count = list.Count;
			for (int i = 0; i < count; i++) {
				MapSquadPreviewIndicator mapSquadPreviewIndicator = indicatorPool.Obtain<MapSquadPreviewIndicator>(list[i].enemySquad.ID);
				Transform transformForSquad = MapController.GetTransformForSquad(list[i].enemySquad);
				Transform enteringFromTransform = ((enteringFromDoor != null) ? MapController.GetDoorTransform(enteringFromDoor) : MapController.GetPlayerTransform());
				mapSquadPreviewIndicator.Configure(transformForSquad, enteringFromTransform, (list.Count > 1) ? (i + 1) : (-1), -1);
				// A two-point path, so the pulse runs from the squad to the entry point and then
				// restarts.
				StartCoroutine(DoPathTween(new Transform[2] { transformForSquad, enteringFromTransform }));
			}
			willBeAttackedIndicator.SetVisible(isVisible: true);
			willBeAttacked = true;
		}

		/// <summary>
		/// Chains one arrow per travel step, each starting where the previous one ended and
		/// labelled with cumulative hours. A single pulse then follows the whole route.
		/// </summary>
		public void ShowSquadMovementPreview(Squad squad, Squad.SquadMapTravelPath travelPath)
		{
			if (squad == null || travelPath == null || travelPath.Count == 0) {
				return;
			}
			Hide();
			Type = PreviewType.SquadPath;
			// An extra leg to the player is added only when the squad's behaviour attacks the
			// player and its route ends in the player's current area.
			bool flag = squad.CurrentMapSquadBehaviour.attackPlayer && travelPath.GetPathEndingArea() == Game.PlayerSquad.CurrentArea;
			willBeAttacked = flag;
			willBeAttackedIndicator.SetVisible(willBeAttacked);
			int num = 0;
			// Holds each step's start plus the final destination (Count + 1 slots), with one more
			// slot for the player when the extra leg exists.
			Transform[] array = new Transform[flag ? (travelPath.Count + 2) : (travelPath.Count + 1)];
			int count = travelPath.Count;
			for (int i = 0; i < count; i++) {
				// Keys are step indices, so later steps and the final passes can fetch earlier
				// arrows with Get.
				MapSquadPreviewIndicator mapSquadPreviewIndicator = indicatorPool.Obtain<MapSquadPreviewIndicator>(Tools.GetPooledStringFromInt(i));
				Transform transform = null;
				Transform destinationTransform = null;
				if (i == 0) {
					transform = MapController.GetTransformForSquad(squad);
				} else {
					MapSquadPreviewIndicator mapSquadPreviewIndicator2 = indicatorPool.Get<MapSquadPreviewIndicator>(Tools.GetPooledStringFromInt(i - 1));
					// Starting from the previous arrow's destination keeps the chain continuous.
					transform = mapSquadPreviewIndicator2.To;
				}
				array[i] = transform;
				// A movement type other than these three leaves destinationTransform null.
				switch (travelPath[i].Type) {
				case Squad.SquadMapMovement.MovementType.MoveToDoor:
					destinationTransform = MapController.GetDoorTransform(travelPath[i].Door);
					break;
				case Squad.SquadMapMovement.MovementType.MoveToTask:
					destinationTransform = MapController.GetTaskActor(travelPath[i].Task).Transform;
					break;
				case Squad.SquadMapMovement.MovementType.TravelThroughDoor:
					destinationTransform = MapController.GetDoorTransform(travelPath[i].DestinationDoor);
					break;
				}
				if (i == count - 1) {
					array[count] = destinationTransform;
				}
				// num is a running total, so each label shows hours from now; steps of 2, 0 and 3
				// hours give 2, 2 and 5.
				num += travelPath[i].Hours;
				mapSquadPreviewIndicator.Configure(transform, destinationTransform, -1, num);
			}
			if (flag) {
				MapSquadPreviewIndicator mapSquadPreviewIndicator3 = indicatorPool.Obtain<MapSquadPreviewIndicator>(Tools.GetPooledStringFromInt(travelPath.Count));
				MapSquadPreviewIndicator mapSquadPreviewIndicator4 = indicatorPool.Get<MapSquadPreviewIndicator>(Tools.GetPooledStringFromInt(travelPath.Count - 1));
				Transform transform2 = mapSquadPreviewIndicator4.To;
				Transform playerTransform = MapController.GetPlayerTransform();
				// The leg to the player reuses the last step's total, because it adds no hours.
				mapSquadPreviewIndicator3.Configure(transform2, playerTransform, -1, mapSquadPreviewIndicator4.TimeCost);
				array[array.Length - 1] = playerTransform;
			}
			// Walks the arrows from last to first. An arrow's label is cleared (-1) when its cost
			// equals the value read from the arrow after it. For example, labels 2, 2, 5 become
			// hidden, 2, 5.
			int num2 = -1;
			for (int num3 = (flag ? travelPath.Count : (travelPath.Count - 1)); num3 >= 0; num3--) {
				MapSquadPreviewIndicator mapSquadPreviewIndicator5 = indicatorPool.Get<MapSquadPreviewIndicator>(Tools.GetPooledStringFromInt(num3));
				if (mapSquadPreviewIndicator5.TimeCost == num2) {
					mapSquadPreviewIndicator5.Configure(mapSquadPreviewIndicator5.From, mapSquadPreviewIndicator5.To, mapSquadPreviewIndicator5.Order, -1);
				}
				num2 = mapSquadPreviewIndicator5.TimeCost;
			}
			StartCoroutine(DoPathTween(array));
		}

		/// <summary>
		/// Returns every pooled object and resets all state, stopping every coroutine on this
		/// component, including the pulses.
		/// </summary>
		public void Hide()
		{
			if (!destroyed) {
				StopAllCoroutines();
				squadPanelPool.Clear<MapSquadInfoPanel>();
				indicatorPool.Clear<MapSquadPreviewIndicator>();
				pulsePool.Clear<AnimatingPanel>();
				Type = PreviewType.None;
				willBeAttackedIndicator.SetVisible(isVisible: false);
				willBeAttacked = false;
				enteringFromDoor = null;
			}
		}

		/// <summary>
		/// Hides only when the current preview is of the given type, so one caller does not clear a
		/// preview opened by another.
		/// </summary>
		public void Hide(PreviewType typeToHide)
		{
			if (typeToHide == Type) {
				Hide();
			}
		}

		public bool IsShowingASquadInfoPanel()
		{
			return squadPanelPool.ObtainedCount > 0;
		}

		/// <summary>
		/// Returns the squad of the first info panel in the pool's enumeration, or null when none
		/// is obtained. Only the immediate area preview obtains these panels.
		/// </summary>
		public Squad GetFirstShowingSquad()
		{
			foreach (MapSquadInfoPanel allObtainedObject in squadPanelPool.GetAllObtainedObjects<MapSquadInfoPanel>()) {
				return allObtainedObject.Squad;
			}
			return null;
		}

		/// <summary>
		/// Moves one pooled pulse toward each transform in turn. Each frame it covers the fraction
		/// pulseMoveSpeed * deltaTime of the remaining gap; with a gap of 10, speed 1 and deltaTime
		/// 0.02 it moves 0.2. Targets are read every frame, so moving transforms are followed.
		/// </summary>
		private IEnumerator DoPathTween(Transform[] path)
		{
			if (path.Length == 0) {
				yield break;
			}
			AnimatingPanel animatingPanel = pulsePool.Obtain<AnimatingPanel>();
			animatingPanel.RectTransform.position = path[0].position;
			int currentTargetIndex = 0;
			while (true) {
				// The next point is targeted once the squared distance is at most 0.001. After the
				// last point the pulse jumps back to path[0] and repeats until Hide stops it.
				while ((path[currentTargetIndex].position - animatingPanel.RectTransform.position).sqrMagnitude > 0.001f) {
					Vector3 a = path[currentTargetIndex].position - animatingPanel.RectTransform.position;
					animatingPanel.RectTransform.position += a * pulseMoveSpeed * Time.deltaTime;
					yield return null;
				}
				currentTargetIndex++;
				if (currentTargetIndex >= path.Length) {
					currentTargetIndex = 0;
					animatingPanel.RectTransform.position = path[0].position;
				}
				yield return null;
			}
		}

		private void Update()
		{
			if (willBeAttacked) {
				// Placed at the door or player in world space, then shifted by
				// willBeAttackedOffset in local space.
				willBeAttackedIndicator.RectTransform.position = ((enteringFromDoor != null) ? MapController.GetDoorTransform(enteringFromDoor).position : MapController.GetPlayerPosition());
				willBeAttackedIndicator.RectTransform.localPosition += (Vector3)willBeAttackedOffset;
			}
		}

		private void OnDestroy()
		{
			destroyed = true;
		}
	}
}
