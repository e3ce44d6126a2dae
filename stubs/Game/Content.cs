// Stand-in for the game's content loading: providers, content packs and the catalogs that take
// them, and the asset lookups (addressable keys and legacy resource paths) that hand out the
// game's prefabs. Written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
    public class ProgressArgs { public float progress; public void ReportProgress(float value) => progress = value; }
    public class LoadStaticContentAsyncArgs : ProgressArgs { }
    public class GetContentPackAsyncArgs : ProgressArgs { public ContentPack output = new ContentPack(); }
    public class FinalizeAsyncArgs : ProgressArgs { }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public int Length => items.Count;
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        private string _identifier = "";
        public string identifier => _identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest._identifier = src._identifier;
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray()); dest.survivorDefs.Add(src.survivorDefs.ToArray()); dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray()); dest.entityStateTypes.Add(src.entityStateTypes.ToArray()); dest.buffDefs.Add(src.buffDefs.ToArray()); dest.effectDefs.Add(src.effectDefs.ToArray());
        }
    }

    /// <summary>Collects the providers, runs each one's three coroutines to the end, and hands
    /// the packs to the catalogs.</summary>
    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var provider in providers)
            {
                Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Drain(provider.GenerateContentPackAsync(args));
                Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                Catalogs.Register(args.output);
            }
        }
        /// <summary>
        /// This runs each coroutine to the end at once and recurses into nested enumerators, so
        /// LoadContent returns only when every provider is done. The game steps these coroutines
        /// across frames.
        /// </summary>
        private static void Drain(IEnumerator routine) { while (routine.MoveNext()) if (routine.Current is IEnumerator nested) Drain(nested); }
    }
}

namespace RoR2
{
    /// <summary>The game's catalogs: every registered buff, body, skill, survivor, entity state and
    /// effect gets its index.</summary>
    internal static class Catalogs
    {
        internal static void Register(ContentManagement.ContentPack pack)
        {
            foreach (var buff in pack.buffDefs) BuffCatalog.Register(buff);
            foreach (var body in pack.bodyPrefabs) BodyCatalog.Register(body);
            foreach (var skill in pack.skillDefs) SkillCatalog.Register(skill);
            foreach (var survivor in pack.survivorDefs) SurvivorCatalog.survivorDefs.Add(survivor);
            foreach (var type in pack.entityStateTypes) EntityStateCatalog.stateTypes.Add(type);
            foreach (var effect in pack.effectDefs) EffectCatalog.Register(effect);
        }
    }
    public static class BuffCatalog
    {
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public static int buffCount => buffDefs.Count;
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Count ? buffDefs[(int)buffIndex] : null;
        public static BuffDef Register(BuffDef buff) { if (buff.buffIndex == BuffIndex.None) { buff.buffIndex = (BuffIndex)buffDefs.Count; buffDefs.Add(buff); } return buff; }
    }
    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(p => p.name == bodyName);
        internal static void Register(GameObject prefab) { prefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)bodyPrefabs.Count; bodyPrefabs.Add(prefab); }
    }
    public static class SkillCatalog { public static readonly List<SkillDef> skillDefs = new List<SkillDef>(); internal static void Register(SkillDef skill) => skillDefs.Add(skill); }
    public static class SurvivorCatalog { public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>(); }
    public static class EffectCatalog
    {
        internal static readonly List<EffectDef> effectDefs = new List<EffectDef>();
        internal static void Register(EffectDef effect) { effect.index = (EffectIndex)effectDefs.Count; effectDefs.Add(effect); }
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab) => effectDefs.FirstOrDefault(e => e.prefab == prefab)?.index ?? EffectIndex.Invalid;
    }

    /// <summary>The game's legacy resource paths.</summary>
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => GamePrefabs.Get(path) as T;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        internal TObject result;
        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>The game's addressable keys, answered at once.</summary>
    public static class Addressables
    {
        /// <summary>
        /// The handle is already complete, so WaitForCompletion returns at once. Only string keys
        /// resolve here; any other key, such as an asset reference that real Addressables accepts,
        /// gives default.
        /// </summary>
        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new ResourceManagement.AsyncOperations.AsyncOperationHandle<TObject> { result = RoR2.GamePrefabs.Get(key as string) is TObject found ? found : default };
    }
}
