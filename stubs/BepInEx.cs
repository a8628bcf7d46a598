/*
 * Stand-in for BepInEx, the plug-in loader: plug-in metadata attributes, BaseUnityPlugin with its
 * Logger and Config, the log sources, the config file and the Chainloader that loads plug-ins
 * from an assembly the way BepInEx does. Plug-ins live on GameObjects, so Unity's Awake and
 * OnDestroy reach them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's folder: the current directory when the host starts.</summary>
        public static string GameRootPath => Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has no None or All members, unlike BepInEx, which defines None = 0 and All as
    /// every level combined.
    /// </summary>
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line any source logs, with its level and source; the console writer listens here.</summary>
        public static event Action<LogLevel, string, string> LogWritten;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => LogWritten?.Invoke(level, SourceName, data?.ToString());
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        /// <summary>The console line BepInEx writes: "[Level  :Source] message".</summary>
        public static string Format(LogLevel level, string source, string message) => $"[{level,-7}:{source,10}] {message}";
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Setting Value in this stub neither writes the file nor raises SettingChanged, unlike
    /// BepInEx, whose setter raises the event and saves when SaveOnConfigSet is on.
    /// </summary>
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// A plug-in's settings file, "[Section]" headers and "Key = Value" lines. Bind takes the value
    /// written in the file, else the default, and writes the file anew with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        readonly List<(string Section, string Key, string Description, object Value, object Default, Type Type)> bound = new List<(string, string, string, object, object, Type)>();

        public string ConfigFilePath => path;

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) written[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key makes a new entry here and lists it again,
            // unlike BepInEx, which returns the entry already bound.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (written.TryGetValue((section, key), out var text) && TryParse(text, out T value)) entry.Value = value;
            bound.Add((section, key, description, entry.Value, defaultValue, typeof(T)));
            Save();
            return entry;
        }

        static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text, true);
                else value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            sb.AppendLine("## Plugin GUID: " + owner.GUID);
            foreach (var group in bound.GroupBy(b => b.Section))
            {
                sb.AppendLine().AppendLine("[" + group.Key + "]");
                foreach (var b in group)
                {
                    sb.AppendLine().AppendLine("## " + b.Description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + b.Type.Name);
                    sb.AppendLine("# Default value: " + Text(b.Default));
                    if (b.Type.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(b.Type)));
                    sb.AppendLine(b.Key + " = " + Text(b.Value));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }

        static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads plug-ins: each BaseUnityPlugin class marked [BepInPlugin] gets its own GameObject,
    /// which runs its Awake, and an entry in PluginInfos by GUID. A plug-in whose hard dependency
    /// is missing, or whose GUID is already loaded, is skipped with an error.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>Records plug-ins that are installed but not loaded from code here, such as another mod named by GUID.</summary>
        public static void AddInstalled(string guid, string name = null)
        {
            if (!PluginInfos.ContainsKey(guid))
                PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name ?? guid, "1.0.0") };
        }

        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BaseUnityPlugin>();
            // Plug-ins are ordered only by how many dependency attributes they carry, unlike
            // BepInEx, which sorts them by the dependency graph.
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract)
                         .OrderBy(t => t.GetCustomAttributes<BepInDependency>().Count()))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                if (PluginInfos.ContainsKey(meta.GUID)) { log.LogError("Skipping " + meta.Name + ": " + meta.GUID + " is already loaded"); continue; }
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0) { log.LogError("Could not load " + meta.Name + ": missing " + string.Join(", ", missing)); continue; }
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    var plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
                    PluginInfos[meta.GUID] = plugin.Info;
                    loaded.Add(plugin);
                }
                catch (TargetInvocationException e) { log.LogError("Error loading [" + meta.Name + "]: " + e.InnerException); }
            }
            return loaded;
        }

        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath) => LoadPlugins(Assembly.LoadFrom(Path.GetFullPath(assemblyPath)));
    }
}
