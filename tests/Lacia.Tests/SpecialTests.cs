/*
 * Tests the three specials chosen by host.Start's special index. Slot 0 is a team buff with a
 * barrier lease that explodes at expiry. Slot 1 is P-virus, four enhanced primary shots. Slot 2 is
 * a charged cross-region projectile with tiers and a timed detonation. Dummy spawns a Lemurian and
 * clears its held inputs so it stands still. Record subscribes to the server damage event around
 * an action and collects every report raised during it. Crit is not zeroed here, so Figure doubles
 * an expected figure whenever a report shows a crit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lacia.RoR2Mod;
using RoR2;
using UnityEngine;
using Xunit;

namespace Lacia.Tests
{
    /// <summary>
    /// Shares the single HostFixture with the other "host" classes, so these tests never run
    /// alongside them.
    /// </summary>
    [Collection("host")]
    public sealed class SpecialTests
    {
        private readonly HostFixture host;
        public SpecialTests(HostFixture host) { this.host = host; }

        /// <summary>A monster that stands still (its plain attack is not pressed).</summary>
        private static CharacterBody Dummy(StandInHost.Session s, Vector3 at) { var m = s.Spawn("LemurianBody", false, false, false, at); m.inputBank.held.Clear(); return m; }
        /// <summary>The damage reports dealt while the action runs.</summary>
        private static List<DamageReport> Record(Action action)
        {
            var reports = new List<DamageReport>();
            // One delegate instance is kept so that exactly that subscription is removed
            // afterwards.
            Action<DamageReport> add = reports.Add;
            GlobalEventManager.onServerDamageDealt += add;
            // The finally removes the handler even when an assertion inside the action throws, so
            // later tests do not keep appending to this list.
            try { action(); } finally { GlobalEventManager.onServerDamageDealt -= add; }
            return reports;
        }
        /// <summary>A hit's figure, doubled when it rolled a crit (Lacia's crit is 1%).</summary>
        private static float Figure(DamageReport r, float plain) => r.damageInfo.crit ? plain * 2f : plain;

        [Fact]
        public void TeamDefenseBuffsTheTeamAndExplodesTheLeaseAtExpiry()
        {
            var s = host.Start();
            var lacia = s.Player;
            var ally = s.Spawn("CommandoBody", false, false, true, new Vector3(-30f, 0f, 2f));
            var near = Dummy(s, new Vector3(6f, 0f, 2f));
            var target = Dummy(s, new Vector3(0f, 0f, 30f));
            // A 20 s slow is applied first to show that casting the skill removes it.
            lacia.AddTimedBuff(RoR2Content.Buffs.Slow50, 20f);
            s.Tap("skill4"); s.Wait(.5f);
            Assert.False(lacia.HasBuff(RoR2Content.Buffs.Slow50));
            Assert.True(lacia.HasBuff(LaciaCombat.TeamBuff) && ally.HasBuff(LaciaCombat.TeamBuff));
            // The lease barrier is 15% of maximum health: 0.15 × 156 = 23.4 for Lacia and 0.15 ×
            // 130 for the ally.
            Assert.Equal(156f, lacia.maxHealth, 3);
            Assert.Equal(23.4f, lacia.healthComponent.barrier, 3);
            Assert.Equal(130f * .15f, ally.healthComponent.barrier, 3);
            Assert.Equal((43f, 2.05f, 13f), (lacia.armor, lacia.attackSpeed, lacia.damage));
            // While the buff lasts, the special recharges in 24 × 0.7 = 16.8 s.
            Assert.Equal(24f * .7f, lacia.skillLocator.special.finalRechargeInterval, 3);
            Assert.Equal(2.05f, LaciaCombat.PrimaryRate(lacia), 3);

            // Two seconds of held fire at 2.05 shots a second; each hit heals 3% of what it dealt.
            var actor = lacia.GetComponent<LaciaController>();
            // Regeneration is zeroed and health is set to 50, so the only change in health is the
            // heal from hits.
            lacia.baseRegen = lacia.levelRegen = 0f; lacia.RecalculateStats();
            lacia.healthComponent.health = 50f;
            s.Aim(Vector3.forward);
            // Holding for 2.05 s at 2.05 shots a second gives four shots, the count asserted next;
            // only hits on the target monster are summed.
            var hits = Record(() => { s.Hold("skill1"); s.Wait(2.05f); s.Release("skill1"); s.Wait(.5f); });
            Assert.Equal(4, actor.PrimaryShots);
            float dealt = hits.Where(h => h.victimBody == target).Sum(h => h.damageDealt);
            Assert.True(dealt > 0f);
            Assert.Equal(1000f - dealt, target.healthComponent.health, 2);
            Assert.Equal(50f + .03f * dealt, lacia.healthComponent.health, 2);

            // At 6 s the lease is removed and explodes for 12 x 13 within 8 m of its holder, stunning 3 s.
            var blasts = Record(() => s.Wait(3.5f));
            Assert.Equal(0f, lacia.healthComponent.barrier);
            Assert.False(lacia.HasBuff(LaciaCombat.TeamBuff));
            // Only near, 6 m from Lacia, is inside the 8 m blast; the target at 30 m is not hit.
            var blast = Assert.Single(blasts);
            Assert.Equal(near, blast.victimBody);
            Assert.Equal(Figure(blast, 156f), blast.damageDealt, 2);
            Assert.IsType<EntityStates.StunState>(EntityStateMachine.FindByCustomName(near.gameObject, "Body").state);
            s.Wait(2.9f);
            // By this point the near monster's stun, begun during the blast window, is over.
            Assert.IsNotType<EntityStates.StunState>(EntityStateMachine.FindByCustomName(near.gameObject, "Body").state);
        }

        [Fact]
        public void PVirusFiresFourFreshPressShotsThenEnds()
        {
            var s = host.Start(special: 1);
            var lacia = s.Player; var actor = lacia.GetComponent<LaciaController>();
            var target = Dummy(s, new Vector3(0f, 0f, 14f));
            // Health is raised to 100000 so the enhanced shots cannot kill the target during the
            // test.
            target.baseMaxHealth = 100000f; target.RecalculateStats(); target.healthComponent.health = target.maxHealth;
            // The utility is emptied and its stopwatch zeroed, and the start time is noted, so the
            // test can measure how much each enhanced shot speeds the utility's recharge.
            var utility = lacia.skillLocator.utility; utility.stock = 0; utility.rechargeStopwatch = 0f; float since = Time.fixedTime;
            s.Aim(Vector3.forward);
            s.Tap("skill4"); s.Wait(1f);
            Assert.True(actor.FourShotActive && lacia.HasBuff(LaciaCombat.PVirus));
            // While the virus is active, move speed drops from 8 to 6.4.
            Assert.Equal(6.4f, lacia.moveSpeed, 3);
            s.Wait(.1f);
            var ring = s.Crosshair.GetComponent<LaciaChargeRing>();
            Assert.True(ring.VirusVisible);
            Assert.Equal(4, ring.AmmoImages.Count(i => i.gameObject.activeSelf));

            // Holding the button fires once: only a fresh press fires an enhanced shot.
            var first = Record(() => { s.Hold("skill1"); s.Wait(1.5f); s.Release("skill1"); s.Wait(.1f); });
            // The hold gives one enhanced shot and leaves three of the four.
            Assert.Equal((1, 3), (actor.EnhancedShots, actor.FourShots));
            // The shot produces one direct hit with proc coefficient 0.5 (80) and one blast with
            // proc coefficient 1 (208 × 1.1); the proc value is how the two reports are told
            // apart.
            var direct = Assert.Single(first, r => r.damageInfo.procCoefficient == .5f);
            var blast = Assert.Single(first, r => r.damageInfo.procCoefficient == 1f);
            Assert.Equal(Figure(direct, 80f), direct.damageDealt, 2);
            Assert.Equal(Figure(blast, 208f * 1.1f), blast.damageDealt, 2);
            // Each enhanced shot moves the utility's stopwatch 0.8 s ahead of the time that has
            // passed.
            Assert.Equal(Time.fixedTime - since + .8f, utility.rechargeStopwatch, 2);
            Assert.Equal(3, ring.AmmoImages.Count(i => i.gameObject.activeSelf));

            utility.rechargeStopwatch = 0f; since = Time.fixedTime;
            // Three more taps, 0.7 s apart, use up the remaining shots; EnhancedShots counts 2, 3,
            // 4.
            for (int shot = 2; shot <= 4; shot++) { s.Tap("skill1"); s.Wait(.7f); Assert.Equal(shot, actor.EnhancedShots); }
            Assert.False(actor.FourShotActive);
            Assert.False(lacia.HasBuff(LaciaCombat.PVirus));
            Assert.Equal(8f, lacia.moveSpeed, 3);
            // Three more shots add 3 × 0.8 s to the utility's stopwatch on top of the elapsed
            // time.
            Assert.Equal(Time.fixedTime - since + 3 * .8f, utility.rechargeStopwatch, 2);
            Assert.False(ring.VirusVisible);
            s.Tap("skill1"); s.Wait(1f);
            // Once the virus has ended, another tap adds no enhanced shot.
            Assert.Equal(4, actor.EnhancedShots);
        }

        [Fact]
        public void CrossRegionStrikeFliesDetonatesAndSilences()
        {
            var s = host.Start(special: 2);
            var lacia = s.Player; var cross = lacia.GetComponent<LaciaCrossController>(); var special = lacia.skillLocator.special;
            var passed = Dummy(s, new Vector3(0f, 0f, 30f));
            // passed stands on the flight line at 30 m; struck is 20 m off the line near the 100 m
            // mark and is only in reach of the detonation.
            var struck = Dummy(s, new Vector3(20f, 0f, 100f));
            s.Aim(Vector3.forward);
            s.Hold("skill4"); s.Wait(5f);
            var tiers = s.Crosshair.container.Find("Lacia cross-region seven tiers").GetComponentsInChildren<UnityEngine.UI.Image>();
            // After a 5 s hold, three of the seven tier marks are lit and the rest are dimmed to
            // 0.18 alpha, which matches tier 2.
            Assert.Equal(new[] { 1f, 1f, 1f, .18f, .18f, .18f, .18f }, tiers.Select(t => (float)Math.Round(t.color.a, 2)));
            var flight = Record(() => { s.Release("skill4"); s.Wait(.3f); });
            var plasma = cross.Projectile;
            Assert.Equal(2, plasma.Tier);
            // The projectile covers 75 m per second of age.
            Assert.Equal(75f * plasma.Age, plasma.Distance, 2);
            var icon = s.Icon(3);
            // While it flies, slot 3's icon shows the detonate sprite with "0.5" text and the
            // ready panel hidden.
            Assert.Equal((LaciaAssets.Icon("DetonateReady"), "0.5", false), (icon.iconImage.sprite, icon.cooldownText.text, icon.isReadyPanelObject.activeSelf));
            // Waits until the projectile is just short of 100 m. The icon is then ready, and the
            // only hit so far is the 30 on the monster it passed.
            flight.AddRange(Record(() => s.Wait(100f / 75f - .02f - plasma.Age)));
            Assert.Equal((string.Empty, true), (icon.cooldownText.text, icon.isReadyPanelObject.activeSelf));
            var pass = Assert.Single(flight);
            Assert.Equal((passed, Figure(pass, 30f)), (pass.victimBody, pass.damageDealt));

            s.Tap("skill4");
            // Pressing the special again triggers detonation and takes a snapshot of the distance
            // flown.
            Assert.True(plasma.Triggered);
            Assert.Equal(100f, plasma.SnapshotDistance, 0);
            float cooldown = LaciaCrossRules.DetonationCooldown(plasma.SnapshotDistance, 2);
            // DetonationCooldown(100 m, tier 2) gives 26 s, and that value becomes the special's
            // recharge interval.
            Assert.Equal(26f, cooldown, 0);
            Assert.Equal(cooldown, special.finalRechargeInterval, 3);
            Assert.Equal(1.8f, plasma.DetonationWindup, 3);
            // Nothing is hit in the first 1.7 s of the 1.8 s windup; the blast lands within the
            // next 0.2 s.
            Assert.Empty(Record(() => s.Wait(1.7f)));
            var boom = Assert.Single(Record(() => s.Wait(.2f)));
            float falloff = LaciaCrossRules.DamageFalloff(Vector3.Distance(plasma.transform.position, struck.corePosition));
            // The expected blast is 10 × Explosion(distance, tier) × falloff at struck's distance
            // from the projectile × ArmorMultiplier(−120), checked to one decimal.
            Assert.Equal(Figure(boom, 10f * LaciaCrossRules.Explosion(plasma.SnapshotDistance, 2) * falloff * LaciaCrossRules.ArmorMultiplier(-120f)), boom.damageDealt, 1);
            // After the blast, struck has −60 armor and 3.5 move speed, carries the silence and
            // slow buffs, and is stunned.
            Assert.Equal((-60f, 3.5f), (struck.armor, struck.moveSpeed));
            Assert.True(struck.HasBuff(LaciaCombat.CrossSilence) && struck.HasBuff(LaciaCombat.CrossSlow));
            Assert.IsType<EntityStates.StunState>(EntityStateMachine.FindByCustomName(struck.gameObject, "Body").state);
            var field = Record(() => s.Wait(3.1f));
            // The field left behind hits struck six times over the next 3.1 s, and the projectile
            // is then gone.
            Assert.Equal(6, field.Count(r => r.victimBody == struck));
            Assert.False(plasma);
        }

        [Fact]
        public void TeamDefenseCapsAMonsterHitButNotDotBypassBlockOrBypassBarrier()
        {
            var s = host.Start();
            var lacia = s.Player; var health = lacia.healthComponent;
            var monster = Dummy(s, new Vector3(0f, 0f, 40f));
            // Each call resets health to maximum and barrier to zero, deals 100 from the monster
            // with the given damage flags, and returns the combined health lost.
            float Taken(DamageType type, DamageTypeExtended extended = DamageTypeExtended.Generic)
            {
                health.health = lacia.maxHealth; health.barrier = 0f;
                var combo = (DamageTypeCombo)type; combo.damageTypeExtended = extended;
                health.TakeDamage(new DamageInfo { attacker = monster.gameObject, inflictor = monster.gameObject, damage = 100f, damageType = combo, position = lacia.corePosition });
                return lacia.maxHealth - health.combinedHealth;
            }
            // Before the buff, Lacia's 10 armor cuts 100 to 100 × 100 / 110.
            Assert.Equal(100f * 100f / 110f, Taken(DamageType.Generic), 3);
            s.Tap("skill4"); s.Wait(.5f);
            // With the buff, one monster hit is capped at a quarter of max health, 156 / 4 = 39.
            // Without the cap, the 43 armor would give about 69.9.
            Assert.Equal(156f / 4f, Taken(DamageType.Generic), 3);
            float uncapped = 100f * 100f / 143f;
            // Damage over time, BypassBlock and BypassBarrier each skip the cap and take the full
            // armored figure.
            Assert.Equal(uncapped, Taken(DamageType.DoT), 3);
            Assert.Equal(uncapped, Taken(DamageType.BypassBlock), 3);
            Assert.Equal(uncapped, Taken(DamageType.Generic, DamageTypeExtended.BypassBarrier), 3);
        }

        [Fact]
        public void TeamDefenseLeaseTopsUpAndLeavesOtherBarrierAtExpiry()
        {
            var s = host.Start();
            var lacia = s.Player; var health = lacia.healthComponent; var actor = lacia.GetComponent<LaciaController>();
            var monster = Dummy(s, new Vector3(0f, 0f, 7f));
            s.Tap("skill4"); s.Wait(.5f);
            health.TakeDamage(new DamageInfo { attacker = monster.gameObject, damage = 14.3f, position = lacia.corePosition });
            s.Wait(.1f);
            // The hit of 14.3 is reduced by 43 armor to 14.3 × 100 / 143 = 10, which comes off the
            // 23.4 lease.
            Assert.Equal(23.4f - 10f, health.barrier, 3);
            health.AddBarrier(5f);
            s.Wait(1f);
            // Five points of other barrier are added. A second later the total is still 13.4 + 5 =
            // 18.4.
            Assert.Equal(18.4f, health.barrier, 3);
            lacia.skillLocator.special.stock = 1;
            s.Tap("skill4"); s.Wait(.5f);
            // Recasting tops the lease back up to 23.4 and keeps the other 5 on top.
            Assert.Equal(23.4f + 5f, health.barrier, 3);
            // Steps in 0.02 s increments, for at most 8 s, until the lease explodes.
            for (int step = 0; step < 400 && actor.BarrierExplosions == 0; step++) s.Wait(.02f);
            Assert.Equal(1, actor.BarrierExplosions);
            // Only the other barrier, 5 or slightly less, survives the expiry; the next second it
            // keeps decaying.
            Assert.InRange(health.barrier, 4.8f, 5f);
            s.Wait(1f);
            Assert.InRange(health.barrier, 4.8f - 120f / 30f, 5f - 120f / 30f + .1f);
        }

        [Fact]
        public void PVirusGatesShotsBySpacingAndEndsAfterTenSeconds()
        {
            var s = host.Start(special: 1);
            var lacia = s.Player; var actor = lacia.GetComponent<LaciaController>();
            // Aiming straight up means the shots hit nothing, so only the shot counter matters.
            s.Aim(Vector3.up);
            s.Tap("skill4"); s.Wait(1f);
            // A tap 0.26 s after the first enhanced shot is not counted; one 0.61 s after it is.
            s.Tap("skill1"); s.Wait(.26f); s.Tap("skill1"); s.Wait(.35f);
            Assert.Equal(1, actor.EnhancedShots);
            s.Tap("skill1"); s.Wait(.1f);
            Assert.Equal(2, actor.EnhancedShots);
            // About 9.9 s after the cast the virus is still on; by about 10.2 s it has ended.
            s.Wait(9f - .8f);
            Assert.True(actor.FourShotActive && lacia.HasBuff(LaciaCombat.PVirus));
            s.Wait(.3f);
            Assert.False(actor.FourShotActive || lacia.HasBuff(LaciaCombat.PVirus));
            // When the virus runs out, the unused shots are cleared even though only two were
            // fired.
            Assert.Equal((0, 2), (actor.FourShots, actor.EnhancedShots));
        }

        [Fact]
        public void CrossRegionTiersCapsAndEarlyRelease()
        {
            var s = host.Start(special: 2);
            var lacia = s.Player; var cross = lacia.GetComponent<LaciaCrossController>(); var special = lacia.skillLocator.special;
            s.Aim(Vector3.forward);
            // Released before 3 s, the charge fires nothing and the special goes on a 6 s
            // recharge.
            s.Hold("skill4"); s.Wait(2.9f); s.Release("skill4"); s.Wait(.1f);
            Assert.False(cross.Projectile || cross.Charging);
            Assert.Equal((0, 6f), (special.stock, special.finalRechargeInterval));

            // Tier 0 (3 s held): a monster touched past the 50 m cap detonates it, at the full 20 s cooldown.
            s = host.Start(special: 2);
            lacia = s.Player; cross = lacia.GetComponent<LaciaCrossController>();
            // Dummies stand on the flight line at 30 m and 70 m.
            Dummy(s, new Vector3(0f, 0f, 30f)); Dummy(s, new Vector3(0f, 0f, 70f));
            s.Aim(Vector3.forward);
            s.Hold("skill4"); s.Wait(3.2f); s.Release("skill4"); s.Wait(.1f);
            var plasma = cross.Projectile;
            Assert.Equal(0, plasma.Tier);
            s.Wait(.6f);
            // At 0.7 s after release the projectile has passed the 30 m monster without
            // triggering; by 1.1 s it has reached the one at 70 m and triggered there.
            Assert.False(plasma.Triggered);
            s.Wait(.4f);
            Assert.True(plasma.Triggered);
            Assert.InRange(plasma.SnapshotDistance, 60f, 70f);
            Assert.Equal((20f, 1.2f), (plasma.AppliedCooldown, plasma.DetonationWindup));

            // Held past 9 s the charge caps at tier 6 and fires itself after 3 s at full.
            s = host.Start(special: 2);
            cross = s.Player.GetComponent<LaciaCrossController>();
            s.Aim(Vector3.forward);
            // After 11.9 s of holding, the charge is still going and the UI progress is capped at
            // 9.
            s.Hold("skill4"); s.Wait(11.9f);
            Assert.True(cross.Charging);
            Assert.Equal(9f, cross.UiProgress);
            s.Wait(.2f);
            // At 12.1 s, that is 9 s to full plus 3 s held at full, the charge has fired by itself
            // at tier 6, with an 80 s recharge.
            Assert.Equal(6, cross.Projectile.Tier);
            Assert.Equal(80f, s.Player.skillLocator.special.finalRechargeInterval);
        }

        [Fact]
        public void CrossRegionChargeLocksAllButTheUtility()
        {
            var s = host.Start(special: 2);
            var lacia = s.Player; var cross = lacia.GetComponent<LaciaCrossController>(); var actor = lacia.GetComponent<LaciaController>();
            s.Aim(Vector3.forward);
            s.Hold("skill4"); s.Wait(1f);
            var start = lacia.transform.position;
            // During the charge, moving, jumping, primary and secondary are all held for a second.
            s.Move(Vector3.right); s.Hold("jump"); s.Hold("skill1"); s.Hold("skill2"); s.Wait(1f);
            Assert.Equal(start, lacia.transform.position);
            // Lacia has not moved, fired no primary or shockwave shot, and kept her secondary
            // stock.
            Assert.Equal((0, 0, 1), (actor.PrimaryShots, actor.ShockwaveShots, lacia.skillLocator.secondary.stock));
            Assert.True(cross.Charging);
            s.Release("jump"); s.Release("skill1"); s.Release("skill2"); s.Move(Vector3.zero);
            s.Tap("skill3"); s.Wait(.1f);
            // The utility still fires, using its stock, and the charge carries on.
            Assert.Equal(0, lacia.skillLocator.utility.stock);
            Assert.True(cross.Charging);
        }

        [Fact]
        public void SilencedMonsterSkillsDoNotRun()
        {
            var s = host.Start();
            // These monsters are spawned with Spawn rather than Dummy, so their attack inputs stay
            // pressed and they fire by themselves.
            var silenced = s.Spawn("LemurianBody", false, false, false, new Vector3(0f, 0f, 20f));
            var free = s.Spawn("LemurianBody", false, false, false, new Vector3(10f, 0f, 20f));
            silenced.AddTimedBuff(LaciaCombat.CrossSilence, 3f);
            // Counts a sample as a shot when the monster's Weapon state machine is in MonsterFire.
            int Fired(CharacterBody m) => EntityStateMachine.FindByCustomName(m.gameObject, "Weapon").state is EntityStates.MonsterFire ? 1 : 0;
            int silencedShots = 0, freeShots = 0;
            // Samples both monsters every 0.02 s for 2.5 s, inside the 3 s silence.
            for (int step = 0; step < 125; step++) { s.Wait(.02f); silencedShots += Fired(silenced); freeShots += Fired(free); }
            Assert.Equal(0, silencedShots);
            Assert.True(freeShots > 0);
            // The silenced monster's primary also reports that it cannot execute.
            Assert.False(silenced.skillLocator.primary.CanExecute());
            // Another second of sampling crosses the 3 s expiry, and the silenced monster fires
            // again.
            for (int step = 0; step < 50; step++) { s.Wait(.02f); silencedShots += Fired(silenced); }
            Assert.True(silencedShots > 0);
        }
    }
}
