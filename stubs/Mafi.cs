// Stand-in for the game's assemblies: only what the mod calls, plus what the example and tests
// need to play the game's part. Not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mafi
{
    public static class Log
    {
        public static void Info(string message) => Console.WriteLine(message);

        public static void Error(string message) => Console.Error.WriteLine("ERROR " + message);
    }

    public readonly struct VersionSlim
    {
    }

    public readonly struct Quantity
    {
        public Quantity(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public bool IsZero => Value == 0;

        public override string ToString() => Value.ToString();
    }
}

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public sealed class ImmutableArray<T> : IEnumerable<T>
    {
        private readonly T[] m_items;

        public ImmutableArray(params T[] items)
        {
            m_items = (T[])items.Clone();
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Mafi.Localization
{
    public readonly struct LocStr
    {
        private readonly string m_text;

        public LocStr(string text)
        {
            m_text = text;
        }

        public override string ToString() => m_text ?? string.Empty;
    }

    /// <summary>
    /// The text type that buttons take.
    /// </summary>
    public readonly struct LocStrFormatted
    {
        private readonly string m_text;

        public LocStrFormatted(string text)
        {
            m_text = text;
        }

        public override string ToString() => m_text ?? string.Empty;
    }

    public static class LocExtensions
    {
        public static LocStrFormatted AsLoc(this string text) => new LocStrFormatted(text);
    }
}

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// This stub keeps the values only in memory for the life of the process, while Unity's
        /// PlayerPrefs saves them to persistent storage so they last between sessions.
        /// </summary>
        private static readonly Dictionary<string, string> s_values = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) =>
            s_values.TryGetValue(key, out string value) ? value : defaultValue;

        public static void SetString(string key, string value) => s_values[key] = value;
    }
}
