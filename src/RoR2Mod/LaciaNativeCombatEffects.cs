/*
 * Builds recoloured copies of game prefabs (the Mage lightning-bomb explosion and firebolt ghost,
 * the Huntress arrow orb, and a Railgunner pistol or firebolt trail) in two palettes, index 0 blue
 * and index 1 rainbow, and spawns them for Lacia's attacks. Initialize must run before any spawn
 * or prefab accessor: it fills the palette arrays, Definitions and the cross-region firebolt, and
 * throws InvalidOperationException when a required source asset, component or sound is missing.
 * Clone does all recolouring, either swapping a material's _RemapTex for a generated palette ramp
 * or tinting its colour properties, and also tints trails, lines, particles and lights. Explosion
 * and Flight bump public counters on each call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;
using RoR2;
using RoR2.Projectile;

namespace Lacia.RoR2Mod
{
    public static class LaciaNativeCombatEffects
    {
        /// <summary>
        /// Read by LaciaPrimaryTrace as its travel time; the two trail lengths below are applied to
        /// the cloned trails in Initialize.
        /// </summary>
        public const float PrimaryTraceDuration = 0.12f;
        public const float PrimaryTrailDuration = 0.1f;
        public const float CannonTrailDuration = 0.3f;
        public static GameObject CrossRegionFireboltPrefab => crossRegionFirebolt;
        /// <summary>
        /// Incremented once per Explosion and Flight call respectively; nothing in this class
        /// resets them.
        /// </summary>
        public static int ExplosionCount, FlightCount;
        /// <summary>
        /// Set to "rootName/trailName" of the trail chosen in Initialize and only used in its log
        /// line.
        /// </summary>
        public static string TrailSource { get; private set; }
        /// <summary>
        /// Holds one EffectDef per palette for the explosion clones only; flights and trails are
        /// instantiated directly, not spawned through EffectManager.
        /// </summary>
        public static EffectDef[] Definitions { get; private set; }
        public static string NativeExplosionName { get; private set; }
        public static string NativeExplosionSound { get; private set; }
        /// <summary>
        /// These four arrays are indexed by palette: 0 blue, 1 rainbow.
        /// </summary>
        private static readonly GameObject[] flights = new GameObject[2];
        private static readonly GameObject[] explosions = new GameObject[2];
        private static readonly GameObject[] arrows = new GameObject[2];
        private static readonly GameObject[] trails = new GameObject[2];
        /// <summary>
        /// A blue-palette firebolt clone whose remapped materials are then turned grey in
        /// Initialize.
        /// </summary>
        private static GameObject crossRegionFirebolt;

        /// <summary>
        /// Blocks on the Addressables load until the asset is ready, always under the Mage folder.
        /// </summary>
        private static GameObject Load(string name) =>
            Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/" + name + ".prefab").WaitForCompletion();

        public static void Initialize()
        {
            var native = Load("MageLightningBombProjectile");
            // Each step uses Unity's overloaded bool check, so a missing prefab or component makes
            // source null and reaches the throw below.
            var impact = native ? native.GetComponent<ProjectileImpactExplosion>() : null;
            var source = impact ? impact.impactEffect : null;
            var flightSource = Load("MageFireboltGhost");
            if (!source || !flightSource) throw new InvalidOperationException("Mage lightning-bomb explosion or initial firebolt ghost missing");
            NativeExplosionName = source.name;
            var effect = source.GetComponent<EffectComponent>();
            NativeExplosionSound = effect ? effect.soundName : null;
            // The sound name is required, not optional: without it Initialize stops here.
            if (string.IsNullOrEmpty(NativeExplosionSound)) throw new InvalidOperationException("Mage bomb explosion has no native sound event");
            // Clone has already replaced every material with a fresh copy, so the greying below
            // changes only this clone, never the Mage prefab. For ramped materials each colour
            // becomes grey at its brightest channel with alpha kept, e.g. (0.2, 0.5, 0.9, 0.8)
            // becomes (0.9, 0.9, 0.9, 0.8), leaving the blue ramp to supply the hue.
            crossRegionFirebolt = Clone(flightSource, "LaciaCrossRegionMageFlameBoltBlue", false);
            foreach (var renderer in crossRegionFirebolt.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var sourceMaterial in renderer.sharedMaterials)
                {
                    if (!sourceMaterial || !sourceMaterial.HasProperty("_RemapTex")) continue;
                    foreach (var colour in new[]{ "_Color","_TintColor","_EmissionColor" })
                    {
                        if (!sourceMaterial.HasProperty(colour)) continue;
                        var original = sourceMaterial.GetColor(colour);
                        var luminance = Mathf.Max(original.r, Mathf.Max(original.g, original.b));
                        sourceMaterial.SetColor(colour, new Color(luminance, luminance, luminance, original.a));
                    }
                }
            }
            Definitions = new EffectDef[2];
            var huntress = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Huntress/ArrowOrbEffect.prefab").WaitForCompletion();
            var railgun = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/Railgunner/RailgunnerPistolProjectileGhost.prefab").WaitForCompletion();
            // Prefers the first enabled TrailRenderer in the Railgunner pistol ghost and falls
            // back to the firebolt ghost's; disabled trails are skipped in both.
            var trailSource = railgun ? Array.Find(railgun.GetComponentsInChildren<TrailRenderer>(true), t => t.enabled) : null;
            if (!trailSource)
                trailSource = Array.Find(flightSource.GetComponentsInChildren<TrailRenderer>(true), t => t.enabled);
            if (!huntress || !trailSource) throw new InvalidOperationException("Huntress arrow visual or native energy trail missing");
            TrailSource = trailSource.transform.root.name + "/" + trailSource.name;
            for (int colour = 0; colour < 2; colour++)
            {
                var rainbow = colour == 1;
                flights[colour] = Clone(flightSource, "LaciaMageFirebolt" + (rainbow ? "Rainbow" : "Blue"), rainbow);
                arrows[colour] = Clone(huntress, "LaciaHuntressArrow" + (rainbow ? "Rainbow" : "Blue"), rainbow);
                foreach (var trail in arrows[colour].GetComponentsInChildren<TrailRenderer>(true)) trail.time = PrimaryTrailDuration;
                // The trail object itself is cloned, so GetComponent on its root finds the
                // TrailRenderer. Autodestruct is switched off so the trail object is not removed
                // when it stops moving.
                trails[colour] = Clone(trailSource.gameObject, "LaciaCannonEnergyTrail" + (rainbow ? "Rainbow" : "Blue"), rainbow);
                var cannonTrail = trails[colour].GetComponent<TrailRenderer>();
                cannonTrail.time = CannonTrailDuration;
                cannonTrail.minVertexDistance = 0.4f;
                cannonTrail.emitting = true;
                cannonTrail.autodestruct = false;
                cannonTrail.widthMultiplier = 1f;
                // Width runs from 0.16 at the head to 0.1 at 30% of its length and 0 at the tail.
                cannonTrail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.16f), new Keyframe(0.3f, 0.1f), new Keyframe(1f, 0f));
                var gradient = new Gradient();
                // Colour goes from palette position 0.85 at the head through 0.4 to 0.05 at the
                // tail, and alpha fades from 0.95 through 0.65 to 0.
                gradient.SetKeys(new[] {new GradientColorKey(Palette(0.85f, rainbow), 0f), new GradientColorKey(Palette(0.4f, rainbow), .5f), new GradientColorKey(Palette(.05f, rainbow), 1)}, new[] {new GradientAlphaKey(.95f,0), new GradientAlphaKey(.65f,.4f), new GradientAlphaKey(0,1)});
                cannonTrail.colorGradient = gradient;
                explosions[colour] = Clone(source, "LaciaMageBombExplosion" + (rainbow ? "Rainbow" : "Blue"), rainbow);
                foreach (var shake in explosions[colour].GetComponentsInChildren<ShakeEmitter>(true))
                {
                    // The wave is a struct, so it is copied, scaled to 20% amplitude and assigned
                    // back; editing shake.wave in place would not stick.
                    var wave = shake.wave; wave.amplitude *= 0.2f; shake.wave = wave;
                }
                Definitions[colour] = new EffectDef(explosions[colour]);
            }
            Debug.Log("LACIA_NATIVE_VFX_READY explosion=" + NativeExplosionName + " sound=" + NativeExplosionSound + " flight=" + flightSource.name);
            Debug.Log("LACIA_TRACER_READY arrow=" + huntress.name + " cannonTrail=" + TrailSource);
        }
        /// <summary>
        /// Blue lerps from dark blue to cyan by t. Rainbow wraps hue 0.62 + 0.9t into [0, 1): t = 0
        /// gives 0.62, t = 0.5 gives 0.07, t = 1 gives 0.52, at saturation 0.72 and full value.
        /// </summary>
        private static Color Palette(float t, bool rainbow)
        {
            if (!rainbow) return Color.Lerp(new Color(.035f,.16f,.65f), new Color(.3f,.85f,1f), t);
            return Color.HSVToRGB(Mathf.Repeat(.62f + t * .9f, 1), .72f, 1);
        }
        /// <summary>
        /// Keeps the source's brightness and alpha but takes its hue from the palette: source (0.5,
        /// 0.2, 0.1) at blue position 0.5 is palette (0.1675, 0.505, 0.825) times 0.5, about (0.08,
        /// 0.25, 0.41).
        /// </summary>
        private static Color Tint(Color original, bool rainbow, float position)
        {
            var luminance = Mathf.Max(original.r, Mathf.Max(original.g, original.b));
            var colour = Palette(position, rainbow) * luminance;
            colour.a = original.a;
            return colour;
        }
        private static Gradient TintGradient(Gradient source, bool rainbow)
        {
            // Gradient.colorKeys returns a copy; mutate it explicitly instead of
            // editing the temporary's fields.
            var keys = source.colorKeys;
            // Each key is tinted at its own time, so a gradient spans the palette; alpha keys and
            // blend mode are copied unchanged.
            for (int key = 0; key < keys.Length; key++) keys[key].color = Tint(keys[key].color, rainbow, keys[key].time);
            var result = new Gradient(); result.SetKeys(keys, source.alphaKeys); result.mode = source.mode; return result;
        }
        /// <summary>
        /// A single colour takes palette position 0.5 and a two-colour range 0.1 and 0.8; the
        /// default branch covers the remaining gradient modes and restores the source mode.
        /// </summary>
        private static ParticleSystem.MinMaxGradient TintColors(ParticleSystem.MinMaxGradient source, bool rainbow)
        {
            switch (source.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Tint(source.color, rainbow, .5f));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Tint(source.colorMin, rainbow, 0.1f), Tint(source.colorMax, rainbow, .8f));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(TintGradient(source.gradientMin, rainbow), TintGradient(source.gradientMax, rainbow));
                default: return new ParticleSystem.MinMaxGradient(TintGradient(source.gradient, rainbow)) { mode = source.mode };
            }
        }
        internal static GameObject Clone(GameObject source, string name, bool rainbow)
        {
            // The copy is made without network registration.
            var clone = PrefabAPI.InstantiateClone(source, name, false);
            // The ramp has 8 identical rows of 128 texels. With t = x / 127 each texel is the
            // palette colour scaled by smoothstep(t), blended toward white by t^8, with alpha t: x
            // = 0 is transparent black, x = 64 is about half-bright palette colour, x = 127 is
            // opaque white.
            var ramp = new Texture2D(128, 8, TextureFormat.RGBA32, false) { name = name + " ramp", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var rampColours = new Color[1024];
            for (int band = 0; band < 8; band++)
                for (int x = 0; x < 128; x++)
                {
                    float t = x / 127f;
                    var color = Palette(t, rainbow) * Mathf.SmoothStep(0, 1, t);
                    color = Color.Lerp(color, Color.white, Mathf.Pow(t, 8)); color.a = t;
                    rampColours[band * 128 + x] = color;
                }
            // No mipmaps, and the texture is made non-readable after upload, so its pixels cannot
            // be changed again.
            ramp.SetPixels(rampColours); ramp.Apply(false, true);
            // A material shared by several renderers gets one corrected copy, so they keep sharing
            // it.
            var mapping = new Dictionary<Material, Material>();
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var sourceMaterial = materials[i]; if (!sourceMaterial) continue;
                    if (!mapping.TryGetValue(sourceMaterial, out var corrected))
                    {
                        corrected = new Material(sourceMaterial) { name = name + " " + sourceMaterial.name };
                        mapping[sourceMaterial] = corrected;
                        var hasRamp = corrected.HasProperty("_RemapTex"); if (hasRamp) corrected.SetTexture("_RemapTex", ramp);
                        foreach (var property in new[]{"_Color","_TintColor","_EmissionColor"})
                        {
                            if (!corrected.HasProperty(property)) continue;
                            // Materials with a ramp keep their colours because the ramp now
                            // supplies the hue; the rest are tinted at palette position 0.5.
                            var color = corrected.GetColor(property); if (!hasRamp) color = Tint(color, rainbow, .5f);
                            corrected.SetColor(property, color);
                        }
                    }
                    materials[i] = corrected;
                }
                // sharedMaterials hands back an array copy, so the edited array must be assigned
                // back to take effect.
                renderer.sharedMaterials = materials;
                if (renderer is TrailRenderer trail) trail.colorGradient = TintGradient(trail.colorGradient, rainbow);
                if (renderer is LineRenderer line) line.colorGradient = TintGradient(line.colorGradient, rainbow);
            }
            foreach (var system in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle modules are wrappers that write through to the system, so assigning on
                // these locals changes the clone; disabled modules are left untouched.
                var main = system.main; main.startColor = TintColors(main.startColor, rainbow);
                var overLife = system.colorOverLifetime; if (overLife.enabled) overLife.color = TintColors(overLife.color, rainbow);
                var bySpeed = system.colorBySpeed; if (bySpeed.enabled) bySpeed.color = TintColors(bySpeed.color, rainbow);
            }
            foreach (var light in clone.GetComponentsInChildren<Light>(true)) light.color = Palette(0.5f, rainbow);
            return clone;
        }
        public static GameObject ExplosionPrefab(bool rainbow) => explosions[rainbow ? 1 : 0];
        public static GameObject FlightPrefab(bool rainbow) => flights[rainbow ? 1 : 0];
        /// <summary>
        /// Spawns the explosion in the owner's palette, scaled to the blast radius.
        /// </summary>
        public static void Explosion(CharacterBody owner, Vector3 point, float radius)
        {
            var controller = owner ? owner.GetComponent<LaciaController>() : null;
            // Uses the rainbow explosion only when the owner has a LaciaController with Skin5 set;
            // a null owner or a missing controller gives blue. The effect's scale carries the
            // blast radius.
            EffectManager.SpawnEffect(ExplosionPrefab(controller && controller.Skin5), new EffectData { origin = point, scale = radius }, true);
            ExplosionCount++;
        }
        /// <summary>
        /// Attaches the firebolt flight and its energy trail to parent, in the skin's palette.
        /// </summary>
        public static GameObject Flight(bool skin5, Transform parent)
        {
            var visual = UnityEngine.Object.Instantiate(FlightPrefab(skin5), parent, false);
            UnityEngine.Object.Instantiate(trails[skin5 ? 1 : 0], visual.transform, false);
            // Ghost controllers are disabled so the visual simply follows parent. Only particle
            // systems on active objects are found and played, each one on its own.
            foreach (var ghost in visual.GetComponentsInChildren<ProjectileGhostController>(true)) ghost.enabled = false;
            foreach (var particles in visual.GetComponentsInChildren<ParticleSystem>()) particles.Play(false);
            FlightCount++;
            return visual;
        }
        public static GameObject CrossRegionFirebolt(Transform parent)
        {
            // Fails loudly when Initialize has not run, since the clone is only built there.
            if (!crossRegionFirebolt) throw new InvalidOperationException("Native Mage Flame Bolt visual is not initialized");
            var visual = UnityEngine.Object.Instantiate(crossRegionFirebolt, parent, false);
            visual.name = "Lacia cross-region blue Flame Bolt";
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // The instance is reset to the parent's pose, its ghost logic and colliders are
            // switched off, and old trail points are cleared so no streak is drawn from wherever
            // it was created; the caller owns the returned object.
            foreach (var ghost in visual.GetComponentsInChildren<ProjectileGhostController>(true)) ghost.enabled = false;
            foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            visual.SetActive(true);
            foreach (var particles in visual.GetComponentsInChildren<ParticleSystem>()) particles.Play(false);
            foreach (var trail in visual.GetComponentsInChildren<TrailRenderer>())
            {
                trail.Clear();
                trail.emitting = true;
            }
            return visual;
        }
    }
}
