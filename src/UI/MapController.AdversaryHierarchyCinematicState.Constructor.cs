/*
 * Builds the cinematic state from the hierarchy delta to present and a flag for skipping the
 * cutscene transition. It sets the same three state flags as the chatter state.
 */
using System;
using DG.Tweening;
using UnityEngine;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Data;
using static Peltetix.SRRW.UI.ControllerSupport;
using Random = UnityEngine.Random;

namespace Peltetix.SRRW.UI
{
    public partial class MapController
    {
        public partial class AdversaryHierarchyCinematicState : MapState
        {
            private const float TIME_BETWEEN_TRAITS = 1;
            private IAdversaryHierarchyDelta hierarchyDelta;
            private bool skipCutsceneTransition;

            public AdversaryHierarchyCinematicState(MapController mapController, IAdversaryHierarchyDelta hierarchyDelta, bool skipCutsceneTransition) :
                base(mapController)
            {
                this.hierarchyDelta = hierarchyDelta;
                this.skipCutsceneTransition = skipCutsceneTransition;
                // These flags match the chatter state, so the controller treats both as closed,
                // non-idle states that show the hierarchy.
                IsOpen = false;
                IsIdle = false;
                IsShowingAdversaryHierarchy = true;
            }
        }
    }
}
