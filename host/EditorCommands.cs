// The Unity editor's part for the dev scenes: the inspector sets a serialized field of a scene component (`set`), and
// the editor windows call a scene component's public methods (`call`). Values are text: a number, an enum name, an
// asset's resources path (loaded as the field's or parameter's type), a level's path for a LoadedLevel.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using UnityEngine;

namespace Host
{
    public static class EditorCommands
    {
        /// <summary>`set Type.field VALUE`: the scene's first component of that type gets the value.</summary>
        public static void Set(string arg, TextWriter output)
        {
            var (c, name, values) = Parse(arg);
            FieldInfo f = null;
            for (var t = c?.GetType(); f == null && t != null; t = t.BaseType) f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null) output.WriteLine("no field " + arg);
            else f.SetValue(c, Value(string.Join(" ", values), f.FieldType));
        }

        /// <summary>`call Type.Method ARG...`: calls the public method (or property getter) of the scene's first component of
        /// that type taking that many arguments, and prints what it returns.</summary>
        public static void Call(string arg, TextWriter output)
        {
            var (c, name, values) = Parse(arg);
            var m = c?.GetType().GetMethods().FirstOrDefault(x => (x.Name == name || x.Name == "get_" + name) && x.GetParameters().Length == values.Length);
            if (m == null) { output.WriteLine("no method " + arg); return; }
            var result = m.Invoke(c, m.GetParameters().Select((p, i) => Value(values[i], p.ParameterType)).ToArray());
            if (m.ReturnType != typeof(void)) output.WriteLine(name + ": " + (result ?? "null"));
        }

        static (Component, string, string[]) Parse(string arg)
        {
            var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var target = words.Length > 0 ? words[0].Split('.') : new string[0];
            var c = target.Length == 2 ? StandIn.AllRootObjects().SelectMany(r => r.GetComponentsInChildren<Component>(true)).FirstOrDefault(x => x.GetType().Name == target[0]) : null;
            return (c, c ? target[1] : null, words.Skip(1).ToArray());
        }

        static object Value(string text, Type type) =>
            type == typeof(string) ? text
            : type.IsEnum ? Enum.Parse(type, text, true)
            : typeof(UnityEngine.Object).IsAssignableFrom(type) ? Resources.Load(text, type)
            : type == typeof(LoadedLevel) ? Level(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        // as the game's level loader makes one (LevelTester's combat levels): the level asset at that path, its composition copied
        static LoadedLevel Level(string path)
        {
            var asset = Resources.Load<LevelAsset>(path);
            return new LoadedLevel { levelAsset = asset, levelComposition = UnityEngine.Object.Instantiate(asset.levelComposition) };
        }
    }
}
