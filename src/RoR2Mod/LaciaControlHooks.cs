/*
 * Intercepts the ways the game applies bodywide crowd control to a body carrying an enabled
 * LaciaControlResistance and, on the server, passes the kind and duration through its Receive
 * call, which may rewrite the duration or cancel the effect. Harmony prefixes catch SetStateOnHurt
 * requests, timed and untimed buff adds, and buff removals. SetInterruptState is caught as well,
 * where the new state's duration fields are overwritten and a StateStamp is recorded. OnEnter and
 * FixedUpdate postfixes then apply that stamp, sending Hurt and Immobilize states back to the main
 * state once the limit elapses. The component's buffDepth, stateDepth and removalDepth counters
 * mark an outer call as already handled so nested calls pass through, and finalizers lower them
 * again even when the original throws.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace Lacia.RoR2Mod
{
    // Funnels authored bodywide stun/freeze/shock/root paths through the shared bank.
    public static class LaciaControlHooks
    {
        // Remaining shortened lifetime for each state constructed through the ordinary gate.
        private sealed class StateStamp { public float limit; public float started; }
        /// <summary>
        /// Keyed weakly, so a stamp is dropped when its state object is collected; only states that
        /// passed Interrupt have an entry, and all others keep their native timing.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityStates.EntityState, StateStamp> States =
            new ConditionalWeakTable<EntityStates.EntityState, StateStamp>();
        // Keeps Lacia separate from players who merely use major crowd-control items.
        private static LaciaControlResistance Actor(UnityEngine.Component owner)
        {
            // Unity's bool check treats destroyed objects as missing, and a disabled component
            // counts as no actor, so every hook then falls back to the original behaviour.
            var self = owner ? owner.GetComponent<LaciaControlResistance>() : null;
            return self && self.isActiveAndEnabled ? self : null;
        }

        /// <summary>
        /// Must run once before any hook can fire; a prefix returns false only to cancel the
        /// original call, and each finalizer hands back the caught exception unchanged so errors
        /// still propagate after its counter is lowered.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            // SetPain and SetImmobilize go to HurtRequest, which reads arguments through __args
            // and tolerates a missing or non-float first argument; the others take their duration
            // as the first float through HurtDuration.
            foreach (var name in new[] {
                "SetStun", "OverrideStun", "SetFrozen", "SetMidasTouchFrozen",
                "SetShock", "SetPain", "SetImmobilize"
            })
                harmony.Patch(AccessTools.Method(typeof(SetStateOnHurt), name),
                    new HarmonyMethod(typeof(LaciaControlHooks), name == "SetPain" || name == "SetImmobilize" ? "HurtRequest" : "HurtDuration"),
                    null, null, new HarmonyMethod(typeof(LaciaControlHooks), "HurtEnd"));

            // Selects every public overload keyed by either BuffDef or BuffIndex whose second
            // parameter is the float duration that TimedBuff rewrites.
            var overloads = from m in typeof(CharacterBody).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                where m.Name == "AddTimedBuff" || m.Name == "AddTimedBuffDontRefreshDuration"
                let p = m.GetParameters()
                where p.Length >= 2 && (p[0].ParameterType == typeof(BuffDef) || p[0].ParameterType == typeof(BuffIndex)) && p[1].ParameterType == typeof(float)
                select m;
            foreach (var method in overloads)
                harmony.Patch(method, new HarmonyMethod(typeof(LaciaControlHooks), "TimedBuff"),
                    null, null, new HarmonyMethod(typeof(LaciaControlHooks), "BuffEnd"));

            // Untimed adds are handed to the resistance component as a whole instead of having a
            // duration adjusted.
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "AddBuff", new Type[] { typeof(BuffIndex) }),
                new HarmonyMethod(typeof(LaciaControlHooks), "UntimedBuff"));
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "AddUnmanagedBuff", new Type[] { typeof(BuffIndex), typeof(int) }),
                new HarmonyMethod(typeof(LaciaControlHooks), "UnmanagedBuff"));
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RemoveBuff", new Type[] { typeof(BuffIndex) }),
                new HarmonyMethod(typeof(LaciaControlHooks), "RemoveBuff"));
            // Removals made by the buff timer tick and by ClearTimedBuffs raise removalDepth, so
            // RemoveBuff calls nested inside them are not routed to ExternalRemove.
            foreach (var name in new[] { "UpdateBuffs", "ClearTimedBuffs" })
                harmony.Patch(AccessTools.Method(typeof(CharacterBody), name,
                        name == "ClearTimedBuffs" ? new Type[] { typeof(BuffIndex) } : new Type[] { typeof(float) }),
                    new HarmonyMethod(typeof(LaciaControlHooks), "ManagedRemoval"),
                    null, null, new HarmonyMethod(typeof(LaciaControlHooks), "ManagedRemovalEnd"));

            // Catches the state objects themselves, including ones set without going through
            // SetStateOnHurt.
            harmony.Patch(AccessTools.Method(typeof(EntityStateMachine), "SetInterruptState"),
                new HarmonyMethod(typeof(LaciaControlHooks), "Interrupt"));
            foreach (var type in new[] { typeof(EntityStates.StunState), typeof(EntityStates.HurtState), typeof(EntityStates.ImmobilizeState) })
            {
                harmony.Patch(AccessTools.DeclaredMethod(type, "OnEnter"), null,
                    new HarmonyMethod(typeof(LaciaControlHooks), "StateEnter"));
                // Native Stun parameters are fixed during construction.
                if (type != typeof(EntityStates.StunState))
                    harmony.Patch(AccessTools.DeclaredMethod(type, "FixedUpdate"), null,
                        new HarmonyMethod(typeof(LaciaControlHooks), "StateTick"));
            }
        }

        /// <summary>
        /// Classifies only the listed buffs; for any other or missing buff it returns false, and
        /// the Stun value left in kind then carries no meaning, so callers must check the result
        /// first.
        /// </summary>
        internal static bool Kind(BuffDef buff, out LaciaControlKind kind)
        {
            kind = LaciaControlKind.Stun;
            if (!buff) return false;
            if (buff == RoR2Content.Buffs.Entangle
                || buff == RoR2Content.Buffs.Nullified
                || buff == RoR2Content.Buffs.LunarSecondaryRoot
                || buff == DLC3Content.Buffs.VultureRoot
                || buff == DLC3Content.Buffs.Jailed)
            { kind = LaciaControlKind.Root; return true; }
            if (buff == DLC2Content.Buffs.DisableAllSkills || buff == LaciaCombat.CrossSilence)
            { kind = LaciaControlKind.Silence; return true; }
            if (buff == DLC3Content.Buffs.InventoryDisable)
            { kind = LaciaControlKind.InventoryLock; return true; }
            return false;
        }

        private static bool UntimedBuff(CharacterBody __instance, BuffIndex buffType)
        {
            var self = Actor(__instance);
            var buff = BuffCatalog.GetBuffDef(buffType);
            // Passes through to AddBuff on clients, for non-Lacia bodies, inside an already
            // handled timed add, or for unclassified buffs; otherwise the component takes the
            // stack and the original add is skipped.
            if (!NetworkServer.active || !self || self.buffDepth > 0 || !Kind(buff, out _)) return true;
            self.Untimed(buff, 1);
            return false;
        }

        private static bool UnmanagedBuff(CharacterBody __instance, BuffIndex buffType, int count)
        {
            var self = Actor(__instance);
            var buff = BuffCatalog.GetBuffDef(buffType);
            if (!NetworkServer.active || !self || self.buffDepth > 0 || !Kind(buff, out _)) return true;
            self.Untimed(buff, count);
            return false;
        }

        private static bool RemoveBuff(CharacterBody __instance, BuffIndex buffType)
        {
            var self = Actor(__instance);
            // Runs the original removal unless this is an outside removal of a classified buff on
            // the server; in that case ExternalRemove's result decides whether the original
            // removal runs.
            return !NetworkServer.active || !self || self.buffDepth > 0 || self.removalDepth > 0
                || !Kind(BuffCatalog.GetBuffDef(buffType), out _) || self.ExternalRemove(buffType);
        }

        private static void ManagedRemoval(CharacterBody __instance, out LaciaControlResistance __state)
        {
            // __state carries the actor to the finalizer, which runs even if the original throws.
            __state = Actor(__instance);
            if (__state) __state.removalDepth++;
        }

        private static Exception ManagedRemovalEnd(Exception __exception, LaciaControlResistance __state)
        {
            // Clamped at zero so the counter can never go negative.
            if (__state) __state.removalDepth = Mathf.Max(0, __state.removalDepth - 1);
            return __exception;
        }

        private static bool TimedBuff(CharacterBody __instance, object[] __args, [HarmonyArgument(1)] ref float duration,
            out LaciaControlResistance __state)
        {
            __state = null;
            if (!NetworkServer.active) return true;
            var self = Actor(__instance);
            // __args[0] is either a BuffDef or a boxed BuffIndex depending on the overload, hence
            // the fallback cast.
            if (!self || self.buffDepth > 0 || !Kind((__args[0] as BuffDef) ?? BuffCatalog.GetBuffDef((BuffIndex)__args[0]), out var kind)) return true;
            // A false Receive cancels the buff entirely; __state stays null so the finalizer
            // touches no counter.
            if (!self.Receive(kind, ref duration, false)) return false;
            // The adjusted duration is mirrored into the argument array as well as the ref
            // parameter.
            __args[1] = duration;
            // buffDepth is raised only after acceptance, so AddBuff calls made inside this
            // AddTimedBuff pass UntimedBuff unchanged.
            self.buffDepth++; __state = self; return true;
        }

        private static Exception BuffEnd(Exception __exception, LaciaControlResistance __state)
        {
            if (__state) __state.buffDepth = Mathf.Max(0, __state.buffDepth - 1);
            return __exception;
        }

        private static bool HurtDuration(SetStateOnHurt __instance, System.Reflection.MethodBase __originalMethod,
            [HarmonyArgument(0)] ref float duration, out LaciaControlResistance __state)
        {
            // Boxes the ref duration into a one-element array so HurtRequest's shared logic can
            // rewrite it, then copies the result back.
            var args = new object[] { duration };
            bool running = HurtRequest(__instance, __originalMethod, args, out __state);
            duration = (float)args[0];
            return running;
        }

        private static bool HurtRequest(SetStateOnHurt __instance, System.Reflection.MethodBase __originalMethod,
            object[] __args, out LaciaControlResistance __state)
        {
            __state = null;
            if (!NetworkServer.active) return true;
            var self = Actor(__instance);
            if (!self || self.stateDepth > 0) return true;
            string name = __originalMethod.Name;
            // Both SetFrozen and SetMidasTouchFrozen contain Frozen; SetStun and OverrideStun fall
            // through to Stun.
            LaciaControlKind kind = name.Contains("Frozen") ? LaciaControlKind.Freeze
                : name == "SetShock" ? LaciaControlKind.Shock
                : name == "SetPain" ? LaciaControlKind.Pain
                : name == "SetImmobilize" ? LaciaControlKind.Root : LaciaControlKind.Stun;
            // State-specific vulnerability flags still override this actor override.
            if ((kind == LaciaControlKind.Freeze && !__instance.canBeFrozen)
                || ((kind == LaciaControlKind.Stun || kind == LaciaControlKind.Shock) && !__instance.canBeStunned)
                || (kind == LaciaControlKind.Pain && !__instance.canBeHitStunned)) return true;
            // Without a float first argument, Root falls back to ImmobilizeState.GiveupDuration
            // and everything else to 0.35 seconds, the same defaults Interrupt uses.
            float duration = __args.Length > 0 && __args[0] is float f
                ? f : kind == LaciaControlKind.Root ? EntityStates.ImmobilizeState.GiveupDuration : 0.35f;
            if (!self.Receive(kind, ref duration, false)) return false;
            if (__args.Length > 0 && __args[0] is float) __args[0] = duration;
            // stateKind and stateLimit let the nested SetInterruptState reuse this accepted
            // duration instead of calling Receive a second time.
            self.stateKind = kind; self.stateLimit = duration;
            self.stateDepth++;
            __state = self;
            return true;
        }

        private static Exception HurtEnd(Exception __exception, LaciaControlResistance __state)
        {
            if (__state) __state.stateDepth = Mathf.Max(0, __state.stateDepth - 1);
            return __exception;
        }

        private static bool Interrupt(EntityStateMachine __instance, [HarmonyArgument(0)] EntityStates.EntityState newState)
        {
            var self = Actor(__instance);
            if (!self || newState == null) return true;
            float duration; LaciaControlKind kind;
            // Foreign command states are overwritten by the ordinary HurtState object.
            if (LaciaCrossController.IsCharging(__instance.GetComponent<CharacterBody>())
                && (newState is EntityStates.HurtState || newState is EntityStates.ImmobilizeState)) return false;
            // Unlisted states pass through untouched; each listed one supplies its own duration,
            // with Pain and Root using the same defaults as HurtRequest.
            switch (newState)
            {
                case EntityStates.StunState s: duration = s.stunDuration; kind = LaciaControlKind.Stun; break;
                case EntityStates.FrozenState f: duration = f.freezeDuration; kind = LaciaControlKind.Freeze; break;
                case EntityStates.ShockState h: duration = h.shockDuration; kind = LaciaControlKind.Shock; break;
                case EntityStates.HurtState _: duration = 0.35f; kind = LaciaControlKind.Pain; break;
                case EntityStates.ImmobilizeState _: duration = EntityStates.ImmobilizeState.GiveupDuration; kind = LaciaControlKind.Root; break;
                default: return true;
            }
            // Inside a SetStateOnHurt call the accepted duration is reused; direct interrupts on
            // the server are charged here; clients never call Receive and only cap Root, so a base
            // of 10 s becomes 1 s and 50 s becomes 3.6 s.
            if (self.stateDepth > 0) duration = self.stateLimit;
            else if (NetworkServer.active)
            {
                if (!self.Receive(kind, ref duration, false))
                    return false;
            }
            else if (kind == LaciaControlKind.Root) duration = Mathf.Min(duration * 0.1f, 3.6f);
            if (newState is EntityStates.StunState st) st.stunDuration = duration;
            if (newState is EntityStates.FrozenState fr) fr.freezeDuration = duration;
            if (newState is EntityStates.ShockState sh) sh.shockDuration = duration;
            // ConditionalWeakTable.Add throws on an existing key, so any earlier stamp for the
            // same object is removed first.
            States.Remove(newState);
            // started is provisional; StateEnter resets it when the state actually enters.
            States.Add(newState, new StateStamp { limit = duration, started = Time.fixedTime });
            return true;
        }

        private static void StateEnter(EntityStates.EntityState __instance)
        {
            if (!States.TryGetValue(__instance, out var stamp)) return;
            stamp.started = Time.fixedTime;
            // For HurtState the stamp's limit is replaced below; StunState has no FixedUpdate
            // hook, so its own duration field receives the limit and its native timer ends it.
            if (__instance is EntityStates.HurtState)
            {
                // The native duration is cut to a tenth and capped at 3.6 s, so 2 s becomes 0.2 s,
                // then written back so the state's own timer agrees with StateTick.
                var field = AccessTools.Field(typeof(EntityStates.HurtState), "duration");
                // Keeps movement freedom but removes native flinch's action lock.
                stamp.limit = Mathf.Min(Mathf.Max(0f, (float)field.GetValue(__instance)) * 0.1f, 3.6f);
                field.SetValue(__instance, stamp.limit);
            }
            else if (__instance is EntityStates.StunState)
                AccessTools.Field(typeof(EntityStates.StunState), "duration").SetValue(__instance, stamp.limit);
        }

        private static void StateTick(EntityStates.EntityState __instance)
        {
            // Checked on every FixedUpdate of Hurt and Immobilize states; once fixed time since
            // entry reaches the limit, only the side with effective authority sends the machine
            // back to its main state.
            if (States.TryGetValue(__instance, out var stamp) && Time.fixedTime - stamp.started >= stamp.limit
                && __instance.outer && RoR2.Util.HasEffectiveAuthority(__instance.outer.gameObject))
                __instance.outer.SetNextStateToMain();
        }
    }
}
