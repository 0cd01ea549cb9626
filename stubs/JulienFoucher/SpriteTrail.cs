// Stand-in for Julien Foucher's Sprite Trail: a component keeping its settings, on/off state and the object its trail sits in
// (placed under the parent it is given, and moved by its caller from then on); no trail is drawn.
using UnityEngine;

namespace JulienFoucher
{
    public class SpriteTrail : MonoBehaviour
    {
        public int m_OrderInSortingLayer;
        public float m_ZMoveMax;
        Transform trailParent;
        public bool IsTrailEnabled { get; private set; }
        public void EnableTrail() => IsTrailEnabled = true;
        public void DisableTrail() => IsTrailEnabled = false;
        public Transform GetTrailParent() => trailParent;
        public void SetTrailParent(Transform parent)
        {
            if (trailParent == null) trailParent = new GameObject(name + " trail").transform;
            trailParent.SetParent(parent, false);
        }
    }
}
