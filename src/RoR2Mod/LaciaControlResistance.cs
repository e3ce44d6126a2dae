/*
 * Server-side control resistance for one character body: each control kind gets its first hit
 * shortened and then 30 seconds of immunity, and the first hit of each kind since the last R
 * activation also refunds part of every R cooldown. Receive decides whether an effect applies and
 * how long it lasts. Untimed applies buff-based control itself under a short lease that the Expire
 * coroutine removes after 0.2 s. A per-buff removal debt makes ExternalRemove absorb the removals
 * that match stacks already blocked or expired. Clear removes leased stacks and resets all state,
 * and it runs whenever the component is disabled.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Lacia.RoR2Mod
{
    // Per-target control resistance with a separate immunity timer for each
    // control category.
    public sealed class LaciaControlResistance : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles to private GenericSkill fields, read in RefundInstalledRs: the
        /// override array and the index of the active override.
        /// </summary>
        private static readonly FieldInfo Overrides = AccessTools.Field(typeof(GenericSkill), "skillOverrides");
        private static readonly FieldInfo CurrentOverride = AccessTools.Field(typeof(GenericSkill), "currentSkillOverride");
        /// <summary>
        /// Stacks added by Untimed; active turns false once Expire, Clear or ExternalRemove has
        /// settled them, so each lease is removed only once.
        /// </summary>
        private sealed class Lease { public BuffIndex buff; public int count; public bool active = true; }
        /// <summary>
        /// Absolute Time.fixedTime deadline for each kind; a passed deadline counts as no immunity.
        /// </summary>
        private readonly Dictionary<LaciaControlKind, float> immuneUntil = new Dictionary<LaciaControlKind, float>();
        /// <summary>
        /// Kinds that have already paid a refund since the last R activation.
        /// </summary>
        private readonly HashSet<LaciaControlKind> rewarded = new HashSet<LaciaControlKind>();
        private readonly List<Lease> leases = new List<Lease>();
        /// <summary>
        /// For each buff index, how many coming external removals ExternalRemove absorbs by
        /// returning false.
        /// </summary>
        private readonly Dictionary<BuffIndex, int> removalDebt = new Dictionary<BuffIndex, int>();
        private CharacterBody body;
        /// <summary>
        /// buffDepth is raised around this component's own AddBuff and RemoveBuff calls; all three
        /// counters are zeroed by Clear.
        /// </summary>
        internal int buffDepth, stateDepth, removalDepth;
        internal float stateLimit;
        internal LaciaControlKind stateKind;
        public int RefundEvents { get; private set; }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            body.onSkillActivatedServer += OnSkill;
        }

        private void OnSkill(GenericSkill skill)
        {
            // A null skill reaches IsR as a null def, which it rejects.
            if (IsR(skill ? skill.skillDef : null))
            {
                ResetRewards();
            }
        }

        public void ResetRewards() { rewarded.Clear(); }

        public void Clear()
        {
            StopAllCoroutines();
            foreach (var lease in leases)
            {
                // Leases skipped here are still dropped by leases.Clear below.
                if (!lease.active || !body || !NetworkServer.active)
                {
                    continue;
                }
                lease.active = false;
                buffDepth++;
                // Stops early when the body has no stacks left, so it never removes more than the
                // lease added.
                for (var i = 0; i < lease.count && body.GetBuffCount(lease.buff) > 0; i++)
                {
                    body.RemoveBuff(lease.buff);
                }
                buffDepth--;
            }
            leases.Clear();
            removalDebt.Clear();
            immuneUntil.Clear();
            rewarded.Clear();
            buffDepth = stateDepth = removalDepth = 0;
        }

        public float ImmunityRemaining(LaciaControlKind kind)
        {
            return immuneUntil.TryGetValue(kind, out var until) ? Mathf.Max(0f, until - Time.fixedTime) : 0f;
        }

        public bool Receive(LaciaControlKind kind, ref float duration, bool indefinite = false)
        {
            // Off the server, on a dead or missing body, or with a non-positive or NaN duration,
            // the effect passes unchanged.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive || duration <= 0f || float.IsNaN(duration))
            {
                return true;
            }
            var immune = ImmunityRemaining(kind) > 0f;
            if (!immune)
            {
                // The first hit of a kind starts the 30 s window; later hits are blocked until it
                // ends.
                immuneUntil[kind] = Time.fixedTime + 30f;
                // A 5 s stun becomes 0.5 s, a 60 s one is capped at 3.6 s, and an indefinite or
                // infinite one becomes 0.2 s.
                duration = indefinite || float.IsInfinity(duration) ? 0.2f : Mathf.Min(duration * 0.1f, 3.6f);
            }
            // The refund fires once per kind even during immunity, until ResetRewards clears the
            // set.
            if (rewarded.Add(kind))
            {
                RefundInstalledRs();
                RefundEvents++;
            }
            return !immune;
        }

        internal void Untimed(BuffDef buff, int count)
        {
            // Buffs that LaciaControlHooks.Kind does not map to a control kind are ignored.
            if (count <= 0 || !LaciaControlHooks.Kind(buff, out var kind))
            {
                return;
            }
            var duration = 0.2f;
            // When blocked, no stacks are added and the count is recorded as debt.
            if (!Receive(kind, ref duration, true))
            {
                Debt(buff.buffIndex, count);
                return;
            }
            buffDepth++;
            try
            {
                for (var i = 0; i < count; i++)
                {
                    body.AddBuff(buff);
                }
            }
            finally
            {
                buffDepth--;
            }
            // The lease records exactly the stacks added so Expire removes no more than that.
            var lease = new Lease { buff = buff.buffIndex, count = count };
            leases.Add(lease);
            StartCoroutine(Expire(lease));
        }

        private void Debt(BuffIndex index, int count)
        {
            removalDebt.TryGetValue(index, out var existing);
            removalDebt[index] = existing + count;
        }

        private IEnumerator Expire(Lease lease)
        {
            // WaitForSeconds runs on scaled game time, matching the 0.2 s duration from Receive.
            yield return new WaitForSeconds(0.2f);
            if (!lease.active)
            {
                yield break;
            }
            lease.active = false;
            buffDepth++;
            try
            {
                for (var i = 0; i < lease.count && body.GetBuffCount(lease.buff) > 0; i++)
                {
                    body.RemoveBuff(lease.buff);
                }
            }
            finally
            {
                buffDepth--;
            }
            // The lease's full count becomes debt, so later removals from other sources are
            // absorbed.
            Debt(lease.buff, lease.count);
            leases.Remove(lease);
        }

        internal bool ExternalRemove(BuffIndex index)
        {
            // With a debt of 2, the first two calls return false and the third falls through to
            // the lease check.
            if (removalDebt.TryGetValue(index, out var debt) && debt > 0)
            {
                removalDebt[index] = debt - 1;
                return false;
            }
            var entry = leases.FirstOrDefault(l => l.active && l.buff == index);
            if (entry != null)
            {
                entry.count--;
                if (entry.count <= 0)
                {
                    entry.active = false;
                    leases.Remove(entry);
                }
            }
            // The result tells the caller whether stacks of the buff remain.
            return body.GetBuffCount(index) > 0;
        }

        private static bool IsR(SkillDef def)
        {
            // An R skill is one whose activation state is one of these three state types.
            return def && (def.activationState.stateType == typeof(LaciaTeamDefense) || def.activationState.stateType == typeof(LaciaPVirus) || def.activationState.stateType == typeof(LaciaCrossCharge));
        }

        private static float Interval(GenericSkill slot, SkillDef def)
        {
            var interval = def.GetRechargeInterval(slot);
            // With interval 10, cooldownScale 0.5 and flat reduction 1, max(0.5, 4) is 4, min(10,
            // 4) is 4, and the temporary penalty is added on top.
            return Mathf.Min(interval, Mathf.Max(0.5f, interval * slot.cooldownScale - slot.flatCooldownReduction)) + slot.temporaryCooldownPenalty;
        }

        private void RefundInstalledRs()
        {
            foreach (var slot in GetComponents<GenericSkill>())
            {
                if (IsR(slot.skillDef) && slot.stock < slot.maxStock)
                {
                    // 10% of the remaining time: 8 s left recharges 0.8 s.
                    slot.RunRecharge(Mathf.Max(0f, slot.cooldownRemaining) * 0.1f);
                }
                var activeOverride = (int)CurrentOverride.GetValue(slot);
                // While an override is active, the base skill keeps its own stopwatch, which is
                // advanced by 10% of the time it still needs.
                if (IsR(slot.baseSkill) && activeOverride >= 0 && slot.GetBaseStock() < slot.GetBaseMaxStock())
                {
                    slot.baseRechargeStopwatch += Mathf.Max(0f, Interval(slot, slot.baseSkill) - slot.baseRechargeStopwatch) * 0.1f;
                }
                var skillOverrides = (GenericSkill.SkillOverride[])Overrides.GetValue(slot);
                for (var i = 0; i < skillOverrides.Length; i++)
                {
                    // Inactive overrides keep separate stopwatches; the active one is skipped
                    // because the slot's own recharge covers it.
                    if (i != activeOverride && IsR(skillOverrides[i].skillDef) && skillOverrides[i].stock < skillOverrides[i].skillDef.GetMaxStock(slot))
                    {
                        skillOverrides[i].rechargeStopwatch += Mathf.Max(0f, Interval(slot, skillOverrides[i].skillDef) - skillOverrides[i].rechargeStopwatch) * 0.1f;
                    }
                }
            }
        }

        private void OnDisable() { Clear(); }
        private void OnDestroy() { if (body) { body.onSkillActivatedServer -= OnSkill; } }
    }
}
