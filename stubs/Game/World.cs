// Stand-in for the game's world: run, stage, teleporter and boss group, survivor pod and seat,
// pickups, players, layers, utilities, the motor, input, the model, attached effects,
// projectiles, the camera rig, the HUD pieces the plug-in patches and the console's variables.
// Written from the plug-in's callers; plain versions of the work the plug-in relies on.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => (LayerMask)(1 << intVal);
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, entityPrecise = new LayerIndex { intVal = 23 }, projectile = new LayerIndex { intVal = 14 };
    }

    public static class Util
    {
        private static readonly System.Random random = new System.Random(5);
        /// <summary>
        /// effectOriginMaster is ignored, so luck never changes a roll in this stub, while the game
        /// applies the master's luck. Draws come from a generator with a fixed seed, so they repeat
        /// the same sequence each time the program runs.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null) => percentChance > 0f && (percentChance >= 100f || random.NextDouble() * 100.0 < percentChance);
        /// <summary>
        /// In this stub, any live object has authority. The game asks the object's NetworkIdentity,
        /// so the result is false for objects that another client owns.
        /// </summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject;
        /// <summary>Removes debuffs and timed debuffs and ends damage over time.</summary>
        public static void CleanseBody(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
            if (!characterBody) return;
            for (int i = 0; i < characterBody.buffs.Length; i++)
            {
                var def = BuffCatalog.GetBuffDef((BuffIndex)i);
                if (!def || !(def.isDebuff && removeDebuffs || !def.isDebuff && removeBuffs && !def.isCooldown)) continue;
                characterBody.ClearTimedBuffs((BuffIndex)i);
                while (characterBody.GetBuffCount((BuffIndex)i) > 0) characterBody.RemoveBuff((BuffIndex)i);
            }
            if (removeStun) { var machine = EntityStateMachine.FindByCustomName(characterBody.gameObject, "Body"); if (machine && (machine.state is EntityStates.StunState || machine.state is EntityStates.FrozenState || machine.state is EntityStates.ShockState)) machine.SetNextStateToMain(); }
        }
    }

    public class RoR2Application : MonoBehaviour { public static bool isModded; }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public int stageClearCount;
        private void Awake() => instance = this;
        private void Start() => onRunStartGlobal?.Invoke(this);
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        private void Awake() => instance = this;
        private void Start() => onStageStartGlobal?.Invoke(this);
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public BossGroup bossGroup;
        private void Awake() { instance = this; bossGroup = GetComponent<BossGroup>(); }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;
        public readonly List<CharacterBody> members = new List<CharacterBody>();
        public void AddBoss(CharacterBody body) { members.Add(body); if (body.master) body.master.isBoss = true; }
        internal static void OnMemberDied(CharacterBody body)
        {
            foreach (var group in FindObjectsOfType<BossGroup>())
                if (group.members.Remove(body) && group.members.Count == 0) onBossGroupDefeatedServer?.Invoke(group);
        }
    }

    public class SurvivorPodController : MonoBehaviour { }

    public class VehicleSeat : MonoBehaviour
    {
        private static readonly List<VehicleSeat> seats = new List<VehicleSeat>();
        public static event Action<VehicleSeat, GameObject> onPassengerEnterGlobal, onPassengerExitGlobal;
        public GameObject currentPassenger { get; private set; }
        private void OnEnable() => seats.Add(this);
        private void OnDisable() => seats.Remove(this);
        public static VehicleSeat FindVehicleSeatWithPassenger(GameObject passengerObject, List<VehicleSeat> seatsToSearch) => (seatsToSearch ?? seats).FirstOrDefault(s => s && s.currentPassenger == passengerObject);
        public void AssignPassenger(GameObject passenger)
        {
            currentPassenger = passenger;
            var body = passenger.GetComponent<CharacterBody>(); if (body) body.currentVehicle = this;
            passenger.transform.position = transform.position;
            onPassengerEnterGlobal?.Invoke(this, passenger);
        }
        public void EjectPassenger()
        {
            var passenger = currentPassenger; if (!passenger) return;
            currentPassenger = null;
            var body = passenger.GetComponent<CharacterBody>(); if (body) body.currentVehicle = null;
            passenger.transform.position = transform.position + transform.forward * 2f;
            onPassengerExitGlobal?.Invoke(this, passenger);
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = new ReadOnlyCollection<PlayerCharacterMasterController>(list);
        public CharacterMaster master => GetComponent<CharacterMaster>();
        private void OnEnable() => list.Add(this);
        private void OnDisable() => list.Remove(this);
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }
    public static class PickupCatalog { public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => itemIndex < 0 ? PickupIndex.none : new PickupIndex((int)itemIndex); }
    /// <summary>A droplet launched at a point of the stage with its pickup; it stays in the world until the stage goes.</summary>
    public class PickupDropletController : MonoBehaviour
    {
        public PickupIndex pickupIndex;
        /// <summary>
        /// velocity is ignored in this stub, and the droplet stays where it is made without ever
        /// landing or becoming a pickup. The game's droplet is networked, flies along velocity and
        /// becomes a pickup where it lands.
        /// </summary>
        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            var droplet = new GameObject("PickupDroplet").AddComponent<PickupDropletController>();
            droplet.pickupIndex = pickupIndex; droplet.transform.position = position;
            if (Stage.instance) droplet.transform.SetParent(Stage.instance.transform, true);
            Debug.Log("PICKUP_DROPLET index=" + pickupIndex.value + " position=" + position);
        }
    }

    public static class RoR2Content
    {
        public static class Buffs { public static BuffDef Cloak, Entangle, Nullified, LunarSecondaryRoot, Slow50, Cripple, OnFire, AffixGold, SharedSuffering; }
        public static class Items { public static ItemDef UtilitySkillMagazine; }
    }
    public static class DLC2Content { public static class Buffs { public static BuffDef DisableAllSkills; } }
    public static class DLC3Content { public static class Buffs { public static BuffDef VultureRoot, Jailed, InventoryDisable; } }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        private Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
        public Vector3 aimOrigin => GetComponent<CharacterBody>() ? GetComponent<CharacterBody>().corePosition : transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
        public float recoilPitch, recoilYaw;
        /// <summary>
        /// This stub adds the midpoint of each range. The game's recoil draws a random amount
        /// within each range.
        /// </summary>
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { recoilPitch += (verticalMin + verticalMax) * .5f; recoilYaw += (horizontalMin + horizontalMax) * .5f; }
        internal bool IsDown(int slot) => (slot == 0 ? skill1 : slot == 1 ? skill2 : slot == 2 ? skill3 : skill4).down;
        /// <summary>The host's held keys, pushed once a fixed step so justPressed lasts one step.</summary>
        public readonly HashSet<string> held = new HashSet<string>();
        private void FixedUpdate()
        {
            skill1.PushState(held.Contains("skill1")); skill2.PushState(held.Contains("skill2")); skill3.PushState(held.Contains("skill3"));
            skill4.PushState(held.Contains("skill4")); jump.PushState(held.Contains("jump")); sprint.PushState(held.Contains("sprint"));
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 forward { get => transform.forward; set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) { transform.rotation = Quaternion.LookRotation(value); if (targetTransform) targetTransform.rotation = transform.rotation; } } }
        public Vector3 moveVector;
    }

    public class ModelLocator : MonoBehaviour
    {
        [SerializeField] private Transform _modelTransform;
        public Transform modelTransform { get => _modelTransform; set => _modelTransform = value; }
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public ItemDisplayRuleSet itemDisplayRuleSet;
        [SerializeField] private SkinnedMeshRenderer mainSkinnedMeshRenderer;
        private GameObject goldAffixEffect, burnEffect, sufferingEffect;
        [Serializable] public struct RendererInfo { public Renderer renderer; public Material defaultMaterial; public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode; public bool ignoreOverlays; }
        public SkinnedMeshRenderer GetMainRenderer() => mainSkinnedMeshRenderer;
        /// <summary>Shows the attached effects while the body burns, holds the gold affix or shares suffering.</summary>
        private void Update()
        {
            if (!body) return;
            if (Attach(ref burnEffect, body.HasBuff(RoR2Content.Buffs.OnFire), "BurnEffect"))
                burnEffect.GetComponent<BurnEffectControllerHelper>().InitializeBurnEffect(GetMainRenderer() ? GetMainRenderer() : baseRendererInfos.FirstOrDefault().renderer);
            if (Attach(ref sufferingEffect, body.HasBuff(RoR2Content.Buffs.SharedSuffering), "SharedSufferingEffect"))
            {
                sufferingEffect.GetComponent<TemporaryVisualEffect>().healthComponent = body.healthComponent;
                sufferingEffect.GetComponent<SharedSufferingPassiveEffectAnimationController>().AssignRendererInfos(baseRendererInfos);
            }
            UpdateGoldAffix();
        }
        /// <summary>Starts or stops the gold affix's particles as the body gains or loses the gold elite affix.</summary>
        private void UpdateGoldAffix() => Attach(ref goldAffixEffect, body.HasBuff(RoR2Content.Buffs.AffixGold), "GoldAffixEffect");
        /// <summary>Puts the effect under the model when it starts (then true) and removes it when it ends.</summary>
        private bool Attach(ref GameObject effect, bool active, string prefab)
        {
            if (active == (bool)effect) return false;
            if (active) effect = Instantiate(GamePrefabs.Get(prefab), transform, false);
            else { Destroy(effect); effect = null; }
            return active;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length) return;
            currentSkinIndex = skinIndex;
            var parameters = skins[skinIndex].skinDefParams;
            if (!parameters) return;
            // The skin names objects under its root object; the same paths are found under this model.
            var root = skins[skinIndex].rootObject ? skins[skinIndex].rootObject.transform : null;
            foreach (var activation in parameters.gameObjectActivations)
            {
                if (!activation.gameObject || !root) continue;
                var path = new List<string>();
                for (var t = activation.gameObject.transform; t && t != root; t = t.parent) path.Insert(0, t.name);
                var target = transform.Find(string.Join("/", path));
                if (target) target.gameObject.SetActive(activation.shouldActivate);
            }
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public SkinDefParams skinDefParams;
        public UnlockableDef unlockableDef;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        [Serializable] public struct MeshReplacement { }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public KeyAssetRuleGroup[] keyAssetRuleGroups;
        [Serializable] public struct KeyAssetRuleGroup { }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public EffectDef() { }
        public EffectDef(GameObject effectPrefab) { prefab = effectPrefab; }
    }
    public enum EffectIndex { Invalid = -1 }
    public class EffectData { public Vector3 origin, start; public Quaternion rotation = Quaternion.identity; public float scale = 1f; public Color32 color; }
    public class EffectComponent : MonoBehaviour { public string soundName; public bool applyScale; public EffectData effectData; }
    /// <summary>Spawns registered effect prefabs, as the game's effect system does.</summary>
    public static class EffectManager
    {
        /// <summary>
        /// transmit is ignored here, so nothing goes over the network. An unregistered prefab only
        /// draws a warning and is still spawned, whereas the game logs an error and spawns nothing.
        /// </summary>
        public static GameObject SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab) return null;
            if (EffectCatalog.FindEffectIndexFromPrefab(effectPrefab) == EffectIndex.Invalid) Debug.LogWarning("EffectManager: effect " + effectPrefab.name + " is not registered");
            var instance = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData;
            if (!component || component.applyScale) instance.transform.localScale = Vector3.one * effectData.scale;
            return instance;
        }
    }
    public class ShakeEmitter : MonoBehaviour { public Wave wave; [Serializable] public struct Wave { public float amplitude, frequency; } }
    public class ObjectScaleCurve : MonoBehaviour { public Vector3 baseScale = Vector3.one; public float timeMax = 1f; }
    public class AnimateShaderAlpha : MonoBehaviour { public float timeMax = 1f; }
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        private float age;
        private void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }
    public class ChildLocator : MonoBehaviour
    {
        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }
    public class NetworkedBodyAttachment : MonoBehaviour
    {
        /// <summary>
        /// In this stub, AttachToGameObjectAndSpawn only records the body and parents the
        /// attachment to it. The game's call also spawns the attachment on the network.
        /// </summary>
        public CharacterBody attachedBody;
        /// <summary>Rides on the body from now on (an item's attachment, such as the Genesis Loop's).</summary>
        public void AttachToGameObjectAndSpawn(GameObject newAttachedBodyObject) { attachedBody = newAttachedBodyObject.GetComponent<CharacterBody>(); transform.SetParent(newAttachedBodyObject.transform, false); }
    }
    public class TemporaryVisualEffect : MonoBehaviour { public HealthComponent healthComponent; }
    /// <summary>The burn's particles, bound to the burning body's model renderer when the burn starts.</summary>
    public class BurnEffectControllerHelper : MonoBehaviour
    {
        public ParticleSystem burnParticleSystem;
        public void InitializeBurnEffect(Renderer modelRenderer)
        {
            if (!burnParticleSystem || !modelRenderer) return;
            var shape = burnParticleSystem.shape;
            if (modelRenderer is SkinnedMeshRenderer skinned) { shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer; shape.skinnedMeshRenderer = skinned; }
            burnParticleSystem.Play(true);
        }
    }
    public class SharedSufferingPassiveEffectAnimationController : MonoBehaviour
    {
        public void AssignRendererInfos(CharacterModel.RendererInfo[] rendererInfos) { }
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> list = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = new ReadOnlyCollection<CameraRigController>(list);
        public Camera sceneCam;
        public LocalUser localUserViewer;
        public GameObject target;
        private void OnEnable() => list.Add(this);
        private void OnDisable() => list.Remove(this);
        private void LateUpdate() { var body = localUserViewer?.cachedBody; if (body && sceneCam) { sceneCam.transform.position = body.corePosition - body.inputBank.aimDirection * 6f + Vector3.up; sceneCam.transform.rotation = Quaternion.LookRotation(body.inputBank.aimDirection); } }
    }
    public class LocalUser { public CharacterBody cachedBody; }

    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        private readonly Dictionary<string, BaseConVar> variables = new Dictionary<string, BaseConVar>();
        /// <summary>
        /// Only volume_master and volume_sfx exist in this stub, both set to "100". Any other name
        /// gives null, while the game registers all its console variables.
        /// </summary>
        private void Awake() { instance = this; foreach (var name in new[] { "volume_master", "volume_sfx" }) variables[name] = new BaseConVar { value = "100" }; }
        public BaseConVar FindConVar(string name) => variables.TryGetValue(name, out var variable) ? variable : null;
        public class BaseConVar { public string value; public string GetString() => value; public void SetString(string newValue) => value = newValue; }
    }
}

namespace RoR2.UI
{
    public class CrosshairController : MonoBehaviour { }
    /// <summary>The local player's crosshair: updated every frame for the viewed body.</summary>
    public class CrosshairManager : MonoBehaviour
    {
        public CameraRigController cameraRigController;
        public RectTransform container;
        public CrosshairController crosshairController;
        private void LateUpdate() => UpdateCrosshair(cameraRigController ? cameraRigController.localUserViewer?.cachedBody : null);
        /// <summary>
        /// This body is empty in the stub, so no crosshair is ever shown. The game builds the
        /// target body's crosshair prefab under the container.
        /// </summary>
        private void UpdateCrosshair(CharacterBody targetBody) { }
        private void OnDisable() { }
    }
    /// <summary>One skill slot's icon on the HUD, refreshed every frame.</summary>
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public Image iconImage;
        public TextShim cooldownText;
        public GameObject isReadyPanelObject;
        private void LateUpdate()
        {
            if (!targetSkill || !targetSkill.skillDef) return;
            if (iconImage) iconImage.sprite = targetSkill.skillDef.icon;
            bool ready = targetSkill.stock > 0;
            if (cooldownText) cooldownText.text = ready ? string.Empty : Mathf.CeilToInt(targetSkill.cooldownRemaining).ToString();
            if (isReadyPanelObject) isReadyPanelObject.SetActive(ready);
        }
    }
    /// <summary>A text label's plain data.</summary>
    public class TextShim : MonoBehaviour { public string text = string.Empty; }
}
