// Stand-in for the modding library's piece and config descriptions: PieceConfig, RequirementConfig,
// PieceTables, the configuration manager attributes, BindConfig, SynchronizationManager and
// NetworkCompatibility.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public void AddRequirement(RequirementConfig requirement)
        {
            var list = new List<RequirementConfig>(Requirements ?? new RequirementConfig[0]) { requirement };
            Requirements = list.ToArray();
        }
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    /// <summary>What BindConfig hands the configuration manager (and the sync) as the entry's tag.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            var attributes = new ConfigurationManagerAttributes { IsAdminOnly = synced, Order = order };
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, attributes));
        }
    }
}

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        static SynchronizationManager instance;
        public static SynchronizationManager Instance => instance ?? (instance = new SynchronizationManager());
        /// <summary>
        /// Each world reset drops the instance, so the next Instance call builds a fresh one with
        /// PlayerIsAdmin false; the library's manager has no such reset.
        /// </summary>
        static SynchronizationManager() { EngineLoop.Resetting += () => instance = null; }

        /// <summary>Whether the local player is an admin on the server (stand-in: set by the host).</summary>
        public bool PlayerIsAdmin { get; set; }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
