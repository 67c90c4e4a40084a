// Stand-in for the BepInEx 6 IL2CPP mod loader's API, which no registry serves: only the members
// that src/ calls. The settings file is read and written with ini-parser-netstandard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// A settings file under the working folder. Bind takes a key's value from the file when the
    /// file holds it, else the default, and writes the file back with every bound key.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly FileIniDataParser _parser = new FileIniDataParser();
        private readonly IniData _data;

        public ConfigFile(string path)
        {
            _path = path;
            _data = File.Exists(path) ? _parser.ReadFile(path) : new IniData();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            KeyDataCollection keys = _data[section];
            string text = keys[key];
            T value = text == null ? defaultValue
                : typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text)
                : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

            keys[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            keys.GetKeyData(key).Comments = new List<string> { " " + description };
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            _parser.WriteFile(_path, _data);
            return new ConfigEntry<T> { Value = value };
        }
    }
}
