/*
 * Skill behaviour for one playable character: a base skill state with shared aim, pose, recoil and
 * exit helpers; states for the primary, charged shot, drone, dash and special skills; a component
 * that pins a shield projectile to its owner; and shared projectile collision helpers. Each state
 * splits work the same way. Inputs, motor velocity and state changes run on the authority
 * instance. Projectiles, drones, blasts and team effects are spawned only when
 * NetworkServer.active. Pose and aim are pushed to the controller's Bridge every tick from a 0..1
 * phase of the state's duration.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Lacia.RoR2Mod
{
    /// <summary>
    /// Keeps a shield projectile centred on its owner's core position and stops the owner's own
    /// colliders and motor from pushing against it.
    /// </summary>
    public sealed class LaciaMobileShield : MonoBehaviour
    {
        ProjectileController projectile;
        /// <summary>
        /// Owner whose colliders were last paired with the shield's; comparing it with
        /// projectile.owner each tick redoes the setup when the owner changes.
        /// </summary>
        GameObject ignoredOwner;
        Collider[] shieldColliders;
        Rigidbody[] shieldRigidbodies;
        /// <summary>
        /// Motor that had the shield rigidbodies appended to ignoredRigidbodies, remembered so
        /// ReleaseMotorIgnores can take them back out.
        /// </summary>
        CharacterMotor ownerMotor;

        void Awake()
        {
            projectile = GetComponent<ProjectileController>();
            // Inactive children are included (true), so colliders and bodies enabled later are
            // also covered by the ignore setup.
            shieldColliders = GetComponentsInChildren<Collider>(true);
            shieldRigidbodies = GetComponentsInChildren<Rigidbody>(true);
        }

        /// <summary>
        /// Runs both after physics and before rendering, so the shield matches the owner's position
        /// in both steps.
        /// </summary>
        void FixedUpdate() => Follow();
        void LateUpdate() => Follow();

        void Follow()
        {
            // The owner may not be assigned yet on the first ticks; until then the shield stays
            // where it is.
            if (!projectile || !projectile.owner) return;
            if (ignoredOwner != projectile.owner)
            {
                // The previous owner's motor is released before switching, so it does not keep
                // ignoring this shield.
                ReleaseMotorIgnores();
                ignoredOwner = projectile.owner;
                foreach (Collider ownerCollider in ignoredOwner.GetComponentsInChildren<Collider>(true))
                {
                    foreach (Collider shieldCollider in shieldColliders)
                    {
                        if (ownerCollider && shieldCollider) Physics.IgnoreCollision(ownerCollider, shieldCollider, true);
                    }
                }
                ownerMotor = ignoredOwner.GetComponent<CharacterMotor>();
                if (ownerMotor)
                {
                    // Distinct prevents duplicate entries if the same rigidbody was already in the
                    // motor's list.
                    ownerMotor.ignoredRigidbodies = ownerMotor.ignoredRigidbodies.Concat(shieldRigidbodies).Distinct().ToArray();
                }
            }
            CharacterBody owner = projectile.owner.GetComponent<CharacterBody>();
            // If the owner has no CharacterBody, the position is left unchanged.
            if (owner) transform.position = owner.corePosition;
        }

        void ReleaseMotorIgnores()
        {
            if (ownerMotor)
            {
                // Except also yields only distinct elements, so any duplicates already in the
                // motor's list collapse.
                ownerMotor.ignoredRigidbodies = ownerMotor.ignoredRigidbodies.Except(shieldRigidbodies).ToArray();
            }
            ownerMotor = null;
        }

        /// <summary>
        /// Gives back the motor's ignore list when the shield goes away.
        /// </summary>
        void OnDestroy() => ReleaseMotorIgnores();
    }

    public abstract class LaciaState : BaseSkillState
    {
        /// <summary>
        /// actor is looked up on entry; duration is set by each subclass; emitted guards a one-shot
        /// effect per state.
        /// </summary>
        protected LaciaController actor; protected float duration; protected bool emitted;
        public override void OnEnter() { base.OnEnter(); actor = GetComponent<LaciaController>(); }
        /// <summary>
        /// Holds aim mode for 2 seconds and turns the Bridge model the same way, then returns the
        /// ray so callers fire along what was shown.
        /// </summary>
        protected Ray Aim() { Ray ray = GetAimRay(); StartAimMode(ray, 2f, true); if (actor && actor.Bridge) actor.Bridge.AimAt(ray.direction, 2f); return ray; }
        protected void Pose(string name, float phase) { if (actor && actor.Bridge) actor.Bridge.SkillPose(name, phase); }
        /// <summary>
        /// Only the authority moves the state machine back to main; other instances do nothing
        /// here.
        /// </summary>
        protected void End() { if (isAuthority) outer.SetNextStateToMain(); }
        protected void ShotRecoil(bool cannon)
        {
            if (!isAuthority) return;
            float amplitude = LaciaVoidFeedback.RecoilAmplitude(cannon);
            // Arguments are vertical min/max, then horizontal min/max. For amplitude A, a cannon
            // shot kicks -A to -1.5A vertically with ±0.25A sideways; a normal shot kicks -A to
            // -2A with ±0.5A sideways.
            AddRecoil(-amplitude, -(cannon ? 1.5f : 2f) * amplitude, -(cannon ? .25f : .5f) * amplitude, (cannon ? .25f : .5f) * amplitude);
        }
        public override void OnExit() { if (actor && actor.Bridge) actor.Bridge.EndSkillPose(); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>
    /// Fires one shot, either normal or enhanced, depending on FourShotActive when the state is
    /// entered.
    /// </summary>
    public class LaciaPrimary : LaciaState
    {
        bool enhanced, invalid;
        public override void OnEnter()
        {
            base.OnEnter();
            enhanced = actor && actor.FourShotActive;
            Aim();
            // An enhanced shot requested before NextEnhancedAt is marked invalid. It lasts 0.01 s,
            // never fires, and the first FixedUpdate ends it.
            if (enhanced && Time.fixedTime < actor.NextEnhancedAt) { invalid = true; duration = .01f; return; }
            // Enhanced: 0.6 s divided by attack speed, so 0.4 s at 1.5. Normal: one over
            // PrimaryRate, so a rate of 2 gives 0.5 s.
            duration = enhanced ? .6f / Mathf.Max(.01f, attackSpeedStat) : 1f / LaciaCombat.PrimaryRate(characterBody);
            // Only a valid enhanced shot pushes the cooldown gate forward, by exactly this state's
            // duration.
            if (enhanced) actor.NextEnhancedAt = Time.fixedTime + duration;
            if (actor) actor.BreakCloak();
            Pose(enhanced ? "single_skill_02_b" : "single_attack_attcom_1", 0f);
            // An enhanced shot fires on entry. A normal shot waits until 30% of the animation, in
            // FixedUpdate.
            if (enhanced) Fire();
        }
        void Fire()
        {
            // FixedUpdate calls Fire on every tick past 30%; emitted makes only the first call do
            // anything.
            if (emitted || invalid) return; emitted = true;
            ShotRecoil(enhanced);
            // AirFire runs on the authority for enhanced shots, and only if four-shot mode is
            // still active at this moment.
            if (enhanced && isAuthority && actor && actor.FourShotActive) actor.AirFire(GetAimRay().direction, false, true, true);
            if (NetworkServer.active && actor)
            {
                // On the server, an enhanced shot must successfully consume a charge. If it fails,
                // nothing spawns and the state is ended.
                if (enhanced && !actor.ConsumeEnhanced()) { End(); return; }
                // Spawns at the Bridge muzzle when present, or at the aim ray origin otherwise.
                // The ray origin is also passed on separately.
                Ray ray = Aim(); Vector3 origin = actor.Bridge ? actor.Bridge.Muzzle(enhanced) : ray.origin;
                LaciaShotProjectile.Create(actor, origin, ray.direction, enhanced, enhanced, !enhanced, ray.origin);
                LaciaAssets.Sound(enhanced ? "monolithFireSkin5" : actor.Skin5 ? "primaryFireSkin5" : "primaryFire", origin);
                if (enhanced) LaciaAssets.Effect("MonolithFire", actor.Skin5, origin, Quaternion.LookRotation(ray.direction), 1f, null, false, .65f);
                else LaciaVoidFeedback.Muzzle(actor.Skin5, origin, ray.direction);
                // Bookkeeping after a spawn: enhanced shots call FinishLastEnhanced, normal shots
                // increment PrimaryShots.
                if (enhanced) actor.FinishLastEnhanced(); else actor.PrimaryShots++;
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); if (invalid) { End(); return; } Aim(); float p = Mathf.Clamp01(fixedAge / duration); Pose(enhanced ? "single_skill_02_b" : "single_attack_attcom_1", p);
            // With a 0.5 s duration, a normal shot leaves at fixedAge 0.15 and the state ends at
            // 0.5.
            if (!enhanced && p >= .3f) Fire(); if (fixedAge >= duration) End();
        }
    }
    /// <summary>
    /// Adds nothing, so it behaves exactly as LaciaPrimary.
    /// </summary>
    public sealed class LaciaElectronicPrimary : LaciaPrimary { }

    public sealed class LaciaChargeState : LaciaState
    {
        /// <summary>
        /// progress runs from 0 to 1 while the key is held. full records whether it had reached 1
        /// at release.
        /// </summary>
        public float progress; bool released; float releaseAge; bool full;
        public bool Holding => !released;
        public override void OnEnter() { base.OnEnter(); if (actor) { actor.BreakCloak(); actor.BeginCharge(); } Aim(); Pose("single_skill_02_a", 0f); }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); Aim();
            if (!released)
            {
                // Full charge takes 1.6 s at attack speed 1 and 0.8 s at attack speed 2. The value
                // is clamped so it never exceeds 1.
                progress = Mathf.Clamp01(progress + Time.fixedDeltaTime * Mathf.Max(.01f, characterBody.attackSpeed) / 1.6f);
                if (actor)
                {
                    actor.UpdateChargeAudio();
                    actor.ChargeProgress = progress;
                    // Once progress reaches 1, FullCharge is called on every tick until release,
                    // not just once.
                    if (progress >= 1f) actor.FullCharge();
                }
                Pose("single_skill_02_a", progress);
                // The authority releases as soon as the skill key is no longer held.
                if (isAuthority && !IsKeyDownAuthority()) Release();
            }
            else
            {
                // After release, the phase is measured from releaseAge, so the firing pose plays
                // over its own duration.
                float p = Mathf.Clamp01((fixedAge - releaseAge) / duration); Pose("single_skill_02_b", p); if (fixedAge - releaseAge >= duration) End();
            }
        }
        public void Release()
        {
            // Repeated calls are ignored. Example: duration is 0.55 s divided by attack speed, so
            // 0.5 s at 1.1. The shot counts as full only if progress is exactly 1.
            if (released) return; released = true; releaseAge = fixedAge; duration = .55f / Mathf.Max(.01f, characterBody.attackSpeed); full = progress >= 1f; ShotRecoil(true);
            if (actor) actor.StopCharge();
            Pose("single_skill_02_b", 0f); Ray ray = Aim();
            if (isAuthority && actor) actor.AirFire(ray.direction, false, full, false);
            if (NetworkServer.active && actor)
            {
                Vector3 origin = actor.Bridge ? actor.Bridge.Muzzle(true) : ray.origin;
                // Uses the shorter Create overload, without the separate aim origin the primary
                // passes.
                LaciaShotProjectile.Create(actor, origin, ray.direction, full, false, false);
                actor.ShockwaveShots++;
                LaciaAssets.Effect("MonolithFire", actor.Skin5, origin, Quaternion.LookRotation(ray.direction), 1f, null, false, .65f);
                LaciaAssets.Sound("monolithFireSkin5", origin);
            }
        }
        /// <summary>
        /// Stopping the charge here covers the case where the state is interrupted before Release
        /// runs.
        /// </summary>
        public override void OnExit() { if (actor) actor.StopCharge(); base.OnExit(); }
    }

    public sealed class LaciaDroneState : LaciaState
    {
        float releaseAt;
        CharacterBody preferredTarget;
        /// <summary>
        /// Until 0.1 s after the drone launches, only PrioritySkill or higher can interrupt, so the
        /// spawn is not cut off.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fixedAge < releaseAt + .1f ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
        public override void OnEnter()
        {
            base.OnEnter();
            // The target is taken at entry, not at spawn time.
            preferredTarget = actor ? actor.LastAttacked : null;
            float rate = Mathf.Max(.01f, attackSpeedStat);
            releaseAt = .3f / rate;
            // At attack speed 2, releaseAt is 0.15 and duration is max(0.3, 0.25) = 0.3. At attack
            // speed 10, duration is max(0.06, 0.13) = 0.13, which still leaves 0.1 s after
            // release.
            duration = Mathf.Max(.6f / rate, releaseAt + .1f);
            if (actor) actor.BreakCloak();
            Aim();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); Ray ray = Aim(); Pose("single_skill_01_b", Mathf.Clamp01(fixedAge / duration));
            // The drone is created once, on the server, along the current aim direction.
            if (!emitted && fixedAge >= releaseAt) { emitted = true; if (NetworkServer.active && actor) LaciaDrone.Create(actor, ray.direction, preferredTarget); }
            if (fixedAge >= duration) End();
        }
    }

    public abstract class LaciaDashState : LaciaState
    {
        public const float AccelerationDuration = .4f;
        public const float TerminalSpeed = 50f;
        public const float LaunchUpSpeed = 16.5f;
        public const float HorizontalDistanceMultiplier = .8f;
        public const float DivePitchThreshold = 40f;
        Vector3 direction, entryHorizontal, diveVelocity; float upwardFraction, horizontalFraction, previousPhase, terminal, verticalTerminal, launchUp, entryVertical; bool dive, recasting; bool nearGround, stationarySupport; protected abstract bool Cloak { get; }
        public override void OnEnter()
        {
            base.OnEnter();
            // While the cross controller is charging, the dash becomes an on-the-spot blast that
            // ends after 0.02 s. Aiming more than 40° down deals 6× body damage with 12 as the
            // next argument; otherwise it is 3× and 6.
            if (LaciaCrossController.IsCharging(characterBody))
            {
                stationarySupport = true;
                duration = .02f;
                if (actor)
                {
                    actor.CancelUtility();
                    actor.GrantNearGroundUtility(Cloak);
                    if (NetworkServer.active)
                    {
                        // sin 40° is about 0.643, so this is aim.y below about -0.643.
                        bool down = GetAimRay().direction.y < -Mathf.Sin(DivePitchThreshold * Mathf.Deg2Rad);
                        LaciaCombat.Blast(characterBody, characterBody.footPosition, characterBody.damage * (down ? 6f : 3f), down ? 12f : 6f, .5f, null, DamageSource.Utility, 1f);
                    }
                }
                return;
            }
            if (actor)
            {
                actor.CancelAirPause();
                actor.CannonInterruptedDash = false;
            }
            duration = AccelerationDuration;
            // Horizontal move input gives the direction. With no input, the character's facing is
            // used.
            direction = inputBank.moveVector; direction.y = 0f; if (direction.sqrMagnitude < .001f) direction = characterDirection.forward; direction.Normalize();
            Vector3 aim = GetAimRay().direction.normalized;
            // pitch is positive when looking down. upwardFraction keeps only upward aim, in the
            // range 0..1.
            float pitch = Mathf.Asin(Mathf.Clamp(-aim.y, -1f, 1f)) * Mathf.Rad2Deg; dive = aim.y < -Mathf.Sin(DivePitchThreshold * Mathf.Deg2Rad); upwardFraction = Mathf.Clamp01(aim.y);
            // horizontalFraction is the cosine of upward pitch. aim.y 0.6 gives 0.8.
            horizontalFraction = Mathf.Sqrt(Mathf.Max(0f, 1f - upwardFraction * upwardFraction)); previousPhase = 0f;
            // The blend is 0 at level or upward aim and 1 at 40° down. At 20° down it is 0.5,
            // giving verticalTerminal 40 and launchUp 11.25.
            float horizontalBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(pitch / DivePitchThreshold)); verticalTerminal = Mathf.Lerp(TerminalSpeed, 30f, horizontalBlend);
            launchUp = Mathf.Lerp(LaunchUpSpeed, 6f, horizontalBlend);
            // moveRatio compares current move speed with the base speed for this level. 10.5
            // against 7 gives 1.5, so terminal is verticalTerminal × 1.5 × 0.8.
            float baseMove = characterBody.baseMoveSpeed + characterBody.levelMoveSpeed * (characterBody.level - 1f); float moveRatio = Mathf.Max(.01f, moveSpeedStat) / Mathf.Max(.01f, baseMove);
            terminal = verticalTerminal * moveRatio * HorizontalDistanceMultiplier;
            entryHorizontal = characterMotor ? Vector3.ProjectOnPlane(characterMotor.velocity, Vector3.up) : Vector3.zero; entryVertical = characterMotor ? characterMotor.velocity.y : 0f;
            if (dive) direction = aim;
            // Horizontal dive speed is scaled by moveRatio and 0.8. The vertical part is entry
            // vertical speed plus direction.y × 50, with no scaling.
            diveVelocity = new Vector3(direction.x * TerminalSpeed * moveRatio * HorizontalDistanceMultiplier, entryVertical + direction.y * TerminalSpeed, direction.z * TerminalSpeed * moveRatio * HorizontalDistanceMultiplier);
            if (dive)
            {
                Vector3 diveHorizontal = Vector3.ProjectOnPlane(diveVelocity, Vector3.up);
                if (diveHorizontal.sqrMagnitude > .0001f)
                {
                    // If the entry momentum along the dive's horizontal direction is already
                    // faster, it is kept, so a dive never slows that component.
                    float preservedHorizontal = Vector3.Dot(entryHorizontal, diveHorizontal.normalized);
                    if (preservedHorizontal > diveHorizontal.magnitude)
                        diveVelocity = diveHorizontal.normalized * preservedHorizontal + Vector3.up * diveVelocity.y;
                }
            }
            // The ray starts 0.05 above the feet and goes 2.051 down, so it finds world geometry
            // about 2 units below. Near-ground dives launch nothing and end on the first tick.
            nearGround = dive && Physics.Raycast(characterBody.footPosition + .05f * Vector3.up, Vector3.down, 2.051f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (actor)
            {
                actor.StopCharge();
                actor.BreakCloak();
                if (nearGround) actor.GrantNearGroundUtility(Cloak);
                else actor.BeginLanding(Cloak, dive);
            }
            // A separate Weapon state machine is returned to main, which cancels whatever weapon
            // skill it was running.
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon"); if (weapon && weapon != outer && isAuthority) weapon.SetNextStateToMain();
            // Ungrounding for 0.12 s keeps the motor from snapping back to the floor. A level dash
            // keeps entry horizontal speed and adds max(0, entry vertical) + 16.5 upward.
            // BaseVelocity is set so the motor uses the new velocity immediately.
            if (!nearGround && characterMotor && isAuthority) { characterMotor.Motor.ForceUnground(.12f); characterMotor.velocity = dive ? diveVelocity : entryHorizontal + Vector3.up * (Mathf.Max(0f, entryVertical) + launchUp * horizontalFraction); characterMotor.Motor.BaseVelocity = characterMotor.velocity; }
            LaciaAssets.Sound("utility", characterBody.footPosition, false, null, .35f);
        }
        public override void FixedUpdate()
        {
            // A stationary blast, a near-ground dive or a cannon interruption ends the dash on its
            // first tick.
            base.FixedUpdate(); if (stationarySupport || nearGround || actor && actor.CannonInterruptedDash) { End(); return; } float phase = Mathf.Clamp01(fixedAge / duration); Pose("single_skill_01_a", phase);
            if (characterMotor && isAuthority)
            {
                characterMotor.moveDirection = inputBank ? inputBank.moveVector : Vector3.zero;
                    // Dive velocity stays constant. Otherwise horizontal speed lerps from entry to
                    // terminal, and vertical speed gains verticalTerminal × phase change ×
                    // upwardFraction. At 0.02 s ticks, with 50 and 0.6, that is 1.5 per tick and
                    // 30 over the whole dash.
                    float expected = verticalTerminal * (phase - previousPhase) * upwardFraction; characterMotor.velocity = dive ? diveVelocity : Vector3.Lerp(entryHorizontal, direction * (terminal * horizontalFraction), phase) + Vector3.up * (characterMotor.velocity.y + expected);
            }
            // Storing the phase makes the next tick add only the increment since this one.
            previousPhase = phase;
            if (fixedAge >= duration) End();
        }
        public override void ModifyNextState(EntityState nextState)
        {
            // Recasting into another dash is remembered so OnExit does not cancel the utility.
            recasting = nextState is LaciaDashState;
            // Going into cannon hover sets the flag that both FixedUpdate and OnExit check.
            if (nextState is LaciaCannonHoverMain && actor) actor.CannonInterruptedDash = true;
            base.ModifyNextState(nextState);
        }
        /// <summary>
        /// The pending utility is cancelled only when the dash ends early, in the air, with no
        /// utility collision, no recast and no cannon interruption. The two flags are cleared
        /// afterwards. The stationary blast skips all of this.
        /// </summary>
        public override void OnExit() { if (stationarySupport) { base.OnExit(); return; } if (characterMotor && isAuthority) characterMotor.moveDirection = inputBank ? inputBank.moveVector : Vector3.zero; if (actor) { if (actor.PendingLanding && fixedAge < duration && characterMotor && !characterMotor.isGrounded && !actor.HasUtilityCollision && !recasting && !actor.CannonInterruptedDash) actor.CancelUtility(); actor.DashInFlight = false; actor.CannonInterruptedDash = false; } base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// ModifyNextState checks for this type. It sends the machine back to main on its first
    /// authority tick.
    /// </summary>
    public sealed class LaciaCannonHoverMain : EntityStates.GenericCharacterMain { public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority) outer.SetNextStateToMain(); } }
    public sealed class LaciaShieldDash : LaciaDashState { protected override bool Cloak => false; }
    public sealed class LaciaCloakDash : LaciaDashState { protected override bool Cloak => true; }

    public abstract class LaciaSpecialState : LaciaState
    {
        protected abstract bool Virus { get; }
        /// <summary>
        /// At attack speed 1, the effect triggers at 0.25 s and the state ends at 0.8 s.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); duration = .8f / Mathf.Max(.01f, attackSpeedStat); if (actor) actor.BreakCloak(); Aim(); }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); Aim(); float phase = Mathf.Clamp01(fixedAge / duration); Pose("single_skill_04", phase);
            // The voice plays on every instance. The mode or team defense is applied once, on the
            // server.
            if (!emitted && phase >= .3125f) { emitted = true; LaciaAssets.Sound("specialVoice", characterBody.corePosition); if (NetworkServer.active && actor) { if (Virus) actor.BeginMode(); else actor.ApplyTeamDefense(); } }
            if (fixedAge >= duration) End();
        }
    }
    public sealed class LaciaTeamDefense : LaciaSpecialState { protected override bool Virus => false; }
    public sealed class LaciaPVirus : LaciaSpecialState { protected override bool Virus => true; }

    public static class LaciaProjectileUtility
    {
        /// <summary>
        /// For an overlap contact, distance is 0.
        /// </summary>
        public struct CollisionHit { public Collider collider; public Vector3 point; public float distance; }
        public static HealthComponent Health(Collider collider)
        {
            HurtBox box = collider.GetComponent<HurtBox>();
            // Prefers the HurtBox's health link and falls back to a parent HealthComponent. The
            // result can be null.
            return box ? box.healthComponent : collider.GetComponentInParent<HealthComponent>();
        }
        public static bool CanHit(CharacterBody owner, HealthComponent target)
        {
            // Null owners and targets, dead targets, the owner itself and owners without a team
            // are rejected before the friendly-fire check.
            if (!owner || !owner.teamComponent || !target || !target.alive || target == owner.healthComponent) return false;
            return target.body && target.body.teamComponent && FriendlyFireManager.ShouldDirectHitProceed(target, owner.teamComponent.teamIndex);
        }
        /// <summary>
        /// Finds the first thing a projectile touches. An enemy gives a non-null health; solid
        /// world geometry gives a hit with null health.
        /// </summary>
        public static bool Collision(CharacterBody owner, Vector3 start, Vector3 direction, float distance, float radius, out CollisionHit selected, out HealthComponent health)
        {
            // An already overlapping enemy is an exact contact, distinct from a forward sweep.
            foreach (Collider overlap in Physics.OverlapSphere(start, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).OrderBy(c => (c.ClosestPoint(start) - start).sqrMagnitude))
            {
                HealthComponent candidate = Health(overlap);
                // Nearest overlaps are tried first. One is accepted if no world geometry lies
                // between start and its core, or if the blocker belongs to the same target.
                if (CanHit(owner, candidate) && (!Physics.Linecast(start, candidate.body.corePosition, out RaycastHit immediateCover, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || Health(immediateCover.collider) == candidate))
                {
                    selected = new CollisionHit { collider = overlap, point = overlap.ClosestPoint(start), distance = 0f };
                    health = candidate;
                    return true;
                }
            }
            // World geometry is swept with a radius capped at 0.12 and entities with the full
            // radius. The two sets are merged and ordered by distance.
            RaycastHit[] hits = Physics.SphereCastAll(start, Mathf.Min(radius, .12f), direction, distance, LayerIndex.world.mask, QueryTriggerInteraction.Collide)
                .Concat(Physics.SphereCastAll(start, radius, direction, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)).ToArray();
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // The owner's own colliders never count.
                if (owner && hit.collider.transform.IsChildOf(owner.transform)) continue;
                HealthComponent candidate = Health(hit.collider);
                // Entities are skipped when not hittable or when covered by other world geometry.
                // Non-entity hits count only as solid colliders on the world layer.
                if (candidate)
                {
                    if (!CanHit(owner, candidate) || Physics.Linecast(start, hit.point, out RaycastHit cover, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && Health(cover.collider) != candidate)
                        continue;
                }
                else if (hit.collider.isTrigger || hit.collider.gameObject.layer != LayerIndex.world.intVal) continue;
                selected = new CollisionHit { collider = hit.collider, point = hit.point, distance = hit.distance };
                health = candidate;
                return true;
            }
            selected = default; health = null; return false;
        }

        /// <summary>
        /// Makes an inert visual copy under parent, keeping its local transform. Scripts and
        /// colliders are disabled, and rigidbodies become kinematic without gravity. A missing
        /// prefab gives null.
        /// </summary>
        public static GameObject Ghost(GameObject prefab, Transform parent)
        {
            if (!prefab) return null;
            GameObject ghost = UnityEngine.Object.Instantiate(prefab, parent, false);
            foreach (MonoBehaviour behaviour in ghost.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
            foreach (Collider collider in ghost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (Rigidbody body in ghost.GetComponentsInChildren<Rigidbody>(true)) { body.isKinematic = true; body.useGravity = false; }
            return ghost;
        }
    }
}
