/*
 * Drives the utility skill (skill3) through the host session one fixed step at a time and checks
 * its physics and effects. These cover the shield device's leap, landing blast, stun, projectile
 * shield and speed buff; the dive's fall-speed damage and lack of fall damage; the cloak device's
 * radius and protection window; and which shots the shield destroys. Helpers advance the
 * simulation, predict where a falling player will touch y = 0 so enemies can be placed there
 * before she lands, follow a fired projectile, and read the fall speed from the landing log line.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Lacia.RoR2Mod;
using RoR2;
using RoR2.Projectile;
using StandInHost;
using UnityEngine;
using Xunit;
using static Lacia.Tests.HostFixture;

namespace Lacia.Tests
{
    [Collection("host")]
    public sealed class UtilityTests
    {
        private readonly HostFixture host;
        public UtilityTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// DiveAim points 60° below forward, about (0, -0.866, 0.5).
        /// </summary>
        private static readonly Vector3 Forward = new Vector3(0f, 0f, 1f), DiveAim = new Vector3(0f, -Mathf.Sin(60f * Mathf.Deg2Rad), Mathf.Cos(60f * Mathf.Deg2Rad));
        private static void Step(Session s) => s.Wait(Time.fixedDeltaTime);
        private static bool Stunned(CharacterBody body) => BodyState(body) is EntityStates.StunState;
        /// <summary>A hit of the given damage, or its crit (Lacia's crit chance is 1%).</summary>
        private static void AssertHit(float damage, CharacterBody victim) => Assert.Contains(Math.Round(Lost(victim), 2), new[] { Math.Round(damage, 2), Math.Round(damage * 2, 2) });

        /// <summary>Steps until the player falls within `height` of the ground; returns where she will touch it.</summary>
        private static Vector3 LandingPoint(Session s, float height)
        {
            var motor = s.Player.characterMotor;
            // Stops once she is moving down below the given height, or after 1000 steps if that
            // never happens.
            for (int i = 0; i < 1000 && !(motor.velocity.y < 0f && s.Player.transform.position.y < height); i++) Step(s);
            var p = s.Player.transform.position; var v = motor.velocity;
            // Extends the current velocity in a straight line to y = 0, with no gravity, over t =
            // p.y / -v.y. For example, p = (2, 1.2, 10) and v = (0, -6, 12) give t = 0.2 and a
            // point of (2, 0, 12.4). The v.y < 0 check in the loop keeps the divisor positive.
            return new Vector3(p.x + v.x * p.y / -v.y, 0f, p.z + v.z * p.y / -v.y);
        }
        private static void WaitForLanding(Session s, int landings)
        {
            var actor = s.Player.GetComponent<LaciaController>();
            // LandingCount is cumulative, so callers pass the total number of landings they expect
            // so far, not an increment.
            for (int i = 0; i < 1000 && actor.LandingCount < landings; i++) Step(s);
            Assert.Equal(landings, actor.LandingCount);
        }
        /// <summary>
        /// Takes the last LACIA_UTILITY_LANDING line in the shared log and parses its fallSpeed
        /// with the invariant culture, so a decimal point reads the same under any locale.
        /// </summary>
        private static float LastLandingFallSpeed() => float.Parse(Regex.Matches(HostFixture.Log.ToString(), @"LACIA_UTILITY_LANDING .*fallSpeed=([-\d.E]+)").Last().Groups[1].Value, CultureInfo.InvariantCulture);
        /// <summary>Steps until the shooter's next projectile flies, then follows it for up to 0.76 s;
        /// returns its distance from the player's core when last seen, and whether it still flies.</summary>
        private static (float distance, bool flying) FollowShot(Session s, CharacterBody shooter)
        {
            ProjectileController shot = null;
            // The `p &&` test skips tracker entries that Unity has already destroyed.
            // LastOrDefault picks the newest live projectile owned by the shooter.
            for (int i = 0; i < 200 && !shot; i++) { Step(s); shot = InstanceTracker.GetInstancesList<ProjectileController>().LastOrDefault(p => p && p.owner == shooter.gameObject); }
            Assert.True(shot);
            float distance = float.NaN;
            // The distance is taken before each step. If the step destroys the shot, the loop ends
            // with the distance from the last frame in which it was still alive.
            for (int i = 0; i < 38 && shot; i++) { distance = (shot.transform.position - s.Player.corePosition).magnitude; Step(s); }
            return (distance, shot);
        }
        /// <summary>
        /// SingleOrDefault returns null when no bubble exists and throws if there are two.
        /// </summary>
        private static GameObject Bubble(CharacterBody player) => InstanceTracker.GetInstancesList<ProjectileController>().Where(p => p && p.owner == player.gameObject && p.GetComponent<LaciaMobileShield>()).Select(p => p.gameObject).SingleOrDefault();

        [Fact]
        public void ShieldDeviceLeapsLandsBlastsAndBlocksProjectiles()
        {
            var s = host.Start();
            var player = s.Player; var motor = player.characterMotor;
            s.Move(Forward); s.Wait(.3f);
            s.Tap("skill3");
            Assert.IsType<LaciaShieldDash>(EntityStateMachine.FindByCustomName(player.gameObject, "Body").state);
            // The launch sets a 16.5 upward speed. The lower bound allows up to two fixed steps of
            // gravity, minus 0.01 of float slack.
            Assert.InRange(motor.velocity.y, 16.5f - 2 * 9.81f * Time.fixedDeltaTime - .01f, 16.5f);
            float fastest = 0f;
            for (int i = 0; i < 20; i++) { Step(s); fastest = Mathf.Max(fastest, new Vector2(motor.velocity.x, motor.velocity.z).magnitude); }
            // Horizontal dash speed is tracked as the maximum over 20 steps and must peak at about
            // 40.
            Assert.InRange(fastest, 39.5f, 40.01f);
            var landing = LandingPoint(s, 1.5f);
            // Enemies are spawned only once the landing point is known. One sits 3 m away inside
            // the blast, the other 8 m away outside it.
            var near = s.Spawn("LemurianBody", false, false, false, landing + new Vector3(3f, 0f, 0f));
            var far = s.Spawn("LemurianBody", false, false, false, landing + new Vector3(-8f, 0f, 0f));
            WaitForLanding(s, 1);
            float landed = Time.fixedTime;
            AssertHit(30f, near);
            Assert.Equal(0f, Lost(far));
            // The stun is still on 0.4 s after landing and gone by 0.6 s, which bounds its length
            // between those times.
            Assert.True(Stunned(near)); s.Wait(.4f); Assert.True(Stunned(near)); s.Wait(.2f); Assert.False(Stunned(near));
            Assert.True(player.HasBuff(LaciaCombat.ProjectileShield) && player.HasBuff(LaciaCombat.LandingSpeed));
            // LandingSpeed raises the base move speed of 8 to 11.6, which is 8 × 1.45.
            Assert.Equal(11.6f, player.moveSpeed, 3);
            Assert.Equal(player.maxHealth, player.healthComponent.health);
            // A monster's shot flying at her goes as it crosses 5 m from her core; the bubble stays on her.
            var interceptor = player.GetComponent<LaciaShieldInterceptor>();
            int before = interceptor.Interceptions;
            var shooter = s.Spawn("LemurianBody", false, false, false, player.transform.position + new Vector3(0f, 0f, 30f));
            var shot = FollowShot(s, shooter);
            Assert.False(shot.flying);
            // The last position seen must lie between 5 and 5.9 m from her core. So the shot is
            // removed in the step that carries it inside the 5 m sphere, not earlier.
            Assert.InRange(shot.distance, 5f, 5.9f);
            Assert.Equal(before + 1, interceptor.Interceptions);
            var bubble = Bubble(player); var from = player.transform.position;
            s.Wait(.5f);
            // At 11.6 m/s for 0.5 s she covers 5.8 m ± 0.01, so the interception did not slow her.
            Assert.InRange((player.transform.position - from).magnitude, 11.6f * .5f - .01f, 11.6f * .5f + .01f);
            Assert.True((bubble.transform.position - player.corePosition).magnitude < .01f);
            // Waits until 0.04 s before three seconds after landing. The shield and bubble must
            // still be present then, must be gone 0.1 s later, and the bubble itself must vanish
            // within another 0.1 s.
            s.Wait(3f - (Time.fixedTime - landed) - .04f);
            Assert.True(player.HasBuff(LaciaCombat.ProjectileShield) && bubble);
            s.Wait(.1f);
            Assert.False(player.HasBuff(LaciaCombat.ProjectileShield));
            Assert.Equal(8f, player.moveSpeed, 3);
            s.Wait(.1f);
            Assert.False(bubble);
        }

        [Fact]
        public void DiveLandsOnTouchWithFallSpeedDamageAndNoFallDamage()
        {
            var s = host.Start();
            var player = s.Player; var motor = player.characterMotor;
            // She is lifted to 20 m, and one step lets the motor take the new position before the
            // dive starts.
            player.transform.position = new Vector3(0f, 20f, 0f); Step(s);
            s.Aim(DiveAim); s.Tap("skill3");
            var landing = LandingPoint(s, 3f);
            // Enemies are placed 10 m and 14 m from the predicted touch point, so the blast radius
            // lies between those distances.
            var inside = s.Spawn("LemurianBody", false, false, false, landing + new Vector3(10f, 0f, 0f));
            var outside = s.Spawn("LemurianBody", false, false, false, landing + new Vector3(-14f, 0f, 0f));
            var actor = player.GetComponent<LaciaController>();
            while (!motor.isGrounded) Step(s);
            Assert.Equal(1, actor.LandingCount);
            float fall = LastLandingFallSpeed();
            Assert.InRange(fall, 43.3f, 46f);
            // Blast damage is (base damage 10 + fall speed) × 6. For example, a logged fall speed
            // of 45 gives 330, or 660 on a crit.
            AssertHit((10f + fall) * 6f, inside);
            Assert.Equal(0f, Lost(outside));
            Assert.True(Stunned(inside));
            // Full health after a fall of more than 43 m/s shows the dive landing suppresses fall
            // damage.
            Assert.Equal(player.maxHealth, player.healthComponent.health);
            Assert.True(player.HasBuff(LaciaCombat.ProjectileShield) && player.HasBuff(LaciaCombat.LandingSpeed));
            // With no landing pending, the same hard landing costs health.
            s.Wait(.1f); player.transform.position += Vector3.up * 10f; Step(s);
            // Repeats the dive's fall speed without the skill, so any health lost comes from the
            // ordinary fall-damage path.
            motor.velocity = new Vector3(0f, -fall, 0f);
            for (int i = 0; i < 20 && !motor.isGrounded; i++) Step(s);
            Assert.True(motor.isGrounded && Lost(player) > 0f);
        }

        [Fact]
        public void CloakDeviceCloaksAlliesWithin24mAndProtectsTheFirst2Point5s()
        {
            // utility: 1 selects the cloak device. In these spawns the fourth flag is true for
            // allies.
            var s = host.Start(utility: 1);
            var player = s.Player; var cloak = RoR2Content.Buffs.Cloak;
            s.Move(Forward); s.Wait(.3f);
            s.Tap("skill3");
            Assert.IsType<LaciaCloakDash>(EntityStateMachine.FindByCustomName(player.gameObject, "Body").state);
            var landing = LandingPoint(s, 1.5f);
            // The ally 20 m away must be cloaked and the one 30 m away must not, so the cloak
            // radius lies between those distances.
            var close = s.Spawn("LemurianBody", false, false, true, landing + new Vector3(20f, 0f, 0f));
            var distant = s.Spawn("LemurianBody", false, false, true, landing + new Vector3(-30f, 0f, 0f));
            WaitForLanding(s, 1);
            foreach (var body in new[] { player, close }) Assert.True(body.HasBuff(cloak) && body.HasBuff(LaciaCombat.LandingSpeed));
            Assert.False(distant.HasBuff(cloak) || distant.HasBuff(LaciaCombat.LandingSpeed));
            Assert.False(player.HasBuff(LaciaCombat.ProjectileShield));
            Assert.Equal(11.6f, player.moveSpeed, 3);
            s.Move(Vector3.zero);
            // Firing 2 s after landing keeps the cloak, while firing again 1.1 s later, about 3.1
            // s in, drops it. That places the end of the protection window between those times.
            s.Wait(2f); s.Tap("skill1");
            Assert.True(player.HasBuff(cloak));
            s.Wait(1.1f); s.Tap("skill1");
            Assert.False(player.HasBuff(cloak));
            // Only her own cloak ends on firing; the ally's lasts until the final check about 5 s
            // after landing.
            Assert.True(close.HasBuff(cloak));
            s.Wait(1.9f);
            Assert.False(close.HasBuff(cloak) || close.HasBuff(LaciaCombat.LandingSpeed) || player.HasBuff(LaciaCombat.LandingSpeed));
        }

        [Fact]
        public void DiveNearTheGroundGrantsTheShieldWithoutABlast()
        {
            var s = host.Start();
            var player = s.Player;
            var beside = s.Spawn("LemurianBody", false, false, false, player.transform.position + new Vector3(2f, 0f, 0f));
            s.Aim(Vector3.down); s.Tap("skill3");
            // Aiming straight down at ground level counts no landing and deals no blast, yet both
            // buffs are still granted.
            Assert.Equal(0, player.GetComponent<LaciaController>().LandingCount);
            Assert.True(player.HasBuff(LaciaCombat.ProjectileShield) && player.HasBuff(LaciaCombat.LandingSpeed));
            Assert.Equal(0f, Lost(beside));
            Assert.True(player.characterMotor.isGrounded);
        }

        [Fact]
        public void ShieldDestroysOnlyEnemyShotsThatCrossIntoItsSphere()
        {
            var s = host.Start();
            var player = s.Player; var at = player.transform.position;
            // Diving at the ground grants the shield at once, without a leap, so each shot can be
            // placed relative to a fixed position.
            s.Aim(Vector3.down); s.Tap("skill3");
            var interceptor = player.GetComponent<LaciaShieldInterceptor>();
            // Fired from within 5 m: never outside the sphere, so it flies on.
            var inside = s.Spawn("LemurianBody", false, false, false, at + new Vector3(0f, 0f, 3.5f));
            Assert.True(FollowShot(s, inside).flying);
            // Destroy takes effect later, so one step lets the old shooter disappear before the
            // next one is spawned and followed.
            UnityEngine.Object.Destroy(inside.gameObject); Step(s);
            // Aimed at an ally 6 m to her side: it passes 6 m from her core and flies on.
            s.Spawn("LemurianBody", false, false, true, at + new Vector3(6f, 0f, 0f));
            var passing = s.Spawn("LemurianBody", false, false, false, at + new Vector3(6f, 0f, 20f));
            Assert.True(FollowShot(s, passing).flying);
            UnityEngine.Object.Destroy(passing.gameObject); Step(s);
            // An ally's shot at a monster behind her crosses the sphere and flies on.
            s.Spawn("LemurianBody", false, false, false, at + new Vector3(0f, 0f, 20f)).inputBank.held.Clear(); // holding its fire
            var ally = s.Spawn("LemurianBody", false, false, true, at + new Vector3(0f, 0f, -20f));
            ally.inputBank.held.Add("skill1");
            var crossing = FollowShot(s, ally);
            // The ally stands 20 m behind her and the target 20 m ahead, so a shot seen more than
            // 10 m from her core has crossed the sphere and kept flying.
            Assert.True(crossing.flying && crossing.distance > 10f);
            Assert.True(player.HasBuff(LaciaCombat.ProjectileShield));
            // None of the three shots counted as an interception.
            Assert.Equal(0, interceptor.Interceptions);
        }

        [Fact]
        public void DiveIntoAWallLandsAtTheHit()
        {
            var s = host.Start();
            var player = s.Player;
            // The collider is put on the world layer so the character motor collides with it. It
            // spans x from -20 to 20, y from 0 to 20, and z from 5.5 to 6.5.
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.SetParent(s.StageObject.transform, false);
            wall.transform.position = new Vector3(0f, 10f, 6f);
            wall.AddComponent<BoxCollider>().size = new Vector3(40f, 20f, 1f);
            var below = s.Spawn("LemurianBody", false, false, false, new Vector3(0f, 0f, 3f));
            player.transform.position = new Vector3(0f, 20f, 0f); Step(s);
            s.Aim(DiveAim); s.Tap("skill3");
            var actor = player.GetComponent<LaciaController>();
            for (int i = 0; i < 50 && actor.LandingCount == 0; i++) Step(s);
            Assert.Equal(1, actor.LandingCount);
            // She stops on the wall's near face, below her 20 m start and above the ground, before
            // reaching z = 5.5.
            Assert.InRange(player.transform.position.y, 8f, 17f);
            Assert.InRange(player.transform.position.z, 4f, 5.5f);
            // The Lemurian at z = 3 stands below the impact point and takes the fall-speed blast,
            // just as it would in a ground landing.
            AssertHit((10f + LastLandingFallSpeed()) * 6f, below);
        }
    }
}
