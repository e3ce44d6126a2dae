/*
 * Each frame, reads a CharacterBody's motor, input, buffs and LaciaController state and feeds them
 * into a LaciaPresentation. One pose source is chosen per frame in priority order: an explicit
 * skill pose, the charge pose, the air animation, then run or idle. It also turns the model toward
 * the aim direction during combat and plays footsteps by accumulated ground distance. It keeps up
 * to three looping effects (charge, orbit, shield) only while their conditions hold, and destroys
 * them on death, disable or destroy.
 */
using System;
using HarmonyLib;
using Lacia.Content;
using RoR2;
using UnityEngine;

namespace Lacia.RoR2Mod {
    /// <summary>
    /// Connects runtime combat state of the body to the assigned animation controller
    /// and source signature-effect prefabs.
    /// </summary>
    public sealed class LaciaBodyBridge : MonoBehaviour {
        public LaciaPresentation presentation;
        public CharacterBody body;
        /// <summary>
        /// When null, charge handling and every effect in Visuals stay off.
        /// </summary>
        LaciaController actor;
        string skill;
        /// <summary>
        /// Normalized clip time in [0,1].
        /// </summary>
        float skillPhase;
        /// <summary>
        /// Time.time until which the body counts as in combat after AimAt.
        /// </summary>
        float aimUntil;
        /// <summary>
        /// Nonzero only while a FirePose timer runs.
        /// </summary>
        float legacyUntil;
        float legacyDuration;
        /// <summary>
        /// Seconds since leaving the ground; landingLeft counts down a 0.16 s window after
        /// touchdown.
        /// </summary>
        float airAge;
        float landingLeft;
        bool wasGrounded = true;
        /// <summary>
        /// Horizontal distance walked since the last footstep.
        /// </summary>
        float stepDistance;
        LaciaSourceEffect charge;
        LaciaSourceEffect orbit;
        LaciaSourceEffect shieldEffect;
        Vector3 lastPosition;
        /// <summary>
        /// Degrees, wrapped to [0,360).
        /// </summary>
        float orbitAngle;

        /// <summary>Whether a skill animation is driving poses.</summary>
        public bool SkillActive => !string.IsNullOrEmpty(skill);
        /// <summary>World direction the body faces for attacks and skill presentation.</summary>
        public Vector3 AimDirection { get; private set; } = Vector3.forward;

        void Start() {
            // Falls back to a CharacterBody on this object or a parent.
            if (!body) body = GetComponentInParent<CharacterBody>();
            presentation.Initialize();
            if (body) {
                actor = body.GetComponent<LaciaController>();
                lastPosition = body.footPosition;
            }
            RefreshRenderer();
        }

        void OnEnable() {
            if (body) RefreshRenderer();
        }

        void RefreshRenderer() {
            if (body && body.modelLocator) {
                var characterModel = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
                // Reflection writes the private mainSkinnedMeshRenderer so CharacterModel uses the
                // renderer from LaciaRendererScale.Main.
                if (characterModel) AccessTools.Field(typeof(CharacterModel),"mainSkinnedMeshRenderer")
                    .SetValue(characterModel, LaciaRendererScale.Main(gameObject));
            }
        }

        /// <summary>Keeps the authored body pointed at a gameplay target.</summary>
        public void AimAt(Vector3 direction, float seconds) {
            // A near-zero direction keeps the previous aim but still extends the combat window.
            if (direction.sqrMagnitude > .001f) AimDirection = direction.normalized;
            aimUntil = Time.time + seconds;
        }

        /// <summary>Starts an exact animation normalized time, not an estimated render clock.</summary>
        public void SkillPose(string clip, float phase) {
            // E.g. a phase of 1.4 becomes 1.
            skill = clip; skillPhase = Mathf.Clamp01(phase);
        }

        public void EndSkillPose() => skill = null;
        /// <summary>Simple legacy fallback for models whose animator is not complete.</summary>
        public void FirePose(string clip, float duration) {
            // Update then advances the phase linearly over duration and ends the pose when time
            // runs out.
            SkillPose(clip, 0); legacyDuration = duration; legacyUntil = Time.time + duration;
        }

        /// <summary>Animated muzzle for the active rifle or cannon.</summary>
        public Vector3 Muzzle(bool monolith) => presentation.MuzzlePosition(monolith, body.modelLocator.modelTransform);

        void Update() {
            if (!presentation) return;
            var motor = body ? body.characterMotor : null;
            var velocity = motor ? motor.velocity : Vector3.zero;
            // Transitions, sprint and locomotion are updated before air state and pose.
            presentation.AdvanceTransitions(Time.deltaTime);
            presentation.SetSprinting(body && body.isSprinting);
            presentation.SetLocomotion(velocity,Time.deltaTime);
            // A body without a motor counts as grounded.
            var grounded = !motor || motor.isGrounded;
            // Touchdown after air time opens the 0.16 s landing window and resets airAge.
            if (!grounded) {airAge+=Time.deltaTime;}else if(!wasGrounded) {landingLeft=.16f;airAge=0;}
            landingLeft=Mathf.Max(0,landingLeft-Time.deltaTime);wasGrounded=grounded;
            // Grounded inside the window gives Landing; airborne gives Rising when moving up, else
            // Falling.
            var air=grounded?landingLeft>0?LaciaAirState.Landing:LaciaAirState.Grounded:velocity.y>0?LaciaAirState.Rising:LaciaAirState.Falling;
            // The second value is landing progress 0 to 1, e.g. 0.08 s left gives 0.5, or
            // airAge/0.12, which passes 1 after 0.12 s aloft.
            presentation.SetAirState(air,air==LaciaAirState.Landing?1-landingLeft/.16f:airAge/.12f);
            // Keep legacy helper calls working, but always play a human animation.
            if (legacyUntil > 0) {
                // Phase is the elapsed fraction: duration 0.5 with 0.2 s left gives 0.6.
                if (Time.time >= legacyUntil) { legacyUntil = 0; EndSkillPose(); }
                else skillPhase = 1 - (legacyUntil - Time.time) / legacyDuration;
            }
            // Combat while a skill pose is set, inside the AimAt window, or while the controller
            // charges.
            var combat = body && (SkillActive || Time.time < aimUntil || (actor && actor.Charging));
            if (combat) {
                // Follow the requested look direction every frame while in combat.
                if (body.inputBank && body.inputBank.aimDirection.sqrMagnitude > .001f)
                    AimDirection = body.inputBank.aimDirection.normalized;
                // Flattened to horizontal so the model only yaws; a straight up or down aim leaves
                // rotation unchanged.
                var facing = Vector3.ProjectOnPlane(AimDirection,Vector3.up);
                if (facing.sqrMagnitude > .001f) {
                    var rotation = Quaternion.LookRotation(facing);
                    body.modelLocator.modelTransform.rotation = rotation;
                    if (body.characterDirection) body.characterDirection.forward = facing.normalized;
                }
            }
            // E.g. aim y of 0.5 gives a pitch of -30 degrees; outside combat it is 0.
            presentation.CombatPitch = combat ? -Mathf.Asin(Mathf.Clamp(AimDirection.y,-1,1))*Mathf.Rad2Deg : 0;
            if (SkillActive) {
                presentation.PoseAt(skill, skillPhase);
            }
            else if (actor && actor.Charging) {
                // Exact final clip while the held skill charges.
                presentation.PoseAt("single_skill_02_a", actor.ChargeProgress);
            }
            else if (motor && !grounded) {
                presentation.PlayAir();
            }
            else {
                // A squared speed above .1 (about 0.32 units per second) counts as running.
                presentation.Play(velocity.sqrMagnitude > .1f ? "bat_run":"bat_idle", 1, false);
            }
            // A horizontal jump of 3 or more in one frame or being airborne resets the count; each
            // 2 units (2.5 sprinting) plays a random footstep 0 to 3 and carries the remainder,
            // e.g. 2.3 with stride 2 leaves 0.3.
            if (body) {var delta=Vector3.ProjectOnPlane(body.footPosition-lastPosition,Vector3.up).magnitude;lastPosition=body.footPosition;presentation.Cloaked=body.HasBuff(RoR2Content.Buffs.Cloak);if(grounded&&delta<3)stepDistance+=delta;else stepDistance=0;var stride=body.isSprinting?2.5f:2;if(stepDistance>=stride){stepDistance%=stride;LaciaAssets.Sound("footsteps."+UnityEngine.Random.Range(0,4),body.footPosition,volume:.35f);}Visuals();}
        }
        void Visuals() {
            // A missing controller or dead body tears down all three effects.
            if (!actor || !body.healthComponent || !body.healthComponent.alive) { Kill(ref charge); Kill(ref orbit); Kill(ref shieldEffect); return; }
            bool skin5=actor.Skin5;
            // Charge is held at the cannon muzzle.
            if (actor.Charging) {
                // Effect may return null when assets are missing; creation is retried next frame.
                if (!charge) charge=LaciaAssets.Effect("MonolithCharge",skin5,Muzzle(true),Quaternion.identity,parent:null,loop:true,lifetime:0);
                // heldTime runs from .08 to 1.2 (.92 on skin5) with charge progress.
                if (charge) {charge.heldTime=Mathf.Lerp(.08f,skin5?.92f:1.2f,actor.ChargeProgress);
                 charge.transform.SetPositionAndRotation(Muzzle(true)+AimDirection*0.08f,Quaternion.LookRotation(AimDirection)*Quaternion.Euler(90,0,0));
                 // Scale is lerp(.12,.7,p)/.7*.65: about .11 at zero progress and .65 at full
                 // charge.
                 charge.transform.localScale=Vector3.one*Mathf.Lerp(.12f,.7f,actor.ChargeProgress)/.7f*.65f;}
            } else Kill(ref charge);
            // The orbit runs while the team buff, the four-shot state or a cross charge is active.
            bool specialLoop = body.HasBuff(LaciaCombat.TeamBuff) || actor.FourShotActive ||
                LaciaCrossController.IsCharging(body);
            if (specialLoop) {
                if (!orbit) orbit=LaciaAssets.Effect("SpecialLoop",skin5,body.corePosition,Quaternion.identity,loop:true,lifetime:0);
                // Turns 35 degrees per second.
                orbitAngle=Mathf.Repeat(orbitAngle+Time.deltaTime*35,360);
                if (orbit) {orbit.originOffset=Vector3.down*1.2f;orbit.transform.SetPositionAndRotation(body.footPosition+Vector3.up*1.2f,Quaternion.Euler(0,orbitAngle,0));}
            } else Kill(ref orbit);
            if (body.HasBuff(LaciaCombat.ProjectileShield)) {
                // Created once, then only moved to the feet each frame.
                if (!shieldEffect) shieldEffect=LaciaAssets.Effect("Utility",skin5,body.footPosition,Quaternion.identity,scale:LaciaCombat.UtilityEffectScale,loop:true,lifetime:0);
                if (shieldEffect) shieldEffect.transform.position=body.footPosition;
            } else Kill(ref shieldEffect);
        }
        /// <summary>
        /// Accepts a null or destroyed effect and always clears the reference so a later frame can
        /// recreate it.
        /// </summary>
        static void Kill(ref LaciaSourceEffect effect) {
            if (effect) UnityEngine.Object.Destroy(effect.gameObject);
            effect = null;
        }
        void OnDisable() { Kill(ref charge); Kill(ref orbit); Kill(ref shieldEffect); }
        /// <summary>
        /// Destroy runs the same cleanup as disable.
        /// </summary>
        void OnDestroy() => OnDisable();
    }
}
