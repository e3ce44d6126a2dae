/*
 * Initialize loads the Void Fiend tracer, muzzle flash and impact prefabs, clones each in the blue
 * and rainbow palettes through LaciaNativeCombatEffects.Clone, and registers six EffectDefs.
 * Muzzle, Impact and Beam then spawn the matching clone through EffectManager and increment their
 * counters, so they depend on Initialize having filled the arrays. RecoilAmplitude reads two
 * recoil values from game entity states on its first call and caches them.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Lacia.RoR2Mod
{
    // Native Void Fiend primary VFX, cloned in both palettes.
    public static class LaciaVoidFeedback
    {
        private static readonly GameObject[] beams = new GameObject[2];
        private static readonly GameObject[] muzzles = new GameObject[2];
        private static readonly GameObject[] impacts = new GameObject[2];
        public static EffectDef[] Definitions { get; private set; }
        public static int BeamCount, MuzzleCount, ImpactCount;
        /// <summary>
        /// Set only after both recoil values are read, so a failed first read is tried again on the
        /// next call.
        /// </summary>
        private static bool profilesLoaded;
        private static float primaryRecoil, cannonRecoil;
        /// <summary>
        /// Blocks until the asset under the VoidSurvivor folder is loaded.
        /// </summary>
        private static GameObject Load(string name) => Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/VoidSurvivor/" + name + ".prefab").WaitForCompletion();
        public static void Initialize()
        {
            var tracer = Load("VoidSurvivorBeamTracer"); var muzzle = Load("VoidSurvivorBeamMuzzleflash"); var impact = Load("VoidSurvivorBeamImpact");
            if (!tracer || !muzzle || !impact) throw new InvalidOperationException("Native Void Fiend primary visuals missing");
            // Laid out as palette * 3 plus 0 for tracer, 1 for muzzle and 2 for impact, so the
            // rainbow impact sits at index 5.
            Definitions = new EffectDef[6];
            for (int color = 0; color < 2; color++)
            {
                string suffix = color == 0 ? "Blue" : "Rainbow";
                beams[color] = LaciaNativeCombatEffects.Clone(tracer, "LaciaVoidPrimaryTracer" + suffix, color == 1);
                muzzles[color] = LaciaNativeCombatEffects.Clone(muzzle, "LaciaVoidPrimaryMuzzle" + suffix, color == 1);
                impacts[color] = LaciaNativeCombatEffects.Clone(impact, "LaciaVoidPrimaryImpact" + suffix, color == 1);
                Definitions[color * 3] = new EffectDef(beams[color]);
                Definitions[color * 3 + 1] = new EffectDef(muzzles[color]);
                Definitions[color * 3 + 2] = new EffectDef(impacts[color]);
            }
            Debug.Log("LACIA_VOID_VISUALS_READY tracer=" + tracer.name + " muzzle=" + muzzle.name + " impact=" + impact.name);
        }
        /// <summary>
        /// The view kick of a shot: the Void Fiend primary's recoil for a beam and the Railgunner
        /// pistol's for a cannon shot, read once from the native states.
        /// </summary>
        public static float RecoilAmplitude(bool cannon)
        {
            if (!profilesLoaded)
            {
                var beam = EntityStateCatalog.InstantiateState(typeof(EntityStates.VoidSurvivor.Weapon.FireHandBeam)) as EntityStates.VoidSurvivor.Weapon.FireHandBeam;
                var pistol = EntityStateCatalog.InstantiateState(typeof(EntityStates.Railgunner.Weapon.FirePistol)) as EntityStates.Railgunner.Weapon.FirePistol;
                // Throws before anything is cached when either state cannot be created as its
                // expected type.
                if (beam == null || pistol == null) throw new InvalidOperationException("Native Void Fiend or Railgunner primary state is unavailable");
                primaryRecoil = beam.recoilAmplitude; cannonRecoil = pistol.recoilAmplitude; profilesLoaded = true;
            }
            return cannon ? cannonRecoil : primaryRecoil;
        }
        // Skin 5 takes the rainbow copies at index 1.
        public static void Muzzle(bool skin5, Vector3 origin, Vector3 direction)
        {
            // The flash is turned to face the firing direction.
            EffectManager.SpawnEffect(muzzles[skin5 ? 1 : 0], new EffectData { origin = origin, rotation = Quaternion.LookRotation(direction) }, true);
            MuzzleCount++;
        }
        public static void Impact(bool skin5, Vector3 point)
        {
            EffectManager.SpawnEffect(impacts[skin5 ? 1 : 0], new EffectData { origin = point }, true);
            ImpactCount++;
        }
        /// <summary>The tracer runs from start to origin, as the native beam tracer does.</summary>
        public static void Beam(bool skin5, Vector3 from, Vector3 to)
        {
            // The hit point goes into origin and the firing point into start.
            EffectManager.SpawnEffect(beams[skin5 ? 1 : 0], new EffectData { origin = to, start = from }, true);
            BeamCount++;
        }
    }
}
