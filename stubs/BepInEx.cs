// A plain stand-in for the mod loader's plug-in API (BepInEx, BepInEx.Configuration,
// BepInEx.Logging), not the mod loader: only the members BuildMenuQOL calls, plus what the host
// needs to change a setting. Settings start from the plug-in's config file where there is one
// (BepInEx/config/GUID.cfg under the working folder: [Section] lines, then Key = Value) and then
// live in memory; log lines go to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("A plug-in needs [BepInPlugin].");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch this Harmony instance made.</summary>
        public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string[] pair = line.Split('=', 2);
                if (line.Trim().StartsWith('['))
                {
                    section = line.Trim().Trim('[', ']');
                }
                else if (pair.Length == 2)
                {
                    _fileValues[section + "/" + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        /// <summary>
        /// The description argument is ignored here, while BepInEx keeps it with the entry as its
        /// ConfigDescription.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string sectionAndKey = section + "/" + key;
            if (!_entries.TryGetValue(sectionAndKey, out ConfigEntryBase? entry))
            {
                entry = new ConfigEntry<T>(defaultValue);
                _entries.Add(sectionAndKey, entry);
                if (_fileValues.TryGetValue(sectionAndKey, out string? text))
                {
                    entry.SetSerializedValue(text);
                }
            }

            // Binding a key again with another type fails at this cast with an
            // InvalidCastException, while BepInEx throws an ArgumentException naming the key.
            return (ConfigEntry<T>)entry;
        }

        /// <summary>The entry bound as "Section/Key".</summary>
        public ConfigEntryBase this[string sectionAndKey] => _entries[sectionAndKey];
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>Reads the text as the config file holds it, in the entry's type.</summary>
        public abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T defaultValue) { _value = defaultValue; }

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (!EqualityComparer<T>.Default.Equals(_value, value))
                {
                    _value = value;
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public override void SetSerializedValue(string text)
        {
            // Text that does not parse throws from here, while BepInEx catches the failure, logs a
            // warning and keeps the entry's current value.
            object value = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text.Trim(), typeof(T));
            Value = (T)value;
        }
    }

    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[]? _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>"LeftControl + F": modifiers first, the main key last.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(part => Enum.Parse<KeyCode>(part.Trim())).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>
        /// Here, as in IsDown, only the listed modifiers are checked, so a shortcut still matches
        /// while an unlisted Ctrl, Shift or Alt is held, while BepInEx's IsDown and IsPressed are
        /// false then.
        /// </summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override bool Equals(object? obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => (int)MainKey;

        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));
    }
}
