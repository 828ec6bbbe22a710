// Stands in for the loader's setting converters (text in the .cfg file, invariant culture) and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        static readonly Type[] numbers = { typeof(int), typeof(long), typeof(short), typeof(byte), typeof(uint), typeof(ulong), typeof(float), typeof(double), typeof(decimal) };

        /// <summary>
        /// Unity types such as Color, Vector3 and Quaternion give false here and throw
        /// NotSupportedException in the two converters below, unlike BepInEx, which converts them.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t.IsEnum || numbers.Contains(t) || t == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type t)
        {
            if (t == typeof(string)) return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            if (t == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (numbers.Contains(t)) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            throw new NotSupportedException("No converter for " + t.Name);
        }

        public static object ConvertToValue(string text, Type t)
        {
            if (t == typeof(string)) return text.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (numbers.Contains(t)) return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            throw new NotSupportedException("No converter for " + t.Name);
        }
    }

    /// <summary>A main key with modifier keys, written "F10" or "F10 + LeftControl".</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        readonly KeyCode[] modifiers;
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k).ToArray();
        }

        /// <summary>The main key went down this frame with every modifier held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        /// <summary>The main key and every modifier are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        /// <summary>
        /// In this stub, a key name that Enum.Parse cannot read throws out of Deserialize, unlike
        /// BepInEx, which logs the error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut o) => MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        public override bool Equals(object o) => o is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
        public override string ToString() => Serialize();
    }
}
