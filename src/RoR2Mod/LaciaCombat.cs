/*
 * Holds the combat rules for the Lacia body: stat changes, per-hit damage scaling and caps, fall
 * immunity, skill-recharge gating, and server-side helpers that deal blast and single-target
 * damage. Initialize hooks these rules into stat recalculation, damage processing, fall checks,
 * damage macros and skill recharge. Each hit passes through BeforeDamage, which scales it and
 * records a DamageSnapshot, and then AfterDamage, which uses that snapshot to measure real health
 * lost, apply effects and put the damage value back. LaciaDamageStamp and LaciaRefundGroup travel
 * on inflictor objects to fix a hit's scale and grant at most one cooldown refund, while
 * LaciaSharedCloak manages a cloak buff it added on the server.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Lacia.RoR2Mod
{
    public static class LaciaCombat
    {
        public const float ShieldDuration = 3f;
        public const float CloakDuration = 5f;
        public const float UtilityMoveSpeedMultiplier = 1.45f;
        public const float UtilityEffectScale = 1.17f;
        public const float CloakShareRadius = 24f;
        /// <summary>
        /// Seconds after each Grant during which activating a combat skill does not break the
        /// shared cloak.
        /// </summary>
        public const float CloakAttackProtection = 2.5f;
        /// <summary>
        /// Bounds for the capped primary rate; attack speed 1 gives 1.25 and attack speed 3 gives
        /// 2.5.
        /// </summary>
        public const float PrimaryMinRate = 1.25f;
        public const float PrimaryMaxRate = 2.5f;
        public const float ElectronicPrimaryRate = 1.75f;
        /// <summary>
        /// Several hooks test a buff field before using it, so a null field just turns that effect
        /// off.
        /// </summary>
        public static BuffDef Vulnerable, TeamBuff, LandingSpeed, ProjectileShield, PVirus, CrossSlow, CrossSilence;
        /// <summary>
        /// Passed from the TakeDamageProcess prefix to its postfix: the damage as it came in,
        /// combined health before the hit, the attacking body, and whether the victim should gain
        /// Vulnerable.
        /// </summary>
        public struct DamageSnapshot { public float input, health; public CharacterBody attacker; public bool marked; }
        /// <summary>
        /// Delegates bound to CharacterBody property setters let AfterStats overwrite stats that
        /// RecalculateStats has already computed.
        /// </summary>
        private static readonly System.Action<CharacterBody, float> SetArmor = AccessTools.MethodDelegate<System.Action<CharacterBody, float>>(AccessTools.PropertySetter(typeof(CharacterBody), "armor"));
        private static readonly System.Action<CharacterBody, float> SetCrit = AccessTools.MethodDelegate<System.Action<CharacterBody, float>>(AccessTools.PropertySetter(typeof(CharacterBody), "crit"));
        private static readonly System.Action<CharacterBody, float> SetAttackSpeed = AccessTools.MethodDelegate<System.Action<CharacterBody, float>>(AccessTools.PropertySetter(typeof(CharacterBody), "attackSpeed"));
        private static readonly System.Action<CharacterBody, float> SetMoveSpeed = AccessTools.MethodDelegate<System.Action<CharacterBody, float>>(AccessTools.PropertySetter(typeof(CharacterBody), "moveSpeed"));
        private static readonly System.Action<CharacterBody, float> SetJumpPower = AccessTools.MethodDelegate<System.Action<CharacterBody, float>>(AccessTools.PropertySetter(typeof(CharacterBody), "jumpPower"));
        private static readonly System.Action<CharacterBody, float> SetJumpHeight = AccessTools.MethodDelegate<System.Action<CharacterBody, float>>(AccessTools.PropertySetter(typeof(CharacterBody), "maxJumpHeight"));
        public static float PrimaryRate(float attackSpeed) { return Mathf.Clamp(attackSpeed, PrimaryMinRate, PrimaryMaxRate); }
        /// <summary>
        /// True only when the primary skill's activation state is LaciaElectronicPrimary;
        /// StandardCombatSystem makes the same check against LaciaPrimary.
        /// </summary>
        public static bool ElectronicSystem(CharacterBody body)
        {
            return body && body.skillLocator && body.skillLocator.primary && body.skillLocator.primary.skillDef &&
                   body.skillLocator.primary.skillDef.activationState.stateType == typeof(LaciaElectronicPrimary);
        }
        public static bool PrimaryUncapped(CharacterBody body) { return body && TeamBuff && body.HasBuff(TeamBuff); }
        /// <summary>
        /// Capped: electronic stays at 1.75 and others clamp, so attack speed 3 gives 2.5. With
        /// TeamBuff the cap is lifted: attack speed 2 gives 3.5 for electronic and 2 for others;
        /// the 0.01 floor keeps the rate positive.
        /// </summary>
        public static float PrimaryRate(CharacterBody body)
        {
            if (!PrimaryUncapped(body)) return ElectronicSystem(body) ? ElectronicPrimaryRate : PrimaryRate(body.attackSpeed);
            return ElectronicSystem(body) ? ElectronicPrimaryRate * Mathf.Max(0.01f, body.attackSpeed) : Mathf.Max(PrimaryMinRate, body.attackSpeed);
        }
        /// <summary>
        /// A missing component on either body gives false, as do a dead target, the same team, or a
        /// neutral target.
        /// </summary>
        public static bool Enemy(CharacterBody owner, CharacterBody target)
        {
            return owner && target && target.healthComponent && target.healthComponent.alive && target.teamComponent && owner.teamComponent &&
                   target.teamComponent.teamIndex != owner.teamComponent.teamIndex && target.teamComponent.teamIndex != TeamIndex.Neutral;
        }
        /// <summary>
        /// Only bodies with a LaciaController scale. For the standard primary, each point of attack
        /// speed above 2.5 adds 0.5 unless TeamBuff lifts the rate cap, and each crit point above
        /// 100 adds 0.005. Attack speed 3 and crit 120 give 1.35, and PVirus turns that into 2.16.
        /// </summary>
        public static float DamageScale(CharacterBody body)
        {
            if (!body || !body.GetComponent<LaciaController>()) return 1f;
            bool standard = StandardCombatSystem(body);
            float primary = standard ? 1f + (PrimaryUncapped(body) ? 0f : 0.5f * Mathf.Max(0f, body.attackSpeed - PrimaryMaxRate)) + 0.005f * Mathf.Max(0f, body.crit - 100f) : 1f;
            return primary * (body.HasBuff(PVirus) ? 1.6f : 1f);
        }
        public static bool StandardCombatSystem(CharacterBody body)
        {
            return body && body.skillLocator && body.skillLocator.primary && body.skillLocator.primary.skillDef &&
                   body.skillLocator.primary.skillDef.activationState.stateType == typeof(LaciaPrimary);
        }
        /// <summary>
        /// Clears existing timed stacks before adding one, so the buff's timer resets to the given
        /// seconds instead of stacking.
        /// </summary>
        public static void Refresh(CharacterBody body, BuffDef buff, float seconds)
        {
            if (!NetworkServer.active || !body || !buff) return;
            body.ClearTimedBuffs(buff);
            body.AddTimedBuff(buff, seconds);
        }
        /// <summary>
        /// Server only; returns an empty result otherwise. Crit is rolled once for the whole blast.
        /// There is no falloff or force, and the owner is never hit. Stun is applied to the object
        /// of each hit point, then the explosion effect plays.
        /// </summary>
        public static BlastAttack.Result Blast(CharacterBody owner, Vector3 point, float damage, float radius, float stun, GameObject source = null,
            DamageSource damageSource = DamageSource.NoneSpecified, float procCoefficient = 1f)
        {
            if (!NetworkServer.active || !owner) return default(BlastAttack.Result);
            var combo = (DamageTypeCombo)DamageType.Generic;
            combo.damageSource = damageSource;
            var blast = new BlastAttack { attacker = owner.gameObject, inflictor = source ? source : owner.gameObject, teamIndex = owner.teamComponent.teamIndex,
                position = point, radius = radius, baseDamage = damage, damageType = combo, baseForce = 0f, bonusForce = Vector3.zero,
                crit = Util.CheckRoll(owner.crit, owner.master), procCoefficient = procCoefficient, falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf };
            var result = blast.Fire();
            if (stun > 0f && result.hitPoints != null) foreach (var hit in result.hitPoints) if (hit.hurtBox && hit.hurtBox.healthComponent) SetStateOnHurt.SetStunOnObject(hit.hurtBox.healthComponent.gameObject, stun);
            LaciaNativeCombatEffects.Explosion(owner, point, radius);
            return result;
        }
        /// <summary>
        /// Applies damage directly, then raises the on-hit events itself so on-hit item effects
        /// still trigger. The hurtbox falls back to the target's main hurtbox.
        /// </summary>
        public static void Hit(CharacterBody owner, HealthComponent target, float damage, Vector3 point, GameObject source = null,
            DamageSource damageSource = DamageSource.NoneSpecified, HurtBox hurtBox = null, float procCoefficient = 1f)
        {
            if (!NetworkServer.active || !owner || !target) return;
            var combo = (DamageTypeCombo)DamageType.Generic;
            combo.damageSource = damageSource;
            var info = new DamageInfo { attacker = owner.gameObject, inflictor = source ? source : owner.gameObject, damage = damage,
                damageType = combo, inflictedHurtbox = hurtBox ? hurtBox : target.body ? target.body.mainHurtBox : null, position = point,
                force = Vector3.zero, crit = Util.CheckRoll(owner.crit, owner.master), procCoefficient = procCoefficient };
            target.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
            GlobalEventManager.instance.OnHitAll(info, target.gameObject);
        }
        /// <summary>
        /// Wires every hook used here; the stat hook, recalculation postfix and damage prefix and
        /// postfix all depend on the buff fields and components read below.
        /// </summary>
        public static void Initialize(Harmony harmony)
        {
            RecalculateStatsAPI.GetStatCoefficients += Stats;
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"), postfix: new HarmonyMethod(typeof(LaciaCombat), nameof(AfterStats)));
            harmony.Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"), prefix: new HarmonyMethod(typeof(LaciaCombat), nameof(BeforeDamage)), postfix: new HarmonyMethod(typeof(LaciaCombat), nameof(AfterDamage)));
            harmony.Patch(AccessTools.Method(typeof(GlobalEventManager), "IsImmuneToFallDamage"), postfix: new HarmonyMethod(typeof(LaciaCombat), nameof(FallImmunity)));
            harmony.Patch(AccessTools.Method(typeof(DamageMacroCatalog), "PerformMacro", new[] { typeof(DamageMacroData).MakeByRefType() }), postfix: new HarmonyMethod(typeof(LaciaCombat), nameof(CapDefenseDamage)));
            harmony.Patch(AccessTools.Method(typeof(GenericSkill), "RunRecharge", new[] { typeof(float), typeof(bool) }), prefix: new HarmonyMethod(typeof(LaciaCombat), nameof(AllowRecharge)));
            harmony.Patch(AccessTools.Method(typeof(GenericSkill), "RechargeBaseSkill"), prefix: new HarmonyMethod(typeof(LaciaCombat), nameof(AllowRecharge)));
        }
        /// <summary>
        /// A Harmony prefix on both recharge methods, where returning false skips the original
        /// recharge. Skills of bodies without LaciaController always recharge. The cross controller
        /// may block a skill. A LaciaChargeState skill pauses while its state machine's current
        /// charge state reports Holding. Stamp refunds go through RunRecharge, so this gate can
        /// stop them too.
        /// </summary>
        public static bool AllowRecharge(GenericSkill __instance)
        {
            if (!__instance || !__instance.characterBody || !__instance.characterBody.GetComponent<LaciaController>() || !__instance.skillDef) return true;
            var cross = __instance.GetComponent<LaciaCrossController>();
            if (cross && cross.BlockRecharge(__instance)) return false;
            return !(__instance.skillDef.activationState.stateType == typeof(LaciaChargeState) && __instance.stateMachine &&
                   __instance.stateMachine.state is LaciaChargeState charge) || !charge.Holding;
        }
        /// <summary>
        /// During the CalculateDamage phase it caps one hit on a TeamBuff holder at a quarter of
        /// max health; 400 max health caps a hit at 100. DoT, BypassBlock and BypassBarrier damage
        /// skip the cap.
        /// </summary>
        private static void CapDefenseDamage(ref DamageMacroData damageData)
        {
            if (!NetworkServer.active || damageData.currentPhase != DamageMacroPhase.CalculateDamage) return;
            var body = damageData.victimCharacterBody; var info = damageData.damageInfo;
            if (!body || !TeamBuff || !body.HasBuff(TeamBuff) || info == null || info.rejected) return;
            const DamageType unavoidable = DamageType.DoT | DamageType.BypassBlock;
            if ((info.damageType.damageType & unavoidable) != 0 || (info.damageType.damageTypeExtended & DamageTypeExtended.BypassBarrier) != 0) return;
            damageData.damageCalculation = Mathf.Min(damageData.damageCalculation, body.maxHealth * 0.25f);
        }
        /// <summary>
        /// Only ever sets the result to true, so immunity granted elsewhere is never taken away.
        /// </summary>
        private static void FallImmunity(CharacterBody body, ref bool __result)
        {
            var controller = body ? body.GetComponent<LaciaController>() : null;
            if (controller && controller.UtilityFallProtected) __result = true;
        }
        /// <summary>
        /// TeamBuff scales seven totals by 1.3, cuts cooldowns to 0.7 and stops barrier decay. The
        /// speed multipliers stack: TeamBuff, CrossSlow and LandingSpeed together give 1.3 × 0.5 ×
        /// 1.45 = 0.9425.
        /// </summary>
        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (TeamBuff && body.HasBuff(TeamBuff))
            {
                args.healthTotalMult *= 1.3f; args.damageTotalMult *= 1.3f; args.regenTotalMult *= 1.3f; args.moveSpeedTotalMult *= 1.3f;
                args.attackSpeedTotalMult *= 1.3f; args.armorTotalMult *= 1.3f; args.critTotalMult *= 1.3f; args.allSkills.cooldownMultiplier *= 0.7f;
                args.barrierDecayMult = 0f;
            }
            if (CrossSlow && body.HasBuff(CrossSlow)) args.moveSpeedTotalMult *= 0.5f;
            if (LandingSpeed && body.HasBuff(LandingSpeed)) args.moveSpeedTotalMult *= UtilityMoveSpeedMultiplier;
        }
        /// <summary>
        /// Runs after RecalculateStats, so these flat additions come after the 1.3 multipliers from
        /// Stats. Armor erosion applies to any body carrying the component.
        /// </summary>
        private static void AfterStats(CharacterBody __instance)
        {
            if (TeamBuff && __instance.HasBuff(TeamBuff)) { SetArmor(__instance, __instance.armor + 30f); SetCrit(__instance, __instance.crit + 30f); SetAttackSpeed(__instance, __instance.attackSpeed + 0.75f); }
            var erosion = __instance.GetComponent<LaciaArmorErosion>();
            if (erosion) SetArmor(__instance, __instance.armor - erosion.Amount);
            if (PVirus && __instance.HasBuff(PVirus) && __instance.GetComponent<LaciaController>())
            {
                // Jump height grows with the square of launch speed, so scaling jump power by √0.8
                // matches the 0.8 cut to maximum jump height.
                SetMoveSpeed(__instance, __instance.moveSpeed * 0.8f); SetJumpPower(__instance, __instance.jumpPower * Mathf.Sqrt(0.8f));
                SetJumpHeight(__instance, __instance.maxJumpHeight * 0.8f);
            }
        }
        /// <summary>
        /// The snapshot is filled before the early return so AfterDamage can always restore the
        /// incoming damage.
        /// </summary>
        private static void BeforeDamage(HealthComponent __instance, DamageInfo damageInfo, out DamageSnapshot __state)
        {
            __state = new DamageSnapshot { input = damageInfo.damage, health = __instance.combinedHealth,
                attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null };
            if (!NetworkServer.active || damageInfo.rejected || damageInfo.damage <= 0f) return;
            var attacker = __state.attacker; var victim = __instance.body;
            __state.marked = attacker && attacker.GetComponent<LaciaController>() && Enemy(attacker, victim);
            var stamp = damageInfo.inflictor ? damageInfo.inflictor.GetComponent<LaciaDamageStamp>() : null;
            // A stamp's scale replaces the attacker's live DamageScale.
            if (attacker) damageInfo.damage *= stamp ? stamp.scale : DamageScale(attacker);
            // Each Vulnerable stack adds 10%, counting at most three, so the most this gives is
            // ×1.3.
            if (victim) damageInfo.damage *= 1f + 0.1f * Mathf.Min(3, victim.GetBuffCount(Vulnerable));
            var pierce = damageInfo.inflictor ? damageInfo.inflictor.GetComponent<LaciaCrossHitStamp>() : null;
            // Rescales damage by the ratio of armor multipliers, as if the victim's armor,
            // including adaptive armor, were lowered by Penetration.
            if (pierce && pierce.Penetration > 0f && victim)
            {
                float armor = victim.armor + LaciaCrossRules.AdaptiveArmor(__instance);
                damageInfo.damage *= LaciaCrossRules.ArmorMultiplier(armor - pierce.Penetration) / LaciaCrossRules.ArmorMultiplier(armor);
            }
        }
        /// <summary>
        /// Damage taken is the drop in combined health, clamped at zero, so it counts shield and
        /// barrier loss.
        /// </summary>
        private static void AfterDamage(HealthComponent __instance, DamageInfo damageInfo, DamageSnapshot __state)
        {
            float taken = Mathf.Max(0f, __state.health - __instance.combinedHealth);
            if (NetworkServer.active && !damageInfo.rejected && taken > 0f)
            {
                // Vulnerable lasts 6 seconds, capped at three stacks, and the attacker's
                // controller remembers this victim.
                if (__state.marked) { __instance.body.AddTimedBuff(Vulnerable, 6f, 3); __state.attacker.GetComponent<LaciaController>().LastAttacked = __instance.body; }
                // TeamBuff attackers heal 3% of the damage taken.
                if (__state.attacker && __state.attacker.HasBuff(TeamBuff) && __state.attacker.healthComponent.alive) __state.attacker.healthComponent.Heal(taken * 0.03f, default(ProcChainMask), true);
                var stamp = damageInfo.inflictor ? damageInfo.inflictor.GetComponent<LaciaDamageStamp>() : null;
                // A stamp refunds once. A shared group lets only the first of its stamps actually
                // recharge, though every stamp still marks itself refunded.
                if (stamp && stamp.refundSkill && !stamp.refunded && (!stamp.refundRequiresEnemy || Enemy(__state.attacker, __instance.body)))
                {
                    stamp.refunded = true;
                    if (stamp.refundGroup == null || stamp.refundGroup.TryConsume()) stamp.refundSkill.RunRecharge(stamp.refundSeconds);
                }
            }
            // Restoring the incoming value means code reading damageInfo after TakeDamage, such as
            // Hit's on-hit events, sees the unscaled damage.
            damageInfo.damage = __state.input;
        }
    }
    /// <summary>
    /// Adds a single cloak stack on the server and removes only the stack it added. Grant(5) at
    /// t=10 expires at 15 and is protected until 12.5. A later Grant(2) at t=11 keeps expiry at 15
    /// but extends protection to 13.5.
    /// </summary>
    public sealed class LaciaSharedCloak : MonoBehaviour
    {
        private CharacterBody body; private float expiresAt, attackBreakAllowedAt; private bool ownsCloak;
        public bool AttackBreakProtected => ownsCloak && Time.time < attackBreakAllowedAt && Time.time < expiresAt;
        /// <summary>
        /// The skill handler is unsubscribed again in OnDestroy.
        /// </summary>
        private void Awake() { body = GetComponent<CharacterBody>(); if (body) body.onSkillActivatedServer += OnSkill; }
        public void Grant(float seconds)
        {
            if (!NetworkServer.active || !body) return;
            if (!ownsCloak) { body.AddBuff(RoR2Content.Buffs.Cloak); ownsCloak = true; }
            expiresAt = Mathf.Max(expiresAt, Time.time + seconds);
            attackBreakAllowedAt = Time.time + LaciaCombat.CloakAttackProtection;
        }
        public void Break()
        {
            if (!NetworkServer.active || !body || !ownsCloak) return;
            ownsCloak = false; if (body.HasBuff(RoR2Content.Buffs.Cloak)) body.RemoveBuff(RoR2Content.Buffs.Cloak);
        }
        /// <summary>
        /// Combat skills break the cloak only while it is still timed and outside the protection
        /// window.
        /// </summary>
        private void OnSkill(GenericSkill skill)
        {
            if (NetworkServer.active && body && Time.time < expiresAt && !AttackBreakProtected && skill && skill.isCombatSkill) Break();
        }
        private void FixedUpdate()
        {
            // Ends when the body dies, time runs out, or the buff is removed from outside. On
            // clients ownsCloak is never set, so the component removes itself on its first
            // FixedUpdate.
            if (!body || !body.healthComponent || !body.healthComponent.alive || !ownsCloak || Time.time >= expiresAt || !body.HasBuff(RoR2Content.Buffs.Cloak)) { Break(); Destroy(this); }
        }
        private void OnDestroy() { Break(); if (body) body.onSkillActivatedServer -= OnSkill; }
    }
    /// <summary>
    /// Shared by several stamps so that only the first TryConsume returns true.
    /// </summary>
    public sealed class LaciaRefundGroup
    {
        private bool consumed;
        public bool TryConsume() { if (consumed) return false; consumed = true; return true; }
    }
    /// <summary>
    /// Attached to an inflictor. BeforeDamage reads scale, and AfterDamage uses the refund fields
    /// to run refundSeconds of recharge on refundSkill, optionally only for hits on enemies.
    /// </summary>
    public sealed class LaciaDamageStamp : MonoBehaviour
    {
        public GenericSkill refundSkill;
        public bool refunded;
        public bool refundRequiresEnemy;
        public LaciaRefundGroup refundGroup;
        public float scale = 1f;
        public float refundSeconds = 1f;
    }
}
