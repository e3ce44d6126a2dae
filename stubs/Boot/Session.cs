// Stand-in for the host's part of a play session: the loader's (create the plug-in object so
// Awake runs), the game's (content, a run, a stage, the local player seated in a survivor pod,
// monsters, the loop) and the player's inputs. The start program and the tests both go through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace StandInHost
{
    public sealed class Session
    {
        private static bool booted;
        public static MonoBehaviour Plugin { get; private set; }
        public Run Run { get; private set; }
        public GameObject StageObject { get; private set; }
        public CharacterMaster PlayerMaster { get; private set; }
        public CharacterBody Player => PlayerMaster ? PlayerMaster.GetBody() : null;
        public VehicleSeat PodSeat { get; private set; }
        public readonly List<CharacterBody> Monsters = new List<CharacterBody>();
        public readonly Loadout Loadout = new Loadout();

        /// <summary>Loads the plug-in as the loader does and the content as the game does, once a process.</summary>
        public static void Boot(string pluginPath)
        {
            if (booted) return;
            booted = true;
            GamePrefabs.LoadGameContent();
            BodyCatalog.Register(GamePrefabs.Get("Prefabs/CharacterBodies/CommandoBody"));
            BodyCatalog.Register(GamePrefabs.Get("Prefabs/CharacterBodies/LemurianBody"));
            var assembly = Assembly.LoadFrom(pluginPath);
            // Every type here that derives from BaseUnityPlugin and carries BepInPlugin is created
            // in the order reflection lists the types, each on its own object, and Plugin keeps
            // only the last one. BepInEx's chainloader instead sorts plugins by their declared
            // dependencies, skips any that fail their process or incompatibility checks, and adds
            // them all to one manager object.
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false)))
            {
                var holder = new GameObject(type.Name);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                Plugin = (MonoBehaviour)holder.AddComponent(type);
            }
            ContentManager.LoadContent();
        }

        /// <summary>Starts a run with the loaded survivor as the local player, seated in a survivor
        /// pod on the first stage, and steps the loop until the player has left the pod.</summary>
        public void StartRun()
        {
            current?.EndRun(); current = this;
            Run = new GameObject("Run").AddComponent<Run>();
            foreach (var type in new[] { typeof(TeamManager), typeof(ExperienceManager), typeof(GlobalEventManager), typeof(RoR2.Console) }) Run.gameObject.AddComponent(type);
            EngineLoop.Frame(Time.fixedDeltaTime);
            var survivor = SurvivorCatalog.survivorDefs.Last();
            var masterObject = new GameObject("PlayerMaster");
            PlayerMaster = masterObject.AddComponent<CharacterMaster>();
            PlayerMaster.bodyPrefab = survivor.bodyPrefab; PlayerMaster.teamIndex = TeamIndex.Player; PlayerMaster.loadout = Loadout;
            masterObject.AddComponent<PlayerCharacterMasterController>();
            BuildCameraAndHud();
            EnterStage();
        }

        private static Session current;
        /// <summary>Ends the run as the game does when another starts: its stage, monsters, player, camera, HUD and run go.</summary>
        private void EndRun()
        {
            var gones = Monsters.Where(m => m).SelectMany(m => new Component[] { m, m.master });
            foreach (var gone in gones.Concat(new Component[] { Player, PlayerMaster, StageObject ? StageObject.transform : null, camera, icons[0] ? icons[0].transform.parent : null, Run }))
                if (gone) UnityEngine.Object.Destroy(gone.gameObject);
        }

        /// <summary>Moves the run to its next stage: the old stage and its monsters go, the player
        /// lands in a new pod.</summary>
        public void NextStage()
        {
            foreach (var monster in Monsters) if (monster) UnityEngine.Object.Destroy(monster.gameObject);
            Monsters.Clear();
            if (Player) UnityEngine.Object.Destroy(Player.gameObject);
            UnityEngine.Object.Destroy(StageObject);
            EngineLoop.Frame(Time.fixedDeltaTime);
            Run.stageClearCount++;
            EnterStage();
        }

        private void EnterStage()
        {
            StageObject = new GameObject("Stage");
            StageObject.AddComponent<Stage>();
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            ground.transform.SetParent(StageObject.transform, false);
            ground.transform.localPosition = new Vector3(0f, -.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
            var teleporter = new GameObject("Teleporter");
            teleporter.transform.SetParent(StageObject.transform, false);
            teleporter.transform.localPosition = new Vector3(0f, 0f, 60f);
            teleporter.AddComponent<BossGroup>(); teleporter.AddComponent<TeleporterInteraction>();
            var pod = new GameObject("SurvivorPod");
            pod.transform.SetParent(StageObject.transform, false);
            pod.AddComponent<SurvivorPodController>();
            var seat = new GameObject("Seat"); seat.transform.SetParent(pod.transform, false);
            PodSeat = seat.AddComponent<VehicleSeat>();
            EngineLoop.Frame(Time.fixedDeltaTime);
            var body = PlayerMaster.SpawnBody(pod.transform.position, Quaternion.identity);
            PodSeat.AssignPassenger(body.gameObject);
            camera.localUserViewer.cachedBody = body;
            foreach (var icon in icons) icon.targetSkill = null;
            var slots = new[] { body.skillLocator.primary, body.skillLocator.secondary, body.skillLocator.utility, body.skillLocator.special };
            for (int i = 0; i < 4; i++) icons[i].targetSkill = slots[i];
            EngineLoop.Run(.5f);
            PodSeat.EjectPassenger();
            EngineLoop.Run(.5f);
        }

        private CameraRigController camera;
        private readonly SkillIcon[] icons = new SkillIcon[4];
        private void BuildCameraAndHud()
        {
            var rig = new GameObject("CameraRig");
            camera = rig.AddComponent<CameraRigController>();
            var sceneCamera = new GameObject("SceneCamera") { tag = "MainCamera" };
            sceneCamera.transform.SetParent(rig.transform, false);
            camera.sceneCam = sceneCamera.AddComponent<Camera>();
            camera.localUserViewer = new LocalUser();
            var hud = new GameObject("HUD", typeof(RectTransform));
            var crosshair = new GameObject("CrosshairManager", typeof(RectTransform));
            crosshair.transform.SetParent(hud.transform, false);
            var manager = crosshair.AddComponent<CrosshairManager>();
            manager.cameraRigController = camera;
            manager.container = (RectTransform)crosshair.transform;
            var controller = new GameObject("Crosshair", typeof(RectTransform));
            controller.transform.SetParent(crosshair.transform, false);
            manager.crosshairController = controller.AddComponent<CrosshairController>();
            for (int i = 0; i < 4; i++)
            {
                var slot = new GameObject("Skill" + (i + 1), typeof(RectTransform));
                slot.transform.SetParent(hud.transform, false);
                icons[i] = slot.AddComponent<SkillIcon>();
                icons[i].iconImage = slot.AddComponent<Image>();
                icons[i].cooldownText = slot.AddComponent<TextShim>();
                var ready = new GameObject("IsReadyPanel", typeof(RectTransform)); ready.transform.SetParent(slot.transform, false);
                icons[i].isReadyPanelObject = ready;
            }
        }
        public SkillIcon Icon(int slot) => icons[slot];
        public CrosshairManager Crosshair => UnityEngine.Object.FindObjectOfType<CrosshairManager>();

        /// <summary>A monster, or an ally on the player's team; a boss joins the teleporter's boss group.</summary>
        public CharacterBody Spawn(string bodyName, bool elite, bool boss, bool ally, Vector3 position)
        {
            var prefab = GamePrefabs.Get("Prefabs/CharacterBodies/" + bodyName) ?? BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) throw new ArgumentException("Unknown body " + bodyName);
            var master = new GameObject(bodyName + "Master").AddComponent<CharacterMaster>();
            master.bodyPrefab = prefab; master.teamIndex = ally ? TeamIndex.Player : TeamIndex.Monster;
            var body = master.SpawnBody(position, Quaternion.identity);
            body.isElite = elite;
            if (!ally) body.inputBank.held.Add("skill1"); // a monster stands and fires its primary at the nearest enemy whenever it is ready
            if (boss && TeleporterInteraction.instance) TeleporterInteraction.instance.bossGroup.AddBoss(body);
            Monsters.Add(body);
            return body;
        }

        public void Hold(string key) => Player.inputBank.held.Add(key);
        public void Release(string key) => Player.inputBank.held.Remove(key);
        public void Tap(string key) { Hold(key); EngineLoop.Run(Time.fixedDeltaTime * 2); Release(key); }
        public void Aim(Vector3 direction) => Player.inputBank.aimDirection = direction;
        public void Move(Vector3 direction) => Player.inputBank.moveVector = direction;
        public void Wait(float seconds) => EngineLoop.Run(seconds);

        /// <summary>Runs one command of the host's input language; returns what it prints.</summary>
        public string Execute(string line)
        {
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return null;
            float F(int index) => float.Parse(parts[index], CultureInfo.InvariantCulture);
            switch (parts[0])
            {
                case "hold": Hold(parts[1]); return null;
                case "release": Release(parts[1]); return null;
                case "tap": Tap(parts[1]); return null;
                case "aim": Aim(new Vector3(F(1), F(2), F(3))); return null;
                case "move": Move(new Vector3(F(1), 0f, F(2))); return null;
                case "wait": Wait(F(1)); return null;
                case "stage": NextStage(); return "stage " + (Run.stageClearCount + 1);
                case "status": return Status();
                case "spawn":
                    var flags = parts.Skip(2).Take(parts.Length - 5).ToArray();
                    var spawned = Spawn(parts[1], flags.Contains("elite"), flags.Contains("boss"), flags.Contains("ally"), new Vector3(F(parts.Length - 3), F(parts.Length - 2), F(parts.Length - 1)));
                    return "spawned " + Describe(spawned);
                default: return "unknown command: " + parts[0];
            }
        }

        public string Status()
        {
            var text = new StringBuilder();
            var player = Player;
            var teams = TeamManager.instance;
            text.AppendLine("level " + teams.GetTeamLevel(TeamIndex.Player) + " experience " + teams.GetTeamExperience(TeamIndex.Player) + " stage " + (Run.stageClearCount + 1));
            if (player)
            {
                text.AppendLine("player " + Describe(player));
                var slots = new[] { player.skillLocator.primary, player.skillLocator.secondary, player.skillLocator.utility, player.skillLocator.special };
                text.AppendLine("  skills " + string.Join(" ", slots.Select(s => s.skillDef.skillName + " stock=" + s.stock + " cooldown=" + Round(s.cooldownRemaining))));
                var visual = player.modelLocator.modelTransform.Cast<Transform>().Where(t => t.gameObject.activeSelf && t.name.StartsWith("LaciaVisual")).Select(t => t.name);
                var animator = player.modelLocator.modelTransform.GetComponentInChildren<Animator>();
                text.AppendLine("  skin " + player.skinIndex + " visual " + string.Join(",", visual) + (animator ? " clip " + animator.CurrentStateName(0) + " at " + Round(animator.CurrentStateTime(0)) : ""));
            }
            foreach (var monster in Monsters.Where(m => m)) text.AppendLine("monster " + Describe(monster));
            return text.ToString().TrimEnd();
        }
        private static string Round(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        private static string Describe(CharacterBody body)
        {
            var health = body.healthComponent;
            var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Where(i => body.GetBuffCount((BuffIndex)i) > 0).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name + "x" + body.GetBuffCount((BuffIndex)i));
            var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            return body.name.Replace("(Clone)", "") + " at " + body.transform.position + " health " + Round(health.health) + "/" + Round(body.maxHealth) + " barrier " + Round(health.barrier)
                + " damage " + Round(body.damage) + " armor " + Round(body.armor) + " attackSpeed " + Round(body.attackSpeed) + " moveSpeed " + Round(body.moveSpeed)
                + " state " + (machine && machine.state != null ? machine.state.GetType().Name : "none") + " buffs [" + string.Join(" ", buffs) + "]";
        }
    }
}
