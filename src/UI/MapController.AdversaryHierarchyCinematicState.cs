/*
 * Plays the animation for one hierarchy delta, held in hierarchyDelta, on the hierarchy map, and
 * hides or restores the map around it. PlayCinematic looks up the delta's rank and other rank as
 * task points of the current map composition. It picks timelines by the delta's type and its
 * Important and Chatter values, spawns or fetches the adversary actor, and waits on
 * cinematicsController until each timeline ends. Kill and Reveal deltas first run their cutscene
 * through ShowCutscenes, and chatter hands mapController.State to a chatter state before this
 * state takes it back. TriggerDeltaText is passed into each hierarchy cinematic as a callback that
 * pops up a localized label at a rank.
 */
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Graphics;
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.UI
{
    public partial class MapController
    {
        public partial class AdversaryHierarchyCinematicState : MapState
        {
            public IEnumerator PlayCinematic()
            {
                // Null when the current map composition has no task point for the rank, so the
                // timelines below can receive null ranks.
                var mainHierarchyRank = mapController.CurrentMapComposition.HasTaskPoint(hierarchyDelta.Rank.ID) ? mapController.CurrentMapComposition.GetTaskPoint(hierarchyDelta.Rank.ID) : null;
                // Other is optional: this is null both when the delta has no Other and when
                // Other's task point is not on this map.
                var otherHierarchyRank = hierarchyDelta.Other != null && mapController.CurrentMapComposition.HasTaskPoint(hierarchyDelta.Other.ID) ? mapController.CurrentMapComposition.GetTaskPoint(hierarchyDelta.Other.ID) : null;

                // Each case acts only when the actors and task points it needs exist; otherwise
                // nothing plays and the coroutine ends at once.
                switch (hierarchyDelta.Type)
                {
                    // Spawn a single adversary.
                    case HierarchyDeltaType.Spawn:
                        if (mainHierarchyRank != null)
                        {
                            // The new actor appears at the main rank's position, and the
                            // adversary's Revealed value is passed through as the last argument.
                            var adversaryActor = mapController.SpawnAdversaryActor(hierarchyDelta.Adversary, false, mainHierarchyRank.transform.position, hierarchyDelta.Adversary.Revealed);
                            // A null timeline asset is allowed here: the private PlayCinematic
                            // then returns without waiting.
                            var spawnTimelineAsset = hierarchyDelta.Important ? mapController.hierarchyImportantSpawnTimeline : mapController.hierarchyUnimportantSpawnTimeline;
                            yield return PlayCinematic(spawnTimelineAsset, adversaryActor, mainHierarchyRank, otherHierarchyRank);
                        }
                        break;
                    // Negative delta for a single adversary.
                    case HierarchyDeltaType.Kill:
                        if (mapController.HasAdversaryActor(hierarchyDelta.Adversary))
                        {
                            var adversaryActor = mapController.GetAdversaryActor(hierarchyDelta.Adversary);

                            // Any cutscene attached to the delta runs to completion before the
                            // kill timelines start.
                            yield return ShowCutscenes();

                            // Kill the adversary if it's important or has chatter.
                            if (hierarchyDelta.Important || hierarchyDelta.Chatter != null)
                            {
                                // Important or chattering kills are split into pre-kill and
                                // post-kill timelines so that the chatter and the log entry fall
                                // between them.
                                yield return PlayCinematic(mapController.hierarchyImportantPreKillTimeline, adversaryActor, mainHierarchyRank, otherHierarchyRank);

                                if (hierarchyDelta.Chatter != null)
                                {
                                    // Show the chatter.
                                    var chatterState = new AdversaryHierarchyChatterState(mapController, hierarchyDelta.Chatter);
                                    // The chatter state is current only while ShowChatter runs;
                                    // this state becomes current again for the post-kill timeline.
                                    mapController.State = chatterState;
                                    yield return chatterState.ShowChatter();
                                    mapController.State = this;
                                }

                                mapController.hierarchyActivityLogPanel.ShowAdversaryKilled(hierarchyDelta.Adversary);

                                yield return PlayCinematic(mapController.hierarchyImportantPostKillTimeline, adversaryActor, mainHierarchyRank, otherHierarchyRank);
                            }
                            // Kill the adversary without showing chatter.
                            else
                            {
                                // Unimportant kills without chatter log the kill first and then
                                // play a single timeline.
                                mapController.hierarchyActivityLogPanel.ShowAdversaryKilled(hierarchyDelta.Adversary);

                                yield return PlayCinematic(mapController.hierarchyUnimportantKillTimeline, adversaryActor, mainHierarchyRank, otherHierarchyRank);
                            }
                        }
                        break;
                    // Delta between the positive and negative delta for a single adversary.
                    case HierarchyDeltaType.Promote:

                        // Promote an existing adversary up to this rank.
                        if (mapController.HasAdversaryActor(hierarchyDelta.Adversary) && otherHierarchyRank != null)
                        {
                            var adversaryActor = mapController.GetAdversaryActor(hierarchyDelta.Adversary);

                            var promoteTimelineAsset = hierarchyDelta.Important ? mapController.hierarchyImportantPromoteTimeline : mapController.hierarchyUnimportantPromoteTimeline;
                            // The existing actor stays where it is, and the log entry is written
                            // only after the promote timeline has finished.
                            yield return PlayCinematic(promoteTimelineAsset, adversaryActor, mainHierarchyRank, otherHierarchyRank);

                            mapController.hierarchyActivityLogPanel.ShowAdversaryPromoted(hierarchyDelta.Adversary);
                        }
                        // Promote a not-yet-existing adversary up to this rank.
                        else if (!mapController.HasAdversaryActor(hierarchyDelta.Adversary) && otherHierarchyRank != null)
                        {
                            // With no actor yet, it is spawned at the other rank, and
                            // mainHierarchyRank is pointed there too, so the spawn timeline gets
                            // the other rank in both rank slots.
                            var adversaryActor = mapController.SpawnAdversaryActor(hierarchyDelta.Adversary, false, otherHierarchyRank.transform.position, hierarchyDelta.Adversary.Revealed);
                            mainHierarchyRank = otherHierarchyRank;

                            var spawnTimelineAsset = hierarchyDelta.Important ? mapController.hierarchyImportantSpawnTimeline : mapController.hierarchyUnimportantSpawnTimeline;
                            yield return PlayCinematic(spawnTimelineAsset, adversaryActor, mainHierarchyRank, otherHierarchyRank);

                            mapController.hierarchyActivityLogPanel.ShowAdversaryPromoted(hierarchyDelta.Adversary);
                        }
                        break;
                    // Reveal a previously-unknown adversary.
                    case HierarchyDeltaType.Reveal:
                        // Reveal needs an existing actor, for example the top-rank actor that
                        // PopulateRank spawned and then deactivated.
                        if (mapController.HasAdversaryActor(hierarchyDelta.Adversary))
                        {
                            yield return ShowCutscenes();
                            var adversaryActor = mapController.GetAdversaryActor(hierarchyDelta.Adversary);
                            // The actor is reactivated before the reveal timeline so that the
                            // timeline can show it.
                            adversaryActor.gameObject.SetActive(true);

                            yield return PlayCinematic(mapController.hierarchyRevealTimeline, adversaryActor, mainHierarchyRank, otherHierarchyRank);

                            // The revived entry is logged only for reveals in the Resurrection
                            // context; plain reveals add no log entry here.
                            if (hierarchyDelta.Context == HierarchyDeltaContext.Resurrection)
                            {
                                mapController.hierarchyActivityLogPanel.ShowAdversaryRevived(hierarchyDelta.Adversary);
                            }

                            // Show the chatter.
                            if (hierarchyDelta.Chatter != null)
                            {
                                var chatterState = new AdversaryHierarchyChatterState(mapController, hierarchyDelta.Chatter);
                                mapController.State = chatterState;
                                yield return chatterState.ShowChatter();
                                mapController.State = this;
                            }
                        }
                        break;
                    // Chatter for a single adversary.
                    case HierarchyDeltaType.Chatter:
                        if (mapController.HasAdversaryActor(hierarchyDelta.Adversary))
                        {
                            var adversaryActor = mapController.GetAdversaryActor(hierarchyDelta.Adversary);

                            // Unlike the Kill and Reveal cases, this case has no Chatter check:
                            // the timeline plays and the chatter state always follows.
                            yield return PlayCinematic(mapController.hierarchyChatterTimeline, adversaryActor, mainHierarchyRank, otherHierarchyRank);

                            var chatterState = new AdversaryHierarchyChatterState(mapController, hierarchyDelta.Chatter);
                            mapController.State = chatterState;
                            yield return chatterState.ShowChatter();
                            mapController.State = this;
                        }
                        break;
                    // Adds a new trait.
                    case HierarchyDeltaType.Trait:
                        var trait = mapController.Game.GetTrait(hierarchyDelta.Trait.unitTraitID);
                        // A missing trait, a hidden trait or a missing actor skips the whole case,
                        // so no text is shown and there is no wait.
                        if (trait != null && !trait.TraitData.hidden && mapController.HasAdversaryActor(hierarchyDelta.Adversary))
                        {
                            var adversaryActor = mapController.GetAdversaryActor(hierarchyDelta.Adversary);

                            mapController.traitTextController.ShowMapActorText(adversaryActor, trait.Name);
                            // Holds this delta for one second so that the trait text stays on
                            // screen before the next delta starts.
                            yield return Tools.GetPooledWaitForSeconds(1.0f);
                        }
                        break;
                }
            }

            /// <summary>
            /// Does nothing without a cutscene. Otherwise it marks the state idle, starts the
            /// cutscene as an event and waits half a second. It then cancels the map-to-hierarchy
            /// screen transition, polls each frame until the event director has no active event and
            /// the event controller is idle, and clears IsIdle again.
            /// </summary>
            IEnumerator ShowCutscenes()
            {
                if (hierarchyDelta.Cutscene != null)
                {
                    IsIdle = true;
                    mapController.Game.EventDirector.TriggerEvent(hierarchyDelta.Cutscene);
                    yield return Tools.GetPooledWaitForSeconds(.5f);
                    // Populate only fades into the hierarchy when the first delta has no cutscene,
                    // so with a cutscene that transition is cancelled here instead.
                    mapController.GameController.ScreenTransitionController.CancelMapToHierarchyTransition();
                    while (mapController.Game.EventDirector.HasActiveEvent || !mapController.EventController.IsIdle)
                    {
                        yield return null;
                    }
                    IsIdle = false;
                }
            }

            /// <summary>
            /// Starts the timeline with TriggerDeltaText as its callback and polls IsPlaying once
            /// per frame; a null asset makes this finish immediately.
            /// </summary>
            private IEnumerator PlayCinematic(TimelineAsset timelineAsset,
                                            SquadMapActor adversaryActor,
                                            MapTaskPoint mainHierarchyRank,
                                            MapTaskPoint otherHierarchyRank)
            {
                if (timelineAsset != null)
                {
                    mapController.cinematicsController.PlayHierarchyCinematic(timelineAsset, adversaryActor, mainHierarchyRank, otherHierarchyRank, TriggerDeltaText);
                    while (mapController.cinematicsController.IsPlaying)
                    {
                        yield return null;
                    }
                }
            }

            /// <summary>
            /// Recomputes both ranks because it runs later, as a callback from the cinematics
            /// controller. Example: an important Kill in context None with its rank on the map
            /// shows the killed text at that rank. An unimportant Kill leaves deltaText empty, so
            /// nothing is shown.
            /// </summary>
            private void TriggerDeltaText()
            {
                var deltaText = "";
                var position = Vector3.zero;
                var mainHierarchyRank = mapController.CurrentMapComposition.HasTaskPoint(hierarchyDelta.Rank.ID) ? mapController.CurrentMapComposition.GetTaskPoint(hierarchyDelta.Rank.ID) : null;
                var otherHierarchyRank = hierarchyDelta.Other != null && mapController.CurrentMapComposition.HasTaskPoint(hierarchyDelta.Other.ID) ? mapController.CurrentMapComposition.GetTaskPoint(hierarchyDelta.Other.ID) : null;

                switch (hierarchyDelta.Type)
                {
                    // Negative delta for a single adversary.
                    case HierarchyDeltaType.Kill:
                        if (hierarchyDelta.Important && hierarchyDelta.Context == HierarchyDeltaContext.None && mainHierarchyRank != null)
                        {
                            deltaText = mapController.Game.GetUIString("adversaryHierarchyPopupTextKilled");
                            position = mainHierarchyRank.transform.position;
                        }
                        break;
                    // Delta between the positive and negative delta for a single adversary.
                    case HierarchyDeltaType.Promote:
                        if (hierarchyDelta.Important && hierarchyDelta.Context == HierarchyDeltaContext.Defeat)
                        {
                            deltaText = mapController.Game.GetUIString("adversaryHierarchyPopupTextPromoted");
                            // Promote text is placed at the other rank, where the promoted
                            // adversary ends up, and not at the main rank.
                            position = otherHierarchyRank.transform.position;
                        }
                        break;
                    // Reveal a previously-unknown adversary.
                    case HierarchyDeltaType.Reveal:
                        if (hierarchyDelta.Context == HierarchyDeltaContext.Resurrection && mainHierarchyRank != null)
                        {
                            deltaText = mapController.Game.GetUIString("adversaryHierarchyPopupTextRevived");
                            position = mainHierarchyRank.transform.position;
                        }
                        break;
                }

                // An empty string means that no case matched, so no popup appears.
                if (!string.IsNullOrEmpty(deltaText))
                {
                    mapController.traitTextController.ShowMapText(position, deltaText);
                }
            }

            /// <summary>
            /// Turns parallax off and hides the map and its background. The one-second fade in and
            /// half-second fade out are skipped when skipCutsceneTransition is set, so the map is
            /// then hidden with no screen transition.
            /// </summary>
            public override IEnumerator CloseMap()
            {
                mapController.worldParallaxEnabled = false;

                if (!skipCutsceneTransition)
                {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToCutsceneIn(1f);
                }

                mapController.ToggleMap(false);
                mapController.WorldController.ToggleMapBackground(false);

                if (!skipCutsceneTransition)
                {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToCutsceneOut(.5f);
                }
            }

            /// <summary>
            /// Restores the map, background and parallax in the reverse of CloseMap's order,
            /// without any transition, and completes in a single step.
            /// </summary>
            public override IEnumerator OpenMap()
            {
                mapController.ToggleMap(true);
                mapController.WorldController.ToggleMapBackground(true);
                mapController.worldParallaxEnabled = true;
                yield break;
            }
        }
    }
}
