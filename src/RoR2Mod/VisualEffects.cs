/*
 * Harmony postfixes make particle effects attached to a body with a LaciaController fit its model.
 * Three postfixes add a LaciaNativeMeshParticleBinding, which on every LateUpdate points particle
 * systems that use a skinned-mesh shape at the model's main renderer. The burn postfix instead
 * uses LaciaAttachedParticleState: it switches scaling modes to Shape for Lacia and restores the
 * captured originals when the same effect is set up for another model.
 */
using EntityStates;
using EntityStates.VagrantNovaItem;
using HarmonyLib;
using Lacia.Content;
using RoR2;
using UnityEngine;

namespace Lacia.RoR2Mod
{
    public static class LaciaNativeAttachedEffects
    {
        public static int InitializedEffects { get; private set; }

        /// <summary>
        /// Each target is resolved by name through AccessTools, and each postfix runs after the
        /// original method returns.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(BurnEffectControllerHelper), "InitializeBurnEffect"),
                postfix: new HarmonyMethod(typeof(LaciaNativeAttachedEffects), nameof(Initialize)));
            harmony.Patch(
                AccessTools.Method(typeof(BaseVagrantNovaItemState), "OnEnter"),
                postfix: new HarmonyMethod(typeof(LaciaNativeAttachedEffects), nameof(Genesis)));
            harmony.Patch(
                AccessTools.Method(typeof(SharedSufferingPassiveEffectAnimationController), "AssignRendererInfos"),
                postfix: new HarmonyMethod(typeof(LaciaNativeAttachedEffects), nameof(SharedSuffering)));
            harmony.Patch(
                AccessTools.Method(typeof(CharacterModel), "UpdateGoldAffix"),
                postfix: new HarmonyMethod(typeof(LaciaNativeAttachedEffects), nameof(Gold)));
        }

        /// <summary>
        /// The body is found through the state's NetworkedBodyAttachment, and the ChargeSparks
        /// child must have a ParticleSystem; genesis makes Refresh set start size 0.5.
        /// </summary>
        static void Genesis(BaseVagrantNovaItemState __instance)
        {
            var attachment = __instance.outer.GetComponent<NetworkedBodyAttachment>();
            var body = attachment ? attachment.attachedBody : null;
            if (!IsLacia(body)) return;
            var locator = __instance.outer.GetComponent<ChildLocator>();
            var spark = locator ? locator.FindChild("ChargeSparks") : null;
            if (!spark || !spark.GetComponent<ParticleSystem>()) return;
            var binding = spark.GetComponent<LaciaNativeMeshParticleBinding>();
            // An existing binding is reused, so repeated entries do not stack components.
            if (!binding) binding = spark.gameObject.AddComponent<LaciaNativeMeshParticleBinding>();
            binding.body = body;
            binding.genesis = true;
            binding.Refresh();
        }

        static void SharedSuffering(SharedSufferingPassiveEffectAnimationController __instance)
        {
            var visual = __instance.GetComponent<TemporaryVisualEffect>();
            var body = visual && visual.healthComponent ? visual.healthComponent.body : null;
            if (!IsLacia(body)) return;
            var binding = __instance.GetComponent<LaciaNativeMeshParticleBinding>();
            if (!binding) binding = __instance.gameObject.AddComponent<LaciaNativeMeshParticleBinding>();
            binding.body = body;
            binding.Refresh();
        }

        /// <summary>
        /// ___goldAffixEffect is Harmony's injection of the private field of that name; once a
        /// binding exists, later calls return early, so only one is added.
        /// </summary>
        static void Gold(CharacterModel __instance, GameObject ___goldAffixEffect)
        {
            if (!IsLacia(__instance.body) || !___goldAffixEffect) return;
            if (___goldAffixEffect.GetComponent<LaciaNativeMeshParticleBinding>()) return;
            var binding = ___goldAffixEffect.AddComponent<LaciaNativeMeshParticleBinding>();
            binding.body = __instance.body;
            binding.Refresh();
        }

        internal static bool IsLacia(CharacterBody body)
        {
            return body && body.GetComponent<LaciaController>();
        }

        /// <summary>
        /// Runs for every burn effect but returns unless the renderer sits under a
        /// LaciaPresentation or this effect already has a state from an earlier Lacia setup; in
        /// that second case Apply(false) restores the captured modes.
        /// </summary>
        static void Initialize(BurnEffectControllerHelper __instance, Renderer modelRenderer)
        {
            if (!modelRenderer) return;
            var forLacia = modelRenderer.GetComponentInParent<LaciaPresentation>();
            var state = __instance.GetComponent<LaciaAttachedParticleState>();
            if (!forLacia && !state) return;
            var particles = __instance.burnParticleSystem;
            if (!particles) return;
            if (!state)
            {
                state = __instance.gameObject.AddComponent<LaciaAttachedParticleState>();
                // Capture runs once, before any change, so the stored modes are the effect's own
                // values.
                state.Capture(particles);
            }
            // The system is stopped and cleared before the modes change and restarted afterwards.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            state.Apply(forLacia);
            // For Lacia, emission is forced on and the setup is counted in InitializedEffects.
            if (forLacia)
            {
                var emission = particles.emission;
                emission.enabled = true;
                ++InitializedEffects;
            }
            particles.Play(true);
        }
    }

    public sealed class LaciaNativeMeshParticleBinding : MonoBehaviour
    {
        public CharacterBody body;
        public bool genesis;
        private ParticleSystem[] particles;

        /// <summary>
        /// Does nothing until body is a Lacia body with a model and an active main renderer. The
        /// particle list is cached on the first pass that gets this far and includes inactive
        /// children.
        /// </summary>
        public void Refresh()
        {
            if (!LaciaNativeAttachedEffects.IsLacia(body) ||
                !body.modelLocator || !body.modelLocator.modelTransform) return;
            var model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            var renderer = model ? model.GetMainRenderer() : null;
            if (!renderer || !renderer.gameObject.activeInHierarchy) return;
            if (particles == null)
                particles = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; ++i)
            {
                var particle = particles[i];
                if (!particle) continue;
                var shape = particle.shape;
                if (shape.shapeType != ParticleSystemShapeType.SkinnedMeshRenderer) continue;
                // Retargeting clears existing particles, so those emitted from a previous mesh do
                // not linger.
                if (shape.skinnedMeshRenderer != renderer)
                {
                    particle.Clear(true);
                    shape.skinnedMeshRenderer = renderer;
                }
                var main = particle.main;
                main.scalingMode = ParticleSystemScalingMode.Shape;
                if (genesis) main.startSize = 0.5f;
            }
        }

        /// <summary>
        /// Repeated every frame, so emission follows a change of main renderer.
        /// </summary>
        void LateUpdate()
        {
            Refresh();
        }
    }

    public sealed class LaciaAttachedParticleState : MonoBehaviour
    {
        private ParticleSystem[] particles;
        private ParticleSystemScalingMode[] nativeModes;

        /// <summary>
        /// Records each child system's scaling mode, index-aligned with particles.
        /// </summary>
        public void Capture(ParticleSystem root)
        {
            particles = root.GetComponentsInChildren<ParticleSystem>(true);
            nativeModes = new ParticleSystemScalingMode[particles.Length];
            for (int i = 0; i < particles.Length; ++i)
                nativeModes[i] = particles[i].main.scalingMode;
        }

        /// <summary>
        /// Needs Capture first; destroyed systems are skipped.
        /// </summary>
        public void Apply(bool lacia)
        {
            for (int i = 0; i < particles.Length; ++i)
                if (particles[i])
                {
                    var main = particles[i].main;
                    main.scalingMode = lacia
                        ? ParticleSystemScalingMode.Shape
                        : nativeModes[i];
                }
        }
    }
}
