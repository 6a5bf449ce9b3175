// Stand-in for the BepInEx plug-in loader: BaseUnityPlugin, the plug-in attributes, PluginInfo, the
// chainloader (which here loads the plug-in types of a given assembly) and the log source type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency is defined here. BepInEx also has SoftDependency = 2.
        /// </summary>
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)GetType().GetCustomAttribute(typeof(BepInPlugin));
            if (metadata == null) throw new InvalidOperationException("Plugin type " + GetType() + " has no BepInPlugin attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info
                : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            // The config is kept in memory. BepInEx backs each plug-in's config with a GUID.cfg
            // file in its config folder.
            Config = new ConfigFile();
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject manager;

        static Chainloader() { EngineLoop.Resetting += () => { PluginInfos.Clear(); manager = null; }; }

        /// <summary>Stand-in only: the modding library counts as a loaded plug-in.</summary>
        static void RegisterLibraries()
        {
            if (PluginInfos.ContainsKey(Jotunn.Main.ModGuid)) return;
            PluginInfos[Jotunn.Main.ModGuid] = new PluginInfo
            {
                Metadata = new BepInPlugin(Jotunn.Main.ModGuid, Jotunn.Main.ModName, Jotunn.Main.Version),
                Location = typeof(Chainloader).Assembly.Location,
            };
        }

        /// <summary>Stand-in only: loads every [BepInPlugin] type of the assembly whose hard dependencies are loaded.</summary>
        public static List<PluginInfo> LoadPlugins(Assembly assembly) => Load(assembly.GetTypes());

        /// <summary>Stand-in only: loads the given plug-in types, dependencies first.</summary>
        public static List<PluginInfo> Load(params Type[] types)
        {
            RegisterLibraries();
            var pending = types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            var loaded = new List<PluginInfo>();
            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (var type in pending.ToArray())
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    var missing = type.GetCustomAttributes<BepInDependency>()
                        .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                        .Select(d => d.DependencyGUID).ToArray();
                    if (missing.Any(guid => !pending.Any(p => p.GetCustomAttribute<BepInPlugin>().GUID == guid)))
                    {
                        pending.Remove(type);
                        System.Console.WriteLine($"[Error  :   BepInEx] Could not load [{metadata.Name}] because it has missing dependencies: {string.Join(", ", missing)}");
                        continue;
                    }
                    if (missing.Length > 0) continue;
                    pending.Remove(type);
                    progress = true;
                    if (PluginInfos.ContainsKey(metadata.GUID))
                    {
                        System.Console.WriteLine($"[Warning:   BepInEx] Skipping [{metadata.Name}] because a plugin with the same GUID is already loaded.");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
                    PluginInfos[metadata.GUID] = info;
                    System.Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                    if (!manager) manager = new GameObject("BepInEx_Manager");
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                    loaded.Add(info);
                }
            }
            foreach (var type in pending)
                System.Console.WriteLine($"[Error  :   BepInEx] Could not load [{type.GetCustomAttribute<BepInPlugin>().Name}] because its dependencies did not load.");
            return loaded;
        }
    }
}
