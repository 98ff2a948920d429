// Stand-in for the BepInEx 6 IL2CPP loader: the plug-in attribute, its paths, the base plug-in
// class and its log source. The host (the example or a test) creates the plug-in and calls Load().
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name;

        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }
    }

    public static class Paths
    {
        public static string PluginPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each line to the console with its level, and keeps it so the host can read the log.
    /// </summary>
    public class ManualLogSource
    {
        public readonly string SourceName;
        public readonly List<string> lines = new List<string>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (lines) lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }

        protected BasePlugin()
        {
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public abstract void Load();
    }
}
