// Stand-in for PIDI Planar Reflections' PIDI_PlanarReflection: a component that renders nothing.
using UnityEngine;

public class PIDI_PlanarReflection : MonoBehaviour { }
