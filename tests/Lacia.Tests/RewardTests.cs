/*
 * Kills monsters with Lacia's held primary and checks the rewards that follow: 30% more experience
 * for the first elite of each species per stage, a three-level raise of the players' team when a
 * teleporter boss group is beaten, a one-time first-stage Afterburner drop beside the pod, and the
 * caps on both. Spawn places a monster 10 m ahead with its health set to 5, and Kill returns the
 * team experience that its death added. Counts of the LACIA_ log lines in the shared host log show
 * whether a reward fired, so each test reads the counts before acting.
 */
using Lacia.RoR2Mod;
using RoR2;
using StandInHost;
using UnityEngine;
using Xunit;

namespace Lacia.Tests
{
    [Collection("host")]
    public sealed class RewardTests
    {
        private readonly HostFixture host;
        public RewardTests(HostFixture host) { this.host = host; }
        private static ulong Experience(TeamIndex team = TeamIndex.Player) => TeamManager.instance.GetTeamExperience(team);
        private static uint Level => TeamManager.instance.GetTeamLevel(TeamIndex.Player);
        private static PickupDropletController[] Droplets => Object.FindObjectsOfType<PickupDropletController>();
        /// <summary>
        /// Counts occurrences by splitting the log on the text: two occurrences give three pieces,
        /// hence the length minus one.
        /// </summary>
        private static int Logged(string text) => HostFixture.Log.ToString().Split(text).Length - 1;

        /// <summary>A monster 10 m ahead of Lacia, started and with its health lowered to 5.</summary>
        private static CharacterBody Spawn(Session session, bool elite = false, bool boss = false, string body = "LemurianBody")
        {
            var monster = session.Spawn(body, elite, boss, false, session.Player.transform.position + new Vector3(0f, 0f, 10f));
            // The 0.1 s wait lets the monster start before its health is lowered.
            session.Wait(.1f);
            monster.healthComponent.health = 5f;
            return monster;
        }

        /// <summary>Kills the monster with held skill1; returns the experience the players' team gained.</summary>
        private static ulong Kill(Session session, CharacterBody monster)
        {
            ulong before = Experience();
            session.Aim(Vector3.forward);
            session.Hold("skill1");
            // Unity's null check turns false once the monster is destroyed, which ends the loop
            // early; at most 30 × 0.1 s = 3 s are allowed.
            for (int i = 0; i < 30 && monster; i++) session.Wait(.1f);
            session.Release("skill1");
            Assert.False(monster, "Lacia's shots should have killed the monster");
            return Experience() - before;
        }
        private static ulong Kill(Session session, bool elite = false, bool boss = false) => Kill(session, Spawn(session, elite, boss));

        [Fact]
        public void FirstEliteOfASpeciesPerStageGivesThirtyPercentMore()
        {
            var session = host.Start();
            // A Lemurian gives 25; the first elite gets 32, which is 25 × 1.3 = 32.5 rounded down,
            // and a second elite of the same species gets the plain 25.
            Assert.Equal(new ulong[] { 32, 25, 25 }, new[] { Kill(session, elite: true), Kill(session, elite: true), Kill(session) });
            // A new stage forgets the learned species, so the first elite there again gives 32.
            session.Execute("stage");
            Assert.Equal(new ulong[] { 25, 32 }, new[] { Kill(session), Kill(session, elite: true) });
        }

        [Fact]
        public void TeleporterBossRaisesTheTeamThreeLevelsOncePerGroup()
        {
            var session = host.Start();
            // Both counts are read first because the log keeps lines from earlier tests.
            int logged = Logged("LACIA_TELEPORTER_LEVEL"), raised = Logged("LACIA_TELEPORTER_LEVEL level=2->5");
            Kill(session, boss: true); // its own 25 experience first takes the team to level 2
            // The raise goes from 2 to 5 and is logged once.
            Assert.Equal((raised + 1, 5u), (Logged("LACIA_TELEPORTER_LEVEL level=2->5"), Level));
            // A second boss kill gives only its 25 and no second raise.
            Assert.Equal(25ul, Kill(session, boss: true));
            Assert.Equal((logged + 1, 5u), (Logged("LACIA_TELEPORTER_LEVEL"), Level));
        }

        [Fact]
        public void FirstStageBossDropsOneAfterburnerBesideThePod()
        {
            var session = host.Start();
            var pod = session.PodSeat.GetComponentInParent<SurvivorPodController>().transform;
            int logged = Logged("LACIA_FIRST_STAGE_AFTERBURNER");
            Kill(session, boss: true);
            var droplet = Assert.Single(Droplets);
            Assert.Equal(PickupCatalog.FindPickupIndex(RoR2Content.Items.UtilitySkillMagazine.itemIndex), droplet.pickupIndex);
            // The droplet lands 3 m along the pod's right and 1 m above it, within 0.01 m.
            Assert.True((droplet.transform.position - (pod.position + pod.right * 3f + Vector3.up)).magnitude < .01f, "droplet at " + droplet.transform.position);
            Assert.Equal(logged + 1, Logged("LACIA_FIRST_STAGE_AFTERBURNER"));
            // A second boss kill drops nothing more and logs nothing.
            Kill(session, boss: true);
            Assert.Single(Droplets);
            Assert.Equal(logged + 1, Logged("LACIA_FIRST_STAGE_AFTERBURNER"));
        }

        [Fact]
        public void OnlyKillsByThePlayersTeamLearnASpecies()
        {
            var session = host.Start();
            var ally = session.Spawn("LemurianBody", false, false, true, new Vector3(5f, 0f, 0f));
            // An ally's kill counts for the players' team: the elite gives 32 and the species is
            // learned.
            Spawn(session, elite: true).healthComponent.TakeDamage(new DamageInfo { attacker = ally.gameObject, damage = 100f });
            Assert.Equal(32ul, Experience());
            // Lacia's own elite kill after that gets the plain 25.
            Assert.Equal(25ul, Kill(session, elite: true));
            session.Execute("stage");
            var rival = session.Spawn("LemurianBody", false, false, false, new Vector3(-5f, 0f, 0f));
            Spawn(session, elite: true).healthComponent.TakeDamage(new DamageInfo { attacker = rival.gameObject, damage = 100f });
            // The rival's kill adds 25 to the monster team and leaves the players' total at 32 +
            // 25 = 57.
            Assert.Equal((57ul, 25ul), (Experience(), Experience(TeamIndex.Monster)));
            // The rival taught nothing, so Lacia's elite kill still gets 32.
            Assert.Equal(32ul, Kill(session, elite: true));
        }

        [Fact]
        public void EachSpeciesIsLearnedOnItsOwnAndTheBonusRoundsDownWithoutOverflow()
        {
            var session = host.Start();
            Assert.Equal(32ul, Kill(session, elite: true));
            // A Commando elite is a separate species, so its first kill gets the bonus even after
            // the Lemurian's.
            var other = Spawn(session, elite: true, body: "CommandoBody");
            other.gameObject.AddComponent<DeathRewards>().expReward = 19;
            Assert.Equal(24ul, Kill(session, other)); // 19 x 1.3 = 24.7
            // 10^19 × 1.3 still fits in a ulong, and the result is exact.
            Assert.Equal(13_000_000_000_000_000_000ul, LaciaEliteLearning.EliteKillExperience(10_000_000_000_000_000_000ul));
            // Near ulong.MaxValue the result stops at MaxValue rather than wrapping.
            Assert.Equal(ulong.MaxValue, LaciaEliteLearning.EliteKillExperience(ulong.MaxValue - 5));
        }

        [Fact]
        public void BossRewardStopsAtTheNaturalCap()
        {
            var session = host.Start();
            uint cap = TeamManager.naturalLevelCap;
            // The team starts exactly at the experience for level cap - 2.
            TeamManager.instance.SetTeamExperience(TeamIndex.Player, TeamManager.GetExperienceForLevel(cap - 2));
            Kill(session, boss: true);
            Assert.Equal(cap, Level);
            // The three-level raise would pass the cap, so the team ends at the cap's threshold
            // with the kill's 25 on top.
            Assert.Equal(TeamManager.GetExperienceForLevel(cap) + 25, Experience());
            session.Execute("stage");
            int logged = Logged("LACIA_TELEPORTER_LEVEL");
            // On the next stage, a boss kill at the cap logs no raise.
            Kill(session, boss: true);
            Assert.Equal((logged, cap), (Logged("LACIA_TELEPORTER_LEVEL"), Level));
        }

        [Fact]
        public void OtherBossGroupsLeaveBothRewardsPending()
        {
            var session = host.Start();
            var monster = Spawn(session);
            // A side boss group under the stage holds a plain Lemurian.
            var side = new GameObject("SideBossGroup"); side.transform.SetParent(session.StageObject.transform, false);
            side.AddComponent<BossGroup>().AddBoss(monster);
            Kill(session, monster);
            // Its kill gives only the experience that reaches level 2, with no raise and no drop.
            Assert.Equal(2u, Level);
            Assert.Empty(Droplets);
            Kill(session, boss: true);
            Assert.Equal(5u, Level);
            // The teleporter boss then grants both the raise to 5 and the single drop.
            Assert.Single(Droplets);
        }

        [Fact]
        public void LaterStageExpiresTheAfterburnerButNotTheLevels()
        {
            var session = host.Start();
            // Starting on the second stage, the boss still raises the team to 5 but drops no
            // Afterburner and logs nothing.
            session.Execute("stage");
            int logged = Logged("LACIA_FIRST_STAGE_AFTERBURNER");
            Kill(session, boss: true);
            Assert.Equal(5u, Level);
            Assert.Empty(Droplets);
            Assert.Equal(logged, Logged("LACIA_FIRST_STAGE_AFTERBURNER"));
        }
    }
}
