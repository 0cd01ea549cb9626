/*
 * Field attribute that names a method and whether it is enabled in play mode; that flag defaults
 * to true.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW
{
    [AttributeUsage(AttributeTargets.Field)]
    public class InspectorButtonAttribute : PropertyAttribute
    {
        public readonly string methodName;
        public readonly bool enabledInPlayMode;

        public InspectorButtonAttribute(string methodName, bool enabledInPlayMode = true)
        {
            this.methodName = methodName;
            this.enabledInPlayMode = enabledInPlayMode;
        }
    }
}
