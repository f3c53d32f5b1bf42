// 加载器替身（BepInEx / BepInEx.Configuration / BepInEx.Logging）：插件基类、路径、配置文件、日志。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>替身专用：加载器启动时定下游戏目录。</summary>
        public static void SetGameRoot(string dir)
        {
            GameRootPath = Path.GetFullPath(dir);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes memory and raises no event; in BepInEx, setting it
        /// raises SettingChanged and, with SaveOnConfigSet on by default, rewrites the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>[节] 下面 key = value，说明写成注释；读玩家写的值，缺的按默认值补上。</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, string Type, string Default, Func<string> Value)> entries
            = new List<(string, string, string, string, string, Func<string>)>();

        /// <summary>
        /// saveOnInit is ignored here, so a missing file is first written by the first Bind;
        /// BepInEx writes it at once when the file is missing and saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) written[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// A second Bind of the same section and key here makes a fresh entry that replaces the old
        /// one; BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { Value = defaultValue };
            if (written.TryGetValue((section, key), out string text))
            {
                try { e.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch { }
            }
            entries.RemoveAll(x => x.Section == section && x.Key == key);
            entries.Add((section, key, description, typeof(T).Name, Text(defaultValue), () => Text(e.Value)));
            Save();
            return e;
        }

        private static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            var lines = new List<string>();
            foreach (var g in entries.GroupBy(x => x.Section))
            {
                lines.Add("[" + g.Key + "]");
                lines.Add("");
                foreach (var x in g)
                {
                    lines.Add("## " + x.Description);
                    lines.Add("# Setting type: " + x.Type);
                    lines.Add("# Default value: " + x.Default);
                    lines.Add(x.Key + " = " + x.Value());
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            if (Paths.GameRootPath != null) File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}
