// Stand-in for the cakeslice outline effect (Outline, OutlineEffect): components keeping the outline colour index and line colours; nothing is drawn.
using UnityEngine;

namespace cakeslice
{
    public class OutlineEffect : MonoBehaviour
    {
        public Color lineColor0;
        public Color lineColor1;
        public Color lineColor2;
    }

    public class Outline : MonoBehaviour
    {
        public int color;
        public OutlineEffect OutlineEffect { get; private set; }
        public void SetOutlineEffect(OutlineEffect effect) => OutlineEffect = effect;
    }
}
