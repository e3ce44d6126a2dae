// Stand-in for the game's character motor: velocity, gravity, walking at move speed on the
// ground, ground contact and wall hits against the world, forces and fall damage, moved every
// fixed step. Written from the plug-in's callers.
using System;
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public struct HitGroundInfo { public Vector3 velocity, position; public bool isValidForEffect; }
        public struct MovementHitInfo { public Vector3 velocity; public Collider hitCollider; }
        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);
        public delegate void MovementHitDelegate(ref MovementHitInfo movementHitInfo);
        public event HitGroundDelegate onHitGroundAuthority;
        public event MovementHitDelegate onMovementHit;
        public Vector3 velocity, moveDirection;
        public float mass = 100f, airControl = .25f;
        public Rigidbody[] ignoredRigidbodies = Array.Empty<Rigidbody>();
        public bool isGrounded { get; private set; }
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public float walkSpeed => body ? body.moveSpeed : 7f;
        public KinematicCharacterMotor Motor { get; } = new KinematicCharacterMotor();
        public float capsuleRadius = .5f;
        private CharacterBody body;
        private void Awake() { body = GetComponent<CharacterBody>(); Motor.owner = this; }
        /// <summary>
        /// disableAirControlUntilCollision is ignored in this stub. The game's motor keeps air
        /// control off after such a force until the motor next collides.
        /// </summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (isGrounded && !alwaysApply && force.y < 0f) force.y = 0f;
            velocity += force / mass;
            if (velocity.y > 0f) Motor.ForceUnground(.1f);
        }
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (Motor.ungroundUntil > Time.fixedTime) isGrounded = false;
            float speed = body ? body.moveSpeed : 7f;
            Vector3 target = new Vector3(moveDirection.x, 0f, moveDirection.z) * speed;
            Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
            float accel = (body ? body.acceleration : 80f) * (isGrounded ? 1f : airControl) * dt;
            if (isGrounded || moveDirection.sqrMagnitude > 0f) horizontal = Vector3.MoveTowards(horizontal, target, accel);
            velocity = new Vector3(horizontal.x, isGrounded ? Mathf.Max(0f, velocity.y) : velocity.y + Physics.gravity.y * dt, horizontal.z);
            Vector3 step = velocity * dt, position = transform.position;
            // Walls: a sweep at waist height stops horizontal motion at the world.
            Vector3 flat = new Vector3(step.x, 0f, step.z);
            if (flat.sqrMagnitude > 1e-8f && Physics.SphereCast(position + Vector3.up, capsuleRadius * .9f, flat.normalized, out var wall, flat.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                var info = new MovementHitInfo { velocity = velocity, hitCollider = wall.collider };
                onMovementHit?.Invoke(ref info);
                step.x = step.z = 0f; velocity.x = velocity.z = 0f;
            }
            // Ground: a ray down from the body's centre finds the floor under the feet.
            bool wasGrounded = isGrounded;
            float down = Mathf.Max(0f, -step.y) + (wasGrounded ? .1f : 0.05f);
            if (Motor.ungroundUntil <= Time.fixedTime && velocity.y <= 0f && Physics.Raycast(position + Vector3.up * .5f, Vector3.down, out var ground, .5f + down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                position.y = ground.point.y; step.y = 0f;
                if (!wasGrounded)
                {
                    var info = new HitGroundInfo { velocity = velocity, position = ground.point, isValidForEffect = true };
                    isGrounded = true;
                    onHitGroundAuthority?.Invoke(ref info);
                    TakeFallDamage(info.velocity);
                }
                isGrounded = true; velocity.y = Mathf.Max(0f, velocity.y);
            }
            else isGrounded = false;
            transform.position = position + step;
            Motor.BaseVelocity = velocity;
        }
        /// <summary>A landing faster than 38 m/s costs health, as the game rules it, unless the body is immune.</summary>
        private void TakeFallDamage(Vector3 landingVelocity)
        {
            float fall = -landingVelocity.y;
            if (fall <= 38f || !body || !body.healthComponent || GlobalEventManager.IsImmuneToFallDamage(body)) return;
            float damage = Mathf.Min(body.maxHealth, (fall - 38f) / 23f * body.maxHealth * .6f);
            body.healthComponent.TakeDamage(new DamageInfo { damage = damage, position = transform.position, damageType = new DamageTypeCombo { damageType = DamageType.NonLethal | DamageType.BypassArmor } });
        }
    }

    /// <summary>The motor's kinematic core, as far as the plug-in reaches it.</summary>
    public class KinematicCharacterMotor
    {
        internal CharacterMotor owner;
        internal float ungroundUntil;
        public Vector3 BaseVelocity { get => owner ? owner.velocity : Vector3.zero; set { if (owner) owner.velocity = value; } }
        public void ForceUnground(float time = .1f) => ungroundUntil = Time.fixedTime + time;
    }
}
