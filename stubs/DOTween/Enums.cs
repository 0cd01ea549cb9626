// Stand-in for DOTween's enums and delegates (Ease, LoopType, PathType, PathMode, RotateMode, UpdateType, AxisConstraint, TweenCallback, DOGetter/DOSetter).
namespace DG.Tweening
{
    // Numbered as DOTween's, since serialized fields hold them.
    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce, Flash, InFlash, OutFlash, InOutFlash
    }

    public enum LoopType { Restart, Yoyo, Incremental }
    public enum PathType { Linear, CatmullRom, CubicBezier }
    public enum PathMode { Ignore, Full3D, TopDown2D, Sidescroller2D }
    public enum RotateMode { Fast, FastBeyond360 }
    public enum UpdateType { Normal, Late }
    [System.Flags] public enum AxisConstraint { None = 0 }

    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening.Plugins.Options
{
    // The game only imports this namespace; the tweens here take no plug-in options.
    public struct NoOptions { }
}
