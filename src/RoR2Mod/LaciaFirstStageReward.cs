/*
 * Drops one UtilitySkillMagazine pickup beside the survivor pod of a player using LaciaController
 * when the first stage's teleporter boss dies. Install adds one server-side instance per run, and
 * Awake subscribes it to global stage, seat, body and boss events, which OnDestroy removes again.
 * The pod is found from seat enter and exit events or, when those are missed, from the body's
 * start. Starting a different stage sets expired, and the first teleporter boss sets consumed, so
 * the drop happens at most once per run.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Lacia.RoR2Mod
{
    public sealed class LaciaFirstStageReward : MonoBehaviour
    {
        private Run run;
        private Stage firstStage;
        private Transform trackedPod;
        private bool sawStage;
        /// <summary>
        /// expired marks that the first stage is over or that the run already had a stage clear;
        /// consumed marks that the first teleporter boss has been handled.
        /// </summary>
        private bool expired;
        private bool consumed;
        private bool hasPod;
        private Vector3 podPosition;
        private Vector3 podRight;

        public static void Install()
        {
            Run.onRunStartGlobal += OnRunStart;
        }

        private static void OnRunStart(Run run)
        {
            // Only the server adds the component, and never twice to the same run.
            if (NetworkServer.active && !run.GetComponent<LaciaFirstStageReward>())
            {
                run.gameObject.AddComponent<LaciaFirstStageReward>();
            }
        }

        private void Awake()
        {
            run = GetComponent<Run>();
            Stage.onStageStartGlobal += OnStageStart;
            VehicleSeat.onPassengerEnterGlobal += RememberPod;
            VehicleSeat.onPassengerExitGlobal += RememberPod;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            BossGroup.onBossGroupDefeatedServer += OnBossDefeated;
        }

        private void OnStageStart(Stage stage)
        {
            if (!sawStage)
            {
                sawStage = true;
                firstStage = stage;
                // A residual stage clear means this is not a fresh run.
                if (run.stageClearCount != 0)
                {
                    expired = true;
                }
            }
            else if (stage != firstStage)
            {
                expired = true;
            }
        }


        private void RememberPod(VehicleSeat seat, GameObject passenger)
        {
            if (!NetworkServer.active || expired || consumed || !run || run.stageClearCount != 0 || !seat || !passenger)
            {
                return;
            }

            // Once a pod is tracked, later enter/exit events on the same seat
            // only refresh its position rather than replacing it.
            if (hasPod)
            {
                if (seat.transform == trackedPod)
                {
                    RememberPodPosition();
                }
                return;
            }

            var body = passenger.GetComponent<CharacterBody>();
            // Only a player-controlled Lacia body sitting in a seat under a SurvivorPodController
            // counts.
            if (!body || !body.isPlayerControlled || !body.GetComponent<LaciaController>() || !seat.GetComponentInParent<SurvivorPodController>())
            {
                return;
            }

            if (!Stage.instance)
            {
                return;
            }

            // A seat event can arrive before OnStageStart, so the current stage is taken as the
            // first stage here.
            if (!sawStage)
            {
                sawStage = true;
                firstStage = Stage.instance;
            }

            if (Stage.instance != firstStage)
            {
                return;
            }

            trackedPod = seat.transform;
            hasPod = true;
            RememberPodPosition();
        }

        private void OnBodyStart(CharacterBody body)
        {
            if (!NetworkServer.active || expired || consumed || hasPod || !body || !body.GetComponent<LaciaController>())
            {
                return;
            }
            var master = body.master;
            if (!master || !master.GetComponent<PlayerCharacterMasterController>())
            {
                return;
            }

            // The enter event can miss a body already seated in its pod, so
            // look the seat up directly.
            var seat = VehicleSeat.FindVehicleSeatWithPassenger(body.gameObject, null);
            if (seat)
            {
                RememberPod(seat, body.gameObject);
            }
        }

        private void RememberPodPosition()
        {
            if (!trackedPod)
            {
                return;
            }
            podPosition = trackedPod.position;
            podRight = trackedPod.right;
            // Flattened to the horizontal plane; when it is nearly vertical (sqrMagnitude at most
            // 0.001), world right is used instead.
            podRight.y = 0f;
            podRight = podRight.sqrMagnitude > 0.001f ? podRight.normalized : Vector3.right;
        }

        private void OnBossDefeated(BossGroup group)
        {
            if (!NetworkServer.active || expired || consumed || !run || run.stageClearCount != 0 || !sawStage || Stage.instance != firstStage)
            {
                return;
            }

            var teleporter = TeleporterInteraction.instance;
            // Other boss groups, such as ones not from the teleporter, are ignored.
            if (!teleporter || group != teleporter.bossGroup)
            {
                return;
            }

            // Consume the event even when no pod was tracked. This keeps
            // the milestone tied to the first teleporter boss, not a later stage.
            consumed = true;
            if (!hasPod)
            {
                return;
            }

            // Reads the pod's current transform in case it moved since it was tracked.
            RememberPodPosition();
            var index = PickupCatalog.FindPickupIndex(RoR2Content.Items.UtilitySkillMagazine.itemIndex);
            if (index == PickupIndex.none)
            {
                return;
            }

            // Default to a raised drop beside the pod, then probe nearby
            // horizontal axes for ground in case the pod stands beside a wall.
            // If every probe misses, keep the raised default drop.
            var position = podPosition + podRight * 3f + Vector3.up;
            var sides = new[] { podRight, -podRight, Vector3.forward, Vector3.back };
            foreach (var side in sides)
            {
                var origin = podPosition + side * 3f + Vector3.up * 6f;
                // Each probe starts 6 m above and casts 20 m down, so it finds ground up to 14 m
                // below pod level; a normal with y above 0.5 rejects slopes steeper than 60
                // degrees.
                if (Physics.Raycast(origin, Vector3.down, out var hit, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.5f)
                {
                    position = hit.point + Vector3.up;
                    break;
                }
            }
            // The droplet is launched straight up at speed 8 from the chosen point.
            PickupDropletController.CreatePickupDroplet(index, position, Vector3.up * 8f);
            Debug.Log("LACIA_FIRST_STAGE_AFTERBURNER spawned once at pod=" + podPosition + " pickup=" + position);
        }

        private void OnDestroy()
        {
            Stage.onStageStartGlobal -= OnStageStart;
            VehicleSeat.onPassengerEnterGlobal -= RememberPod;
            VehicleSeat.onPassengerExitGlobal -= RememberPod;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            BossGroup.onBossGroupDefeatedServer -= OnBossDefeated;
        }
    }
}
