/*
 * Places Lemurian monsters along the aim ray, holds the primary and checks hit damage, piercing,
 * falloff, fire intervals, Vulnerable stacks, the refund to the secondary's cooldown, and what the
 * beam passes or stops at. At places a monster by the near side of its hurtbox, and NextHit steps
 * the engine one fixed step at a time until a health change. Dealt and Apart check damage and
 * timing, leaving room for a crit and for fixed-step rounding. WithStats adds stat offsets through
 * the stat hook only while its action runs and removes them in finally, so later tests on the
 * shared host see base stats again.
 */
using System;
using System.Linq;
using Lacia.RoR2Mod;
using R2API;
using RoR2;
using StandInHost;
using UnityEngine;
using Xunit;
using static Lacia.Tests.HostFixture;

namespace Lacia.Tests
{
    [Collection("host")]
    public sealed class PrimaryTests
    {
        private readonly HostFixture host;
        public PrimaryTests(HostFixture host) { this.host = host; }

        /// <summary>A monster whose near side is the given distance down the aim ray (its hurtbox is a 0.5 m capsule).</summary>
        private static CharacterBody At(Session session, Vector3 direction, float distance)
        {
            // The centre sits distance + 0.5 along the aim from Lacia's core, e.g. 10.5 m for
            // distance 10, and the spawn point is 1 m below that centre.
            var core = session.Player.corePosition; var centre = core + direction.normalized * (distance + .5f);
            return session.Spawn("LemurianBody", false, false, false, new Vector3(centre.x, centre.y - 1f, centre.z));
        }
        /// <summary>Steps fixed steps until the monster's health changes; returns the time.</summary>
        private static float NextHit(CharacterBody monster, float limit = 3f)
        {
            // until caps the wait at limit seconds of fixed time, after which NotEqual fails the
            // test if no hit landed.
            float before = monster.healthComponent.health, until = Time.fixedTime + limit;
            while (monster.healthComponent.health == before && Time.fixedTime < until) EngineLoop.Run(Time.fixedDeltaTime);
            Assert.NotEqual(before, monster.healthComponent.health);
            return Time.fixedTime;
        }
        /// <summary>A hit's damage, allowing Lacia's 1% crit (x2).</summary>
        private static void Dealt(float expected, float actual) => Assert.True(Math.Abs(actual - expected) < .01f || Math.Abs(actual - 2 * expected) < .01f, $"dealt {actual}, expected {expected}");
        /// <summary>Shots come at the first fixed step (0.02 s) at or after the state's duration.</summary>
        private static void Apart(float seconds, float actual) => Assert.InRange(actual, seconds - .001f, seconds + Time.fixedDeltaTime + .001f);
        /// <summary>Raises Lacia's attack speed and crit through the modding API's stat hook while the action runs.</summary>
        private static void WithStats(CharacterBody player, float attackSpeed, float crit, Action action)
        {
            // The hook adds the given values minus one and only for the player's body, so
            // attackSpeed 3 adds 2 and crit 1 adds nothing.
            RecalculateStatsAPI.StatHookEventHandler hook = (body, args) => { if (body == player) { args.baseAttackSpeedAdd += attackSpeed - 1f; args.critAdd += crit - 1f; } };
            RecalculateStatsAPI.GetStatCoefficients += hook;
            // Recalculating before the action applies the hook at once; finally unhooks and
            // recalculates even when an assertion throws inside the action.
            try { player.RecalculateStats(); action(); }
            finally { RecalculateStatsAPI.GetStatCoefficients -= hook; player.RecalculateStats(); }
        }

        [Fact]
        public void StandardCombatSystemPiercesThreeAt36WithFalloffEffectsAndRecoil()
        {
            // Skin 2 is used so the primary's effects carry Rainbow in their names.
            var session = host.Start(skin: 2);
            // Four monsters stand 10 to 25 m ahead and two stand 60 and 120 m to the right, out of
            // the forward beam.
            var row = new[] { 10f, 15f, 20f, 25f }.Select(d => At(session, Vector3.forward, d)).ToArray();
            var far = new[] { 60f, 120f }.Select(d => At(session, Vector3.right, d)).ToArray();
            var earlier = UnityEngine.Object.FindObjectsOfType<EffectComponent>();
            int beams = LaciaVoidFeedback.BeamCount, muzzles = LaciaVoidFeedback.MuzzleCount, impacts = LaciaVoidFeedback.ImpactCount;
            session.Aim(Vector3.forward); session.Hold("skill1");
            // first is the fixed time of the first shot and the baseline for timing the next one.
            float first = NextHit(row[0]);
            // The beam pierces the first three for 36 each and leaves the fourth untouched.
            foreach (var monster in row.Take(3)) Dealt(36f, Lost(monster));
            Assert.Equal(0f, Lost(row[3]));
            // One shot adds one beam, one muzzle and three impacts to the feedback counters.
            Assert.Equal((beams + 1, muzzles + 1, impacts + 3), (LaciaVoidFeedback.BeamCount, LaciaVoidFeedback.MuzzleCount, LaciaVoidFeedback.ImpactCount));
            var effects = UnityEngine.Object.FindObjectsOfType<EffectComponent>().Except(earlier).Select(e => e.name).ToArray();
            Assert.Equal(5, effects.Length); Assert.All(effects, n => Assert.StartsWith("LaciaVoidPrimary", n)); Assert.All(effects, n => Assert.Contains("Rainbow", n));
            // The shot kicks the aim with a negative recoil pitch.
            Assert.True(session.Player.inputBank.recoilPitch < 0f);
            // The next shot lands 0.8 s after the first at base attack speed.
            Apart(.8f, NextHit(row[0]) - first);
            session.Aim(Vector3.right);
            NextHit(far[1]);
            // Falloff: the monster at 60 m still takes the full 36, while the one at 120 m takes
            // 28.8, which is 80% of it.
            Dealt(36f, Lost(far[0])); Dealt(28.8f, Lost(far[1]));
            session.Release("skill1");
        }

        [Fact]
        public void ElectronicWarfareDeals18At175AShotAndRefundsHalfASecond()
        {
            // Loadout primary 1 selects the variant under test.
            var session = host.Start(primary: 1);
            var monster = At(session, Vector3.forward, 30f);
            var skills = session.Player.skillLocator;
            // Firing the secondary straight up puts it on cooldown without hitting the monster,
            // leaving over 4 s to refund against.
            session.Aim(Vector3.up); session.Tap("skill2"); session.Wait(1f);
            Assert.True(skills.secondary.cooldownRemaining > 4f);
            // With attack speed 3 the shots still come 1/1.75 ≈ 0.571 s apart.
            WithStats(session.Player, 3f, 1f, () =>
            {
                session.Aim(Vector3.forward); session.Hold("skill1");
                float first = NextHit(monster), cooldown = skills.secondary.cooldownRemaining;
                Dealt(18f, Lost(monster));
                float second = NextHit(monster);
                Apart(1f / 1.75f, second - first);
                // Between the two shots the cooldown drops by the elapsed time plus the 0.5 s
                // refund from the second shot.
                Assert.Equal(cooldown - (second - first) - .5f, skills.secondary.cooldownRemaining, 3);
                session.Release("skill1");
            });
        }

        [Fact]
        public void HitsMarkVulnerableUpToThreeStacksForSixSeconds()
        {
            var session = host.Start();
            var monster = At(session, Vector3.forward, 30f);
            session.Aim(Vector3.forward); session.Hold("skill1");
            float lost = 0f;
            // Each stack adds 10% of 36, giving 39.6, 43.2 and then 46.8 at three stacks, where
            // later hits neither add a stack nor raise the damage.
            foreach (var (damage, stacks) in new[] { (36f, 1), (39.6f, 2), (43.2f, 3), (46.8f, 3), (46.8f, 3) })
            {
                NextHit(monster);
                // Lost is cumulative, so each hit is the change from the previous total.
                Dealt(damage, Lost(monster) - lost); lost = Lost(monster);
                Assert.Equal(stacks, monster.GetBuffCount(LaciaCombat.Vulnerable));
            }
            // The controller records the last monster it hit.
            Assert.Same(monster, session.Player.GetComponent<LaciaController>().LastAttacked);
            // Seven seconds without hits outlast the six-second stacks.
            session.Release("skill1"); session.Wait(7f);
            Assert.Equal(0, monster.GetBuffCount(LaciaCombat.Vulnerable));
        }

        [Fact]
        public void AttackSpeedAboveTheCapShortensShotsTo04AndCritOverflowRaisesDamage()
        {
            var session = host.Start();
            var monster = At(session, Vector3.forward, 30f);
            // Attack speed 3 fires at the 2.5 cap, the 0.5 over it gives +25%, crit 120 gives +10% and always crits.
            WithStats(session.Player, 3f, 120f, () =>
            {
                // 1 + 0.25 + 0.10 = 1.35.
                Assert.Equal(1.35f, LaciaCombat.DamageScale(session.Player), 3);
                session.Aim(Vector3.forward); session.Hold("skill1");
                float first = NextHit(monster);
                // Each hit is 36 × 1.35 × 2 = 97.2, since crit 120 makes every shot a crit.
                Assert.Equal(36f * 1.35f * 2f, Lost(monster), 2);
                // Shots come every 0.4 s at the capped attack speed.
                Apart(.4f, NextHit(monster) - first);
                session.Release("skill1");
            });
        }

        [Fact]
        public void ElectronicRefundsOncePerDamagingShotAndNotForAMiss()
        {
            var session = host.Start(primary: 1);
            var row = new[] { 10f, 15f, 20f }.Select(d => At(session, Vector3.forward, d)).ToArray();
            var shielded = At(session, Vector3.right, 30f); shielded.healthComponent.AddBarrier(500f);
            var secondary = session.Player.skillLocator.secondary;
            session.Aim(Vector3.up); session.Tap("skill2"); session.Wait(1f);
            // Refund returns how far the cooldown fell beyond the fixed time spent holding, which
            // is the refunded seconds.
            float Refund(Vector3 aim, Func<bool> shot)
            {
                session.Aim(aim); session.Hold("skill1");
                float start = Time.fixedTime, cooldown = secondary.cooldownRemaining;
                while (!shot()) EngineLoop.Run(Time.fixedDeltaTime);
                session.Release("skill1");
                return cooldown - (Time.fixedTime - start) - secondary.cooldownRemaining;
            }
            // One shot through three monsters refunds 0.5 s once, not once per monster.
            Assert.Equal(.5f, Refund(Vector3.forward, () => row.All(m => Lost(m) > 0f)), 2);
            // A shot into barrier alone takes no health but still refunds and marks.
            Assert.Equal(.5f, Refund(Vector3.right, () => shielded.HasBuff(LaciaCombat.Vulnerable)), 2);
            Assert.Equal(0f, Lost(shielded));
            session.Wait(1f);
            var controller = session.Player.GetComponent<LaciaController>(); int shots = controller.PrimaryShots;
            // Aiming backwards hits nothing, so a fired shot brings no refund.
            Assert.Equal(0f, Refund(Vector3.back, () => controller.PrimaryShots > shots), 2);
        }

        [Fact]
        public void BeamPassesAlliesAndStopsAtTheWorldAndAt180Metres()
        {
            var session = host.Start();
            var core = session.Player.corePosition;
            // An ally Lemurian 5 m ahead stands between Lacia and a monster at 20 m.
            var ally = session.Spawn("LemurianBody", false, false, true, core + Vector3.forward * 5f - Vector3.up);
            var behindAlly = At(session, Vector3.forward, 20f);
            // The wall is put on the world layer under the stage object, 10 m to the right, 1 m
            // thick and 4 m tall and wide.
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.SetParent(session.StageObject.transform, false);
            wall.transform.position = core + Vector3.right * 10f; wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 4f);
            var beforeWall = At(session, Vector3.right, 5f); var behindWall = At(session, Vector3.right, 20f);
            // Two monsters bracket the 180 m range, at 178 and 181 m to the left.
            var inRange = At(session, -Vector3.right, 178f); var beyondRange = At(session, -Vector3.right, 181f);
            session.Hold("skill1");
            // Each direction gets 0.8 s, one base shot interval.
            foreach (var direction in new[] { Vector3.forward, Vector3.right, -Vector3.right }) { session.Aim(direction); session.Wait(.8f); }
            session.Release("skill1");
            // The ally keeps full health while the monster behind it is still hit.
            Assert.Equal(ally.maxHealth, ally.healthComponent.health);
            Assert.All(new[] { behindAlly, beforeWall, inRange }, m => Assert.True(Lost(m) > 0f));
            Assert.Equal(0f, Lost(behindWall)); Assert.Equal(0f, Lost(beyondRange));
        }
    }
}
