// Stand-in for Unity's UnityEngine.ScriptableObject and TextAsset: data assets (loaded from the resources folder or made by CreateInstance).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.AwakeAsset(so);
            return so;
        }
    }

    public class TextAsset : Object
    {
        readonly string content;

        public TextAsset() : this("") { }
        public TextAsset(string text) { content = text ?? ""; }

        public string text => content;
        public override string ToString() => content;
    }
}
