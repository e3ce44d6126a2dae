/*
 * Holds the tuning and formulas for a charged special. Holding the key builds Progress up to 9,
 * which maps to tiers 0–6 that set a distance cap, a cooldown and an erosion amount. The released
 * projectile's growth, blast radius, damage and arc all come from its travelled distance, clamped
 * by that cap. LaciaCrossCharge runs the hold and release and spawns the projectile on the server.
 * LaciaCrossController keeps the cooldown and lock flags that LaciaCrossSkillDef reads, and
 * triggers detonation from input. LaciaArmorErosion keeps a server-side armor-reduction total on a
 * body.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Lacia.RoR2Mod;

/// <summary>Constants and formulas for the charge/fire/erosion rules.</summary>
public static class LaciaCrossRules
{
    /// <summary>
    /// Speed is distance per second, and Position uses it to turn distance into flight time for the
    /// gravity drop.
    /// </summary>
    public const float Speed=75, MaxDistance=990, Windup=1.2f, ManualDelay=.5f, Recovery=.8f, Recoil=2700, ArcGravity=2.7f;
    /// <summary>
    /// The player-facing skill description, shown verbatim.
    /// </summary>
    public const string Description = "按住蓄力<style=cIsUtility>3–9秒</style>，松开发射穿透地形与敌人的等离子弹。再次使用可引爆，爆炸前摇随蓄力阶段由<style=cIsUtility>1.2秒</style>延长至<style=cIsUtility>3秒</style>。\n\n爆炸伤害上限为<style=cIsDamage>1800%–18000%</style>，留下持续<style=cIsUtility>3秒</style>的伤害区域，每<style=cIsUtility>0.5秒</style>造成一次伤害，单次伤害上限为<style=cIsDamage>300%–1200%</style>。伤害随距爆心距离衰减。\n\n爆炸永久削减<style=cIsDamage>60点护甲</style>，并施加<style=cIsUtility>10秒沉默、6秒眩晕</style>及<style=cIsUtility>20秒</style>的<style=cIsUtility>50%减速</style>。爆炸与滞留伤害额外穿透<style=cIsDamage>60点护甲</style>，滞留伤害持续削减护甲。\n\n注：蓄力决定射弹的各项上限，射弹随飞行逐渐成长，达到上限时会有提示。";
    public const float FullHoldDuration=3;
    /// <summary>
    /// Tier 0 gives 1.2 s and tier 6 gives 3 s.
    /// </summary>
    public static float WindupDuration(int tier) => Windup + .3f * Mathf.Clamp(tier,0,6);
    /// <summary>
    /// The small epsilon keeps values such as 4.9999 from flooring down a tier. Progress below 4
    /// gives tier 0, 5.2 gives tier 2, and 9 gives tier 6.
    /// </summary>
    public static int Tier(float progress) => Mathf.Clamp(Mathf.FloorToInt(progress+.0001f)-3,0,6);
    /// <summary>
    /// Tier 0 caps at 50 and tier 6 caps at 500.
    /// </summary>
    public static float Cap(int tier) => 50+75*Mathf.Clamp(tier,0,6);
    public static float Cooldown(int tier) => 20+10*Mathf.Clamp(tier,0,6);
    public static float Growth(float distance,int tier)=>Mathf.Clamp01(distance/Cap(tier));
    /// <summary>
    /// The refund shrinks as the projectile grows. With tier 2 (cooldown 40, cap 200) at distance
    /// 100, growth is 0.5 and the result is 40 × (1 − 0.7 × 0.5) = 26 s.
    /// </summary>
    public static float DetonationCooldown(float distance,int tier)=>Cooldown(tier)*(1-EarlyDetonationRefundFraction*(1-Growth(distance,tier)));
    public static float Radius(float distance, int tier)
    {
        float d=Mathf.Min(Mathf.Max(0,distance),Cap(tier));
        // The radius rises linearly to 41 at distance 50, then quadratically to 320 at distance
        // 500. At distance 200 it is 41 + 279 × (1/3)² = 72.
        if(d<=50)return 10+.62f*d;
        float u=(d-50)/450; return 41+279f*u*u;
    }
    public static float DamageFalloff(float distance)
    {
        // Gives 1 at the centre, 0.775 at 160, and 0.1 from 320 outward.
        float u=Mathf.Clamp01(distance/320); return 1-.9f*u*u;
    }
    public static float Explosion(float distance, int tier)
    {
        float d=Mathf.Min(Mathf.Max(0,distance),Cap(tier));
        // Both branches give 18 at distance 50, and the result reaches 180 at the tier-6 cap of
        // 500.
        return d<50 ? d*.36f : 18+(d-50)*.36f;
    }
    public static float Tick(float distance, int tier)
    {
        float d=Mathf.Min(Mathf.Max(0,distance),Cap(tier));
        // Gives 3 at distance 50 and 12 at distance 500.
        return d<50 ? d*.06f : 3+(d-50)*.02f;
    }
    public static int Erosion(int tier)=>new[]{0,1,3,5,7,9,11}[Mathf.Clamp(tier,0,6)];
    public static float ProjectileRadius(float d)
    {
        // Gives 2 at distance 0, 12 at 600, and 16 at distance 990 or beyond.
        return d<=600 ? Mathf.Lerp(2,12,d/600) : Mathf.Lerp(12,16,Mathf.Clamp01((d-600)/390));
    }
    public static Vector3 Position(Vector3 origin, Vector3 heading, float distance)
    {
        float t=Mathf.Max(0,distance)/Speed;
        // Drops the point by ½·g·t², with t = distance / Speed. At distance 75, t is 1 and the
        // drop is 1.35.
        return origin + LaciaCrossCharge.Heading(heading)*distance + Vector3.down*(.5f*ArcGravity*t*t);
    }
    /// <summary>
    /// Armor 100 gives 0.5, and armor −100 gives 1.5, because the absolute value keeps the
    /// denominator positive.
    /// </summary>
    public static float ArmorMultiplier(float armor) => 1-armor/(100+Mathf.Abs(armor));
    private static readonly FieldInfo adaptive=AccessTools.Field(typeof(HealthComponent),"adaptiveArmorValue");
    /// <summary>
    /// Reads a private HealthComponent field through reflection, and gives 0 if the field was not
    /// found.
    /// </summary>
    public static float AdaptiveArmor(HealthComponent target)=>adaptive==null?0:(float)adaptive.GetValue(target);
    public const float SilenceDuration=10, StunDuration=6, SlowDuration=20, EarlyDetonationRefundFraction=.7f;
}

public sealed class LaciaCrossSkillDef:SkillDef
{
    /// <summary>
    /// Gives the controller's current Cooldown, or 20 s on a body without the controller.
    /// </summary>
    public override float GetRechargeInterval(GenericSkill slot){
        var c=slot.GetComponent<LaciaCrossController>();
        return c?c.Cooldown:20;
    }
    public override bool CanExecute(GenericSkill slot)
    {
        var c=slot.GetComponent<LaciaCrossController>();
        // Besides the base checks, the skill is refused while charging or recovering, or while a
        // projectile reference is still set.
        return (!c || !c.Locked && !c.Projectile) && base.CanExecute(slot);
    }
}

public sealed class LaciaCrossController:MonoBehaviour
{
    public bool Charging,Recovering;
    public float UiProgress;
    public float Cooldown=20;
    public LaciaCrossProjectile Projectile;
    
    public LaciaLandingIndicator Indicator;
    private CharacterBody body;
    public bool Locked => Charging||Recovering;
    public GenericSkill Slot => body && body.skillLocator ? body.skillLocator.special : null;
    public static bool IsCharging(CharacterBody b)=>b&&b.GetComponent<LaciaCrossController>() is {Charging:true};
    private void Awake()=>body=GetComponent<CharacterBody>();
    /// <summary>
    /// Only the special slot is affected. It holds its recharge while charging and while a
    /// projectile exists but has not been triggered.
    /// </summary>
    public bool BlockRecharge(GenericSkill skill)=>skill==Slot && (Charging || Projectile && !Projectile.Triggered);
    public void StartCooldown(float value)
    {
        Cooldown=value;
        // RecalculateValues makes the slot read the new value through GetRechargeInterval, and
        // zeroing the stopwatch restarts the count.
        if(Slot){Slot.RecalculateValues();Slot.rechargeStopwatch=0;}
    }
    private void Update()
    {
        if(!body||!body.healthComponent||!body.healthComponent.alive)return;
        // Only the owning client or server detonates. Pressing the key again triggers the
        // projectile once it is at least 0.5 s old.
        if(Util.HasEffectiveAuthority(gameObject) && Projectile && !Projectile.Triggered && Projectile.Age>=LaciaCrossRules.ManualDelay && body.inputBank.skill4.justPressed)
            Projectile.Trigger();
    }
    public void ClearIndicator()
    {
        if(Indicator) Destroy(Indicator.gameObject);
        Indicator=null;
    }
    private void OnDisable()=>ClearIndicator();
}

public sealed class LaciaCrossCharge:LaciaState
{
    public float Progress;
    /// <summary>
    /// Counts down 3 s from the moment full charge is reached. Until then it reports the full 3 s.
    /// </summary>
    public float FullHoldRemaining=>Progress>=9&&fullChargeAt>=0?Mathf.Max(0,LaciaCrossRules.FullHoldDuration-(fixedAge-fullChargeAt)):LaciaCrossRules.FullHoldDuration;
    private bool launched,finished; private float releasedAt,recovery; private LaciaCrossController cross;
    private float fullChargeAt=-1f;
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>EntityStates.InterruptPriority.PrioritySkill;
    public override void OnEnter()
    {
        base.OnEnter();
        cross=GetComponent<LaciaCrossController>();cross.Charging=true;
        if(actor){actor.CancelAirPause();actor.CancelUtility();actor.BreakCloak();actor.BeginCharge();}
        if(isAuthority)cross.Indicator=LaciaLandingIndicator.Create();
        Aim();
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if(!cross)return;
        var ray=Aim();
        if(characterMotor && isAuthority)
        {
            characterMotor.moveDirection=Vector3.zero;
            if(!launched)characterMotor.velocity=Vector3.zero;
        }
        if(!launched)
        {
            // Charge grows with attack speed, floored at 0.01. At attack speed 1, a full charge of
            // 9 takes 9 s, and at attack speed 2 it takes 4.5 s.
            Progress=Mathf.Min(9,Progress+Time.fixedDeltaTime*Mathf.Max(.01f,characterBody.attackSpeed));
            if(Progress>=9&&fullChargeAt<0){fullChargeAt=fixedAge;if(actor)actor.FullCharge();}
            cross.UiProgress=Progress;
            if(actor){actor.ChargeProgress=Progress/9;actor.UpdateChargeAudio();}
            Pose("single_skill_02_a",Mathf.Clamp01(Progress/9));
            int tier=LaciaCrossRules.Tier(Progress);
            if(cross.Indicator)
            {
                Vector3 launch=actor && actor.Bridge ? actor.Bridge.Muzzle(true) : ray.origin;
                cross.Indicator.Preview(launch,Heading(ray.direction),LaciaCrossRules.Cap(tier));
            }
            // Authority fires on key release, or once a full charge has been held for 3 s.
            if(isAuthority && (!IsKeyDownAuthority() || Progress>=9 && FullHoldRemaining<=0))Release();
        }
        else
        {
            Pose("single_skill_02_b",Mathf.Clamp01((fixedAge-releasedAt)/recovery));
            // Recovery is 0.8 / attack speed, so it is 0.4 s at attack speed 2.
            if(fixedAge-releasedAt>=recovery){finished=true;End();}
        }
    }
    public static Vector3 Heading(Vector3 direction)=>direction.sqrMagnitude>1e-5f?direction.normalized:Vector3.forward;
    public void Release()
    {
        if(launched||!cross)return;
        // Releasing before Progress 3 launches nothing and costs a 6 s cooldown.
        if(Progress<3)
        {
            cross.Charging=false;cross.StartCooldown(6);finished=true;End();return;
        }
        launched=true;releasedAt=fixedAge;recovery=LaciaCrossRules.Recovery/Mathf.Max(.01f,characterBody.attackSpeed);
        cross.Charging=false;cross.Recovering=true;cross.ClearIndicator();
        if(actor)actor.StopCharge();
        int tier=LaciaCrossRules.Tier(Progress);cross.Cooldown=LaciaCrossRules.Cooldown(tier);
        var ray=Aim();
        Vector3 launch=actor&&actor.Bridge?actor.Bridge.Muzzle(true):ray.origin;
        // The projectile exists only on the server, so clients keep a null Projectile here.
        if(NetworkServer.active)cross.Projectile=LaciaCrossProjectile.Create(characterBody,launch,Heading(ray.direction),tier,cross);
        if(isAuthority && characterMotor)
        {
            // Ungrounds the motor for 0.1 s, then pushes the body opposite the aim direction.
            characterMotor.Motor.ForceUnground(.1f);
            characterMotor.ApplyForce(-ray.direction.normalized*LaciaCrossRules.Recoil,false,false);
        }
        ShotRecoil(true);
        LaciaAssets.Sound("monolithFireSkin5",launch,false,null,.35f);
        LaciaAssets.Effect("MonolithFire",false,launch,Quaternion.LookRotation(ray.direction),1,null,false,.65f);
    }
    public override void OnExit()
    {
        if(cross){
            // An exit that neither launched nor went through Release (for example, an
            // interruption) also costs the 6 s cooldown.
            if(!launched&&!finished)cross.StartCooldown(6);
            cross.Charging=cross.Recovering=false;cross.ClearIndicator();
        }
        if(actor)actor.StopCharge();
        base.OnExit();
    }
}

/// <summary>Actual armor erosion stack shared with native adaptive armor.</summary>
public sealed class LaciaArmorErosion:MonoBehaviour
{
    public float Amount{get;private set;}
    public static void Add(CharacterBody body,float value)
    {
        // Only the server changes the stack, and zero or negative amounts are ignored.
        if(!NetworkServer.active||!body||value<=0)return;
        var e=body.GetComponent<LaciaArmorErosion>();
        // The component is added on first use, and stats are recalculated after every addition.
        if(!e)e=body.gameObject.AddComponent<LaciaArmorErosion>();
        e.Amount+=value;body.RecalculateStats();
    }
}

public sealed class LaciaCrossHitStamp:MonoBehaviour
{
    public float Penetration;
}
