// Stand-in for the game's own assets: the prefabs the plug-in loads by addressable key or
// legacy path (the Commando body, a plain monster, the Engineer bubble, the missile, the Mage,
// Huntress, Railgunner, Void Fiend and Vagrant effects, the stun-drone arc), built in code as
// plain placeholders that carry what the plug-in looks up, and the game's own buffs and items.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class GamePrefabs
    {
        private static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Func<GameObject>> builders = new Dictionary<string, Func<GameObject>>
        {
            ["Prefabs/CharacterBodies/CommandoBody"] = () => Body("CommandoBody", "COMMANDO_BODY_NAME", true),
            ["Prefabs/CharacterBodies/LemurianBody"] = () => Monster(),
            ["RoR2/Base/Engi/EngiBubbleShield.prefab"] = Bubble,
            ["Prefabs/Projectiles/MissileProjectile"] = () => Projectile("MissileProjectile", Get("RoR2/Base/Common/MissileGhost.prefab")),
            ["Prefabs/Projectiles/LemurianFireball"] = () => Projectile("LemurianFireball", null),
            ["RoR2/Base/Common/MissileGhost.prefab"] = () => Visual("MissileGhost", false, false),
            ["RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab"] = () => Effect(Visual("VoidSurvivorBeamTracer", true, true)),
            ["RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamMuzzleflash.prefab"] = () => Effect(Visual("VoidSurvivorBeamMuzzleflash", false, false)),
            ["RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab"] = () => Effect(Visual("VoidSurvivorBeamImpact", false, false)),
            ["RoR2/Base/Mage/MageLightningBombProjectile.prefab"] = LightningBomb,
            ["RoR2/Base/Mage/MageFireboltGhost.prefab"] = () => Visual("MageFireboltGhost", true, true),
            ["RoR2/Base/Huntress/ArrowOrbEffect.prefab"] = () => Visual("ArrowOrbEffect", true, false),
            ["RoR2/DLC1/Railgunner/RailgunnerPistolProjectileGhost.prefab"] = () => Visual("RailgunnerPistolProjectileGhost", true, false),
            ["RoR2/Base/Vagrant/VagrantNovaCharge.prefab"] = () => Timed(Visual("ChargeMegaNova", false, false)),
            ["RoR2/Base/Vagrant/VagrantNovaAreaIndicator.prefab"] = () => Timed(Visual("NovaAreaIndicator", false, false)),
            ["RoR2/Base/Drones/StunDroneArc.prefab"] = BuildStunDroneArc,
            ["BurnEffect"] = () => Attached("BurnEffect", typeof(BurnEffectControllerHelper)),
            ["GoldAffixEffect"] = () => Attached("GoldAffixEffect"),
            ["SharedSufferingEffect"] = () => Attached("SharedSufferingEffect", typeof(TemporaryVisualEffect), typeof(SharedSufferingPassiveEffectAnimationController)),
            ["VagrantNovaItemBodyAttachment"] = () => Attached("VagrantNovaItemBodyAttachment", typeof(NetworkedBodyAttachment), typeof(EntityStateMachine), typeof(ChildLocator)),
        };
        public static GameObject Get(string path)
        {
            if (path == null) return null;
            if (cache.TryGetValue(path, out var prefab) && prefab) return prefab;
            if (!builders.TryGetValue(path, out var build)) return null;
            prefab = build();
            return cache[path] = prefab;
        }
        public static GameObject StunDroneArc => Get("RoR2/Base/Drones/StunDroneArc.prefab");

        /// <summary>The game's own buffs and items, registered before any provider's content.</summary>
        public static void LoadGameContent()
        {
            BuffDef Buff(string name, bool debuff, bool stack = false) => BuffCatalog.Register(new BuffDef { name = name, isDebuff = debuff, canStack = stack });
            RoR2Content.Buffs.Cloak = Buff("bdCloak", false); RoR2Content.Buffs.Entangle = Buff("bdEntangle", true); RoR2Content.Buffs.Nullified = Buff("bdNullified", true);
            RoR2Content.Buffs.LunarSecondaryRoot = Buff("bdLunarSecondaryRoot", true); RoR2Content.Buffs.Slow50 = Buff("bdSlow50", true); RoR2Content.Buffs.Cripple = Buff("bdCripple", true);
            RoR2Content.Buffs.OnFire = Buff("bdOnFire", true, true); RoR2Content.Buffs.AffixGold = Buff("bdAffixGold", false); RoR2Content.Buffs.SharedSuffering = Buff("bdSharedSuffering", false);
            DLC2Content.Buffs.DisableAllSkills = Buff("bdDisableAllSkills", true);
            DLC3Content.Buffs.VultureRoot = Buff("bdVultureRoot", true); DLC3Content.Buffs.Jailed = Buff("bdJailed", true); DLC3Content.Buffs.InventoryDisable = Buff("bdInventoryDisable", true);
            RoR2Content.Items.UtilitySkillMagazine = new ItemDef { name = "UtilitySkillMagazine", itemIndex = (ItemIndex)0 };
            EntityStates.VagrantMonster.ChargeMegaNova.chargingEffectPrefab = Get("RoR2/Base/Vagrant/VagrantNovaCharge.prefab");
            EntityStates.VagrantMonster.ChargeMegaNova.areaIndicatorPrefab = Get("RoR2/Base/Vagrant/VagrantNovaAreaIndicator.prefab");
        }

        private static GameObject Prefab(string name) { var root = new GameObject(name) { isPrefab = true }; return root; }
        private static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
        {
            var child = new GameObject(name); child.transform.SetParent(parent.transform, false); child.transform.localPosition = localPosition; return child;
        }
        private static Material Material(string name, bool ramp)
        {
            var material = new Material(Shader.Find("Standard")) { name = name };
            material.SetColor("_Color", new Color(1f, .6f, .3f, 1f)); material.SetColor("_TintColor", new Color(1f, .5f, .2f, .8f));
            if (ramp) material.SetTexture("_RemapTex", null);
            return material;
        }
        /// <summary>A blank visual: a renderer with a material, particles, and a trail when asked.</summary>
        private static GameObject Visual(string name, bool trail, bool ramp)
        {
            var root = Prefab(name);
            var mesh = Child(root, "Mesh");
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "Mesh" };
            mesh.AddComponent<MeshRenderer>().sharedMaterial = Material(name + "Material", ramp);
            var particles = Child(root, "Particles");
            particles.AddComponent<ParticleSystem>(); particles.AddComponent<ParticleSystemRenderer>().sharedMaterial = Material(name + "Particles", false);
            if (trail) { var t = Child(root, "Trail").AddComponent<TrailRenderer>(); t.sharedMaterial = Material(name + "Trail", ramp); }
            Child(root, "Light").AddComponent<Light>();
            return root;
        }
        /// <summary>An effect that rides on a body: its particles emit from a skinned mesh, scaled by the hierarchy.</summary>
        private static GameObject Attached(string name, params Type[] components)
        {
            var root = Prefab(name);
            foreach (var type in components) root.AddComponent(type);
            var particles = Child(root, name == "VagrantNovaItemBodyAttachment" ? "ChargeSparks" : "Particles").AddComponent<ParticleSystem>();
            var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            var main = particles.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var burn = root.GetComponent<BurnEffectControllerHelper>(); if (burn) burn.burnParticleSystem = particles;
            var locator = root.GetComponent<ChildLocator>(); if (locator) locator.transformPairs = new[] { new ChildLocator.NameTransformPair { name = "ChargeSparks", transform = particles.transform } };
            var machine = root.GetComponent<EntityStateMachine>(); if (machine) machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.VagrantNovaItem.BaseVagrantNovaItemState));
            return root;
        }
        private static GameObject Effect(GameObject visual) { visual.AddComponent<EffectComponent>().soundName = "Play_" + visual.name; return visual; }
        private static GameObject Timed(GameObject visual)
        {
            visual.AddComponent<ObjectScaleCurve>(); visual.AddComponent<AnimateShaderAlpha>(); visual.AddComponent<DestroyOnTimer>().duration = 3f;
            return visual;
        }
        private static GameObject LightningBomb()
        {
            var explosion = Effect(Visual("MageLightningBombExplosion", false, true));
            explosion.AddComponent<ShakeEmitter>().wave = new ShakeEmitter.Wave { amplitude = 1f, frequency = 10f };
            var projectile = Projectile("MageLightningBombProjectile", Get("RoR2/Base/Mage/MageFireboltGhost.prefab"));
            projectile.AddComponent<ProjectileImpactExplosion>().impactEffect = explosion;
            return projectile;
        }
        private static GameObject BuildStunDroneArc()
        {
            var root = Prefab("StunDroneArcVisualizer");
            Child(root, "Arc").AddComponent<LineRenderer>().sharedMaterial = Material("ArcMaterial", false);
            return root;
        }
        /// <summary>A projectile that flies straight ahead, with a ghost and a small trigger sphere.</summary>
        private static GameObject Projectile(string name, GameObject ghost)
        {
            var root = Prefab(name);
            root.layer = LayerIndex.projectile.intVal;
            var controller = root.AddComponent<ProjectileController>(); controller.ghostPrefab = ghost;
            root.AddComponent<TeamFilter>();
            root.AddComponent<ProjectileSimple>();
            var body = root.AddComponent<Rigidbody>(); body.useGravity = false;
            var sphere = root.AddComponent<SphereCollider>(); sphere.radius = .3f; sphere.isTrigger = true;
            return root;
        }
        private static GameObject Bubble()
        {
            var root = Projectile("EngiBubbleShield", Visual("EngiBubbleShieldGhost", false, false));
            root.AddComponent<TeamComponent>();
            root.AddComponent<ProjectileStickOnImpact>();
            root.AddComponent<ApplyTorqueOnStart>();
            root.AddComponent<EntityStateMachine>().customName = "Main";
            root.AddComponent<NetworkStateMachine>();
            root.AddComponent<BetterBlockingEnablerSphere>();
            var blocker = Child(root, "Collision"); blocker.SetActive(false);
            blocker.layer = LayerIndex.projectile.intVal;
            blocker.AddComponent<SphereCollider>().radius = 10f;
            var shell = Child(root, "Shell"); shell.AddComponent<MeshRenderer>().sharedMaterial = Material("BubbleMaterial", false);
            return root;
        }

        /// <summary>A character body: stats, health, team, motor, input, the Body and Weapon
        /// machines, four skill slots, a hurtbox, and a model with its skins, renderers and LOD.</summary>
        private static GameObject Body(string name, string token, bool survivor)
        {
            var root = Prefab(name);
            var body = root.AddComponent<CharacterBody>(); body.baseNameToken = token;
            root.AddComponent<TeamComponent>();
            root.AddComponent<HealthComponent>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<CharacterDirection>();
            root.AddComponent<CharacterMotor>();
            root.AddComponent<SetStateOnHurt>();
            var rigidbody = root.AddComponent<Rigidbody>(); rigidbody.isKinematic = true; rigidbody.useGravity = false;
            var bodyMachine = root.AddComponent<EntityStateMachine>(); bodyMachine.customName = "Body"; bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = root.AddComponent<EntityStateMachine>(); weapon.customName = "Weapon"; weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var core = Child(root, "Core", Vector3.up); body.coreTransform = core.transform;
            var hurtBox = Child(root, "HurtBox", Vector3.up);
            hurtBox.layer = LayerIndex.entityPrecise.intVal;
            var capsule = hurtBox.AddComponent<CapsuleCollider>(); capsule.radius = .5f; capsule.height = 2f;
            var box = hurtBox.AddComponent<HurtBox>(); box.healthComponent = root.GetComponent<HealthComponent>(); body.mainHurtBox = box;
            var locator = root.AddComponent<SkillLocator>();
            SkillFamily Family(string skill, Type state, float cooldown, bool primary)
            {
                var def = ScriptableObject.CreateInstance<SkillDef>(); def.name = def.skillName = name + skill; def.activationState = new SerializableEntityStateType(state); def.baseRechargeInterval = cooldown;
                def.requiredStock = def.stockToConsume = primary ? 0 : 1; def.mustKeyPress = !primary; def.interruptPriority = primary ? InterruptPriority.Any : InterruptPriority.Skill;
                var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = name + skill + "Family"; family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
                return family;
            }
            GenericSkill Slot(string skill, Type state, float cooldown, bool primary)
            {
                var slot = root.AddComponent<GenericSkill>(); slot.skillName = skill;
                HarmonyLib.AccessTools.Field(typeof(GenericSkill), "_skillFamily").SetValue(slot, Family(skill, state, cooldown, primary));
                return slot;
            }
            // Every slot except the monster primary only enters Idle, so this body's skills fire
            // nothing; the game's Commando primary fires its pistols.
            locator.primary = Slot("Primary", survivor ? typeof(Idle) : typeof(MonsterFire), survivor ? 0f : 2f, true);
            locator.secondary = Slot("Secondary", typeof(Idle), 4f, false);
            locator.utility = Slot("Utility", typeof(Idle), 6f, false);
            locator.special = Slot("Special", typeof(Idle), 10f, false);
            var modelBase = Child(root, "ModelBase");
            var model = Child(modelBase, "mdl" + name);
            root.AddComponent<ModelLocator>().modelTransform = model.transform;
            var characterModel = model.AddComponent<CharacterModel>(); characterModel.body = body;
            model.AddComponent<LODGroup>();
            var mesh = Child(model, name + "Mesh");
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMaterial = Material(name + "Material", false);
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial } };
            var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = name + "Default"; skin.rootObject = model;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return root;
        }
        private static GameObject Monster()
        {
            var root = Body("LemurianBody", "LEMURIAN_BODY_NAME", false);
            // Health is fixed at 1000 here, with no growth per level and no regen or armor; the
            // game's Lemurian has far less base health, which rises with level.
            var body = root.GetComponent<CharacterBody>(); body.baseMaxHealth = 1000f; body.levelMaxHealth = 0f; body.baseRegen = 0f; body.levelRegen = 0f; body.baseArmor = 0f; body.baseDamage = 10f; body.levelDamage = 0f;
            root.AddComponent<DeathRewards>().expReward = 25;
            var fire = root.GetComponent<SkillLocator>().primary.skillFamily.defaultSkillDef; fire.requiredStock = fire.stockToConsume = 1; // one shot per 2 s recharge
            return root;
        }
    }
}

namespace EntityStates
{
    /// <summary>A monster's plain attack: a projectile at the nearest enemy.</summary>
    public class MonsterFire : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody; if (!body) return;
            RoR2.CharacterBody nearest = null; float best = float.MaxValue;
            foreach (var other in RoR2.CharacterBody.readOnlyInstancesList)
            {
                if (!other || other.teamComponent.teamIndex == body.teamComponent.teamIndex || !other.healthComponent.alive) continue;
                float d = (other.corePosition - body.corePosition).sqrMagnitude; if (d < best) { best = d; nearest = other; }
            }
            if (!nearest) return;
            var direction = (nearest.corePosition - body.corePosition).normalized;
            var projectile = UnityEngine.Object.Instantiate(RoR2.GamePrefabs.Get("Prefabs/Projectiles/LemurianFireball"), body.corePosition + direction, Quaternion.LookRotation(direction));
            projectile.GetComponent<RoR2.TeamFilter>().teamIndex = body.teamComponent.teamIndex;
            projectile.GetComponent<RoR2.Projectile.ProjectileController>().owner = body.gameObject;
        }
        public override void FixedUpdate() { if (fixedAge >= .5f) outer.SetNextStateToMain(); }
    }
}
