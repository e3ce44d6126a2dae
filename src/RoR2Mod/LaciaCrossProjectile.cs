/*
 * Runs a projectile that flies along a path set by LaciaCrossRules and damages enemies it sweeps
 * past. It then detonates through a windup, an explosion and a three-second damaging field, and it
 * also draws a trajectory line and patches skill, interrupt, movement and icon behaviour around
 * it. Create wires the projectile to its body and controller, and FixedUpdate drives it from
 * flight through to the field. Trigger, called automatically or from outside, freezes the distance
 * and starts the controller cooldown; Explode follows the windup, and six field ticks run before
 * the object destroys itself. All damage goes through Hit, which acts only on the server, and a
 * static set of live projectiles lets ClearStage destroy them all when a stage starts.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib;
using RoR2; using UnityEngine; using UnityEngine.Networking;
namespace Lacia.RoR2Mod {
 /// <summary>
 /// live holds each projectile from Create until OnDestroy. flightHits maps a victim's health
 /// component to the Age before which flight damage may not hit it again.
 /// </summary>
 public sealed class LaciaCrossProjectile:MonoBehaviour{static readonly HashSet<LaciaCrossProjectile> live=new HashSet<LaciaCrossProjectile>(); readonly Dictionary<HealthComponent,float> flightHits=new Dictionary<HealthComponent,float>();
  /// <summary>
  /// Distance is the path length flown so far, and SnapshotDistance freezes it at Trigger so radius
  /// and damage stop changing. ClearStage iterates a copy because destroyed projectiles remove
  /// themselves from the set.
  /// </summary>
  public float Age,Distance,SnapshotDistance;public int Tier;public bool Triggered,Exploded;public bool DamageCapped=>Distance>=LaciaCrossRules.Cap(Tier);public float AppliedCooldown{get;private set;}public float DetonationWindup{get;private set;}public float BlastRadius=>LaciaCrossRules.Radius(Triggered?SnapshotDistance:Distance,Tier);public int Ticks;LaciaAudioVoice windupVoice;public static void ClearStage(RoR2.Stage stage){foreach(var p in live.ToArray()) if(p) Destroy(p.gameObject);}Vector3 origin,heading;CharacterBody owner;CharacterMaster master;TeamIndex team;float damage,crit,windupAge,fieldAge;LaciaCrossController controller;GameObject visual,chargeEffect,areaEffect,explosionEffect;Vector3 visualScale;LaciaLandingIndicator indicator;LaciaDamageStamp damageStamp;LaciaCrossHitStamp crossStamp;
  /// <summary>
  /// Damage, crit chance and team are copied from the body here, so later stat changes do not
  /// affect this projectile. The visual's starting scale is kept so flight can rescale it by the
  /// growing projectile radius.
  /// </summary>
  public static LaciaCrossProjectile Create(CharacterBody body,Vector3 point,Vector3 direction,int tier,LaciaCrossController control){var o=new GameObject("Lacia cross-region plasma");o.transform.position=point;var p=o.AddComponent<LaciaCrossProjectile>();p.owner=body;p.master=body.master;p.team=body.teamComponent.teamIndex;p.damage=body.damage;p.crit=body.crit;p.origin=point;p.heading=direction;p.Tier=tier;p.controller=control;p.damageStamp=o.AddComponent<LaciaDamageStamp>();p.damageStamp.scale=LaciaCombat.DamageScale(body);p.crossStamp=o.AddComponent<LaciaCrossHitStamp>();o.transform.rotation=Quaternion.LookRotation(direction);p.visual=LaciaNativeCombatEffects.CrossRegionFirebolt(o.transform);if(p.visual)p.visualScale=p.visual.transform.localScale;
   // Only the instance with effective authority over the body gets a trajectory line.
   if(body.hasEffectiveAuthority)p.indicator=LaciaLandingIndicator.Create();live.Add(p);return p;}
  /// <summary>
  /// Dead bodies and Neutral-team bodies never count as enemies.
  /// </summary>
  bool IsEnemy(CharacterBody target)=>target&&target.healthComponent&&target.healthComponent.alive&&target.teamComponent&&target.teamComponent.teamIndex!=team&&target.teamComponent.teamIndex!=TeamIndex.Neutral;
  /// <summary>
  /// Range is measured to the nearest point on the main hurtbox collider, so large enemies are
  /// caught at their edge; without a collider the body core is used.
  /// </summary>
  IEnumerable<CharacterBody> InRange(float radius){foreach(var t in CharacterBody.readOnlyInstancesList.ToArray())if(IsEnemy(t)&&((t.mainHurtBox&&t.mainHurtBox.collider?t.mainHurtBox.collider.ClosestPoint(transform.position):t.corePosition)-transform.position).sqrMagnitude<=radius*radius)yield return t;}
  /// <summary>
  /// Penetration is set on the stamp only for this one damage call and reset to 0 afterwards.
  /// </summary>
  public void Hit(CharacterBody victim,float coefficient,float penetration){if(!NetworkServer.active||!IsEnemy(victim))return;crossStamp.Penetration=penetration;
   // If the body is gone, the attacker falls back to the master's object and then to null, and the
   // stored damage scale is applied. Damage is the creation-time body damage times coefficient,
   // and crit is rolled on every hit.
   var t=default(DamageTypeCombo);t.damageSource=DamageSource.Special;var info=new RoR2.DamageInfo{attacker=owner?owner.gameObject:master?master.gameObject:null,inflictor=gameObject,
    damage=damage*coefficient,damageType=t,position=victim.corePosition,force=Vector3.zero,crit=RoR2.Util.CheckRoll(crit,master),procCoefficient=1,inflictedHurtbox=victim.mainHurtBox};if(!owner)info.damage*=damageStamp.scale;victim.healthComponent.TakeDamage(info);
   // Raising the global hit events lets on-hit effects run for these hits.
   if(GlobalEventManager.instance){GlobalEventManager.instance.OnHitEnemy(info,victim.gameObject);GlobalEventManager.instance.OnHitAll(info,victim.gameObject);}
   crossStamp.Penetration=0;}
  /// <summary>
  /// There are three phases: flight until Triggered, windup until Exploded, then the field.
  /// </summary>
  void FixedUpdate(){Age+=Time.fixedDeltaTime;
   // Distance grows by Speed each step and stops at MaxDistance. Rotation follows the actual
   // movement and is skipped on near-zero steps, so LookRotation never gets a zero vector.
   if(!Triggered){var old=transform.position;Distance=Mathf.Min(LaciaCrossRules.MaxDistance,Distance+LaciaCrossRules.Speed*Time.fixedDeltaTime);transform.position=LaciaCrossRules.Position(origin,heading,Distance);var delta=transform.position-old;if(delta.sqrMagnitude>0.00001f)transform.rotation=Quaternion.LookRotation(delta);var radius=LaciaCrossRules.ProjectileRadius(Distance);if(visual)visual.transform.localScale=visualScale*radius;
    // The swept segment from the last position to the current one keeps fast movement from
    // skipping targets. Each health component takes a coefficient-3 hit at most once per second;
    // one hit at Age 0.4 can be hit again from 1.4.
    var hits=InSweptRange(old,transform.position,radius).ToArray();foreach(var t in hits)if(!flightHits.TryGetValue(t.healthComponent,out var until)||Age>=until){flightHits[t.healthComponent]=Age+1;Hit(t,3,0);}
    if(indicator)indicator.Flight(origin,heading,Distance,LaciaCrossRules.Cap(Tier));
    // Detonation is automatic at MaxDistance, or past the tier cap once anything is in the sweep,
    // including targets still in their hit cooldown. Trigger refuses before ManualDelay, so this
    // retries every step until then.
    if(Distance>=LaciaCrossRules.MaxDistance||(Distance>=LaciaCrossRules.Cap(Tier)&&hits.Length>0))Trigger();return;}
   // Windup time counts separately from Age, and field time starts only after Explode.
   if(!Exploded){windupAge+=Time.fixedDeltaTime;if(windupAge>=DetonationWindup)Explode();return;}fieldAge+=Time.fixedDeltaTime;
   // Ticks fall every 0.5 s of field time, six at most, ending at 3.0 s. The loop catches up when
   // one long step passes several thresholds, and the epsilon keeps accumulated float error from
   // missing a boundary.
   while(Ticks<6&&fieldAge+0.0001f>=(Ticks+1)*0.5f){foreach(var target in InRange(BlastRadius).ToArray()){Hit(target,LaciaCrossRules.Tick(SnapshotDistance,Tier)*Falloff(target),60);LaciaArmorErosion.Add(target,LaciaCrossRules.Erosion(Tier));}Ticks++;}
   // Alpha falls from 1 to 0 over three seconds, reaching 0.5 at 1.5 s. The sixth tick runs in the
   // same step before the object is destroyed.
   if(explosionEffect)FadeExplosion(Mathf.Clamp01(1-fieldAge/3));if(fieldAge>=3)Destroy(gameObject);}
  /// <summary>
  /// The target point is projected onto segment a to b, clamped to its ends, and tested against
  /// projectile radius plus target radius; a zero-length segment uses a.
  /// </summary>
  IEnumerable<CharacterBody> InSweptRange(Vector3 a,Vector3 b,float radius){foreach(var target in CharacterBody.readOnlyInstancesList.ToArray()){if(!IsEnemy(target))continue;var targetPoint=target.mainHurtBox?target.mainHurtBox.transform.position:target.corePosition;var span=b-a;var t=span.sqrMagnitude>0.0001f?Mathf.Clamp01(Vector3.Dot(targetPoint-a,span)/span.sqrMagnitude):0;var closest=a+span*t;var combined=radius+target.radius;if((targetPoint-closest).sqrMagnitude<=combined*combined)yield return target;}}
  /// <summary>
  /// Returns false if already triggered or younger than ManualDelay. Cooldown and windup come from
  /// the frozen distance, and the controller stops referencing this projectile from here on.
  /// </summary>
  public bool Trigger(){if(Triggered||Age<LaciaCrossRules.ManualDelay)return false;Triggered=true;SnapshotDistance=Distance;AppliedCooldown=LaciaCrossRules.DetonationCooldown(SnapshotDistance,Tier);DetonationWindup=LaciaCrossRules.WindupDuration(Tier);if(controller){controller.StartCooldown(AppliedCooldown);controller.Projectile=null;}if(visual)Destroy(visual);if(indicator)Destroy(indicator.gameObject);
   // Particles run 3/DetonationWindup times faster, for example 2x for a 1.5 s windup, and scale
   // and alpha animations are stretched to the windup. The area indicator is sized to the blast
   // diameter, written to its curves' baseScale as well. Tier is clamped to 0–6 for the sound key,
   // and the owner's authoritative client hears it unspatialized.
   chargeEffect=SpawnVisual(EntityStates.VagrantMonster.ChargeMegaNova.chargingEffectPrefab,0.25f*BlastRadius/16,3/DetonationWindup);areaEffect=SpawnVisual(EntityStates.VagrantMonster.ChargeMegaNova.areaIndicatorPrefab,BlastRadius*2,3/DetonationWindup);foreach(var e in new[]{chargeEffect,areaEffect})if(e){foreach(var curve in e.GetComponentsInChildren<ObjectScaleCurve>(true))curve.timeMax=DetonationWindup;foreach(var alpha in e.GetComponentsInChildren<AnimateShaderAlpha>(true))alpha.timeMax=DetonationWindup;}if(areaEffect)foreach(var curve in areaEffect.GetComponentsInChildren<ObjectScaleCurve>(true))curve.baseScale=Vector3.one*BlastRadius*2;var windup=$"crossRegionWindup.{Mathf.Clamp(Tier,0,6)}";if(LaciaNativeAudio.Load(windup)!=null){windupVoice=LaciaAssets.Sound(windup,transform.position,false,transform,0.3f);if(windupVoice){windupVoice.SetPlaybackRate(1f);if(owner&&owner.hasEffectiveAuthority)windupVoice.spatialBlend=0;}}return true;}
  /// <summary>
  /// Timed self-destruction on the copy is disabled, so its lifetime follows this projectile's own
  /// Destroy calls.
  /// </summary>
  GameObject SpawnVisual(GameObject prefab,float scale,float speed=1){if(!prefab)return null;var o=Instantiate(prefab,transform.position,Quaternion.identity);o.transform.localScale*=scale;foreach(var timer in o.GetComponentsInChildren<MonoBehaviour>(true))if(timer is DestroyOnTimer)timer.enabled=false;foreach(var p in o.GetComponentsInChildren<ParticleSystem>(true)){var m=p.main;m.simulationSpeed*=speed;}return o;}
  /// <summary>
  /// Falloff uses distance to the body core, not the hurtbox edge used for range.
  /// </summary>
  float Falloff(CharacterBody target)=>LaciaCrossRules.DamageFalloff(Vector3.Distance(transform.position,target.corePosition));
  public void Explode(){if(Exploded)return;Exploded=true;if(chargeEffect)Destroy(chargeEffect);if(areaEffect)Destroy(areaEffect);if(indicator)Destroy(indicator.gameObject);
   // Each enemy inside the frozen blast radius gets 60 erosion before the hit. Silence, slow and
   // stun follow only on the server and only if it survived.
   foreach(var target in InRange(BlastRadius).ToArray()){LaciaArmorErosion.Add(target,60);Hit(target,LaciaCrossRules.Explosion(SnapshotDistance,Tier)*Falloff(target),60);if(NetworkServer.active&&target.healthComponent.alive){target.AddTimedBuff(LaciaCombat.CrossSilence,LaciaCrossRules.SilenceDuration);target.AddTimedBuff(LaciaCombat.CrossSlow,LaciaCrossRules.SlowDuration);SetStateOnHurt.SetStunOnObject(target.gameObject,LaciaCrossRules.StunDuration);}}
   // Particle lifetime is set to 3 to match the field, and one of four explosion sounds is chosen,
   // since the integer Random.Range excludes its upper bound.
   explosionEffect=SpawnVisual(LaciaNativeCombatEffects.ExplosionPrefab(false),BlastRadius/12,1);if(explosionEffect){foreach(var timer in explosionEffect.GetComponentsInChildren<DestroyOnTimer>(true))timer.enabled=false;foreach(var p in explosionEffect.GetComponentsInChildren<ParticleSystem>(true)){var m=p.main;m.startLifetime=3;}}var i=UnityEngine.Random.Range(0,4);LaciaAssets.Sound($"crossRegionExplosion.{i}",transform.position,false,null,0.7f,true);}
  /// <summary>
  /// Property blocks carry the alpha without editing shared materials, and light intensity falls
  /// from 2 to 0.
  /// </summary>
  void FadeExplosion(float alpha){if(!explosionEffect)return;foreach(var renderer in explosionEffect.GetComponentsInChildren<Renderer>()){var block=new MaterialPropertyBlock();renderer.GetPropertyBlock(block);block.SetColor("_TintColor",new Color(1,1,1,alpha));block.SetColor("_Color",new Color(1,1,1,alpha));renderer.SetPropertyBlock(block);}foreach(var light in explosionEffect.GetComponentsInChildren<Light>())light.intensity=alpha*2;}
  void StopWindupAudio(){if(windupVoice){windupVoice.Stop();Destroy(windupVoice.gameObject);windupVoice=null;}}
  /// <summary>
  /// Every spawned effect is cleaned up however the object ends. The controller's reference is
  /// cleared only if it still points here.
  /// </summary>
  void OnDestroy(){StopWindupAudio();live.Remove(this);if(indicator)Destroy(indicator.gameObject);if(chargeEffect)Destroy(chargeEffect);if(areaEffect)Destroy(areaEffect);if(explosionEffect)Destroy(explosionEffect);if(controller&&controller.Projectile==this)controller.Projectile=null;}
 }
 /// <summary>
 /// One material is created and shared by all indicators. It is copied from the stun drone arc
 /// line, or from the flight trail when that is missing, and tinted cyan.
 /// </summary>
 public sealed class LaciaLandingIndicator:MonoBehaviour{LineRenderer arc;static Material material;public static LaciaLandingIndicator Create()=>new GameObject("Lacia flight trajectory preview").AddComponent<LaciaLandingIndicator>();void Awake(){var probe=RoR2.EntityStateCatalog.InstantiateState(typeof(EntityStates.Toolbot.AimStunDrone))as EntityStates.Toolbot.AimStunDrone;if(!material){var source=probe!=null&&probe.arcVisualizerPrefab?probe.arcVisualizerPrefab.GetComponentInChildren<LineRenderer>():null;material=new Material(source?source.sharedMaterial:LaciaNativeCombatEffects.FlightPrefab(false).GetComponentInChildren<TrailRenderer>(true).sharedMaterial);foreach(var property in new[]{"_Color","_TintColor"})if(material.HasProperty(property))material.SetColor(property,new Color(.2f,.8f,1,.7f));}
 arc=gameObject.AddComponent<LineRenderer>();arc.sharedMaterial=material;arc.useWorldSpace=true;arc.loop=false;arc.widthMultiplier=.2f;arc.startColor=arc.endColor=new Color(.2f,.8f,1,.65f);}
 /// <summary>
 /// Preview draws the whole path from distance 0.
 /// </summary>
 public void Preview(Vector3 origin,Vector3 heading,float cap)=>Flight(origin,heading,0,cap);
 /// <summary>
 /// It places 65 evenly spaced points from the current distance to MaxDistance, so the line shows
 /// only the path still ahead.
 /// </summary>
 public void Flight(Vector3 origin,Vector3 heading,float distance,float cap){arc.positionCount=65;for(var i=0;i<65;i++){var traveled=Mathf.Lerp(distance,LaciaCrossRules.MaxDistance,i/64f);arc.SetPosition(i,LaciaCrossRules.Position(origin,heading,traveled));}}}

 public static class LaciaCrossHooks
  {
   public static void Install(HarmonyLib.Harmony h)
    {
     // Stage start is hooked so projectiles never outlive their stage. Both skill entry points
     // share one silence prefix.
     RoR2.Stage.onStageStartGlobal += LaciaCrossProjectile.ClearStage; h.Patch(AccessTools.Method(typeof(RoR2.GenericSkill),"CanExecute"),prefix:new HarmonyMethod(typeof(LaciaCrossHooks),nameof(SilenceGate)));h.Patch(AccessTools.Method(typeof(RoR2.GenericSkill),"ExecuteIfReady"),prefix:new HarmonyMethod(typeof(LaciaCrossHooks),nameof(SilenceGate)));
     h.Patch(AccessTools.Method(typeof(RoR2.EntityStateMachine),"SetInterruptState"),prefix:new HarmonyMethod(typeof(LaciaCrossHooks),nameof(Interrupt)));
     h.Patch(AccessTools.Method(typeof(RoR2.Skills.SkillDef),"CanExecute"),postfix:new HarmonyMethod(typeof(LaciaCrossHooks),nameof(CanExecute)));
     h.Patch(AccessTools.Method(typeof(EntityStates.GenericCharacterMain),"ProcessJump",Type.EmptyTypes),prefix:new HarmonyMethod(typeof(LaciaCrossHooks),nameof(Jump)));
     h.Patch(AccessTools.Method(typeof(EntityStates.GenericCharacterMain),"HandleMovements"),postfix:new HarmonyMethod(typeof(LaciaCrossHooks),nameof(Move)));
     h.Patch(AccessTools.Method(typeof(RoR2.UI.SkillIcon),"LateUpdate"),postfix:new HarmonyMethod(typeof(LaciaCrossHooks),nameof(Icon)));
    }
   /// <summary>
   /// Returning false skips the original and reports the skill unusable while the silence buff is
   /// on the body.
   /// </summary>
   static bool SilenceGate(RoR2.GenericSkill __instance,ref bool __result){if(__instance&&__instance.characterBody&&LaciaCombat.CrossSilence&&__instance.characterBody.HasBuff(LaciaCombat.CrossSilence)){__result=false;return false;}return true;}
   /// <summary>
   /// While recovering, every skill on this body is refused; while charging, only the utility slot
   /// stays usable.
   /// </summary>
   static void CanExecute(RoR2.GenericSkill skillSlot,ref bool __result){var cross=skillSlot?skillSlot.GetComponent<LaciaCrossController>():null;if(!cross)return;var cancelling=cross.Charging&&skillSlot==skillSlot.characterBody.skillLocator.utility;if(cross.Recovering||(cross.Charging&&!cancelling))__result=false;}
   /// <summary>
   /// During a charge, stun, freeze and shock are raised to Death priority so the charge state
   /// cannot refuse them.
   /// </summary>
   static void Interrupt(RoR2.EntityStateMachine __instance,[HarmonyArgument(0)]EntityStates.EntityState state,[HarmonyArgument(1)]ref EntityStates.InterruptPriority priority){if(LaciaCrossController.IsCharging(__instance.GetComponent<RoR2.CharacterBody>())&&(state is EntityStates.StunState||state is EntityStates.FrozenState||state is EntityStates.ShockState))priority=EntityStates.InterruptPriority.Death;}
   /// <summary>
   /// Returning false skips jump processing while the controller is locked.
   /// </summary>
   static bool Jump(EntityStates.GenericCharacterMain __instance){var cross=__instance.outer.gameObject.GetComponent<LaciaCrossController>();return !cross || !cross.Locked;}
   /// <summary>
   /// Zeroing the motor's direction after movement handling keeps a locked body standing still.
   /// </summary>
   static void Move(EntityStates.GenericCharacterMain __instance){var cross=__instance.outer.gameObject.GetComponent<LaciaCrossController>();if(cross&&cross.Locked&&__instance.outer.gameObject.GetComponent<RoR2.CharacterMotor>())__instance.outer.gameObject.GetComponent<RoR2.CharacterMotor>().moveDirection=Vector3.zero;}
   /// <summary>
   /// While a projectile flies untriggered, the cross skill's icon shows the detonate sprite, with
   /// text "0.5" and no ready panel until ManualDelay passes. Otherwise the skill's own icon is
   /// restored every frame.
   /// </summary>
   static void Icon(RoR2.UI.SkillIcon __instance){var skill=__instance.targetSkill;if(!skill||!skill.skillDef||skill.skillDef.activationState.stateType!=typeof(LaciaCrossCharge))return;var cross=skill.GetComponent<LaciaCrossController>();if(cross&&cross.Projectile&&!cross.Projectile.Triggered){__instance.iconImage.sprite=LaciaAssets.Icon("DetonateReady");__instance.cooldownText.text=cross.Projectile.Age>=LaciaCrossRules.ManualDelay?string.Empty:"0.5";if(__instance.isReadyPanelObject)__instance.isReadyPanelObject.SetActive(cross.Projectile.Age>=LaciaCrossRules.ManualDelay);}else if(__instance.iconImage)__instance.iconImage.sprite=skill.skillDef.icon;}
  }}
