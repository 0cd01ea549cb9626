/*
 * Lays out cached RectTransform children in a row starting at local x 0. Each active child is
 * placed after the previous one's width plus spacing. UpdateChildCache captures the current
 * children in order, and UpdateCachedChildrenSpacing positions them. OnEnable can run both, cache
 * first, since positioning reads only the cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class HorizontalGroup : GameMonoBehaviour
    {
        [SerializeField] private float spacing;

        [SerializeField] private bool updateChildCacheOnEnable          = true;
        [SerializeField] private bool updateCachedChildPositionsOnEnable = true;

        private List<RectTransform> cachedChildren              = new List<RectTransform> ();
        private List<GameObject>    cachedChildrenGameObjects   = new List<GameObject> ();

        private bool            isInitialized;
        private Transform       cachedTransform;

        public Transform CachedTransform {
            get {
                if ( cachedTransform == null ) {
                    cachedTransform = GetComponent<Transform> ();
                }
                return cachedTransform;
            }
        }

        private void Init () {

            if ( isInitialized ) {
                return;
            }
            
            isInitialized = true;
        }

        private void OnEnable() {

            if ( updateChildCacheOnEnable ) {
                UpdateChildCache ();
            }

            if ( updateCachedChildPositionsOnEnable ) {
                UpdateCachedChildrenSpacing ();
            }
        }

        public void UpdateCachedChildrenSpacing () {
            Init ();

            // Example: widths 100, 50 (inactive) and 80 with spacing 10 give x 0 and 110. The
            // inactive child keeps its old position and takes no space. Y and Z are set to 0.
            Vector3 pos = Vector3.zero;
            for ( int i = 0 , iMax = cachedChildren.Count ; i < iMax ; i++ ) {
                
                RectTransform childRT = cachedChildren[i];

                if ( cachedChildrenGameObjects[i].activeSelf ) {
                    childRT.localPosition  = pos;
                    // sizeDelta.x is used as the child's width.
                    pos.x += childRT.sizeDelta.x + spacing;
                }
            }
        }


        /// <summary>
        /// Must be called again after children are added, removed or reordered, since the two lists
        /// are kept index-aligned.
        /// </summary>
        public void UpdateChildCache () {
            Init ();

            cachedChildren.Clear ();
            cachedChildrenGameObjects.Clear ();
            for ( int i = 0 , iMax = CachedTransform.childCount ; i < iMax ; i++ ) {
                Transform child = CachedTransform.GetChild ( i );

                cachedChildren.Add ( child.GetComponent<RectTransform> () );
                cachedChildrenGameObjects.Add ( child.gameObject );
            }
        }

    }
}
