// Stand-in for Jotunn, the mod library (Main, Logger, NetworkCompatibility, BindConfig, the piece configs): not
// Jotunn's code. No server runs here: a synced setting is bound like any other and set by the host.
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogInfo(object data) { Source.LogInfo(data); }

        public static void LogWarning(object data) { Source.LogWarning(data); }

        public static void LogError(object data) { Source.LogError(data); }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        ClientMustHaveMod
    }

    public enum VersionStrictness
    {
        Patch
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : System.Attribute
    {
        /// <summary>
        /// Both arguments are dropped here; Jotunn keeps them and checks them against connecting
        /// peers.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>
        /// synced and order are dropped in this stub; Jotunn stores them with the entry as
        /// configuration manager attributes.
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description, bool synced, int order, AcceptableValueBase acceptableValues)
        {
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
        }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    public class PieceConfig
    {
        internal readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public string PieceTable { get; set; }

        public string Category { get; set; }

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            Requirements.Add(requirementConfig);
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        internal readonly UnityEngine.GameObject PiecePrefab;
        internal readonly Configs.PieceConfig Config;

        /// <summary>
        /// fixReference is ignored, unlike Jotunn, which with true replaces the prefab's mock
        /// references with the game's real assets.
        /// </summary>
        public CustomPiece(UnityEngine.GameObject customPrefab, bool fixReference, Configs.PieceConfig pieceConfig)
        {
            PiecePrefab = customPrefab;
            Config = pieceConfig;
        }
    }
}
