// Stand-in for the plug-in loader and the modding API the plug-in depends on: the plug-in base
// class with its logger and location, the plug-in attributes, prefab cloning, the language token
// tables and the stat hook. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; } public string Name { get; } public string Version { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The flags argument is dropped and no Flags property is kept in this stub, unlike
        /// BepInEx, whose attribute keeps the dependency flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }
    public sealed class PluginInfo { public string Location { get; internal set; } }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { Info = new PluginInfo { Location = GetType().Assembly.Location }; }
        public PluginInfo Info { get; }
        /// <summary>
        /// Every plug-in logs under the fixed source name Lacia in this stub, whereas BepInEx names
        /// the source after the plug-in's metadata name.
        /// </summary>
        protected Logging.ManualLogSource Logger { get; } = new Logging.ManualLogSource("Lacia");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        /// <summary>
        /// Messages go straight to standard output in this stub, not through BepInEx's log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => System.Console.WriteLine("[Info   :" + source + "] " + data);
        public void LogWarning(object data) => System.Console.WriteLine("[Warning:" + source + "] " + data);
        public void LogError(object data) => System.Console.WriteLine("[Error  :" + source + "] " + data);
    }
}

namespace BepInEx.Configuration { public sealed class ConfigFile { } }

namespace R2API
{
    public static class PrefabAPI
    {
        /// <summary>A copy of the prefab that stays a prefab: its behaviours get no messages until
        /// it is instantiated.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            // registerNetwork is ignored in this stub, whereas R2API registers the clone for
            // networking when it is true.
            var clone = Prefabs.Copy(g, null, false, null, false, out _);
            clone.name = nameToSet;
            return clone;
        }
    }

    /// <summary>Token tables per language; the game's language reads them.</summary>
    public static class LanguageAPI
    {
        public static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        private static Dictionary<string, string> Table(string language) { if (!tables.TryGetValue(language, out var table)) tables[language] = table = new Dictionary<string, string>(); return table; }
        public static void Add(string key, string value) => Table("generic")[key] = value;
        public static void Add(string key, string value, string language) => Table(language)[key] = value;
        public static void Add(Dictionary<string, string> tokens, string language) { foreach (var pair in tokens) Table(language)[pair.Key] = pair.Value; }
        public static void Add(Dictionary<string, Dictionary<string, string>> languageDictionary) { foreach (var pair in languageDictionary) Add(pair.Value, pair.Key); }
        /// <summary>The string for a token in a language, falling back to the generic table.</summary>
        public static string GetString(string token, string language) => Table(language).TryGetValue(token, out var value) || Table("generic").TryGetValue(token, out value) ? value : token;
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static void Raise(CharacterBody body, StatHookEventArgs args) => GetStatCoefficients?.Invoke(body, args);
        public class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, healthTotalMult = 1f, baseRegenAdd, regenMultAdd, regenTotalMult = 1f;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd, moveSpeedTotalMult = 1f, baseJumpPowerAdd, jumpPowerMultAdd, jumpPowerTotalMult = 1f;
            public float baseDamageAdd, damageMultAdd, damageTotalMult = 1f, baseAttackSpeedAdd, attackSpeedMultAdd, attackSpeedReductionMultAdd, attackSpeedTotalMult = 1f;
            public float critAdd, critTotalMult = 1f, armorAdd, armorTotalMult = 1f, barrierDecayMult = 1f;
            public readonly CooldownModifiers allSkills = new CooldownModifiers();
        }
        public class CooldownModifiers { public float cooldownMultiplier = 1f, cooldownReductionAdd; }
    }
}
