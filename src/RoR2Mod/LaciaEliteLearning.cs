/*
 * Gives the player team extra experience while a Lacia character is present: a 30% boost to kill
 * experience for the first qualifying elite kill of each enemy species per stage, and three extra
 * levels when the teleporter boss group is defeated. One component lives on the Run object on the
 * server, added at run start, and its per-stage sets are cleared whenever a stage starts. A prefix
 * and finalizer around DeathRewards.OnKilledServer raise a static flag for that call, and an
 * AwardExperience prefix scales amounts while the flag is up.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Lacia.RoR2Mod
{
    // Writes loss exactly once per species and reward exactly once per active boss cycle.
    public sealed class LaciaEliteLearning : MonoBehaviour
    {
        /// <summary>
        /// Static because the Harmony hooks are static; saved and restored around each
        /// OnKilledServer so a nested kill reward cannot leak the flag.
        /// </summary>
        private static bool bonusKillExperience;
        /// <summary>
        /// Body indices already rewarded this stage; HashSet.Add returning false is what blocks
        /// repeats.
        /// </summary>
        private readonly HashSet<BodyIndex> species = new HashSet<BodyIndex>();
        private readonly HashSet<BossGroup> rewardedBossGroups = new HashSet<BossGroup>();
        public int AwardCount { get; private set; }
        public int BossAwardCount { get; private set; }

        public static void Install(Harmony harmony)
        {
            Run.onRunStartGlobal += StartRun;
            // DeathRewards still synchronously awards the original sample after this scope.
            harmony.Patch(AccessTools.Method(typeof(DeathRewards), "OnKilledServer"),
                new HarmonyMethod(typeof(LaciaEliteLearning), "BeginKillReward"),
                null, null, new HarmonyMethod(typeof(LaciaEliteLearning), "EndKillReward"));
            harmony.Patch(AccessTools.Method(typeof(ExperienceManager), "AwardExperience"),
                new HarmonyMethod(typeof(LaciaEliteLearning), "MultiplyKillExperience"));
        }

        private static void StartRun(Run run)
        {
            // Only the server keeps the component, and at most one is added per Run object.
            if (NetworkServer.active && !run.GetComponent<LaciaEliteLearning>())
                run.gameObject.AddComponent<LaciaEliteLearning>();
        }

        private void Awake()
        {
            Stage.onStageStartGlobal += StartStage;
            BossGroup.onBossGroupDefeatedServer += OnBossDefeated;
        }

        private void StartStage(Stage _)
        {
            species.Clear(); rewardedBossGroups.Clear();
        }

        private static bool HasLacia()
        {
            foreach (var player in PlayerCharacterMasterController.instances)
            {
                var master = player ? player.master : null;
                if (master && master.teamIndex == TeamIndex.Player)
                {
                    var body = master.GetBody();
                    // A player without a spawned body still counts when the master's body prefab
                    // carries LaciaController, for example while dead.
                    if (body ? body.GetComponent<LaciaController>()
                        : master.bodyPrefab && master.bodyPrefab.GetComponent<LaciaController>()) return true;
                }
            }
            return false;
        }

        private static void BeginKillReward(DamageReport damageReport, out bool __state)
        {
            // The previous flag goes into __state and is reset, so only this kill decides the
            // bonus while the original runs.
            __state = bonusKillExperience;
            bonusKillExperience = false;
            var owner = Run.instance ? Run.instance.GetComponent<LaciaEliteLearning>() : null;
            // Pair comes from normal eligible damage/victim/team; not HP thresholds or tier names.
            if (owner && owner.TryLearn(damageReport)) bonusKillExperience = true;
        }

        private bool TryLearn(DamageReport report)
        {
            // species.Add is checked last, so a species is marked only when every other condition
            // holds.
            if (!NetworkServer.active || report == null || !report.victimIsElite
                || report.victimBodyIndex == BodyIndex.None
                || report.victimTeamIndex == TeamIndex.Player || report.victimTeamIndex == TeamIndex.Neutral
                || report.victimTeamIndex == TeamIndex.None
                || report.attackerTeamIndex != TeamIndex.Player
                || !report.attackerBody || !report.attackerMaster || !HasLacia() || !species.Add(report.victimBodyIndex)) return false;
            AwardCount++;
            return true;
        }

        private static Exception EndKillReward(bool __state, Exception __exception)
        {
            bonusKillExperience = __state; return __exception;
        }

        public static ulong EliteKillExperience(ulong amount)
        {
            // Takes 30% without multiplying the whole value first, avoiding overflow: 47 gives 4·3
            // = 12 plus 7·3/10 = 2, a bonus of 14 and 61 in total; the sum then saturates at
            // ulong.MaxValue instead of wrapping.
            ulong bonus = amount / 10UL * 3UL + amount % 10UL * 3UL / 10UL;
            return amount <= ulong.MaxValue - bonus ? amount + bonus : ulong.MaxValue;
        }

        private static void MultiplyKillExperience(CharacterBody body, ref ulong amount)
        {
            // Only player-team bodies get the boost, and only while the flag is raised inside
            // OnKilledServer.
            if (NetworkServer.active && bonusKillExperience && body && body.teamComponent
                && body.teamComponent.teamIndex == TeamIndex.Player)
                amount = EliteKillExperience(amount);
        }

        private void OnBossDefeated(BossGroup group)
        {
            var teleporter = TeleporterInteraction.instance;
            // Ignores boss groups other than the teleporter's and pays each group at most once per
            // stage.
            if (!NetworkServer.active || !group || !teleporter || teleporter.bossGroup != group
                || !HasLacia() || !rewardedBossGroups.Add(group)) return;
            var teams = TeamManager.instance;
            if (!teams) return;
            uint level = teams.GetTeamLevel(TeamIndex.Player);
            if (level >= TeamManager.naturalLevelCap) return;
            // Gives the experience gap between the current level and three levels higher, capped
            // at naturalLevelCap; from level 5 that is exp(8) − exp(5), and since progress past
            // level 5 is kept, the team ends at level 8 or higher.
            ulong gained = TeamManager.GetExperienceForLevel(Math.Min(TeamManager.naturalLevelCap, level + 3U))
                - TeamManager.GetExperienceForLevel(level);
            teams.GiveTeamExperience(TeamIndex.Player, gained);
            BossAwardCount++;
            Debug.Log("LACIA_TELEPORTER_LEVEL level=" + level + "->" + teams.GetTeamLevel(TeamIndex.Player));
        }

        /// <summary>
        /// Unsubscribes the static events so a destroyed component is not called on later stages.
        /// </summary>
        private void OnDestroy()
        {
            Stage.onStageStartGlobal -= StartStage;
            BossGroup.onBossGroupDefeatedServer -= OnBossDefeated;
        }
    }
}
