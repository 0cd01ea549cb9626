/*
 * Shows one adversary chatter popup as a map state and routes map input to it while the state is
 * active. The constructor flags the state as neither open nor idle but showing the adversary
 * hierarchy. OnEnter turns the map input listener on and subscribes the confirm and scheme-change
 * handlers, and OnExit turns it off and unsubscribes the same two handlers. ShowChatter configures
 * and shows the popup and then yields until the popup's GameObject goes inactive, so a caller that
 * yields on it resumes only after the popup has closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
        public class AdversaryHierarchyChatterState : MapState
        {
            private IAdversaryChatter chatter;

            public AdversaryHierarchyChatterState(MapController mapController, IAdversaryChatter chatter) :
                base(mapController)
            {
                this.chatter = chatter;
                IsOpen = false;
                IsIdle = false;
                IsShowingAdversaryHierarchy = true;
            }

            public override void OnEnter()
            {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                mapController.InputListener.OnConfirm += OnConfirm;
            }

            public override void OnExit()
            {
                mapController.GameController.ToggleMapInputListener(false);
                mapController.InputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                mapController.InputListener.OnConfirm -= OnConfirm;
            }

            public IEnumerator ShowChatter()
            {
                mapController.hierarchyChatterPopup.Configure(chatter);
                mapController.hierarchyChatterPopup.SetVisible(true);

                // Polls activeSelf once per frame; if nothing ever deactivates the popup, this
                // coroutine never finishes.
                while (mapController.hierarchyChatterPopup.gameObject.activeSelf)
                {
                    yield return null; //wait until popup is no longer active
                }
            }

            /// <summary>
            /// Directional, confirm and scheme-change input are passed to the popup unchanged; this
            /// state keeps no input state of its own.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 direction)
            {
                mapController.hierarchyChatterPopup.OnDirectionalInput(direction);
            }

            private void OnInputSchemeChanged(ControllerSupport.GameInputScheme scheme)
            {
                mapController.hierarchyChatterPopup.OnInputSchemeChanged(scheme);
            }

            private void OnConfirm()
            {
                mapController.hierarchyChatterPopup.OnConfirm();
            }
        }
    }
}
