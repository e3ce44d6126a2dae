/*
 * Gives static access to assets from one AssetBundle and to PNG icons embedded in the assembly,
 * caching textures, sprites and parsed effect descriptors by key. Initialize must run first: it
 * stores the bundle, makes sure an audio lifetime object exists, and rebuilds the alias table that
 * Load uses to map requested keys to bundle asset names. Effect pairs a bundled prefab with a JSON
 * descriptor to build a LaciaSourceEffect wired to that prefab's bones, renderers and particle
 * systems. Sound loads audio through LaciaNativeAudio rather than the bundle and counts hits and
 * misses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lacia.Content;
using Newtonsoft.Json;
using UnityEngine;

namespace Lacia.RoR2Mod {
    /// <summary>
    /// Loads assigned Unity assets directly at runtime.
    /// </summary>
    public static class LaciaAssets {
        public static AssetBundle Bundle;
        /// <summary>
        /// Incremented by Sound and never reset here.
        /// </summary>
        public static int PlayedSounds, MissingSounds;
        /// <summary>
        /// Filled by Initialize from the "aliases" manifest.
        /// </summary>
        static readonly Dictionary<string,string> aliases=new Dictionary<string,string>();
        static readonly Dictionary<string,Texture2D> textures=new Dictionary<string,Texture2D>();
        static readonly Dictionary<string,Sprite> icons=new Dictionary<string,Sprite>();
        /// <summary>
        /// Keyed by effect key plus skin suffix, filled on the first Effect call for that key and
        /// never evicted.
        /// </summary>
        static readonly Dictionary<string,EffectExport> effectDescriptions=new Dictionary<string,EffectExport>();
        static readonly Dictionary<string,TextAsset> effectSources=new Dictionary<string,TextAsset>();
        /// <summary>
        /// Shape of the effectdata JSON: bones, surfaces and particles are transform paths relative
        /// to the effect root, and the int arrays are handed to the effect component unchanged.
        /// </summary>
        [Serializable] public sealed class EffectExport {
            public string source; public string[] bones, surfaces, particles;
            public int[] surfaceMaterials, surfaceBones, particleBones;
        }
        public static void Initialize(AssetBundle bundle){
            Bundle=bundle;
            // Skips creation when one already exists, so repeated Initialize calls don't add
            // another lifetime object.
            if(!UnityEngine.Object.FindObjectOfType<LaciaAudioLifetime>()){
                var audio=new GameObject("Lacia audio lifetime");UnityEngine.Object.DontDestroyOnLoad(audio);audio.AddComponent<LaciaAudioLifetime>();
            }
            aliases.Clear();
            // The alias table was just cleared, so the manifest itself is loaded under its literal
            // name.
            var manifest=Load<TextAsset>("aliases");
            // Each line reads "key=asset"; lines with no '=' or several are ignored, and a
            // repeated key keeps its last value. E.g. "foo=bar" makes Load("foo") fetch "bar".
            if(manifest) foreach(var line in manifest.text.Split('\n')){var pair=line.Trim().Split('=');if(pair.Length==2)aliases[pair[0]]=pair[1];}
        }
        public static T Load<T>(string key) where T:UnityEngine.Object{
            if(aliases.TryGetValue(key,out var assetKey))key=assetKey;
            // Returns null while no bundle is set.
            return Bundle ? Bundle.LoadAsset<T>(key) : null;
        }
        /// <summary>Loads an embedded PNG icon; no source material or placeholder is used.</summary>
        public static Texture2D Texture(string key){
            if(textures.TryGetValue(key,out var cached))return cached;
            // E.g. key "x" reads the resource "Lacia.Icons.x.png".
            using(var stream=typeof(LaciaAssets).Assembly.GetManifestResourceStream("Lacia.Icons."+key+".png")){
                if(stream==null)throw new Exception("Missing assigned icon "+key);
                using(var memory=new MemoryStream()){stream.CopyTo(memory);
                    // The 2x2 size is only a start; LoadImage resizes the texture to the PNG's
                    // real dimensions.
                    var texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
                    // Failures throw instead of returning null, and nothing is cached for that
                    // key.
                    if(!ImageConversion.LoadImage(texture,memory.ToArray(),false))throw new Exception("Invalid assigned PNG "+key);
                    texture.name="Lacia_"+key;texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;textures[key]=texture;return texture;
                }
            }
        }
        public static Sprite Icon(string key) {
            // Cache by key so repeated requests reuse one sprite.
            if (!icons.TryGetValue(key, out var sprite)) {
                var texture = Texture(key);
                // Covers the whole texture with a centered pivot.
                sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * .5f);
                sprite.name = "LaciaIcon_"+key;icons[key]=sprite;
            }
            return sprite;
        }

        /// <summary>
        /// A null or empty path resolves to the root itself.
        /// </summary>
        static Transform Find(Transform root,string path)=>string.IsNullOrEmpty(path)?root:root.Find(path);
        /// <summary>Instantiates the bundled effect prefab and starts its source timeline.</summary>
        public static LaciaSourceEffect Effect(string key,bool skin5,Vector3 position,Quaternion rotation,float scale=1,Transform parent=null,bool loop=false,float lifetime=1.2f) {
            // E.g. key "Utility" with skin5 false loads "effect.Utility_Base" and
            // "effectdata.Utility_Base".
            var suffix=skin5?"_Skin5":"_Base";
            var baseKey=key+suffix;
            var prefab=Load<GameObject>("effect."+baseKey);
            var descriptor=Load<TextAsset>("effectdata."+baseKey);
            // Missing assets yield null rather than an exception; the body bridge retries each
            // frame.
            if(!prefab||!descriptor)return null;
            if(!effectDescriptions.TryGetValue(baseKey,out var export)){
                export=JsonConvert.DeserializeObject<EffectExport>(descriptor.text);
                effectDescriptions[baseKey]=export;
                // The source text is wrapped in one TextAsset shared by every instance of this
                // key.
                effectSources[baseKey]=new TextAsset(export.source){name=baseKey};
            }
            var effectObject=UnityEngine.Object.Instantiate(prefab,position,rotation,parent);
            effectObject.name="LaciaEffect_"+baseKey;effectObject.transform.localScale=Vector3.one*scale;
            var effect=effectObject.AddComponent<LaciaSourceEffect>();
            effect.sourceData=effectSources[baseKey];
            // Paths are resolved per instance because they point into this new copy's hierarchy.
            effect.effectBones=Array.ConvertAll(export.bones,p=>Find(effectObject.transform,p));
            effect.surfaces=Array.ConvertAll(export.surfaces,p=>Find(effectObject.transform,p).GetComponent<SkinnedMeshRenderer>());
            effect.particles=Array.ConvertAll(export.particles,p=>Find(effectObject.transform,p).GetComponent<ParticleSystem>());
            // Distinct compares renderer references, so two paths reaching one renderer trip this
            // check.
            if(effect.surfaces.Distinct().Count()!=effect.surfaces.Length)
                // Each surface path must resolve to its own renderer.
                throw new InvalidOperationException("Outdated ambiguous effect bundle: "+baseKey);
            effect.surfaceMaterials=export.surfaceMaterials;effect.surfaceBones=export.surfaceBones;effect.particleBones=export.particleBones;
            // The timeline is sampled once at 0.04 before the effect is returned.
            effect.loop=loop;effect.lifetime=lifetime;effect.Sample(.04f);
            // The shield effect is kept light: no offscreen updates, fewer particles.
            if(key=="Utility"){
                foreach(var surface in effect.surfaces)surface.updateWhenOffscreen=false;
                foreach(var particle in effect.particles){
                    // Caps each system at 16 particles and halves its emission rate.
                    var main=particle.main;main.maxParticles=16;
                    var emission=particle.emission;emission.rateOverTimeMultiplier*=.5f;
                }
            }
            // Every other effect gets _Intensity set to 1 on each particle renderer.
            if(key!="Utility")foreach(var particle in effect.particles){
                var renderer=particle.GetComponent<ParticleSystemRenderer>();
                var block=new MaterialPropertyBlock();block.SetFloat("_Intensity",1);renderer.SetPropertyBlock(block);
            }
            return effect;
        }
        /// <summary>Plays the source audio even if the supplied bundle omitted this key from the alias manifest.</summary>
        public static LaciaAudioVoice Sound(string key, Vector3 point, bool loop=false, Transform parent=null, float volume=.35f) => Sound(key,point,loop,parent,volume,false);
        public static LaciaAudioVoice Sound(string key, Vector3 point, bool loop, Transform parent, float volume, bool crossRegionRange){
            var audio=LaciaNativeAudio.Load(key);
            // Callers must handle the null returned for a missing clip.
            if(audio==null){MissingSounds++;Debug.LogWarning("LACIA_AUDIO_MISSING "+key);return null;}
            // worldPositionStays true keeps the sound at point after parenting.
            PlayedSounds++;var owner=new GameObject("LaciaSound_"+key);owner.transform.position=point;if(parent)owner.transform.SetParent(parent,true);
            var voice=owner.AddComponent<LaciaAudioVoice>();
            // Apply the 1.3x reference gain for the character SFX.
            voice.volume=volume*1.3f;
            voice.crossRegionRange=crossRegionRange;voice.Initialize(audio,loop);
            return voice;
        }
    }
}
