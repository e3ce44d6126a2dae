// Stand-in for the game's characters: bodies with stats and buffs, health, teams, masters.
// Written from the plug-in's callers; plain versions of the work the plug-in relies on.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using R2API;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public enum ItemIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isCooldown;
        public Sprite iconSprite;
    }

    public class ItemDef : ScriptableObject { public ItemIndex itemIndex = ItemIndex.None; }

    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instances);
        public static event Action<CharacterBody> onBodyStartGlobal;
        public event Action<GenericSkill> onSkillActivatedServer;
        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = .2f, baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower, baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit, baseArmor, levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;
        public bool hideCrosshair, isElite;
        public Transform coreTransform;
        public HurtBox mainHurtBox;
        public CharacterMaster master;
        public int skinIndex;
        internal readonly int[] buffs = new int[64];
        internal readonly List<(BuffIndex index, float timer)> timedBuffs = new List<(BuffIndex, float)>();
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public float maxJumpHeight { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float barrierDecayRate { get; private set; }
        public float level { get; set; } = 1f;
        private bool sprinting;
        public bool isSprinting { get => sprinting; set { if (sprinting == value) return; sprinting = value; RecalculateStats(); } }
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        /// <summary>
        /// This is always true in this stub. In the game it is true only when this instance has
        /// network authority over the body, so code guarded by it runs here for every body.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public VehicleSeat currentVehicle { get; internal set; }
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position + Vector3.up;
        public Vector3 footPosition => transform.position;
        public float radius = .5f;
        public float cooldownMultiplier { get; private set; } = 1f;

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>(); teamComponent = GetComponent<TeamComponent>(); skillLocator = GetComponent<SkillLocator>();
            inputBank = GetComponent<InputBankTest>(); characterMotor = GetComponent<CharacterMotor>(); characterDirection = GetComponent<CharacterDirection>(); modelLocator = GetComponent<ModelLocator>();
            RecalculateStats();
            if (healthComponent) { healthComponent.health = maxHealth; }
        }
        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
        private void Start() { RecalculateStats(); if (healthComponent) healthComponent.health = maxHealth; onBodyStartGlobal?.Invoke(this); }
        private void FixedUpdate() { UpdateBuffs(Time.fixedDeltaTime); }

        internal void OnSkillActivated(GenericSkill skill) => onSkillActivatedServer?.Invoke(skill);

        public void RecalculateStats()
        {
            if (master) level = TeamManager.instance ? TeamManager.instance.GetTeamLevel(master.teamIndex) : 1;
            var args = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.Raise(this, args);
            float levels = level - 1f;
            maxHealth = (baseMaxHealth + levelMaxHealth * levels + args.baseHealthAdd) * (1f + args.healthMultAdd) * args.healthTotalMult;
            regen = (baseRegen + levelRegen * levels + args.baseRegenAdd) * (1f + args.regenMultAdd) * args.regenTotalMult;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * levels + args.baseMoveSpeedAdd) * (1f + args.moveSpeedMultAdd) * args.moveSpeedTotalMult / (1f + args.moveSpeedReductionMultAdd);
            if (isSprinting) moveSpeed *= sprintingSpeedMultiplier;
            if (HasBuff(RoR2Content.Buffs.Entangle) || HasBuff(RoR2Content.Buffs.LunarSecondaryRoot)) moveSpeed = 0f; // rooted
            acceleration = baseAcceleration;
            jumpPower = (baseJumpPower + levelJumpPower * levels + args.baseJumpPowerAdd) * (1f + args.jumpPowerMultAdd) * args.jumpPowerTotalMult;
            maxJumpHeight = jumpPower * jumpPower / (2f * -Physics.gravity.y);
            damage = (baseDamage + levelDamage * levels + args.baseDamageAdd) * (1f + args.damageMultAdd) * args.damageTotalMult;
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * levels + args.baseAttackSpeedAdd) * (1f + args.attackSpeedMultAdd) * args.attackSpeedTotalMult / (1f + args.attackSpeedReductionMultAdd);
            crit = (baseCrit + levelCrit * levels + args.critAdd) * args.critTotalMult;
            armor = (baseArmor + levelArmor * levels + args.armorAdd) * args.armorTotalMult;
            barrierDecayRate = maxHealth / 30f * args.barrierDecayMult;
            cooldownMultiplier = args.allSkills.cooldownMultiplier;
            if (skillLocator) foreach (var skill in skillLocator.allSkills) { skill.cooldownScale = cooldownMultiplier; skill.RecalculateValues(); }
            if (healthComponent && healthComponent.health > maxHealth) healthComponent.health = maxHealth;
        }

        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public int GetBuffCount(BuffIndex buffType) => buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void AddBuff(BuffIndex buffType)
        {
            if (buffType < 0) return;
            var def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack && buffs[(int)buffType] > 0) return;
            buffs[(int)buffType]++;
            RecalculateStats();
        }
        public void AddUnmanagedBuff(BuffIndex buffType, int count) { for (int i = 0; i < count; i++) AddBuff(buffType); }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType)
        {
            if (buffType < 0 || buffs[(int)buffType] <= 0) return;
            buffs[(int)buffType]--;
            RecalculateStats();
        }
        public void AddTimedBuff(BuffDef buffDef, float duration) { if (buffDef) AddTimedBuff(buffDef.buffIndex, duration); }
        public void AddTimedBuff(BuffIndex buffType, float duration)
        {
            if (buffType < 0) return;
            var def = BuffCatalog.GetBuffDef(buffType);
            int existing = timedBuffs.FindIndex(t => t.index == buffType);
            if (def && !def.canStack && existing >= 0)
            {
                if (timedBuffs[existing].timer < duration) timedBuffs[existing] = (buffType, duration);
                return;
            }
            timedBuffs.Add((buffType, duration));
            AddBuff(buffType);
        }
        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (!buffDef) return;
            var index = buffDef.buffIndex;
            if (GetBuffCount(index) < maxStacks) { AddTimedBuff(index, duration); return; }
            // At the cap, the oldest stack's timer is refreshed instead of adding one.
            int oldest = -1;
            for (int i = 0; i < timedBuffs.Count; i++) if (timedBuffs[i].index == index && (oldest < 0 || timedBuffs[i].timer < timedBuffs[oldest].timer)) oldest = i;
            if (oldest >= 0) timedBuffs[oldest] = (index, duration);
        }
        public void AddTimedBuffDontRefreshDuration(BuffIndex buffType, float duration)
        {
            if (buffType < 0) return;
            var def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack && timedBuffs.Any(t => t.index == buffType)) return;
            timedBuffs.Add((buffType, duration));
            AddBuff(buffType);
        }
        public void ClearTimedBuffs(BuffDef buffDef) { if (buffDef) ClearTimedBuffs(buffDef.buffIndex); }
        public void ClearTimedBuffs(BuffIndex buffType)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].index == buffType) { timedBuffs.RemoveAt(i); RemoveBuff(buffType); }
        }
        public void UpdateBuffs(float deltaTime)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (index, timer) = timedBuffs[i];
                timer -= deltaTime;
                if (timer > 0f) { timedBuffs[i] = (index, timer); continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(index);
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, shield, barrier;
        public float adaptiveArmorValue;
        public bool godMode;
        public CharacterBody body { get; private set; }
        public bool alive => health > 0f && !destroyedBody;
        private bool destroyedBody;
        public float fullHealth => body ? body.maxHealth : 100f;
        public float combinedHealth => health + shield + barrier;
        /// <summary>
        /// This stub adds the current shield value. The game adds the body's maximum shield here.
        /// </summary>
        public float fullCombinedHealth => fullHealth + shield;
        public float Networkbarrier { get => barrier; set => barrier = value; }
        private void Awake() => body = GetComponent<CharacterBody>();
        private void FixedUpdate()
        {
            if (!alive || !body) return;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - body.barrierDecayRate * Time.fixedDeltaTime);
            if (body.regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }
        public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(barrier + value, fullCombinedHealth); }
        /// <summary>
        /// This stub ignores procChainMask and nonRegen and only raises health, up to fullHealth.
        /// The game passes both on to its heal handling.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }
        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            // This stub has no server check. In the game, TakeDamage warns and returns when it is
            // called off the server.
            if (!alive || godMode || damageInfo.rejected) return;
            var attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            var data = new DamageMacroData { damageInfo = damageInfo, victimCharacterBody = body, victimHealthComponent = this, attackerBody = attacker };
            data.currentPhase = DamageMacroPhase.CalculateDamage;
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= 2f;
            if (body && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0) amount *= ArmorFactor(body.armor + adaptiveArmorValue);
            data.damageCalculation = amount;
            DamageMacroCatalog.PerformMacro(ref data);
            amount = data.damageCalculation;
            if (damageInfo.rejected || amount <= 0f) return;
            float dealt = amount;
            // Shield never absorbs damage in this stub: barrier takes its share, then the rest
            // comes off health. In the game, shield takes damage before health.
            if (barrier > 0f && (damageInfo.damageType.damageTypeExtended & DamageTypeExtended.BypassBarrier) == 0)
            {
                float taken = Mathf.Min(barrier, amount); barrier -= taken; amount -= taken;
            }
            health -= amount;
            lastHitAttacker = damageInfo.attacker;
            var report = new DamageReport(damageInfo, this, dealt, health + amount);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0f) { health = 0f; Die(report); }
        }
        public GameObject lastHitAttacker { get; private set; }
        /// <summary>Armour as the game applies it: 100 / (100 + armour), or 2 - 100 / (100 - armour) below zero.</summary>
        public static float ArmorFactor(float armor) => armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
        private void Die(DamageReport report)
        {
            destroyedBody = true;
            var rewards = GetComponent<DeathRewards>();
            if (rewards) rewards.OnKilledServer(report);
            BossGroup.OnMemberDied(body);
            if (body && body.master) body.master.OnBodyDeath(body);
            // This stub destroys the body's object at once. In the game, the body's death
            // behaviour plays out before the object goes away.
            Destroy(gameObject);
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent> members = new List<TeamComponent>();
        public TeamIndex teamIndex;
        public CharacterBody body => GetComponent<CharacterBody>();
        private void OnEnable() => members.Add(this);
        private void OnDisable() => members.Remove(this);
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => members.Where(m => m && m.teamIndex == teamIndex).ToList().AsReadOnly();
    }

    public struct ProcChainMask { }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        public bool isBoss;
        private CharacterBody body;
        public CharacterBody GetBody() => body;
        public Loadout loadout = new Loadout();
        /// <summary>Spawns this master's body prefab, seated with its loadout's skin.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var instance = Instantiate(bodyPrefab, position, rotation);
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            body.skinIndex = (int)loadout.skin;
            var team = instance.GetComponent<TeamComponent>(); if (team) team.teamIndex = teamIndex;
            loadout.Apply(body);
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return body;
        }
        internal void OnBodyDeath(CharacterBody dead) { if (body == dead) body = null; }
    }

    /// <summary>The loadout the host's command line picks: a skin and the variant of each skill slot.</summary>
    public class Loadout
    {
        public uint skin;
        public readonly int[] variants = new int[4];
        internal void Apply(CharacterBody body)
        {
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)skin);
            if (!body.skillLocator) return;
            var slots = new[] { body.skillLocator.primary, body.skillLocator.secondary, body.skillLocator.utility, body.skillLocator.special };
            for (int i = 0; i < 4; i++)
                if (slots[i] && slots[i].skillFamily && variants[i] < slots[i].skillFamily.variants.Length) slots[i].SetBaseSkill(slots[i].skillFamily.variants[variants[i]].skillDef);
        }
    }
}
