// Unity's serialization rules (which fields are serialized), shared by Instantiate's copy and the JsonUtility stand-in.
#pragma warning disable SYSLIB0050 // Unity's [Serializable]/[NonSerialized] marks are what this reads
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class SerializedFields
    {
        static readonly Type[] engineBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform), typeof(ScriptableObject), typeof(GameObject) };
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        // Stand-in types (this assembly) keep all their state, as Unity's native types do; game types follow Unity's rules.
        static bool IsStandIn(Type t) => t.Assembly == typeof(Object).Assembly;

        public static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsPointer) return false;
            var element = ElementType(t);
            if (element != null) return ElementType(element) == null && IsSerializable(element);
            if (IsStandIn(t)) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        public static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        public static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object) && !engineBases.Contains(t); t = t.BaseType)
                {
                    int at = 0;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        bool standIn = IsStandIn(t);
                        if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly && !standIn) continue;
                        if (!standIn && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                        if (standIn ? typeof(Delegate).IsAssignableFrom(f.FieldType) : !IsSerializable(f.FieldType)) continue;
                        list.Insert(at++, f);
                    }
                }
                return fieldCache[type] = list.ToArray();
            }
        }

        public static object New(Type t)
        {
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // Unity copies through serialization: the callbacks run on both sides.
        public static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
        {
            (source as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            foreach (var f in Fields(source.GetType())) f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
            (target as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }

        // A copy of a serialized value: assets and objects outside the copy stay shared, objects inside are remapped.
        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = value.GetType();
            // A struct is returned as it is, so lists, arrays and classes held in its fields stay
            // shared with the original, and object references inside it are not remapped to the
            // copy. Unity serializes a serializable struct's fields as it does a class's, so the
            // clone gets its own lists and remapped references. Past ten levels of nesting, this
            // stub also shares the original object with the copy, where Unity stops serializing at
            // a depth limit of 10.
            if (t.IsValueType || t == typeof(string) || depth > 10) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (ElementType(t) != null)
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)value) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (value is IDictionary dictionary && t.GetConstructor(Type.EmptyTypes) != null)   // a stand-in's own state
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in dictionary) copy[e.Key] = CopyValue(e.Value, map, depth + 1);
                return copy;
            }
            if (!IsSerializable(t)) return value;
            var result = New(t);
            CopyFields(value, result, map, depth + 1);
            return result;
        }

        // Unity's serialized data has no nulls: a missing string is "", a list or array is empty, a serializable class is a
        // fresh instance (down to a depth bound).
        public static void FillDefaults(object obj, int depth)
        {
            if (depth > 7 || IsStandIn(obj.GetType())) return;
            foreach (var f in Fields(obj.GetType()))
            {
                var t = f.FieldType;
                var value = f.GetValue(obj);
                if (value != null || typeof(Object).IsAssignableFrom(t)) { if (value != null && !t.IsValueType && t != typeof(string) && !(value is Object) && ElementType(t) == null) FillDefaults(value, depth + 1); continue; }
                if (t == typeof(string)) f.SetValue(obj, "");
                else if (t.IsArray) f.SetValue(obj, Array.CreateInstance(t.GetElementType(), 0));
                else if (ElementType(t) != null) f.SetValue(obj, Activator.CreateInstance(t));
                else if (!t.IsValueType && depth < 7) { var fresh = New(t); FillDefaults(fresh, depth + 1); f.SetValue(obj, fresh); }
            }
        }
    }
}
