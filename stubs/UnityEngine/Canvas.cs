// Stand-in for Unity's Canvas and CanvasGroup: they keep the values set on them (a group's alpha, interactable and
// blocksRaycasts); nothing is drawn.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float a = 1f;

        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
