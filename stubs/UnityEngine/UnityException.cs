// Stand-in for Unity's UnityEngine.UnityException: the engine's exception type, which the game also throws.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
