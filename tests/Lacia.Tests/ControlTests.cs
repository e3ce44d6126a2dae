/*
 * Checks how LaciaControlResistance shortens and blocks crowd control on the player body, using
 * one shared booted host. Each test starts its own run and applies a stun, shock, freeze, pain or
 * timed or untimed buff the way a hit would. It then measures in fixed game time how long the body
 * state or buff lasts. The expected numbers carry the rules: a cut to a tenth, an immunity window
 * per kind, short leases for untimed buffs, a ten-percent special refund per kind, and native
 * behaviour where the resistance is off or the body cannot take the control.
 */
using System;
using EntityStates;
using Lacia.RoR2Mod;
using RoR2;
using StandInHost;
using UnityEngine;
using Xunit;
using static Lacia.Tests.HostFixture;

namespace Lacia.Tests
{
    [Collection("host")]
    public sealed class ControlTests
    {
        private readonly HostFixture host;
        public ControlTests(HostFixture host) { this.host = host; }

        /// <summary>Applies a control the way a monster's hit does, then returns how long (seconds of game time) the condition holds.</summary>
        private static float Lasts(Session session, Action apply, Func<bool> on)
        {
            apply();
            // The start time is read after apply, so the measurement begins the moment the control
            // lands.
            float start = Time.fixedTime;
            // The first step always runs, so a control that never took hold still spends one .02 s
            // step, which the return takes back to give about 0.
            session.Wait(.02f);
            while (on() && Time.fixedTime - start < 60f) session.Wait(.02f);
            // The elapsed time includes the step in which the condition turned false, so one step
            // is removed. For example, a state ending 1.0 s in is seen gone at about 1.02 s and
            // reports 1.0. The 60 s cap in the loop keeps an endless control from hanging the
            // test.
            return Time.fixedTime - start - .02f;
        }
        /// <summary>
        /// The tolerance of .03 is wider than one .02 s step, so the step rounding in Lasts stays
        /// inside it.
        /// </summary>
        private static void Near(double expected, double actual) => Assert.Equal(expected, actual, .03);
        private static float Stunned(Session session, CharacterBody body, float seconds) => Lasts(session, () => body.GetComponent<SetStateOnHurt>().SetStun(seconds), () => BodyState(body) is StunState);

        [Fact]
        public void ControlsOnLaciaAreCutToATenthAndStartImmunityPerKind()
        {
            var session = host.Start();
            var lacia = session.Player; var hurt = lacia.GetComponent<SetStateOnHurt>();
            Near(1.0, Stunned(session, lacia, 10f));
            // A second stun straight after the first passes no time, because the stun immunity
            // started by the first is still running.
            Near(0, Stunned(session, lacia, 10f));
            Assert.InRange(lacia.GetComponent<LaciaControlResistance>().ImmunityRemaining(LaciaControlKind.Stun), 28.9f, 29f);
            Near(1.0, Lasts(session, () => hurt.SetShock(10f), () => BodyState(lacia) is ShockState));
            Near(3.6, Lasts(session, () => hurt.SetFrozen(50f), () => BodyState(lacia) is FrozenState));
            Near(.035, Lasts(session, () => hurt.SetPain(), () => BodyState(lacia) is HurtState));
            Near(0.5, Lasts(session, () => lacia.AddTimedBuff(RoR2Content.Buffs.Entangle, 5f), () => lacia.HasBuff(RoR2Content.Buffs.Entangle)));
            // Waiting 30 s outlasts the stun immunity, so the next stun is cut to a tenth again
            // instead of blocked.
            session.Wait(30f);
            Near(1.0, Stunned(session, lacia, 10f));
            var monster = session.Spawn("LemurianBody", false, false, false, new Vector3(0f, 0f, 30f));
            session.Wait(.1f);
            // A monster takes the full 10 s, so the cut applies only to Lacia.
            Near(10.0, Stunned(session, monster, 10f));
        }

        [Fact]
        public void UntimedControlsAreLeasedBrieflyAndTheSourcesRemovalsAreAbsorbed()
        {
            var session = host.Start();
            var lacia = session.Player; var root = RoR2Content.Buffs.Entangle; var silence = DLC2Content.Buffs.DisableAllSkills;
            // An untimed add is held only for a lease of about .2 s.
            Near(.2, Lasts(session, () => lacia.AddUnmanagedBuff(root.buffIndex, 2), () => lacia.HasBuff(root)));
            Assert.Equal(0, lacia.GetBuffCount(root));
            lacia.AddBuff(root);
            // A plain add straight after the lease is absorbed and never shows on the count.
            Assert.Equal(0, lacia.GetBuffCount(root));
            Near(.2, Lasts(session, () => lacia.AddBuff(silence), () => lacia.HasBuff(silence)));
            session.Wait(30f);
            lacia.AddTimedBuff(root, 5f);
            // Three removals leave the timed root in place and the fourth clears it.
            for (int i = 0; i < 3; i++) lacia.RemoveBuff(root);
            Assert.True(lacia.HasBuff(root));
            lacia.RemoveBuff(root);
            Assert.False(lacia.HasBuff(root));
            Near(.5, Lasts(session, () => lacia.AddTimedBuff(silence, 5f), () => lacia.HasBuff(silence)));
        }

        [Fact]
        public void EachKindRefundsTenPercentOfTheSpecialOnceUntilItIsUsedAgain()
        {
            var session = host.Start();
            var lacia = session.Player; var hurt = lacia.GetComponent<SetStateOnHurt>(); var special = lacia.skillLocator.special;
            void Refunds(bool expected, Action control)
            {
                float before = special.cooldownRemaining;
                control();
                // The refund is ten percent of the cooldown still remaining, e.g. 8 s left becomes
                // 7.2 s.
                Near(expected ? before * .9f : before, special.cooldownRemaining);
            }
            session.Tap("skill4");
            Assert.Equal(0, special.stock);
            Refunds(true, () => hurt.SetStun(10f));
            session.Wait(2f);
            // A second stun of the same kind, before the special is used again, refunds nothing.
            Refunds(false, () => hurt.SetStun(10f));
            Refunds(true, () => lacia.AddTimedBuff(LaciaCombat.CrossSilence, 5f));
            Refunds(true, () => hurt.SetFrozen(1f));
            while (special.stock == 0) session.Wait(.5f);
            session.Tap("skill4");
            Assert.Equal(0, special.stock);
            Refunds(true, () => hurt.SetStun(10f));
            session.Wait(.02f);
            // The refund is granted even though Lacia is not in StunState one step after that
            // stun.
            Assert.False(BodyState(lacia) is StunState);
        }

        [Fact]
        public void ControlPassesNativeWithoutAnActiveResistanceAndWhereTheBodyCannotTakeIt()
        {
            var session = host.Start();
            var lacia = session.Player; var hurt = lacia.GetComponent<SetStateOnHurt>(); var resistance = lacia.GetComponent<LaciaControlResistance>();
            hurt.canBeStunned = false;
            hurt.SetStun(10f);
            // A body that cannot be stunned starts no immunity.
            Assert.Equal(0f, resistance.ImmunityRemaining(LaciaControlKind.Stun));
            hurt.canBeStunned = true;
            Near(1.0, Stunned(session, lacia, 10f));
            resistance.enabled = false;
            // Disabling the resistance reports no immunity, even though the stun above started
            // one, and stuns then run their full length.
            Assert.Equal(0f, resistance.ImmunityRemaining(LaciaControlKind.Stun));
            Near(10.0, Stunned(session, lacia, 10f));
            resistance.enabled = true;
            Near(1.0, Stunned(session, lacia, 10f));
            lacia.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
            session.Wait(.1f);
            Assert.False(lacia);
            // After the body is destroyed, the resistance reports no immunity left.
            Assert.Equal(0f, resistance.ImmunityRemaining(LaciaControlKind.Stun));
        }
    }
}
