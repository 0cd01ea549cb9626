// Stand-in for DOTween Pro's inspector components DOTweenAnimation and DOTweenVisualManager (the game only declares fields of them).
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Empty here, while DOTween Pro's DOTweenAnimation holds tween settings and plays them.
    /// </summary>
    public class DOTweenAnimation : MonoBehaviour { }
    public class DOTweenVisualManager : MonoBehaviour { }
}
