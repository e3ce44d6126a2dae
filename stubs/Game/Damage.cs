// Stand-in for the game's damage: damage info and reports, damage types, blast and bullet
// attacks, hurtboxes, the global event manager, kill rewards, experience and team levels, and
// control through SetStateOnHurt. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    [Flags] public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, BypassOneShotProtection = 4, BypassBlock = 1u << 18, DoT = 1u << 25 }
    [Flags] public enum DamageTypeExtended : ulong { Generic = 0, BypassBarrier = 1 }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special, Equipment, Hazard }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public static explicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public HurtBox inflictedHurtbox;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster attackerMaster, victimMaster;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex = TeamIndex.None;
        public readonly BodyIndex victimBodyIndex;
        public readonly bool victimIsElite, victimIsBoss;
        public readonly float damageDealt, combinedHealthBeforeDamage;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt; this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            if (victimBody)
            {
                victimMaster = victimBody.master; victimBodyIndex = victimBody.bodyIndex; victimIsElite = victimBody.isElite;
                victimTeamIndex = victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
                victimIsBoss = victimMaster && victimMaster.isBoss;
            }
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody) { attackerMaster = attackerBody.master; attackerTeamIndex = attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None; }
        }
    }

    public enum DamageMacroPhase { CalculateDamage, ApplyDamage }
    public struct DamageMacroData
    {
        public DamageInfo damageInfo;
        public CharacterBody victimCharacterBody, attackerBody;
        public HealthComponent victimHealthComponent;
        public DamageMacroPhase currentPhase;
        public float damageCalculation;
    }
    /// <summary>The damage pipeline's macro step; the plug-in caps a hit's damage after it.</summary>
    public static class DamageMacroCatalog
    {
        public static void PerformMacro(ref DamageMacroData damageData) { }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    }

    public static class FriendlyFireManager
    {
        /// <summary>
        /// Same-team hits are always refused here, and there is no friendly-fire mode; the game's
        /// manager also honours a friendly-fire setting, such as the one the Chaos artifact turns
        /// on.
        /// </summary>
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => !victim || !victim.body || !victim.body.teamComponent || victim.body.teamComponent.teamIndex != attackerTeamIndex;
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => ShouldDirectHitProceed(victim, attackerTeamIndex);
    }

    public class BlastAttack
    {
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition, hitNormal; public float distanceSqr; }
        public struct Result { public int hitCount; public HitPoint[] hitPoints; }
        public Result Fire()
        {
            var hits = new List<HitPoint>();
            var seen = new HashSet<HealthComponent>();
            foreach (var collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                .Select(c => (c, d: (c.ClosestPoint(position) - position).sqrMagnitude)).OrderBy(p => p.d).Select(p => p.c))
            {
                var box = collider.GetComponent<HurtBox>();
                var health = box ? box.healthComponent : null;
                if (!health || !health.alive || !seen.Add(health)) continue;
                if (health.gameObject == attacker && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                if (health.gameObject != attacker && !FriendlyFireManager.ShouldSplashHitProceed(health, teamIndex)) continue;
                var point = collider.ClosestPoint(position);
                hits.Add(new HitPoint { hurtBox = box, hitPosition = point, hitNormal = (point - position).normalized, distanceSqr = (point - position).sqrMagnitude });
            }
            foreach (var hit in hits)
            {
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(Mathf.Sqrt(hit.distanceSqr) / radius) * .75f : 1f;
                // Only bonusForce reaches the victim in this stub, so baseForce is ignored; the
                // game also pushes each victim away from the blast centre by baseForce.
                var info = new DamageInfo { attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit, position = hit.hitPosition, procCoefficient = procCoefficient, damageType = damageType, inflictedHurtbox = hit.hurtBox, force = bonusForce };
                GlobalEventManager.Deal(hit.hurtBox.healthComponent, info);
            }
            return new Result { hitCount = hits.Count, hitPoints = hits.ToArray() };
        }
    }

    public class BulletAttack
    {
        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float maxDistance = 200f, radius, damage, force, procCoefficient = 1f, minSpread, maxSpread, trajectoryAimAssistMultiplier;
        public uint bulletCount = 1;
        public bool isCrit, smartCollision, allowTrajectoryAimAssist;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask stopperMask = LayerIndex.world.mask;
        public LayerMask hitMask = LayerIndex.entityPrecise.mask | LayerIndex.world.mask;
        public FilterCallback filterCallback = defaultFilterCallback;
        public HitCallback hitCallback = defaultHitCallback;
        public enum FalloffModel { None, DefaultBullet, Buckshot }
        public struct BulletHit { public Vector3 direction, point, surfaceNormal; public float distance; public Collider collider; public HurtBox hitHurtBox; public GameObject entityObject; }
        public delegate bool FilterCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public static readonly FilterCallback defaultFilterCallback = (BulletAttack bullet, ref BulletHit hit) => !hit.entityObject || hit.entityObject != bullet.owner;
        /// <summary>Deals the bullet's damage to a hurtbox's health, with the weapon as inflictor;
        /// returns whether the bullet goes on: past hurtboxes, stopping at anything else (the world).</summary>
        public static readonly HitCallback defaultHitCallback = (BulletAttack bullet, ref BulletHit hit) =>
        {
            if (!hit.hitHurtBox || !hit.hitHurtBox.healthComponent) return false;
            var health = hit.hitHurtBox.healthComponent;
            var ownerBody = bullet.owner ? bullet.owner.GetComponent<TeamComponent>() : null;
            if (ownerBody && !FriendlyFireManager.ShouldDirectHitProceed(health, ownerBody.teamIndex)) return true;
            var info = new DamageInfo { attacker = bullet.owner, inflictor = bullet.weapon, damage = bullet.damage, crit = bullet.isCrit, position = hit.point, procCoefficient = bullet.procCoefficient, damageType = bullet.damageType, inflictedHurtbox = hit.hitHurtBox, force = hit.direction * bullet.force };
            GlobalEventManager.Deal(health, info);
            return true;
        };
        public void Fire()
        {
            var direction = aimVector.normalized;
            // This stub casts one sphere along the aim and ignores bulletCount, minSpread,
            // maxSpread, falloffModel, smartCollision, stopperMask and aim assist, so every hit
            // deals full damage at any distance. The game fires bulletCount bullets spread between
            // minSpread and maxSpread, and under DefaultBullet or Buckshot it lowers damage with
            // distance.
            var hits = Physics.SphereCastAll(origin, Mathf.Max(radius, 0.01f), direction, maxDistance, hitMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance);
            foreach (var raw in hits)
            {
                var box = raw.collider.GetComponent<HurtBox>();
                var hit = new BulletHit { direction = direction, point = raw.distance == 0f ? origin : raw.point, surfaceNormal = raw.normal, distance = raw.distance, collider = raw.collider, hitHurtBox = box, entityObject = box && box.healthComponent ? box.healthComponent.gameObject : raw.collider.gameObject };
                if (!filterCallback(this, ref hit)) continue;
                if (!hitCallback(this, ref hit)) return;
            }
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt;
        private void Awake() => instance = this;
        /// <summary>
        /// Both hooks are empty in this stub, so no on-hit item effects run after damage; in the
        /// game these are where on-hit item procs are applied.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        /// <summary>An attack's hit: the damage, then the on-hit and on-hit-all events.</summary>
        internal static void Deal(HealthComponent victim, DamageInfo info)
        {
            victim.TakeDamage(info);
            if (instance) { instance.OnHitEnemy(info, victim.gameObject); instance.OnHitAll(info, victim.gameObject); }
        }
        /// <summary>Asked by the motor before fall damage; the plug-in's postfix adds its own immunity.</summary>
        public static bool IsImmuneToFallDamage(CharacterBody body) => !body || body.characterMotor == null;
    }

    /// <summary>On a monster: the experience its killer's team earns.</summary>
    public class DeathRewards : MonoBehaviour
    {
        public uint expReward;
        /// <summary>
        /// This stub grants only experience, and does so at once; the game's DeathRewards also pays
        /// the killer gold.
        /// </summary>
        public void OnKilledServer(DamageReport damageReport)
        {
            var attacker = damageReport.attackerBody;
            if (attacker && expReward > 0) ExperienceManager.instance.AwardExperience(transform.position, attacker, expReward);
        }
    }

    public class ExperienceManager : MonoBehaviour
    {
        public static ExperienceManager instance;
        private void Awake() => instance = this;
        public void AwardExperience(Vector3 origin, CharacterBody body, ulong amount)
        {
            // Here the amount goes straight to the team and origin is ignored; the game instead
            // sends experience orbs from that point, which award it when they reach the body.
            if (body && body.teamComponent && TeamManager.instance) TeamManager.instance.GiveTeamExperience(body.teamComponent.teamIndex, amount);
        }
    }

    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance;
        /// <summary>The highest level experience reaches; the curve below stays within ulong up to it.</summary>
        public static readonly uint naturalLevelCap = 90;
        private readonly Dictionary<TeamIndex, ulong> experience = new Dictionary<TeamIndex, ulong>();
        private void Awake() => instance = this;
        /// <summary>Experience needed for a level: 20 for level 2, each level 1.55 times the last step.</summary>
        public static ulong GetExperienceForLevel(uint level) => level <= 1 ? 0UL : (ulong)(20.0 * (Math.Pow(1.55, level - 1) - 1.0) / 0.55);
        public static uint FindLevelForExperience(ulong exp) { uint level = 1; while (level < naturalLevelCap && GetExperienceForLevel(level + 1) <= exp) level++; return level; }
        public ulong GetTeamExperience(TeamIndex teamIndex) => experience.TryGetValue(teamIndex, out var value) ? value : 0UL;
        public uint GetTeamLevel(TeamIndex teamIndex) => FindLevelForExperience(GetTeamExperience(teamIndex));
        public void GiveTeamExperience(TeamIndex teamIndex, ulong amount)
        {
            ulong before = GetTeamExperience(teamIndex);
            experience[teamIndex] = before + amount;
            if (FindLevelForExperience(before + amount) == FindLevelForExperience(before)) return;
            foreach (var member in TeamComponent.GetTeamMembers(teamIndex)) { var body = member.GetComponent<CharacterBody>(); if (body) body.RecalculateStats(); }
        }
        public void SetTeamExperience(TeamIndex teamIndex, ulong amount) => experience[teamIndex] = amount;
    }

    /// <summary>Puts control states on a body's Body machine.</summary>
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public bool canBeStunned = true, canBeFrozen = true, canBeHitStunned = true;
        private EntityStateMachine Target => targetStateMachine ? targetStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
        private void Put(EntityState state, InterruptPriority priority) { var machine = Target; if (machine) machine.SetInterruptState(state, priority); }
        public static void SetStunOnObject(GameObject target, float duration) { var hurt = target ? target.GetComponent<SetStateOnHurt>() : null; if (hurt) hurt.SetStun(duration); }
        public void SetStun(float duration) { if (canBeStunned) Put(new StunState { stunDuration = duration }, InterruptPriority.Pain); }
        public void OverrideStun(float duration) { if (canBeStunned) Put(new StunState { stunDuration = duration }, InterruptPriority.Frozen); }
        public void SetFrozen(float duration) { if (canBeFrozen) Put(new FrozenState { freezeDuration = duration }, InterruptPriority.Frozen); }
        public void SetMidasTouchFrozen(float duration) { if (canBeFrozen) Put(new FrozenState { freezeDuration = duration }, InterruptPriority.Frozen); }
        public void SetShock(float duration) { if (canBeStunned) Put(new ShockState { shockDuration = duration }, InterruptPriority.Pain); }
        public void SetPain() { if (canBeHitStunned) Put(new HurtState(), InterruptPriority.Pain); }
        public void SetImmobilize() { Put(new ImmobilizeState(), InterruptPriority.Pain); }
    }
}
