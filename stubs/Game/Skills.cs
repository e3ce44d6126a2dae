// Stand-in for the game's skills and entity states: skill definitions and families, skill slots
// with stock and recharge, state machines with interrupt priorities, and the native states the
// plug-in reads or patches. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool mustKeyPress, isCombatSkill = true, cancelSprintingOnActivation = true, canceledFromSprinting, beginSkillCooldownOnSkillEnd;
        public virtual bool CanExecute(GenericSkill skillSlot) => skillSlot.stock >= requiredStock && (!skillSlot.stateMachine || skillSlot.stateMachine.CanInterruptState(interruptPriority));
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        /// <summary>
        /// This stub never stops sprinting, even when cancelSprintingOnActivation is set. The
        /// game's SkillDef sets the body's isSprinting to false on activation when that flag is on.
        /// </summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stock -= stockToConsume;
            if (skillSlot.stateMachine) skillSlot.stateMachine.SetInterruptState(EntityStateCatalog.InstantiateState(activationState.stateType), interruptPriority);
            if (skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = Array.Empty<Variant>();
        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[0].skillDef : null;
        [Serializable] public struct Variant { public SkillDef skillDef; public UnlockableDef unlockableDef; public ViewablesCatalog.Node viewableNode; }
    }
}

namespace RoR2
{
    public class UnlockableDef : ScriptableObject { }
    public static class ViewablesCatalog { public class Node { public Node(string name, bool isFolder, Node parent = null) { } } }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] private SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef => currentSkillOverride >= 0 ? skillOverrides[currentSkillOverride].skillDef : baseSkill;
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public int stock, maxStock = 1;
        public float rechargeStopwatch, baseRechargeStopwatch, cooldownScale = 1f, flatCooldownReduction, temporaryCooldownPenalty;
        public bool isCombatSkill => skillDef && skillDef.isCombatSkill;
        private SkillOverride[] skillOverrides = Array.Empty<SkillOverride>();
        private int currentSkillOverride = -1;
        public sealed class SkillOverride { public object source; public SkillDef skillDef; public SkillOverridePriority priority; public int stock; public float rechargeStopwatch; }
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }
        public float baseRechargeInterval => skillDef ? skillDef.GetRechargeInterval(this) : 0f;
        public float finalRechargeInterval => Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction) + temporaryCooldownPenalty;
        public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            if (!baseSkill && _skillFamily) SetBaseSkill(_skillFamily.defaultSkillDef);
        }
        public void SetBaseSkill(SkillDef def)
        {
            baseSkill = def;
            if (!characterBody) characterBody = GetComponent<CharacterBody>();
            stateMachine = def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
            RecalculateValues();
            stock = maxStock; rechargeStopwatch = 0f;
        }
        public int GetBaseMaxStock() => skillDef ? skillDef.GetMaxStock(this) : 1;
        public int GetBaseStock() => stock;
        public void RecalculateValues() { maxStock = GetBaseMaxStock(); if (stock > maxStock) stock = maxStock; }
        private void FixedUpdate() => RunRecharge(Time.fixedDeltaTime, false);
        public void RunRecharge(float dt, bool ignoreCooldownScale = false)
        {
            RechargeBaseSkill(dt);
            if (!skillDef || stock >= maxStock) return;
            if (!skillDef.beginSkillCooldownOnSkillEnd || !stateMachine || stateMachine.state == null || stateMachine.state.GetType() != skillDef.activationState.stateType) rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval) RestockSteplike();
        }
        public void RechargeBaseSkill(float dt) { baseRechargeStopwatch += dt; }
        private void RestockSteplike()
        {
            if (stock < maxStock) { stock = Mathf.Min(maxStock, stock + (skillDef ? skillDef.rechargeStock : 1)); rechargeStopwatch = 0f; temporaryCooldownPenalty = 0f; }
        }
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            if (stock < maxStock && rechargeStopwatch < 0f) rechargeStopwatch = 0f;
            return true;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public GenericSkill[] allSkills => GetComponents<GenericSkill>();
        [Serializable] public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        private EntityState nextState;
        public CharacterBody commonComponents { get; private set; }
        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) => gameObject ? gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName) : null;
        private void Awake() { commonComponents = GetComponent<CharacterBody>(); }
        private void Start() { if (state != null) return; var queued = nextState; SetState(EntityStateCatalog.InstantiateState(initialStateType.stateType ?? mainStateType.stateType ?? typeof(Idle))); nextState = queued; }
        public void SetNextState(EntityState newNextState) { newNextState.outer = this; nextState = newNextState; }
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType ?? typeof(Idle)));
        public bool CanInterruptState(InterruptPriority interruptPriority) => state == null || (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }
        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            if (state != null) { state.ModifyNextState(newState); state.OnExit(); }
            state = newState;
            state.OnEnter();
        }
        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state == null) return;
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
            if (nextState != null) SetState(nextState);
        }
        private void Update() { if (state != null) { state.age += Time.deltaTime; state.Update(); } }
        private void OnDestroy() { if (state != null) state.OnExit(); }
    }

    public class NetworkStateMachine : MonoBehaviour { }

    public static class EntityStateCatalog
    {
        internal static readonly List<Type> stateTypes = new List<Type>();
        public static EntityState InstantiateState(Type stateType) => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        private Type type;
        public SerializableEntityStateType(Type stateType) { type = stateType; }
        public Type stateType { get => type; set => type = value; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected bool isAuthority => RoR2.Util.HasEffectiveAuthority(outer.gameObject);
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual void ModifyNextState(EntityState nextState) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;
        public override void OnEnter()
        {
            var body = characterBody;
            if (body) { attackSpeedStat = body.attackSpeed; damageStat = body.damage; critStat = body.crit; moveSpeedStat = body.moveSpeed; }
        }
        protected Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);
        /// <summary>
        /// duration and snap are ignored in this stub: the body turns to the aim at once and no aim
        /// timer is set. The game keeps the body facing its aim for duration seconds.
        /// </summary>
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false) { if (characterDirection) characterDirection.forward = new Vector3(aimRay.direction.x, 0f, aimRay.direction.z); }
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { if (inputBank) inputBank.AddRecoil(verticalMin, verticalMax, horizontalMin, horizontalMax); }
    }

    public class BaseSkillState : BaseState
    {
        /// <summary>
        /// This stub finds the button by matching this state's type to a slot's activation state.
        /// The game instead reads the button of the skill slot that started the state.
        /// </summary>
        protected bool IsKeyDownAuthority()
        {
            var bank = inputBank; var skills = skillLocator;
            if (!bank || !skills) return false;
            // The button of the slot whose skill runs this state.
            int slot = Array.FindIndex(new[] { skills.primary, skills.secondary, skills.utility, skills.special }, s => s && s.skillDef && s.skillDef.activationState.stateType == GetType());
            return slot >= 0 && bank.IsDown(slot);
        }
    }

    public class Idle : EntityState { }

    /// <summary>The main state of a character's body machine: movement, jumping and the skill buttons.</summary>
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate() { base.FixedUpdate(); HandleMovements(); ProcessJump(); PerformInputs(); }
        protected virtual void HandleMovements()
        {
            if (characterMotor && inputBank) characterMotor.moveDirection = inputBank.moveVector;
            if (characterBody) characterBody.isSprinting = inputBank && inputBank.sprint.down && inputBank.moveVector.sqrMagnitude > 0f;
        }
        /// <summary>
        /// Only ground jumps exist in this stub. The game also allows air jumps, up to the body's
        /// maxJumpCount.
        /// </summary>
        public void ProcessJump()
        {
            if (!characterMotor || !inputBank || !inputBank.jump.justPressed || !characterMotor.isGrounded) return;
            var v = characterMotor.velocity; v.y = characterBody.jumpPower; characterMotor.velocity = v;
            characterMotor.Motor.ForceUnground(0.1f);
        }
        protected virtual void PerformInputs()
        {
            var skills = skillLocator; var bank = inputBank;
            if (!skills || !bank || !isAuthority) return;
            void Handle(GenericSkill slot, InputBankTest.ButtonState button) { if (slot && button.down && (!slot.skillDef || !slot.skillDef.mustKeyPress || button.justPressed)) slot.ExecuteIfReady(); }
            Handle(skills.primary, bank.skill1); Handle(skills.secondary, bank.skill2); Handle(skills.utility, bank.skill3); Handle(skills.special, bank.skill4);
        }
    }

    /// <summary>The Weapon machine's idle main state.</summary>
    public class GenericWeaponMain : Idle { }

    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;
        private float duration;
        public override void OnEnter() { base.OnEnter(); duration = stunDuration; }
        public override void FixedUpdate() { if (fixedAge >= duration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
    public class FrozenState : BaseState
    {
        public float freezeDuration = 0.35f;
        public override void FixedUpdate() { if (fixedAge >= freezeDuration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
    public class ShockState : BaseState
    {
        public float shockDuration = 1f;
        public override void FixedUpdate() { if (fixedAge >= shockDuration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
    public class HurtState : BaseState
    {
        private float duration;
        public override void OnEnter() { base.OnEnter(); duration = 0.35f; }
        public override void FixedUpdate() { if (fixedAge >= duration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }
    public class ImmobilizeState : BaseState
    {
        public static float GiveupDuration = 3f;
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { if (fixedAge >= GiveupDuration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}

namespace EntityStates.VagrantNovaItem
{
    /// <summary>The Genesis Loop item's state: its charge sparks are bound to the holder when it starts.</summary>
    public class BaseVagrantNovaItemState : BaseState
    {
        public RoR2.NetworkedBodyAttachment attachment;
        /// <summary>
        /// In this stub, entering only reads the body's stats, so attachment stays null. The game's
        /// state also takes the NetworkedBodyAttachment on its own object here.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Huntress.HuntressWeapon
{
    public class ThrowGlaive : BaseState { public static float baseDuration = 1f, smallHopStrength = 8f, antigravityStrength = 30f; }
}

namespace EntityStates.Railgunner.Weapon
{
    public class FirePistol : BaseState { public float recoilAmplitude = 1f, selfKnockbackForce = 500f; }
}

namespace EntityStates.VagrantMonster
{
    public class ChargeMegaNova : BaseState { public static GameObject chargingEffectPrefab, areaIndicatorPrefab; }
}

namespace EntityStates.Toolbot
{
    public class AimStunDrone : BaseState { public GameObject arcVisualizerPrefab = RoR2.GamePrefabs.StunDroneArc; }
}

namespace EntityStates.VoidSurvivor.Weapon
{
    public class FireHandBeam : BaseState { public float recoilAmplitude = 1f; }
}
