/*
 * Contract for objects a player can interact with: a collider position, an integer priority and a
 * destroyed event of the MapInteractor handler type.
 */
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
  public interface IPlayerInteractable
  {
    event MapInteractor.InteractableDestroyedHandler OnInteractableDestroyed;
    Vector3 ColliderPosition { get; }
    int Priority { get; }
  }
}
