/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using UnityEngine;

namespace Peltetix.SRRW
{
    public class ObjectPerformanceMarker : MonoBehaviour
    {
    }
}
