/*
 * Tests Lacia's secondary skill in two variants. Slot 0 is a charged shockwave and slot 1 is a
 * drone. Each test starts a run through the shared host fixture, spawns Lemurians at fixed points
 * on or near the +z aim line, and drives input with Hold, Release, Tap and Wait. It then checks
 * health lost through Lost, stun through BodyState, and counters on LaciaNativeCombatEffects and
 * LaciaController. The effect counters are static and carry over from earlier tests, so each test
 * reads their starting value first and asserts only the difference.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using Lacia.RoR2Mod;
using RoR2;
using StandInHost;
using UnityEngine;
using Xunit;
using static Lacia.Tests.HostFixture;

namespace Lacia.Tests
{
    /// <summary>
    /// Every class in the "host" collection shares one HostFixture, and xUnit runs them one after
    /// another rather than in parallel, so the static counters and the host's state are never
    /// touched by two tests at once.
    /// </summary>
    [Collection("host")]
    public sealed class SecondaryTests
    {
        private readonly HostFixture host;
        /// <summary>
        /// xUnit passes in the collection's single fixture instance; each test starts its own
        /// session from it.
        /// </summary>
        public SecondaryTests(HostFixture host) { this.host = host; }

        /// <summary>A run with the given secondary; Lacia's 1% crit is taken away so every figure is exact.</summary>
        private Session Start(int secondary)
        {
            var session = host.Start(secondary: secondary);
            // RecalculateStats has to follow the change, or the body's derived crit would still
            // hold the old value and damage figures could double at random.
            session.Player.baseCrit = 0f; session.Player.RecalculateStats();
            // Forward is +z, the axis most monsters below are placed on.
            session.Aim(Vector3.forward);
            return session;
        }
        private static CharacterBody Monster(Session session, float x, float z) => session.Spawn("LemurianBody", false, false, false, new Vector3(x, 0f, z));
        private static LaciaChargeRing Ring(Session session) => session.Crosshair.GetComponent<LaciaChargeRing>();
        private static GenericSkill Secondary(Session session) => session.Player.skillLocator.secondary;
        private static void Wall(Session session, Vector3 center, Vector3 size)
        {
            // The world layer makes the box count as terrain, which the shockwave explosion and
            // the drone's path-finding both react to in the tests below.
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            // Passing false keeps the new object's local values; the world position is set right
            // after, so the stage object's own placement does not matter.
            wall.transform.SetParent(session.StageObject.transform, false);
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
        }

        [Fact]
        public void ShockwaveChargedOneSecondHitsBlastsAndStuns()
        {
            var session = Start(0);
            var struck = Monster(session, 0f, 22f); var near = Monster(session, 4f, 24f); var far = Monster(session, 0f, 32f);
            int explosions = LaciaNativeCombatEffects.ExplosionCount, flights = LaciaNativeCombatEffects.FlightCount;
            session.Hold("skill2");
            session.Wait(1f);
            // After a second of holding, the cooldown still reads its full 6 s: it does not start
            // counting while the charge is held.
            Assert.Equal(6f, Secondary(session).cooldownRemaining);
            var ring = Ring(session);
            Assert.True(ring.Visible);
            // Full charge takes 1.6 s at base attack speed, so after 1 s progress is near 1/1.6 =
            // 0.625; the range allows for frame timing.
            Assert.InRange(ring.Progress, .55f, .63f);
            Assert.False(ring.IsFull);
            // Before full charge the fill is bluer than it is red; the next test checks that it
            // turns red once full.
            Assert.True(ring.FillImage.color.b > ring.FillImage.color.r);
            session.Release("skill2");
            session.Wait(.3f);
            // A one-second charge gives 10 + 99 on the monster struck directly and 90 in the
            // blast; far, 10 m beyond, is outside this blast.
            Assert.Equal((10f + 99f, 90f, 0f), (Lost(struck), Lost(near), Lost(far)));
            Assert.Equal((1f, 1f), (Assert.IsType<StunState>(BodyState(struck)).stunDuration, Assert.IsType<StunState>(BodyState(near)).stunDuration));
            Assert.IsNotType<StunState>(BodyState(far));
            Assert.Equal((explosions + 1, flights + 1), (LaciaNativeCombatEffects.ExplosionCount, LaciaNativeCombatEffects.FlightCount));
            Assert.False(ring.Visible);
            // The cooldown only starts at release, so 0.3 s later it reads about 6 − 0.3 = 5.7.
            Assert.InRange(Secondary(session).cooldownRemaining, 5.6f, 5.8f);
            session.Wait(1f);
            // The 1 s stun asserted above has run out one second later.
            Assert.IsNotType<StunState>(BodyState(struck));
        }

        [Fact]
        public void ShockwaveFullChargeTurnsTheRingRedAndBlastsWider()
        {
            var session = Start(0);
            var struck = Monster(session, 0f, 22f); var near = Monster(session, 4f, 24f); var far = Monster(session, 0f, 32f);
            session.Hold("skill2");
            session.Wait(2f);
            var ring = Ring(session);
            Assert.True(ring.IsFull);
            Assert.Equal(1f, ring.Progress);
            Assert.Equal(1f, ring.FillImage.color.r);
            Assert.InRange(ring.FillImage.color.g, LaciaChargeRing.FullColor.g, .9f);
            session.Release("skill2");
            session.Wait(.3f);
            // A full charge raises the direct hit to 10 + 176 and the blast to 160, and far at 32
            // m now lies inside the wider blast.
            Assert.Equal((10f + 176f, 160f, 160f), (Lost(struck), Lost(near), Lost(far)));
            Assert.All(new[] { struck, near, far }, m => Assert.Equal(2f, Assert.IsType<StunState>(BodyState(m)).stunDuration));
        }

        [Fact]
        public void ChargeFillsInOnePointSixSecondsOverAttackSpeed()
        {
            var session = Start(0);
            // Doubling attack speed halves the fill time to 1.6 / 2 = 0.8 s, so the ring is not
            // full at 0.7 s but is full at 0.85 s.
            session.Player.baseAttackSpeed = 2f; session.Player.RecalculateStats();
            session.Hold("skill2");
            session.Wait(.7f);
            Assert.False(Ring(session).IsFull);
            session.Wait(.15f);
            Assert.True(Ring(session).IsFull);
        }

        [Fact]
        public void CooldownWaitsForTheReleaseHoweverLongTheHold()
        {
            var session = Start(0);
            session.Hold("skill2");
            // Even a 4 s hold, well past full charge, leaves the cooldown untouched at 6.
            session.Wait(4f);
            Assert.Equal(6f, Secondary(session).cooldownRemaining);
            session.Release("skill2");
            // Timed from release, the charge is still missing at 5.8 s and back by 6.1 s, which
            // brackets the 6 s cooldown.
            session.Wait(5.8f);
            Assert.Equal(0, Secondary(session).stock);
            session.Wait(.3f);
            Assert.Equal(1, Secondary(session).stock);
        }

        [Fact]
        public void ShockwaveInTheAirHoversAndPushesBack()
        {
            var session = Start(0);
            var player = session.Player; var motor = player.characterMotor; var actor = player.GetComponent<LaciaController>();
            session.Tap("jump");
            session.Wait(.5f);
            Assert.False(motor.isGrounded);
            // The falling speed is recorded so the test can show that the shot lifts the player.
            float fall = motor.velocity.y;
            session.Hold("skill2");
            session.Wait(.2f);
            session.Release("skill2");
            session.Wait(.04f);
            // Firing in the air starts an air pause and turns the fall into upward motion.
            Assert.True(actor.AirPauseRemaining > 0f);
            Assert.True(motor.velocity.y > fall && motor.velocity.y > 0f);
            // The backward push is on −z, opposite the forward aim.
            Assert.InRange(motor.velocity.z, -9.5f, -7f);
            float height = player.transform.position.y;
            session.Wait(.3f);
            // During the pause the player keeps rising rather than falling.
            Assert.True(player.transform.position.y > height);
        }

        [Fact]
        public void ShockwaveExplodesAtTheWorldOrAtTheEndOfItsRange()
        {
            var session = Start(0);
            // The wall spans x −5 to 5 and y 0 to 10 and sits 1 m thick at z = 15, across the
            // shot's path.
            Wall(session, new Vector3(0f, 5f, 15f), new Vector3(10f, 10f, 1f));
            var behind = Monster(session, 0f, 18f);
            int explosions = LaciaNativeCombatEffects.ExplosionCount;
            session.Tap("skill2");
            session.Wait(.3f);
            // The shot explodes on the wall, and the blast still reaches the monster 3 m behind it
            // for the 90 blast figure.
            Assert.Equal((explosions + 1, 90f), (LaciaNativeCombatEffects.ExplosionCount, Lost(behind)));
            session.Wait(6f);
            // The 6 s wait lets the cooldown come back; then the shot is aimed along −x, where
            // nothing blocks it.
            session.Aim(-Vector3.right);
            session.Tap("skill2");
            session.Wait(.5f);
            Assert.Equal(explosions + 1, LaciaNativeCombatEffects.ExplosionCount);
            session.Wait(.2f);
            // With nothing to hit, no explosion has happened after 0.5 s, but one has after 0.7 s,
            // once the shot runs out of range.
            Assert.Equal(explosions + 2, LaciaNativeCombatEffects.ExplosionCount);
        }

        [Fact]
        public void DroneGoesAroundAWallRootsAndCallsFiveMissiles()
        {
            var session = Start(1);
            // This wall covers x −4 to 4 and y 0 to 20 at z = 10, standing between the player and
            // the target at z = 20.
            Wall(session, new Vector3(0f, 10f, 10f), new Vector3(8f, 20f, 1f));
            var target = Monster(session, 0f, 20f); var near = Monster(session, -6f, 22f);
            int explosions = LaciaNativeCombatEffects.ExplosionCount;
            session.Tap("skill2");
            session.Wait(.3f);
            var drone = Object.FindObjectOfType<LaciaDrone>();
            Assert.Same(target, drone.target);
            var path = new List<Vector3>();
            // Records the drone's position on each fixed step until it is destroyed. Unity's
            // overloaded bool conversion of the drone ends the loop once it is gone, and 250 steps
            // caps the wait.
            for (int i = 0; i < 250 && drone; i++) { path.Add(drone.transform.position); session.Wait(Time.fixedDeltaTime); }
            Assert.False(drone);
            // No recorded point lies inside the wall's footprint, with a 0.2 m margin, while at
            // least one point crosses z = 10 beside it, which proves the drone went around the
            // wall.
            Assert.DoesNotContain(path, p => Mathf.Abs(p.x) < 4.2f && Mathf.Abs(p.z - 10f) < .7f);
            Assert.Contains(path, p => Mathf.Abs(p.x) > 4.2f && Mathf.Abs(p.z - 10f) < .7f);
            // The drone's own explosion deals 40 to the target and to near, 6 m to its side, and
            // roots both.
            Assert.Equal((40f, 40f), (Lost(target), Lost(near)));
            Assert.True(target.HasBuff(RoR2Content.Buffs.Entangle) && near.HasBuff(RoR2Content.Buffs.Entangle));
            Assert.Equal((0f, 0f), (target.moveSpeed, near.moveSpeed));
            // The cooldown is read here to measure how much the missile volley takes off it.
            float cooldown = Secondary(session).cooldownRemaining;
            session.Wait(1.4f);
            // At 1.4 s no missile has landed yet; by 1.6 s all five have.
            Assert.Equal(40f, Lost(target));
            session.Wait(.2f);
            // Five blasts of 28 on the victim, raised by its Vulnerable stacks (1, 2, then 3 at most).
            Assert.Equal(40f + 28f * (1.1f + 1.2f + 1.3f * 3), Lost(target), 3);
            Assert.Equal(40f, Lost(near));
            Assert.Equal(explosions + 6, LaciaNativeCombatEffects.ExplosionCount);
            // The cooldown has fallen by the 1.6 s that passed plus a further 3 s.
            Assert.Equal(cooldown - 1.6f - 3f, Secondary(session).cooldownRemaining, 1);
            session.Wait(.5f);
            Assert.False(target.HasBuff(RoR2Content.Buffs.Entangle));
            // Half a second later the root has worn off and the Lemurian is back to its normal 7
            // speed.
            Assert.Equal(7f, target.moveSpeed);
        }

        [Fact]
        public void DroneTakesTheLastAttackedEnemyOverTheNearest()
        {
            var session = Start(1);
            // One monster stands close at (3, 8); the other is at 30 m on the aim line and is the
            // one the primary fire hits.
            var near = Monster(session, 3f, 8f); var attacked = Monster(session, 0f, 30f);
            session.Hold("skill1");
            session.Wait(.5f);
            session.Release("skill1");
            Assert.Same(attacked, session.Player.GetComponent<LaciaController>().LastAttacked);
            // Aiming to the side means the drone's choice is not the enemy in the crosshair; it
            // still takes the last one attacked, not the nearer one.
            session.Aim(Vector3.right);
            session.Tap("skill2");
            session.Wait(.3f);
            Assert.Same(attacked, Object.FindObjectOfType<LaciaDrone>().target);
        }

        [Fact]
        public void DroneWithNoEnemyInReachHoversThenExplodesAfterTwentySeconds()
        {
            var session = Start(1);
            // A single monster is placed 90 m away, out of the drone's reach, so the drone finds
            // no target.
            var remote = Monster(session, 0f, 90f);
            var actor = session.Player.GetComponent<LaciaController>();
            int explosions = LaciaNativeCombatEffects.ExplosionCount, missiles = actor.MissileLaunches;
            session.Tap("skill2");
            session.Wait(1f);
            var drone = Object.FindObjectOfType<LaciaDrone>();
            Assert.Null(drone.target);
            // With no target, the drone moves out 3 m and then stays in place.
            Assert.Equal(3f, drone.Travelled, 3);
            var hover = drone.transform.position;
            session.Wait(18.5f);
            Assert.True(drone);
            // After 19.5 s in total, the drone has not moved from where it stopped.
            Assert.Equal(hover, drone.transform.position);
            session.Wait(1f);
            Assert.False(drone);
            // By 20.5 s it has exploded once, fired no missiles, and done no harm to the distant
            // monster.
            Assert.Equal((explosions + 1, missiles, 0f), (LaciaNativeCombatEffects.ExplosionCount, actor.MissileLaunches, Lost(remote)));
        }
    }
}
