/*
 * Runs per-body combat state for a Risk of Rain 2 character. LaciaController handles a timed
 * four-shot mode, charge audio, a mid-air firing pause with recoil, a utility landing that blasts
 * on ground contact and grants cloak or shield buffs, team barrier grants and drone-hit missile
 * bursts. Motor callbacks hooked in Awake feed landing detection. Damage and buffs run only where
 * NetworkServer.active, and motor velocity changes need effective authority. LaciaBarrierLease
 * tracks how much of its granted barrier survives, then removes that amount and blasts when it
 * expires. LaciaShieldInterceptor, while the shield buff lasts, spawns a networked shield and
 * destroys enemy projectiles whose path enters a 5 m sphere.
 */
using EntityStates;
using EntityStates.Huntress.HuntressWeapon;
using Lacia.Content;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Lacia.RoR2Mod {
 public sealed class LaciaController : MonoBehaviour {
  public CharacterBody Body {get; private set;}
  /// <summary>
  /// Looked up again on each access, and null when the body, model locator or model transform is
  /// missing.
  /// </summary>
  public LaciaBodyBridge Bridge {get {return Body && Body.modelLocator && Body.modelLocator.modelTransform ? Body.modelLocator.modelTransform.GetComponentInChildren<LaciaBodyBridge>() : null;}}
  public int FourShots {get; private set;} public float ModeEnds {get; private set;}
  /// <summary>
  /// impactAllowedAt delays the landing blast, pendingImpact records that contact happened,
  /// settleOnGround asks for one velocity settle on touchdown, and fallGraceUntil extends fall
  /// protection for two fixed steps after landing.
  /// </summary>
  public bool DashInFlight; private bool landingCloak, landingDive, wasAirborne; public const float UtilityImpactProtection=.5f; private float impactAllowedAt, impactFallSpeed; private bool pendingImpact, settleOnGround; private float fallGraceUntil=float.NegativeInfinity;
  /// <summary>
  /// Measured against Time.fixedTime, so it is zero after ModeEnds and also after EndMode resets
  /// ModeEnds to 0.
  /// </summary>
  public float ModeRemaining {get {return Mathf.Max(0,ModeEnds-Time.fixedTime);}}
  public bool FourShotActive {get {return FourShots>0&&ModeRemaining>0;}}
  public bool Skin5 {get {return Body && Body.skinIndex==2;}} public bool PendingLanding {get; private set;}
  /// <summary>
  /// True while a landing is pending, while settling is still owed, or within the short grace
  /// window after touchdown, and only for a live, enabled body.
  /// </summary>
  public bool UtilityFallProtected {get { return isActiveAndEnabled && Body && Body.healthComponent && Body.healthComponent.alive && (PendingLanding||settleOnGround||Time.fixedTime<=fallGraceUntil);}}
  public bool HasUtilityCollision {get { return pendingImpact;}}
  public float ChargeProgress {get;set;} public bool Charging {get;set;}
  public bool CannonInterruptedDash {get;set;}
  public int PrimaryShots, EnhancedShots, ShockwaveShots, DroneLaunches, MissileLaunches, LandingCount, BarrierExplosions;
  public float NextEnhancedAt; public Vector3 LastAim; public CharacterBody LastAttacked;
  private static float? railgunRecoil;
  /// <summary>
  /// The native state is instantiated once and its self-knockback is cached; a failed cast throws
  /// instead of caching a default.
  /// </summary>
  public static float RailgunRecoilForce {get {if (railgunRecoil==null){var s=EntityStateCatalog.InstantiateState(typeof(EntityStates.Railgunner.Weapon.FirePistol))as EntityStates.Railgunner.Weapon.FirePistol;if(s==null)throw new InvalidOperationException("Native Railgunner primary state is unavailable");railgunRecoil=s.selfKnockbackForce;Debug.Log("LACIA_CANNON_REFERENCE railgunForce="+s.selfKnockbackForce+" cannonForce="+railgunRecoil+" huntressDuration="+EntityStates.Huntress.HuntressWeapon.ThrowGlaive.baseDuration+" hop="+EntityStates.Huntress.HuntressWeapon.ThrowGlaive.smallHopStrength+" antigravity="+EntityStates.Huntress.HuntressWeapon.ThrowGlaive.antigravityStrength);}return railgunRecoil.Value;}}
  public static float CannonRecoilForce {get {return 900f;}}
  /// <summary>
  /// Enhanced shots win over full ones: enhanced gives 1300, full gives 1500 and otherwise it is
  /// 900.
  /// </summary>
  public static float RecoilFor(bool full, bool enhanced){return enhanced?1300f:full?1500f:CannonRecoilForce;}
  public const float HoverStartFraction = 1f / 3f;
  private bool dead;
  private LaciaAudioVoice chargeLoop, specialLoop;
  private bool fullLoop;
  private LaciaSourceEffect landingEffect;
  private CharacterMotor movementMotor;
  private float airPauseUntil, airPauseSpent, airPauseStarted, airPauseDuration;
  private bool airPaused;
  public float AirPauseRemaining {get {return airPaused ? Mathf.Max(0, airPauseUntil - Time.fixedTime) : 0;}}
  public float AirPauseSpent {get {return airPauseSpent;}}
  public void CancelAirPause() { airPaused=false;airPauseUntil=0; }
  public void AirFire(Vector3 aim, bool special, bool full=false, bool enhanced=false) {
   // Bails out for specials, grounded or disabled motors, non-authority callers, dead bodies and a
   // near-zero aim, so neither the pause nor the recoil applies then.
   if (special || !movementMotor || movementMotor.isGrounded || !movementMotor.isActiveAndEnabled || !Util.HasEffectiveAuthority(gameObject) || !Body.healthComponent.alive || aim.sqrMagnitude < 0.000001f) return;
   if (!movementMotor.isGrounded) {
    // A dash still in the Body machine is swapped for the cannon hover state and flagged as
    // interrupted; DashInFlight is cleared even if the state has already changed.
    if (DashInFlight) {var machine=EntityStateMachine.FindByCustomName(gameObject,"Body");if(machine&&machine.state is LaciaDashState){CannonInterruptedDash=true;machine.SetNextState(new LaciaCannonHoverMain());}DashInFlight=false;}
    // The pause lasts one glaive throw scaled by attack speed, and the .01 floor keeps a zero
    // attack speed from dividing by zero.
    airPauseDuration=ThrowGlaive.baseDuration/Mathf.Max(.01f,Body.attackSpeed);
    float startedBefore=airPauseDuration*HoverStartFraction;
    // The pause is treated as already one third elapsed, so the start time is backdated and only
    // the remaining two thirds count toward airPauseSpent, which keeps adding up until touchdown
    // resets it.
    airPauseStarted=Time.fixedTime-startedBefore;airPauseUntil=airPauseStarted+airPauseDuration;airPauseSpent+=airPauseDuration-startedBefore;airPaused=true;
    Vector3 v=movementMotor.velocity; float hop=ThrowGlaive.smallHopStrength,anti=ThrowGlaive.antigravityStrength;
    // Vertical speed is the hop plus gravity over the skipped third plus the integral of
    // antigravity fading linearly over the pause, anti*(s - s²/(2D)); with s = D/3 the bracket is
    // 5D/18, which matches what TickAirPause would have added by then.
    v.y=hop+Physics.gravity.y*startedBefore+anti*(startedBefore-startedBefore*startedBefore/(2*airPauseDuration));movementMotor.velocity=v;
   }
   // The push is opposite the aim direction, scaled by the shot type through RecoilFor.
   movementMotor.ApplyForce(-aim.normalized*RecoilFor(full,enhanced),false,false);
  }
  private void TickAirPause(){
   if(!airPaused||!movementMotor||!Util.HasEffectiveAuthority(gameObject))return;
   if(movementMotor.isGrounded||Time.fixedTime>=airPauseUntil){CancelAirPause();return;}
   // Antigravity fades linearly from full strength at airPauseStarted to zero at airPauseUntil,
   // and t is clamped so it never goes negative.
   Vector3 v=movementMotor.velocity;float t=Mathf.Clamp01((Time.fixedTime-airPauseStarted)/airPauseDuration);
   v.y+=ThrowGlaive.antigravityStrength*Time.fixedDeltaTime*(1-t);movementMotor.velocity=v;
  }
  void Awake() {
   Body = GetComponent<CharacterBody>(); movementMotor=GetComponent<CharacterMotor>();
   // Both handlers are removed in OnDestroy.
   if(movementMotor){movementMotor.onHitGroundAuthority+=OnUtilityGrounded;movementMotor.onMovementHit+=OnUtilityMovementHit;}
  }
  void OnUtilityMovementHit(ref CharacterMotor.MovementHitInfo info){
   // Only the first contact's downward speed is kept, because CaptureImpactVelocity ignores calls
   // once pendingImpact is set. A dive has no protection window, so on the server any movement hit
   // ends the dive and blasts at once.
   if(!PendingLanding)return;CaptureImpactVelocity(info.velocity);pendingImpact=true;
   if(landingDive&&NetworkServer.active){EndDiveControl();Land(false);}
  }
  void CaptureImpactVelocity(Vector3 velocity){if(!pendingImpact)impactFallSpeed=Mathf.Max(0,-velocity.y);}
  void EndDiveControl(){
   var machine=EntityStateMachine.FindByCustomName(gameObject,"Body");
   if(DashInFlight&&machine&&machine.state is LaciaDashState)machine.SetNextStateToMain();
   DashInFlight=false;
  }
  void OnUtilityGrounded(ref CharacterMotor.HitGroundInfo info){
   // Any touchdown resets the accumulated pause, even when no landing is pending.
   airPauseSpent=0;CancelAirPause();
   if(!PendingLanding&&!settleOnGround)return;
   if(PendingLanding)CaptureImpactVelocity(info.velocity);
   // Touchdown gives two fixed steps of grace so UtilityFallProtected still holds on the step
   // after landing.
   settleOnGround=false;fallGraceUntil=Time.fixedTime+Time.fixedDeltaTime*2;
   var machine=EntityStateMachine.FindByCustomName(gameObject,"Body");
   if(DashInFlight&&machine&&machine.state is LaciaDashState)machine.SetNextStateToMain();
   SettleUtilityLanding();if(!PendingLanding)return;
   // When the protection window is still open, or on a client, only pendingImpact is set and
   // FixedUpdate triggers the blast later.
   pendingImpact=true;if(NetworkServer.active&&Time.fixedTime>=impactAllowedAt)Land(false);
  }
  void FixedUpdate() {
   if (!Body || !Body.master) return;
   if (!Body.healthComponent.alive) {
    // The dead flag makes this cleanup run once per death, and it clears again when the body is
    // alive.
    if (!dead) {dead=true;CancelAirPause();var resistance=GetComponent<LaciaControlResistance>();if(resistance)resistance.Clear();EndMode();CancelUtility();StopCharge();StopLoop(ref specialLoop);}
    return;
   } dead=false;TickAirPause();
   if (NetworkServer.active) {
    if (FourShots>0 && Time.fixedTime>=ModeEnds) EndMode();
    // The server blasts once protection ends, either on a recorded impact or, when no dash is in
    // flight, on becoming grounded after having been airborne.
    if(PendingLanding && Body.characterMotor){if(!Body.characterMotor.isGrounded)wasAirborne=true;if(Time.fixedTime>=impactAllowedAt && (pendingImpact || (!DashInFlight && wasAirborne && Body.characterMotor.isGrounded)))Land(false);}
   }
   // The special loop plays while the team buff, four-shot mode or cross charging is active; it is
   // created once and stopped when none of them holds.
   bool specialActive=Body.HasBuff(LaciaCombat.TeamBuff)||FourShotActive||LaciaCrossController.IsCharging(Body);
   if (specialActive && !specialLoop) specialLoop=LaciaAssets.Sound(Skin5?"specialLoopSkin5":"specialLoop",Body.corePosition,true,transform,.18f);
   if(!specialActive)StopLoop(ref specialLoop);
  }
  public void BeginCharge() {
   Charging=true;ChargeProgress=0;fullLoop=false;
   StopLoop(ref chargeLoop);chargeLoop=LaciaAssets.Sound("charge",Body.corePosition,false,transform,.25f);
   UpdateChargeAudio();
  }
  /// <summary>
  /// Rate is the clip length in seconds times attack speed divided by 9 while cross charging or 1.6
  /// otherwise; for example a 2 s clip at attack speed 1 plays at 1.25.
  /// </summary>
  public void UpdateChargeAudio(){ if(Charging&&!fullLoop&&chargeLoop){var clip=LaciaNativeAudio.Load("charge");chargeLoop.SetPlaybackRate((float)clip.Frames/clip.rate*Mathf.Max(.01f,Body.attackSpeed)/(LaciaCrossController.IsCharging(Body)?9:1.6f));} }
  /// <summary>
  /// The one-shot charge sound is replaced by the looping full-hold sound only once per charge,
  /// until StopCharge or BeginCharge resets fullLoop.
  /// </summary>
  public void FullCharge(){if(fullLoop)return;fullLoop=true;StopLoop(ref chargeLoop);chargeLoop=LaciaAssets.Sound("fullHold",Body.corePosition,true,transform,.25f);}
  public void StopCharge() {Charging=false;ChargeProgress=0;fullLoop=false;StopLoop(ref chargeLoop);}
  static void StopLoop(ref LaciaAudioVoice source){
   // Stops the voice and destroys its object, then always nulls the reference so callers can
   // recreate it.
   if(source){source.Stop();GameObject.Destroy(source.gameObject);}
   source=null;
  }

  public void BeginMode() {
   // Opens a 10 s window with four enhanced shots, the first available at once, and applies the
   // PVirus buff for the same time.
   FourShots=4;ModeEnds=Time.fixedTime+10f;NextEnhancedAt=Time.fixedTime;
   LaciaCombat.Refresh(Body,LaciaCombat.PVirus,10f);
  }
  public void EndMode(){FourShots=0;ModeEnds=0;if(NetworkServer.active&&Body)Body.ClearTimedBuffs(LaciaCombat.PVirus);}
  /// <summary>
  /// Returns false once the window has lapsed or the shots run out, without counting a shot.
  /// </summary>
  public bool ConsumeEnhanced(){if(!FourShotActive)return false;FourShots--;EnhancedShots++;return true;}
  public void FinishLastEnhanced(){if(FourShots==0)EndMode();}
  public void BeginLanding(bool cloak,bool dive=false){
   // Any earlier pending landing is forced to resolve first. Dives get no 0.5 s impact protection,
   // so they can blast on their first contact.
   if(PendingLanding)Land(true);PendingLanding=true;landingCloak=cloak;landingDive=dive;wasAirborne=false;DashInFlight=true;pendingImpact=false;settleOnGround=true;impactFallSpeed=0;impactAllowedAt=Time.fixedTime+(dive?0:UtilityImpactProtection);
  }
  public void GrantNearGroundUtility(bool cloak){
   if(PendingLanding)Land(true);
   PendingLanding=false;DashInFlight=false;settleOnGround=false;pendingImpact=false;
   // Skips the landing blast and only grants the buffs, after resolving any pending landing.
   if(NetworkServer.active)ApplyUtilityBuffs(cloak);
  }
  /// <summary>
  /// For example, base damage 12 falling at 30 gives (12 + 30) * 6 = 252; upward speed adds
  /// nothing.
  /// </summary>
  public static float DiveDamage(float baseDamage,float downwardSpeed){return (baseDamage+Mathf.Max(0,downwardSpeed))*6;}
  public void CancelUtility(){CannonInterruptedDash=false;PendingLanding=false;DashInFlight=false;settleOnGround=false;pendingImpact=false;fallGraceUntil=float.NegativeInfinity;}
  void OnDisable(){CancelAirPause();CancelUtility();}
  public void Land(bool force=false){
   if(!PendingLanding||!NetworkServer.active)return;
   // An early, unforced call only records the impact, so FixedUpdate or the ground callback
   // retries once protection ends.
   if(!force&&Time.fixedTime<impactAllowedAt){pendingImpact=true;return;}
   // Uses the captured impact speed when contact was recorded, otherwise the current downward
   // speed, and 0 without a motor.
   float fall=pendingImpact?impactFallSpeed:Body.characterMotor?Mathf.Max(0,-Body.characterMotor.velocity.y):0;
   PendingLanding=false;pendingImpact=false;LandingCount++;fallGraceUntil=Time.fixedTime+Time.fixedDeltaTime*2;
   // A dive scales with fall speed over a 12 m radius; a normal landing deals three times damage
   // over 6 m.
   var result=LaciaCombat.Blast(Body,Body.footPosition+Vector3.up*.35f,landingDive?DiveDamage(Body.damage,fall):Body.damage*3,landingDive?12:6,.5f,null,DamageSource.Utility,1f);
   Debug.Log("LACIA_UTILITY_LANDING cloak="+landingCloak+" dive="+landingDive+" fallSpeed="+fall+" hits="+(result.hitPoints==null?0:result.hitPoints.Length));
   SettleUtilityLanding();
   ApplyUtilityBuffs(landingCloak);
  }
  void ApplyUtilityBuffs(bool cloak){
   float duration=cloak?LaciaCombat.CloakDuration:LaciaCombat.ShieldDuration;
   // Without cloak, the caster alone gets LandingSpeed and ProjectileShield for ShieldDuration;
   // with cloak, nearby teammates get shared buffs instead.
   if(!cloak)LaciaCombat.Refresh(Body,LaciaCombat.LandingSpeed,duration);
   LaciaAssets.Sound("utilityLanding",Body.footPosition);
   // Any earlier landing effect is destroyed, so at most one is attached.
   if (landingEffect) Destroy(landingEffect.gameObject);
   landingEffect=cloak?LaciaAssets.Effect("Utility",Skin5,Body.footPosition,Quaternion.identity,LaciaCombat.UtilityEffectScale,transform,false,.8f):null;
   if(cloak)ApplyCloakLandingBuffs();else LaciaCombat.Refresh(Body,LaciaCombat.ProjectileShield,duration);
  }
  public int ApplyCloakLandingBuffs(){
   if(!NetworkServer.active||!Body||!Body.teamComponent)return 0;
   int applied=0;Vector3 center=Body.corePosition;
   // Iterates over an array copy of the team list.
   foreach(var teammate in TeamComponent.GetTeamMembers(Body.teamComponent.teamIndex).ToArray()){
    var body=teammate?teammate.body:null;
    // Skips dead bodies and any farther than CloakShareRadius, comparing squared distances.
    if(!body||!body.healthComponent||!body.healthComponent.alive||(body.corePosition-center).sqrMagnitude>LaciaCombat.CloakShareRadius*LaciaCombat.CloakShareRadius)continue;
    LaciaCombat.Refresh(body,LaciaCombat.LandingSpeed,LaciaCombat.CloakDuration);
    // Reuses an existing shared-cloak component or adds one, then grants it for CloakDuration.
    var sharedCloak=body.GetComponent<LaciaSharedCloak>();if(!sharedCloak)sharedCloak=body.gameObject.AddComponent<LaciaSharedCloak>();sharedCloak.Grant(LaciaCombat.CloakDuration);
    body.RecalculateStats();applied++;
   }
   return applied;
  }
  void SettleUtilityLanding(){
   var motor=Body.characterMotor;if(!motor||!motor.hasEffectiveAuthority)return;
   // Input is flattened to the horizontal plane and capped at length 1.
   Vector3 input=Body.inputBank?Body.inputBank.moveVector:Vector3.zero;input.y=0;input=Vector3.ClampMagnitude(input,1);
   float speed=Mathf.Min(new Vector2(motor.velocity.x,motor.velocity.z).magnitude,motor.walkSpeed);
   // Vertical speed is dropped and horizontal speed is capped at walkSpeed along the input; for
   // example 20 m/s with walkSpeed 7 and full forward input gives (0, 0, 7), and no input stops
   // the body.
   motor.moveDirection=input;motor.velocity=new Vector3(input.x*speed,0,input.z*speed);
   // The underlying motor's base velocity is set too, so it matches the velocity just set.
   motor.Motor.BaseVelocity=motor.velocity;
  }
  public void BreakCloak(){
   if(!NetworkServer.active||!Body)return;
   // Breaks the cloak only when it is not protected from attack breaks.
   var cloak=GetComponent<LaciaSharedCloak>();if(cloak&&!cloak.AttackBreakProtected)cloak.Break();
  }
  public int ApplyTeamDefense(){
   int count=0;
   foreach(var teammate in TeamComponent.GetTeamMembers(Body.teamComponent.teamIndex).ToArray()){
    var body=teammate ? teammate.body:null;
    if(!body||!body.healthComponent.alive)continue;
    // Each live teammate, the caster included, is cleansed, then gets TeamBuff and a barrier lease
    // for 6 s.
    Util.CleanseBody(body,true,false,true,true,true,false);
    LaciaCombat.Refresh(body,LaciaCombat.TeamBuff,6);body.RecalculateStats();
    var barrier=body.GetComponent<LaciaBarrierLease>();
    if(!barrier)barrier=body.gameObject.AddComponent<LaciaBarrierLease>();
    barrier.Grant(this,6);
    count++;
   }
   return count;
  }
  /* ---- Drones ---- */
  public void NotifyDroneHit(Vector3 point,CharacterBody[] victims){
   if(!Body||!Body.healthComponent.alive)return;
   LaciaAssets.Sound("missileImpact",point);
   var group=new LaciaRefundGroup();
   // Five missiles share one refund group, and each receives its index 0 to 4.
   for(int i=0;i<5;i++){LaciaMissile.Create(this,point,victims,i,group);MissileLaunches++;}
  }
  void OnDestroy(){
   if(movementMotor){movementMotor.onHitGroundAuthority-=OnUtilityGrounded;movementMotor.onMovementHit-=OnUtilityMovementHit;}
   StopCharge();StopLoop(ref specialLoop);
   if (landingEffect) Destroy(landingEffect.gameObject);
  }
 }
 // Per-caster 15% max-health barrier lease.
 public sealed class LaciaBarrierLease : MonoBehaviour {
  public CharacterBody body;
  public LaciaController caster;
  public float remaining,ends,observed,explosionDamage;
  public bool active;
  void Awake() {body=GetComponent<CharacterBody>();}
  public void Grant(LaciaController source,float seconds){
   // remaining is the part of this lease's barrier still in place, and the top-up only refills up
   // to 15% of max health; for example, at 200 max health with 10 remaining, 20 is added.
   Account();caster=source;float refill=body.maxHealth*.15f,before=body.healthComponent.barrier;
   body.healthComponent.AddBarrier(Mathf.Max(0,refill-remaining));
   // Counts only the barrier actually gained, so a capped AddBarrier does not inflate remaining.
   remaining+=Mathf.Max(0,body.healthComponent.barrier-before);
   observed=body.healthComponent.barrier;
   ends=Time.fixedTime+seconds;
   // Explosion damage is fixed at twelve times the caster's damage when granted.
   explosionDamage=source.Body.damage*12;active=true;
  }
  void Account(){
   if(!body||!body.healthComponent)return;
   float value=body.healthComponent.barrier;
   // Any drop in barrier since the last check is charged against this lease, while gains from
   // other sources add nothing.
   remaining=Mathf.Max(0,remaining-Mathf.Max(0,observed-value));
   observed=value;
  }
  void FixedUpdate(){
   if(!NetworkServer.active||!active||!body)return;
   Account();
   // A death cancels the lease without removing barrier or exploding.
   if(!body.healthComponent.alive){active=false;remaining=0;return;}
   if(Time.fixedTime<ends)return;
   // At expiry only this lease's surviving share is removed, floored at zero, and the blast is
   // credited to the caster when it still exists.
   active=false;body.healthComponent.Networkbarrier=Mathf.Max(0,body.healthComponent.barrier-remaining);remaining=0;
   if(caster&&caster.Body){
    LaciaCombat.Blast(caster.Body,body.corePosition,explosionDamage,8,3,null,DamageSource.Special,1f);caster.BarrierExplosions++;
   }
   // The effect and sound play even when the caster is gone, then use the default skin.
   bool skin=caster&&caster.Skin5;LaciaAssets.Effect("SpecialEnd",skin,body.corePosition,Quaternion.identity,.45f,null,false,1.5f);
   LaciaAssets.Sound(skin?"buffEndSkin5":"buffEnd",body.corePosition);
  }
 }
 /// <summary>
 /// Server-side projectile screen around a body that holds the ProjectileShield buff.
 /// </summary>
 public sealed class LaciaShieldInterceptor : MonoBehaviour {
  public const float Radius=5f;
  public static GameObject NativePrefab;
  GameObject nativeShield; CharacterBody body; float next; public int Interceptions{get;private set;}
  void Awake() {body=GetComponent<CharacterBody>();}
  readonly Dictionary<int,Vector3> previous=new Dictionary<int,Vector3>();
  readonly HashSet<int> current=new HashSet<int>();
  readonly List<int> stale=new List<int>();
  readonly List<GameObject> blocked=new List<GameObject>();
  void FixedUpdate() {
   if (NetworkServer.active && body) {
    bool shield = body.healthComponent && body.healthComponent.alive && body.HasBuff(LaciaCombat.ProjectileShield);
    // Spawns one native shield per buff period, with its team and owner set before
    // NetworkServer.Spawn.
    if (shield && !nativeShield && NativePrefab) {
     nativeShield=UnityEngine.Object.Instantiate(NativePrefab,body.corePosition,Quaternion.identity);
     nativeShield.GetComponent<TeamFilter>().teamIndex=body.teamComponent.teamIndex;
     nativeShield.GetComponent<TeamComponent>().teamIndex=body.teamComponent.teamIndex;
     nativeShield.GetComponent<RoR2.Projectile.ProjectileController>().Networkowner=body.gameObject;NetworkServer.Spawn(nativeShield);
    }
    // When the buff lapses the shield is destroyed and the position history is cleared.
    if (!shield && nativeShield) {NetworkServer.Destroy(nativeShield);nativeShield=null;previous.Clear();}
   }
   // Interception runs on the server at most once every 0.02 s.
   if(!NetworkServer.active||!body||!body.master||!body.HasBuff(LaciaCombat.ProjectileShield)||Time.fixedTime<next)return;
   next=Time.fixedTime+.02f;Vector3 c=body.corePosition;current.Clear();stale.Clear();blocked.Clear();
   foreach(var p in InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>()){
    if(!p)continue;
    var filter=p.teamFilter;
    // Projectiles from the body's own team, and the body's own projectiles, are ignored.
    if(!filter||filter.teamIndex==body.teamComponent.teamIndex||p.owner==body.gameObject)continue;
    Vector3 now=p.transform.position;int id=p.GetInstanceID();current.Add(id);
    // A newly tracked projectile gets a guessed previous position one 0.02 s step back along its
    // rigidbody velocity.
    if(!previous.TryGetValue(id,out var prev)){prev=now;var rb=p.GetComponent<Rigidbody>();if(rb)prev-=rb.velocity*.02f;}
    previous[id]=now;Vector3 move=now-prev;float len=move.sqrMagnitude;
    // t picks the point on this step's segment closest to the centre, clamped to the segment, and
    // is 0 for a negligible move.
    float t=len>.000001f?Mathf.Clamp01(Vector3.Dot(c-prev,move)/len):0;
    // A projectile is blocked only if it was outside the 5 m sphere last step and its path came
    // within it this step. One already inside when first tracked is never blocked.
    if((prev-c).sqrMagnitude>Radius*Radius&&(prev+move*t-c).sqrMagnitude<=Radius*Radius){Interceptions++;blocked.Add(p.gameObject);previous.Remove(id);}
   }
   // History of projectiles no longer listed is collected first and then removed, because the
   // dictionary can't be changed while its keys are enumerated.
   foreach(int id in previous.Keys)if(!current.Contains(id))stale.Add(id);
   foreach(int id in stale)previous.Remove(id);
   // Blocked projectiles are destroyed only after the tracker list has been fully enumerated.
   foreach(var p in blocked)if(p)NetworkServer.Destroy(p);
  }
  /// <summary>
  /// Tears down a still-spawned shield with the body.
  /// </summary>
  void OnDestroy(){if(NetworkServer.active&&nativeShield)NetworkServer.Destroy(nativeShield);}
 }
}
