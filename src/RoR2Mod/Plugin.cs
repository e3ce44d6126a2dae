/*
 * Turns the game's Commando body into a separate new survivor and registers it with the content
 * system. Awake adds language tokens, passes one shared Harmony instance to each hook installer,
 * and registers this plugin as a content pack provider. When the content manager later calls
 * LoadStaticContentAsync, it loads the asset bundle and builds an invisible mobile shield
 * projectile from a cloned EngiBubbleShield. It then clones the body with three swappable visuals
 * and three skins, and builds four skill families and seven buffs into the private ContentPack.
 * GenerateContentPackAsync copies that pack out, so it depends on the load step having run first.
 */
using Lacia.Content;
using Lacia.RoR2Mod;
using BepInEx;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Reflection.Emit;
using Path = System.IO.Path;
using RoR2.ContentManagement;

namespace Lacia.RoR2Mod
{
    /// <summary>
    /// Hard dependencies stop this plugin from loading unless the three R2API modules it calls
    /// (prefab cloning, language tokens, stat recalculation) are present, and they load before it.
    /// </summary>
    [BepInPlugin(Guid, "Lacia", "0.2.59")]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class LaciaPlugin : BaseUnityPlugin, IContentPackProvider
    {
        /// <summary>
        /// One id serves three roles: the BepInEx plugin id, the Harmony instance id, and the
        /// content pack identifier written by reflection during loading.
        /// </summary>
        public const string Guid = "local.lacia.survivor";
        public string identifier => Guid;
        /// <summary>
        /// Filled only inside LoadStaticContentAsync and copied out in GenerateContentPackAsync, so
        /// the load step must run first or an empty pack is handed over.
        /// </summary>
        private readonly ContentPack pack = new ContentPack();
        private AssetBundle bundle;
        /// <summary>
        /// Null until LoadStaticContentAsync has run. Other code reading it earlier gets nothing.
        /// </summary>
        public static GameObject BodyPrefab;
        /// <summary>
        /// Every installer in Awake patches through this single instance, so all patches share the
        /// plugin id.
        /// </summary>
        private static Harmony harmony;
        private void Awake()
        {
            RoR2Application.isModded=true;
            harmony=new Harmony(Guid);
            LanguageAPI.Add("LACIA_NAME","蕾西亚");
            LanguageAPI.Add("LACIA_SUBTITLE","Black Monolith");
            LanguageAPI.Add("LACIA_DESCRIPTION","<b>留在原地的东西</b>\n\n第一场恶战结束后，她没有立刻走向传送器。\n\n蕾西亚回到了空降仓旁，将一只强光补燃器放在打开的舱门下。接口已经清理干净，朝着来时的方向。\n\n“这是给我的？”\n\n“它能让您在需要的时候，多走一步。”\n\n“你怎么知道我会回来？”\n\n“我不知道。”她轻轻摇头，“您也可以继续向前。”\n\n后来，传送器的光吞没了舱门，那个位置再没有出现过第二只盒子。\n\n她计算过许多条离开的路线，也为一次回头留下了余地。");
            LaciaEnglish.Install();
            // Each installer receives the same Harmony instance. These calls only set up hooks and
            // tokens, because assets and buffs are created later during content loading.
            LaciaCombat.Initialize(harmony);
            LaciaCrossHooks.Install(harmony);
            LaciaNativeAttachedEffects.Install(harmony);
            LaciaFirstStageReward.Install();
            LaciaControlHooks.Install(harmony);
            LaciaEliteLearning.Install(harmony);
            LaciaChargeRing.Install(harmony);
            // This only queues the provider. The content manager calls back into
            // LoadStaticContentAsync later, after Awake has finished.
            ContentManager.collectContentPackProviders+=delegate(ContentManager.AddContentPackProviderDelegate add){add(this);};
            Logger.LogInfo("LACIA_PLUGIN_READY 0.2.59 - native attached effect scale and skin binding fixes");
        }
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Info.Location is the plugin DLL path, so the bundle file is expected in the same
            // folder as the DLL.
            bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location),"laciaassets"));
            // A missing file yields a null bundle, and Unity's implicit bool catches it. The
            // exception aborts content loading instead of failing later on null assets.
            if(!bundle){throw new Exception("Lacia asset bundle is missing");}
            // Must run before any LaciaAssets.Texture or Icon lookup below, since those read from
            // this bundle.
            LaciaAssets.Initialize(bundle);
            LaciaNativeCombatEffects.Initialize();
            pack.effectDefs.Add(LaciaNativeCombatEffects.Definitions);
            LaciaVoidFeedback.Initialize();
            pack.effectDefs.Add(LaciaVoidFeedback.Definitions);
            // WaitForCompletion blocks until the addressable is loaded, which keeps the rest of
            // this method synchronous. The clone is registered as a networked prefab.
            AsyncOperationHandle<GameObject> shieldLoad=Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiBubbleShield.prefab");
            LaciaShieldInterceptor.NativePrefab=PrefabAPI.InstantiateClone(shieldLoad.WaitForCompletion(),"LaciaMobileProjectileShield",true);
            GameObject nativeShield=LaciaShieldInterceptor.NativePrefab;
            nativeShield.transform.localScale=Vector3.one*.5f;
            ProjectileController nativeController=nativeShield.GetComponent<ProjectileController>();
            // Clearing both ghost references means no visible ghost is spawned for the projectile.
            nativeController.ghostPrefab=null;nativeController.ghostPrefabAddress=null;
            // Renderers are disabled and kept, so the shield stays invisible while its colliders
            // still exist.
            foreach(Renderer renderer in nativeShield.GetComponentsInChildren<Renderer>(true)){renderer.enabled=false;}
            foreach(MonoBehaviour behaviour in nativeShield.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Switches off everything that would make the clone act like a thrown, sticking,
                // spinning projectile, plus sound and flicker. The last two are matched by type
                // name, so no compile-time reference to those types is needed.
                if(behaviour is EntityStateMachine||behaviour is NetworkStateMachine||behaviour is ProjectileSimple||behaviour is ProjectileStickOnImpact||behaviour is ApplyTorqueOnStart||behaviour.GetType().Name=="BeginRapidlyActivatingAndDeactivating"||behaviour.GetType().Name=="AkEvent"){behaviour.enabled=false;}
            }
            // Kinematic bodies with no gravity keep the shield where its own code places it rather
            // than letting physics move it.
            foreach(Rigidbody rigidbody in nativeShield.GetComponentsInChildren<Rigidbody>(true)){rigidbody.isKinematic=true;rigidbody.useGravity=false;}
            foreach(Collider collider in nativeShield.GetComponentsInChildren<Collider>(true))
            {
                // Child collider objects are forced active so the shield can block. The root
                // object's own collider is left as the prefab has it.
                if(collider.gameObject!=nativeShield){collider.gameObject.SetActive(true);collider.enabled=true;}
            }
            // radius is private, so it is written by reflection to the interceptor's shared Radius
            // value.
            AccessTools.Field(typeof(BetterBlockingEnablerSphere),"radius").SetValue(nativeShield.GetComponent<BetterBlockingEnablerSphere>(),LaciaShieldInterceptor.Radius);
            nativeShield.AddComponent<LaciaMobileShield>();
            GameObject commando=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            if(!commando){throw new Exception("Commando body missing");}
            // The clone is networked, and all edits below apply to it rather than to the Commando
            // template.
            BodyPrefab=PrefabAPI.InstantiateClone(commando,"LaciaBody",true);
            Transform originalModel=commando.GetComponent<ModelLocator>().modelTransform;
            Transform laciaModel=BodyPrefab.GetComponent<ModelLocator>().modelTransform;
            // Guards that the clone owns its own model hierarchy. Otherwise every change below
            // would also alter the stock survivor.
            if(BodyPrefab==commando||laciaModel==originalModel||!laciaModel.IsChildOf(BodyPrefab.transform)){throw new Exception("Lacia must own a separate body and model hierarchy");}
            // These three snapshots are compared with the template at the end of loading to prove
            // it was not touched.
            string originalBodyName=commando.GetComponent<CharacterBody>().baseNameToken;
            SkinDef[] originalSkins=originalModel.GetComponent<ModelSkinController>().skins;
            SkillFamily originalPrimary=commando.GetComponent<SkillLocator>().primary.skillFamily;
            CharacterBody body=BodyPrefab.GetComponent<CharacterBody>();
            // Reset so the clone does not carry the template's body index.
            body.bodyIndex=BodyIndex.None;
            body.portraitIcon=LaciaAssets.Texture("Portrait");
            body.baseNameToken="LACIA_NAME";
            body.subtitleNameToken="LACIA_SUBTITLE";
            // Per-level values add once for each level above 1. At level 3, max health is 120 +
            // 30×2 = 180 and damage is 10 + 3.2×2 = 16.4. Armor stays at 10 because levelArmor is
            // 0.
            body.baseMaxHealth=120f;body.levelMaxHealth=30f;body.baseDamage=10f;body.levelDamage=3.2f;
            body.baseArmor=10f;body.levelArmor=0f;body.baseAttackSpeed=1f;body.baseMoveSpeed=8f;
            body.baseRegen=1f;body.levelRegen=.5f;
            body.bodyColor=new Color(0.45f,0.7f,1f);
            BodyPrefab.AddComponent<LaciaController>();
            BodyPrefab.AddComponent<LaciaCrossController>();
            BodyPrefab.AddComponent<LaciaShieldInterceptor>();
            BodyPrefab.AddComponent<LaciaControlResistance>();
            // Removing LOD groups stops level-of-detail switching from showing or hiding the
            // inherited renderers.
            foreach(LODGroup lod in laciaModel.GetComponentsInChildren<LODGroup>()){UnityEngine.Object.DestroyImmediate(lod);}
            // The template renderers stay in the hierarchy but are disabled. They are never added
            // to the renderer infos built below.
            foreach(Renderer original in laciaModel.GetComponentsInChildren<Renderer>(true)){original.enabled=false;}
            CharacterModel model=laciaModel.GetComponent<CharacterModel>();
            List<GameObject> visuals=new List<GameObject>();
            List<CharacterModel.RendererInfo> infos=new List<CharacterModel.RendererInfo>();
            // Builds three visuals from bundle assets "visual0".."visual2", each driven by the
            // matching "data" text asset.
            for(int i=0;i<3;i++)
            {
                GameObject visual=UnityEngine.Object.Instantiate(bundle.LoadAsset<GameObject>("visual"+i),laciaModel,false);
                visual.name="LaciaVisual"+i;
                LaciaPresentation presentation=visual.AddComponent<LaciaPresentation>();
                presentation.animator=visual.GetComponent<Animator>();
                presentation.sourceData=bundle.LoadAsset<TextAsset>("data"+i);
                // Initialize has to run before Play so the presentation has parsed its source
                // data. Each visual starts in the idle clip.
                presentation.Initialize();presentation.Play("bat_idle",1f,false);
                LaciaRendererScale.Normalize(visual);
                LaciaBodyBridge bridge=visual.AddComponent<LaciaBodyBridge>();
                // The bridge ties the visual to the live body. The display clone later clears this
                // link.
                bridge.presentation=presentation;bridge.body=body;
                foreach(Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers from all three visuals go into one list with shadows on. Which
                    // visual shows is decided by object activation, not by this list.
                    infos.Add(new CharacterModel.RendererInfo{renderer=renderer,defaultMaterial=renderer.sharedMaterial,defaultShadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On,ignoreOverlays=false});
                }
                // Only visual 0 starts active, matching the first skin.
                visuals.Add(visual);visual.SetActive(i==0);
            }
            model.baseRendererInfos=infos.ToArray();
            // The private main skinned mesh field is pointed at visual 0's main renderer via
            // reflection.
            AccessTools.Field(typeof(CharacterModel),"mainSkinnedMeshRenderer").SetValue(model,LaciaRendererScale.Main(visuals[0]));
            model.itemDisplayRuleSet=ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            // An empty rule set gives the model no item displays rather than inheriting the
            // template's.
            model.itemDisplayRuleSet.keyAssetRuleGroups=Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            ModelSkinController skinController=laciaModel.GetComponent<ModelSkinController>();
            // Reuses the cloned controller if present, otherwise adds one.
            if(!skinController){skinController=laciaModel.gameObject.AddComponent<ModelSkinController>();}
            List<SkinDef> skinDefinitions=new List<SkinDef>();
            // Each skin index maps to the suffix array {0,4,5}. For index 2, the skin is
            // "LaciaSkin5" with icon "Skin5" and token "LACIA_SKIN_2", and it activates only
            // visuals[2].
            for(int index=0;index<3;index++)
            {
                SkinDef skin=ScriptableObject.CreateInstance<SkinDef>();
                skin.name="LaciaSkin"+(new[]{0,4,5})[index];
                skin.nameToken="LACIA_SKIN_"+index;
                LanguageAPI.Add(skin.nameToken,new[]{"原皮","皮肤4","皮肤5"}[index]);
                skin.rootObject=laciaModel.gameObject;
                skin.baseSkins=Array.Empty<SkinDef>();
                skin.skinDefParams=ScriptableObject.CreateInstance<SkinDefParams>();
                // Every skin gets its own copy of the same full renderer list.
                skin.skinDefParams.rendererInfos=infos.ToArray();
                skin.skinDefParams.meshReplacements=Array.Empty<SkinDefParams.MeshReplacement>();
                skin.skinDefParams.projectileGhostReplacements=Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
                skin.skinDefParams.minionSkinReplacements=Array.Empty<SkinDefParams.MinionSkinReplacement>();
                int selected=index;
                // The lambda runs immediately inside ToArray. It sets shouldActivate true only for
                // the visual whose position equals this skin's index.
                skin.skinDefParams.gameObjectActivations=visuals.Select((v,n)=>new SkinDefParams.GameObjectActivation{gameObject=v,shouldActivate=n==selected}).ToArray();
                skin.icon=LaciaAssets.Icon("Skin"+new[]{0,4,5}[index]);
                skin.unlockableDef=null;skinDefinitions.Add(skin);
            }
            skinController.skins=skinDefinitions.ToArray();
            SkillLocator skills=BodyPrefab.GetComponent<SkillLocator>();
            // The passive slot only carries name, description and icon. Its effects live in other
            // code.
            skills.passiveSkill.enabled=true;
            skills.passiveSkill.skillNameToken="LACIA_PASSIVE_NAME";skills.passiveSkill.skillDescriptionToken="LACIA_PASSIVE_DESCRIPTION";
            skills.passiveSkill.icon=LaciaAssets.Icon("Passive");
            LanguageAPI.Add("LACIA_PASSIVE_NAME","Type-005");LanguageAPI.Add("LACIA_PASSIVE_DESCRIPTION","作为蕾西亚级hIE Type-005，蕾西亚能够解析被击杀精英敌人的等级信息，使该次击杀获得<style=cIsUtility>1.3倍经验</style>。每种怪物每关仅触发一次。\n\n击杀一场传送器事件的全部Boss后，使全队提升<style=cIsUtility>3级</style>。每场事件仅触发一次。");
            // Both lists collect everything Family creates so the pack can register all families
            // and skill defs together.
            List<SkillFamily> families=new List<SkillFamily>();List<SkillDef> allDefs=new List<SkillDef>();
            // The primary flag makes Skill build a LaciaPrimarySkillDef with zero stock cost.
            SkillDef p=Skill<LaciaPrimary>("Primary","标准作战系统","发射贯穿射线，造成<style=cIsDamage>360%伤害</style>，最多命中<style=cIsDamage>3名敌人</style>。射程<style=cIsUtility>180米</style>，<style=cIsUtility>60米</style>内无衰减，此后逐渐衰减至最远处的<style=cIsDamage>60%伤害</style>。\n\n普攻射速最低为每秒<style=cIsUtility>1.25发</style>，最高为每秒<style=cIsUtility>2.5发</style>。超出上限的攻速及超过<style=cIsDamage>100%</style>的暴击率，每溢出<style=cIsUtility>1个百分点</style>，所有伤害提高<style=cIsDamage>0.5%</style>。",0f,"Weapon",true);
            // The first array entry becomes each family's default variant. Across the four slots
            // there are 2+2+2+3 = 9 variants, matching the count logged at the end.
            Family(skills.primary,new[]{p,Skill<LaciaElectronicPrimary>("Electronic","电子战系统","发射贯穿射线，造成<style=cIsDamage>180%伤害</style>，最多命中<style=cIsDamage>3名敌人</style>。射程<style=cIsUtility>180米</style>，<style=cIsUtility>60米</style>内无衰减，此后逐渐衰减至最远处的<style=cIsDamage>60%伤害</style>。普通射线固定每秒<style=cIsUtility>1.75发</style>，不受攻速增减影响。\n\n每发普通射线对敌人造成伤害时，使所有技能冷却缩短<style=cIsUtility>0.5秒</style>；贯穿多个目标仅返还一次，未造成伤害不返还。",0f,"Weapon",true)},families,allDefs);
            Family(skills.secondary,new[]{Skill<LaciaChargeState>("Shockwave","Black Monolith 冲击波","按住蓄力，松开发射冲击波，造成<style=cIsDamage>100%直击伤害</style>和<style=cIsDamage>900%范围伤害</style>，击晕<style=cIsUtility>1秒</style>。\n\n蓄满后，直击伤害仍为<style=cIsDamage>100%</style>，范围伤害提高至<style=cIsDamage>1600%</style>，击晕<style=cIsUtility>2秒</style>。蓄力期间本技能不进行冷却。",6f,"Weapon"),Skill<LaciaDroneState>("Drone","Black Monolith 无人机","释放追踪无人机，优先攻击最后攻击的目标。命中造成<style=cIsDamage>400%范围伤害</style>并禁锢<style=cIsUtility>2秒</style>，随后发射<style=cIsDamage>5枚导弹</style>，每枚造成<style=cIsDamage>280%范围伤害</style>。\n\n每轮导弹首次命中额外缩短<style=cIsUtility>3秒冷却</style>。",9f,"Weapon")},families,allDefs);
            // Both utility skills run on the "Body" state machine, which gives them PrioritySkill
            // interrupt priority in Skill.
            Family(skills.utility,new[]{Skill<LaciaShieldDash>("UtilityShield","Black Monolith 护盾装置","跃向移动方向，落地造成<style=cIsDamage>300%范围伤害</style>并击晕<style=cIsUtility>0.5秒</style>。获得持续<style=cIsUtility>3秒</style>的移动护盾，阻挡敌方射弹，移动速度提高<style=cIsUtility>45%</style>。\n\n向下瞄准可改为俯冲，水平位移随移动速度提升，并继承起手速度；非俯冲跳跃会先消除下落速度。",8f,"Body"),Skill<LaciaCloakDash>("UtilityCloak","Black Monolith 隐身装置","跃向移动方向，落地造成<style=cIsDamage>300%范围伤害</style>并击晕<style=cIsUtility>0.5秒</style>。使自身及<style=cIsUtility>24米</style>内友军隐身，移动速度提高<style=cIsUtility>45%</style>，持续<style=cIsUtility>5秒</style>。前<style=cIsUtility>2.5秒</style>攻击不会解除隐身。此隐身独立计时，不会缩短其他来源的隐身。\n\n向下瞄准可改为俯冲，水平位移随移动速度提升，并继承起手速度；非俯冲跳跃会先消除下落速度。",8f,"Body")},families,allDefs);
            Family(skills.special,new[]{Skill<LaciaTeamDefense>("TeamDefense","Black Monolith 附属防御装置","净化全体友军，提供相当于<style=cIsHealing>15%最大生命值</style>的临时屏障，并强化友军<style=cIsUtility>6秒</style>：\n\n生命、伤害、攻速、移速、护甲、暴击率和生命再生提高<style=cIsUtility>30%</style>；额外增加<style=cIsUtility>75%攻速、30护甲、30%暴击率</style>，减少<style=cIsUtility>30%冷却时间</style>，获得<style=cIsHealing>3%生命偷取</style>。单次承伤不超过自身最大生命值的<style=cIsHealing>25%</style>。\n\n生效期间解除两种普攻的射速限制，电子战系统可受攻速影响，标准作战系统暂停攻速溢出转伤害。\n\n效果结束时，屏障爆炸造成<style=cIsDamage>1200%范围伤害</style>并击晕<style=cIsUtility>3秒</style>。",24f,"Weapon"),Skill<LaciaPVirus>("PVirus","Black Monolith P化病毒","所有伤害提高<style=cIsDamage>60%</style>，移动速度和跳跃高度降低<style=cIsUtility>20%</style>。普攻替换为<style=cIsDamage>4发强化冲击波</style>，最多持续<style=cIsUtility>10秒</style>。\n\n每发造成<style=cIsDamage>500%直击伤害</style>和<style=cIsDamage>1300%范围伤害</style>，基础射击间隔为<style=cIsUtility>0.6秒</style>，随攻速缩短。直击敌人缩短辅助技能<style=cIsUtility>0.8秒冷却</style>。打完4发后提前结束上述效果。",16f,"Weapon"),Skill<LaciaCrossCharge>("CrossRegion","Black Monolith 跨区域打击","按住蓄力<style=cIsUtility>3–9秒</style>，松开发射穿透地形与敌人的等离子弹。再次使用可引爆，爆炸前摇随蓄力阶段由<style=cIsUtility>1.2秒</style>延长至<style=cIsUtility>3秒</style>。\n\n爆炸伤害上限为<style=cIsDamage>1800%–18000%</style>，留下持续<style=cIsUtility>3秒</style>的伤害区域，每<style=cIsUtility>0.5秒</style>造成一次伤害，单次伤害上限为<style=cIsDamage>300%–1200%</style>。伤害随距爆心距离衰减。\n\n爆炸永久削减<style=cIsDamage>60点护甲</style>，并施加<style=cIsUtility>10秒沉默、6秒眩晕</style>及<style=cIsUtility>20秒</style>的<style=cIsUtility>50%减速</style>。爆炸与滞留伤害额外穿透<style=cIsDamage>60点护甲</style>，滞留伤害持续削减护甲。\n\n注：蓄力决定射弹的各项上限，射弹随飞行逐渐成长，达到上限时会有提示。",20f,"Weapon")},families,allDefs);
            // Buff always sets canStack false, so the vulnerability debuff is switched back to
            // stacking right after creation.
            LaciaCombat.Vulnerable=Buff("LaciaVulnerable","Vulnerability",true,new Color(.7f,.3f,1f));
            LaciaCombat.Vulnerable.canStack=true;
            LaciaCombat.TeamBuff=Buff("LaciaTeamDefense","TeamDefense",false,Color.cyan);
            LaciaCombat.LandingSpeed=Buff("LaciaLandingSpeed","UtilityShield",false,Color.cyan);
            LaciaCombat.ProjectileShield=Buff("LaciaProjectileShield","UtilityShield",false,Color.blue);
            LaciaCombat.PVirus=Buff("LaciaPVirus","PVirus",false,new Color(.6f,.4f,1f));
            LaciaCombat.CrossSlow=Buff("LaciaCrossSlow","CrossRegion",true,Color.cyan);
            LaciaCombat.CrossSilence=Buff("LaciaCrossSilence","CrossRegion",true,new Color(.6f,.4f,1f));
            // The missile ghost is read from the legacy missile projectile first, with the
            // addressable ghost prefab as a fallback. Loading fails outright if neither resolves.
            GameObject originalMissile=LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MissileProjectile");
            if(originalMissile)
            {
                ProjectileController controller=originalMissile.GetComponent<ProjectileController>();
                if(controller){LaciaMissile.MissileGhost=controller.ghostPrefab;}
            }
            if(!LaciaMissile.MissileGhost)
            {
                AsyncOperationHandle<GameObject> missileLoad=Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/MissileGhost.prefab");
                LaciaMissile.MissileGhost=missileLoad.WaitForCompletion();
            }
            if(!LaciaMissile.MissileGhost){throw new Exception("The native RoR2 missile model could not be loaded");}
            // The lobby display is a non-networked copy of the finished model. Clearing each
            // bridge's body stops the display from tracking a live body.
            GameObject display=PrefabAPI.InstantiateClone(laciaModel.gameObject,"LaciaDisplay",false);
            foreach(LaciaBodyBridge bridge in display.GetComponentsInChildren<LaciaBodyBridge>(true)){bridge.body=null;}
            SurvivorDef def=ScriptableObject.CreateInstance<SurvivorDef>();
            def.name="LaciaSurvivor";def.cachedName="Lacia";def.bodyPrefab=BodyPrefab;
            def.displayPrefab=display;def.primaryColor=body.bodyColor;
            def.displayNameToken="LACIA_NAME";def.descriptionToken="LACIA_DESCRIPTION";
            // Null unlockables on the survivor, skins and variants make everything available
            // without unlocking.
            def.outroFlavorToken="LACIA_OUTRO";def.desiredSortPosition=100f;def.unlockableDef=null;
            LanguageAPI.Add("LACIA_OUTRO","……Black Monolith，任务结束。");
            // The identifier field is private, so it is set by reflection to match the provider
            // identifier.
            AccessTools.Field(typeof(ContentPack),"_identifier").SetValue(pack,identifier);
            pack.bodyPrefabs.Add(new[]{BodyPrefab});pack.survivorDefs.Add(new[]{def});
            pack.skillFamilies.Add(families.ToArray());pack.skillDefs.Add(allDefs.ToArray());
            // The registered entity states include LaciaCannonHoverMain, which no skill def here
            // uses as its activation state.
            pack.entityStateTypes.Add(new[]{typeof(LaciaPrimary),typeof(LaciaElectronicPrimary),typeof(LaciaChargeState),typeof(LaciaDroneState),typeof(LaciaCannonHoverMain),typeof(LaciaShieldDash),typeof(LaciaCloakDash),typeof(LaciaTeamDefense),typeof(LaciaPVirus),typeof(LaciaCrossCharge)});
            pack.buffDefs.Add(new[]{LaciaCombat.Vulnerable,LaciaCombat.TeamBuff,LaciaCombat.LandingSpeed,LaciaCombat.ProjectileShield,LaciaCombat.PVirus,LaciaCombat.CrossSlow,LaciaCombat.CrossSilence});
            // Compares the template against the earlier snapshots and checks that no bridge ended
            // up under its model. Any difference aborts loading.
            if(commando.GetComponent<CharacterBody>().baseNameToken!=originalBodyName||originalModel.GetComponent<ModelSkinController>().skins!=originalSkins||commando.GetComponent<SkillLocator>().primary.skillFamily!=originalPrimary||originalModel.GetComponentsInChildren<LaciaBodyBridge>(true).Length!=0)
            {
                throw new Exception("Original survivor was modified while preparing Lacia");
            }
            Logger.LogInfo("LACIA_ORIGINAL_UNCHANGED separateBody=true separateModel=true originalSkills=true originalSkins=true");
            Logger.LogInfo("LACIA_CONTENT_READY body=LaciaBody skins=3 skillVariants=9 buffs=7 audioVfx=true portrait=Skin5");
            // Work is all synchronous, so progress jumps straight to complete.
            args.ReportProgress(1);yield break;
        }
        /// <summary>
        /// Picks the SkillDef subclass first: LaciaCrossSkillDef for LaciaCrossCharge,
        /// LaciaPrimarySkillDef when primary is set, otherwise the base type. Tokens derive from
        /// the upper-cased key, so "UtilityShield" gives "LACIA_UTILITYSHIELD_NAME" and
        /// "LACIA_UTILITYSHIELD_DESCRIPTION". The icon also uses the key.
        /// </summary>
        private static RoR2.Skills.SkillDef Skill<T>(string key,string name,string description,float cooldown,string machine="Weapon",bool primary=false) where T:EntityStates.EntityState
        {
            RoR2.Skills.SkillDef skill=typeof(T)==typeof(LaciaCrossCharge)?ScriptableObject.CreateInstance<LaciaCrossSkillDef>():primary?ScriptableObject.CreateInstance<LaciaPrimarySkillDef>():ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>();
            skill.name="Lacia"+key;skill.skillName="Lacia"+key;
            skill.skillNameToken="LACIA_"+key.ToUpperInvariant()+"_NAME";
            skill.skillDescriptionToken=skill.skillNameToken+"_DESCRIPTION";
            // States deriving from LaciaDashState count as dash skills. They get the agile prefix
            // and keyword, and do not cancel sprinting.
            bool dashSkill=typeof(LaciaDashState).IsAssignableFrom(typeof(T));
            LanguageAPI.Add(skill.skillNameToken,name);
            LanguageAPI.Add(skill.skillDescriptionToken,dashSkill?"<style=cIsUtility>灵巧</style>。"+description:description);
            skill.icon=LaciaAssets.Icon(key);
            skill.activationState=new EntityStates.SerializableEntityStateType(typeof(T));
            skill.activationStateMachineName=machine;
            skill.baseMaxStock=1;
            skill.baseRechargeInterval=cooldown;
            skill.rechargeStock=1;
            // Primaries need and consume no stock and can be held. Every other skill spends its
            // single stock and needs a fresh press.
            skill.requiredStock=primary?0:1;
            skill.stockToConsume=primary?0:1;
            skill.mustKeyPress=!primary;
            skill.isCombatSkill=true;
            skill.cancelSprintingOnActivation=true;
            skill.canceledFromSprinting=false;
            // Cooldown starts when the skill activates, not when its state ends.
            skill.beginSkillCooldownOnSkillEnd=false;
            if(dashSkill)
            {
                skill.cancelSprintingOnActivation=false;
                skill.keywordTokens=new[]{"KEYWORD_AGILE"};
            }
            // Body-machine skills get PrioritySkill. Other skills get Skill, except primaries,
            // which get Any.
            skill.interruptPriority=machine=="Body"?InterruptPriority.PrioritySkill:primary?InterruptPriority.Any:InterruptPriority.Skill;
            return skill;
        }
        /// <summary>
        /// The family is named after the first def, so an empty array throws. The slot's private
        /// family field is set by reflection, and the family and its defs are appended to the
        /// caller's lists.
        /// </summary>
        private static void Family(GenericSkill slot,RoR2.Skills.SkillDef[] defs,List<SkillFamily> families,List<RoR2.Skills.SkillDef> all)
        {
            SkillFamily family=ScriptableObject.CreateInstance<SkillFamily>();
            family.name="LaciaFamily_"+defs[0].skillName;
            // Each variant gets a viewables node keyed by its name token and no unlockable.
            family.variants=defs.Select(d=>new SkillFamily.Variant{skillDef=d,unlockableDef=null,viewableNode=new RoR2.ViewablesCatalog.Node(d.skillNameToken,false,null)}).ToArray();
            AccessTools.Field(typeof(GenericSkill),"_skillFamily").SetValue(slot,family);families.Add(family);all.AddRange(defs);
        }
        private static BuffDef Buff(string name,string icon,bool debuff,Color color)
        {
            BuffDef buff=ScriptableObject.CreateInstance<BuffDef>();
            buff.name=name;buff.iconSprite=LaciaAssets.Icon(icon);buff.isDebuff=debuff;
            // New buffs never stack by default. Callers that need stacking change it afterwards.
            buff.canStack=false;buff.buffColor=color;return buff;
        }
        /// <summary>
        /// Copies the pack built during static loading into the output the content manager
        /// supplies.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args){ContentPack.Copy(pack,args.output);args.ReportProgress(1);yield break;}
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args){args.ReportProgress(1);yield break;}
    }

    /// <summary>
    /// Adds a gate on top of the normal primary check for when the enhanced four-shot mode is
    /// active.
    /// </summary>
    public sealed class LaciaPrimarySkillDef:SkillDef
    {
        public override bool CanExecute(GenericSkill slot)
        {
            LaciaController controller=slot.characterBody?slot.characterBody.GetComponent<LaciaController>():null;
            // With no body, no controller, or four-shot inactive, only the base check applies.
            // While it is active, firing needs a fresh skill1 press this frame and fixed time at
            // or past NextEnhancedAt. For example, a held button or a press at 4.9 s with
            // NextEnhancedAt 5.0 s is refused.
            return (!controller||!controller.FourShotActive||(slot.characterBody.inputBank.skill1.justPressed&&Time.fixedTime>=controller.NextEnhancedAt))&&base.CanExecute(slot);
        }
    }
}
