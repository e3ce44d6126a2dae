/*
 * Spawns three kinds of projectile plus the grid pathfinder one of them uses, each carrying a
 * LaciaDamageStamp built from the owner's damage scale. A primary LaciaShotProjectile deals its
 * damage at creation as a hitscan BulletAttack, then only moves a visual along the resolved
 * segment; other shots advance each physics tick and call Impact for a direct hit and a blast.
 * LaciaMissile flies a 1.5 second quadratic Bezier arc that retargets toward a victim, then
 * blasts. LaciaDrone picks the nearest enemy within 80 units, steers straight or along a route
 * built a little at a time by LaciaDroneNavigation.Search, and detonates on contact or after 20
 * seconds.
 */
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Lacia.RoR2Mod;

public sealed class LaciaShotProjectile : MonoBehaviour
{
    public const float PrimaryRange=180f;
    public const float PrimaryFullDamageRange=60f;
    public const float PrimaryMinimumDamage=0.6f;
    public LaciaController owner;
    public Vector3 direction;
    public float speed,range,radius,direct,blast,stun,travel;
    public bool enhanced,primary,full;
    public BulletAttack PrimaryAttack{get;private set;}
    bool ended,primaryResolved;
    /// <summary>
    /// Full damage up to 60 units, then linear down to 0.6 at 180 units; InverseLerp clamps, so
    /// anything beyond stays at 0.6. For example, at 120 units InverseLerp gives 0.5 and the
    /// multiplier is 0.8.
    /// </summary>
    public static float PrimaryDamageMultiplier(float distance)
    {
        return Mathf.Lerp(1f,PrimaryMinimumDamage,Mathf.InverseLerp(PrimaryFullDamageRange,PrimaryRange,distance));
    }
    public static LaciaShotProjectile Create(LaciaController owner,Vector3 origin,Vector3 aim,bool full,bool enhanced=false,bool primary=false,Vector3? hitOrigin=null)
    {
        var go=new GameObject(primary?"Lacia primary projectile":enhanced?"Lacia enhanced cannon":"Lacia shockwave"); go.transform.SetPositionAndRotation(origin,Quaternion.LookRotation(aim)); var c=go.AddComponent<LaciaShotProjectile>(); c.owner=owner;c.direction=aim.normalized;c.primary=primary;c.enhanced=enhanced;c.full=full;
        // Profiles are chosen by primary first, then enhanced, then full. A full shockwave gets
        // speed 200, range 180, direct 1x and blast 16x body damage, with stun 2. A primary deals
        // 1.8x body damage with the electronic system and 3.6x without.
        c.speed=primary?3000:enhanced?360:200;c.range=primary?PrimaryRange:enhanced?160:full?180:120;c.radius=primary?0.2f:1f;c.direct=owner.Body.damage*(primary?LaciaCombat.ElectronicSystem(owner.Body)?1.8f:3.6f:enhanced?5:1);c.blast=owner.Body.damage*(enhanced?13:full?16:9);c.stun=primary||enhanced?0:full?2:1;
        go.AddComponent<LaciaDamageStamp>().scale=LaciaCombat.DamageScale(owner.Body);
        if(primary)
        {
            // Set before firing, so FixedUpdate only moves the object and Impact skips direct
            // damage for it.
            c.primaryResolved=true;
            bool electronic=LaciaCombat.ElectronicSystem(owner.Body),refunded=false;
            // Falloff distance is measured from start, which may differ from the visual origin;
            // end records where the bullet stopped so the visual can be trimmed.
            Vector3 start=hitOrigin??origin,end=default(Vector3);bool stopped=false;
            // struck holds every health component already hit, to block repeats; victims counts
            // only enemies, for the three-enemy pierce cap.
            HashSet<HealthComponent> victims=new HashSet<HealthComponent>(),struck=new HashSet<HealthComponent>();
            var attack=new BulletAttack
            {
                owner=owner.gameObject,weapon=go,origin=start,aimVector=aim.normalized,maxDistance=PrimaryRange,radius=.2f,
                falloffModel=BulletAttack.FalloffModel.None,smartCollision=true,allowTrajectoryAimAssist=true,trajectoryAimAssistMultiplier=1f,bulletCount=1,
                minSpread=0f,maxSpread=0f,damage=c.direct,isCrit=Util.CheckRoll(owner.Body.crit,owner.Body.master),procCoefficient=1f,force=0f,
                damageType=new DamageTypeCombo{damageType=DamageType.Generic,damageSource=DamageSource.Primary},
                stopperMask=LayerIndex.world.mask,
                filterCallback=(BulletAttack bullet,ref BulletAttack.BulletHit hit)=>
                {
                    var hurtBox=hit.hitHurtBox;var health=hurtBox?hurtBox.healthComponent:null;
                    // Rejects bodies CanHit refuses and any already struck, so a target with
                    // several hurt boxes takes the bullet once.
                    if(health&&(!LaciaProjectileUtility.CanHit(owner.Body,health)||struck.Contains(health)))return false;
                    return BulletAttack.defaultFilterCallback(bullet,ref hit);
                },
                hitCallback=(BulletAttack bullet,ref BulletAttack.BulletHit hit)=>
                {
                    var hurtBox=hit.hitHurtBox;var health=hurtBox?hurtBox.healthComponent:null;
                    bool enemy=health&&LaciaCombat.Enemy(owner.Body,health.body);
                    // before captures combined health plus barrier so the refund below fires only
                    // when this hit really removed some.
                    if(health)struck.Add(health);if(enemy)victims.Add(health);var before=health?health.combinedHealth+health.barrier:0f;
                    // Distance-scaled damage applies to this hit only and is restored in finally,
                    // so later pierced hits start from base damage even if the default callback
                    // throws.
                    float original=bullet.damage;var continueHit=false;try{bullet.damage=original*PrimaryDamageMultiplier(Vector3.Distance(start,hit.point));continueHit=BulletAttack.defaultHitCallback(bullet,ref hit);}finally{bullet.damage=original;}
                    // With the electronic system, the first enemy actually damaged recharges all
                    // four skill slots by half a second, once per shot.
                    if(electronic&&!refunded&&enemy&&before>health.combinedHealth+health.barrier)
                    {
                        refunded=true;var skills=owner.Body.skillLocator;
                        foreach(var skill in new[]{skills.primary,skills.secondary,skills.utility,skills.special})
                            if(skill)skill.RunRecharge(.5f);
                    }
                    if(enemy)
                    {
                        LaciaVoidFeedback.Impact(owner.Skin5,hit.point);
                        LaciaAssets.Sound(owner.Skin5?"primaryHitSkin5.0":"primaryHitBase.0",hit.point,false,null,.35f);
                        // The third distinct enemy ends penetration.
                        if(victims.Count>=3)continueHit=false;
                    }
                    // Whichever hit stops the bullet becomes the end of the visual segment.
                    if(!continueHit)
                    {
                        end=hit.point;
                        stopped=true;
                    }
                    return continueHit;
                }
            };
            c.PrimaryAttack=attack;
            // Damage is dealt only on the server; elsewhere no callback runs, stopped stays false
            // and the visual spans the full 180 units.
            if(NetworkServer.active)attack.Fire();
            // Range becomes the distance to the stop point, at least 0.01 so FixedUpdate can still
            // finish. Direction is replaced only when the segment is long enough to normalize.
            if(!stopped)end=start+attack.aimVector.normalized*PrimaryRange;c.range=Mathf.Max(.01f,(end-origin).magnitude);if((end-origin).sqrMagnitude>.000001f)c.direction=(end-origin).normalized;go.transform.rotation=Quaternion.LookRotation(c.direction);
        }
        if(primary)
            LaciaVoidFeedback.Beam(owner.Skin5,origin,origin+c.direction*c.range);
        else
            LaciaNativeCombatEffects.Flight(owner.Skin5,go.transform);
        if(!primary)LaciaAssets.Sound("flight",origin,true,go.transform,.2f);return c;
    }
    void FixedUpdate()
    {
        // Losing the owner destroys the object without an impact, so no blast is dealt.
        if(ended)return;if(!owner||!owner.Body){Destroy(gameObject);return;}
        // Each step is clamped to the remaining range, so travel never overshoots it. For example,
        // speed 200 at a 0.02 s tick moves 4 units.
        float distance=Mathf.Min(speed*Time.fixedDeltaTime,range-travel);
        if(primaryResolved)
        {
            transform.position+=direction*distance;travel+=distance;
            if(travel>=range-.0001f)Destroy(gameObject);
            return;
        }
        // Sweeps the step with the projectile radius; on contact, travel grows only by the
        // distance to the hit point.
        if(LaciaProjectileUtility.Collision(owner.Body,transform.position,direction,distance,radius,out var impact,out var health))
        {
            travel+=impact.distance;Impact(impact.point,health,impact.collider.GetComponent<HurtBox>());
        }
        else
        {
            transform.position+=direction*distance;travel+=distance;
            // Reaching full range without contact still calls Impact with no direct target, so a
            // shockwave blasts at its end point.
            if(travel>=range-.0001f)Impact(transform.position,null);
        }
    }
    public void Impact(Vector3 point,HealthComponent directTarget,HurtBox hitHurtBox=null)
    {
        // The ended flag makes Impact run once. For enhanced shots the stamp carries a 0.8 s
        // utility refund that needs an enemy, and finally clears it, so the later blast does not
        // carry it.
        if(ended)return;ended=true;var stamp=GetComponent<LaciaDamageStamp>();if(enhanced&&stamp){stamp.refundSkill=owner.Body.skillLocator.utility;stamp.refundSeconds=.8f;stamp.refundRequiresEnemy=true;}
        // Direct damage is server-only and skipped for resolved primaries, whose damage came from
        // the BulletAttack; the last argument is 1 for primaries and 0.5 otherwise.
        try{if(NetworkServer.active&&directTarget&&!primaryResolved)LaciaCombat.Hit(owner.Body,directTarget,direct,point,gameObject,enhanced?DamageSource.Special:primary?DamageSource.Primary:DamageSource.Secondary,hitHurtBox,primary?1f:.5f);}
        finally{if(enhanced&&stamp)stamp.refundSkill=null;}
        if(primary)
        {
            if(directTarget&&!primaryResolved)
            {
                LaciaAssets.Effect("PrimaryHit",owner.Skin5,point,Quaternion.identity,.7f,null,false,1.2f);
                LaciaAssets.Sound(owner.Skin5?"primaryHitSkin5.0":"primaryHitBase.0",point,false,null,.35f);
            }
        }
        else
        {
            // 13, 12 or 8 goes to Blast as its fourth argument, and a quarter of it sizes the hit
            // effect.
            var effectScale=enhanced?13f:full?12f:8f;
            LaciaCombat.Blast(owner.Body,point,blast,effectScale,stun,gameObject,enhanced?DamageSource.Special:DamageSource.Secondary,1f);
            LaciaAssets.Effect(full||enhanced?"MonolithHitFull":"MonolithHit",owner.Skin5,point,Quaternion.identity,effectScale/4f,null,false,1.3f);LaciaAssets.Sound(owner.Skin5?"monolithExplosionSkin5":"monolithExplosion",point,false,null,.35f);
        }
        Destroy(gameObject);
    }
}

public sealed class LaciaMissile : MonoBehaviour
{
    /// <summary>
    /// Prefab handed to Ghost as the visual of every missile.
    /// </summary>
    public static GameObject MissileGhost;
    /// <summary>
    /// start, control and end are the three points of the Bezier arc; end moves with the target.
    /// </summary>
    LaciaController owner;Vector3 start,end,control;CharacterBody[] victims;CharacterBody target;float age,damage;bool ended;
    public static LaciaMissile Create(LaciaController owner,Vector3 point,CharacterBody[] victims,int index,LaciaRefundGroup refundGroup=null)
    {
        // Starts at the bridge muzzle when there is one, else at the body core; a null victims
        // array becomes empty so UpdateTarget can query it.
        var go=new GameObject("Lacia RoR2 missile "+index);var c=go.AddComponent<LaciaMissile>();c.owner=owner;c.start=owner.Bridge?owner.Bridge.Muzzle(true):owner.Body.corePosition;c.end=point;c.victims=victims??Array.Empty<CharacterBody>();c.UpdateTarget();
        // The control point sits 16 units above the midpoint and fans out by 72 degrees per index,
        // 5 plus 0.7 per index away. Index 2, for example, turns 144 degrees and lies 6.4 units
        // out.
        c.control=(c.start+c.end)*.5f+Vector3.up*16f+Quaternion.Euler(0,index*72,0)*Vector3.forward*(5+index*.7f);
        go.transform.position=c.start;c.damage=owner.Body.damage*2.8f;
        // Every missile stamps a 3 second secondary refund; a passed group is shared among
        // missiles, and without one each missile gets a fresh group.
        var stamp=go.AddComponent<LaciaDamageStamp>();stamp.scale=LaciaCombat.DamageScale(owner.Body);stamp.refundSkill=owner.Body.skillLocator.secondary;stamp.refundSeconds=3;stamp.refundGroup=refundGroup??new LaciaRefundGroup();
        LaciaProjectileUtility.Ghost(MissileGhost,go.transform);return c;
    }
    void UpdateTarget()
    {
        // Keeps the current target while it is still an enemy, else takes the enemy victim nearest
        // the current end; with none, end stays where it was.
        if(!LaciaCombat.Enemy(owner.Body,target))
            target=victims.Where(b=>LaciaCombat.Enemy(owner.Body,b)).OrderBy(b=>(b.corePosition-end).sqrMagnitude).FirstOrDefault();
        if(target)end=target.corePosition;
    }
    void FixedUpdate()
    {
        if(ended)return;
        if(!owner||!owner.Body){Destroy(gameObject);return;}
        UpdateTarget();
        age+=Time.fixedDeltaTime;
        // Flight always lasts 1.5 seconds whatever the distance; t is the Bezier parameter.
        float t=Mathf.Clamp01(age/1.5f),inverse=1-t;
        Vector3 position=inverse*inverse*start+2*inverse*t*control+t*t*end;
        // The derivative of the curve gives the facing; the guard below avoids LookRotation on a
        // near-zero vector.
        Vector3 direction=2*inverse*(control-start)+2*t*(end-control);
        transform.SetPositionAndRotation(position,direction.sqrMagnitude>.001f?Quaternion.LookRotation(direction):Quaternion.identity);
        if(t<1)return;
        ended=true;
        // The blast lands at end, which tracked the target up to this tick.
        LaciaCombat.Blast(owner.Body,end,damage,4.5f,0,gameObject,DamageSource.Secondary,.7f);
        LaciaAssets.Effect("MissileHit",owner.Skin5,end,Quaternion.identity,.7f,null,false,1.2f);Destroy(gameObject);
    }
}

public sealed class LaciaDrone : MonoBehaviour
{
    public LaciaController owner;public CharacterBody target;public float Age,Travelled;
    /// <summary>
    /// launchRemaining is a 3-unit straight-launch budget spent only while targetless. acquireAt
    /// retargets every 0.2 s, replanAt spaces searches 0.7 s apart, and nextPoint indexes route.
    /// </summary>
    float launchRemaining=3;Vector3 launch,waypoint;readonly List<Vector3> route=new();float replanAt,acquireAt;int nextPoint;LaciaDroneNavigation.Search search;
    public bool Ended;
    /// <summary>
    /// Without an explicit target, the owner's LastAttacked is preferred.
    /// </summary>
    public static LaciaDrone Create(LaciaController owner,Vector3 direction)=>Create(owner,direction,owner.LastAttacked);
    public static LaciaDrone Create(LaciaController owner,Vector3 direction,CharacterBody preferredTarget)
    {
        var go=new GameObject("Lacia homing drone");var spawn=owner.Body.corePosition+direction;
        // If the spawn point is inside world geometry, tries rings 1 to 4 units out, 12 points
        // each at 30 degree steps, half a unit higher per ring. If all are blocked, the original
        // spawn is kept.
        if(Physics.CheckSphere(spawn,.3f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
        {
            bool placed=false;
            for(int ring=1;ring<=4&&!placed;ring++)
                for(int index=0;index<12;index++)
                {
                    var offset=Quaternion.Euler(0,index*30,0)*Vector3.forward*ring+Vector3.up*(ring*.5f);var candidate=owner.Body.corePosition+offset;
                    if(!Physics.CheckSphere(candidate,.3f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){spawn=candidate;placed=true;break;}
                }
        }
        go.transform.position=spawn;var c=go.AddComponent<LaciaDrone>();c.owner=owner;c.launch=direction.normalized;
        // Takes the preferred target only when it is an enemy within 80 units (6400 squared).
        if(LaciaCombat.Enemy(owner.Body,preferredTarget)&&(preferredTarget.corePosition-spawn).sqrMagnitude<=80*80)c.PreferTarget(preferredTarget);
        LaciaProjectileUtility.Ghost(LaciaAssets.Load<GameObject>("drone."+(owner.Skin5?"Skin5":"Base")),go.transform);
        go.transform.localScale=Vector3.one;go.AddComponent<LaciaDamageStamp>().scale=LaciaCombat.DamageScale(owner.Body);owner.DroneLaunches++;
        LaciaAssets.Sound("droneRelease",go.transform.position,false,null,.35f);return c;
    }
    void FixedUpdate()
    {
        if(Ended)return;
        if(!owner||!owner.Body){Destroy(gameObject);return;}
        // After 20 seconds the drone detonates without contact.
        Age+=Time.fixedDeltaTime;if(Age>=20)
        {
            Detonate(false);
            return;
        }
        if(Time.fixedTime>=acquireAt)
        {
            acquireAt=Time.fixedTime+.2f;
            // Searches for a new enemy only when the current target is no longer one.
            if(!LaciaCombat.Enemy(owner.Body,target))
                PreferTarget(RoR2.CharacterBody.readOnlyInstancesList.Where(b=>LaciaCombat.Enemy(owner.Body,b)&&(b.corePosition-transform.position).sqrMagnitude<=80*80)
                    .OrderBy(b=>(b.corePosition-transform.position).sqrMagnitude).FirstOrDefault());
        }
        Vector3 desired;
        if(target&&target.healthComponent.alive)
        {
            desired=target.corePosition;
            // Getting within 1.8 units of the target counts as contact.
            if((desired-transform.position).sqrMagnitude<1.8f*1.8f)
            {
                Detonate(true);
                return;
            }
            // With a clear line, the route and any search are dropped and the drone flies
            // straight.
            if(LaciaDroneNavigation.Clear(this,transform.position,desired)){route.Clear();search=null;}
            else
            {
                // A new search starts only when none is running and 0.7 s have passed since the
                // last one.
                if(search==null&&Time.fixedTime>=replanAt)
                {
                    search=new(this,desired);route.Clear();nextPoint=0;replanAt=Time.fixedTime+.7f;waypoint=desired;
                }
                // Advance expands a bounded slice per tick; true means finished, whether or not a
                // route was found.
                if(search!=null&&search.Advance(route))search=null;
                // Reaching a waypoint (within about 0.7 units) moves to the next and waits a tick;
                // with no route yet the drone holds still.
                if(nextPoint<route.Count){desired=route[nextPoint];if((desired-transform.position).sqrMagnitude<.5f){nextPoint++;return;}}else return;
            }
        }
        else
        {
            // Without a target it drifts along the launch direction until 3 units are spent, then
            // hovers.
            if(launchRemaining<=0)return;
            desired=transform.position+launch*Mathf.Min(launchRemaining,36f*Time.fixedDeltaTime);
        }
        // Speed is 36 units per second, capped at the distance to desired so it never overshoots.
        var movement=desired-transform.position;float step=Mathf.Min(36f*Time.fixedDeltaTime,movement.magnitude);
        if(step<=0)return;
        var next=transform.position+movement.normalized*step;
        // A blocked step leaves the drone in place this tick.
        if(!LaciaDroneNavigation.Clear(this,transform.position,next))
        {
            return;
        }
        transform.SetPositionAndRotation(next,Quaternion.LookRotation(movement));Travelled+=step;if(!target)launchRemaining=Mathf.Max(0,launchRemaining-step);
    }
    public void PreferTarget(RoR2.CharacterBody next)
    {
        if(target==next)return;
        // A new target discards the search and route and zeroes replanAt so a fresh search can
        // start at once.
        target=next;search=null;route.Clear();nextPoint=0;replanAt=0;
    }
    public void Detonate(bool contact)
    {
        if(Ended)return;Ended=true;Vector3 point=transform.position;
        // Blast of 4x body damage with 8 as its size argument.
        var result=LaciaCombat.Blast(owner.Body,point,owner.Body.damage*4,8,0,gameObject,DamageSource.Secondary,1f);
        // Distinct enemy bodies among the hit points, handed to the owner on a contact detonation.
        var hits=result.hitPoints==null?Array.Empty<CharacterBody>():result.hitPoints.Select(hit=>hit.hurtBox&&hit.hurtBox.healthComponent?hit.hurtBox.healthComponent.body:null)
            .Where(b=>LaciaCombat.Enemy(owner.Body,b)).Distinct().ToArray();
        // On the server every enemy hit point refreshes Entangle for 2 seconds on its body.
        if(NetworkServer.active&&result.hitPoints!=null)
            foreach(var hit in result.hitPoints)
            {
                var body=hit.hurtBox&&hit.hurtBox.healthComponent?hit.hurtBox.healthComponent.body:null;
                if(LaciaCombat.Enemy(owner.Body,body))LaciaCombat.Refresh(body,RoR2.RoR2Content.Buffs.Entangle,2f);
            }
        LaciaAssets.Effect("DroneHit",owner.Skin5,point,Quaternion.identity,1f,null,false,1.2f);
        // Contact notifies the owner with the hit enemies; a timeout plays the explosion sound
        // instead.
        if(contact)owner.NotifyDroneHit(point,hits);
        else LaciaAssets.Sound(owner.Skin5?"monolithExplosionSkin5":"monolithExplosion",point,false,null,.35f);
        Destroy(gameObject);
    }
}

public static class LaciaDroneNavigation
{
    /// <summary>
    /// Radius is the drone's clearance for overlap and sweep checks; Cell is the grid spacing in
    /// units.
    /// </summary>
    const float Radius=.28f,Cell=1.25f;
    public static bool Clear(LaciaDrone drone,Vector3 from,Vector3 to)
    {
        // Colliders under the drone or its owner, and any with a HealthComponent parent, do not
        // block.
        bool Obstacle(Collider collider){if(collider.transform.IsChildOf(drone.transform)||collider.transform.IsChildOf(drone.owner.transform))return false;return !collider.GetComponentInParent<RoR2.HealthComponent>();}
        foreach(var collider in Physics.OverlapSphere(to,Radius,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))if(Obstacle(collider))return false;
        // Zero movement skips the sweep, so Clear(p,p) tests only whether p itself is free.
        var movement=to-from;if(movement.sqrMagnitude<.000001f)return true;
        foreach(var hit in Physics.SphereCastAll(from,Radius,movement.normalized,movement.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))if(Obstacle(hit.collider))return false;
        return true;
    }
    sealed class Node{public Vector3Int cell;public Node parent;public float cost;public bool closed;}
    /// <summary>
    /// serial breaks ties, because SortedSet treats a zero comparison as a duplicate and would drop
    /// equal-priority entries.
    /// </summary>
    struct Entry{public Node node;public float priority;public int serial;}
    /// <summary>
    /// Min-priority queue; stale entries for improved nodes stay in it and are skipped when popped.
    /// </summary>
    sealed class Queue{public int Count=>entries.Count;readonly SortedSet<Entry> entries=new(Comparer<Entry>.Create((a,b)=>{int result=a.priority.CompareTo(b.priority);return result==0?a.serial.CompareTo(b.serial):result;}));int serial;public void Add(Node n,float priority){entries.Add(new Entry{node=n,priority=priority,serial=serial++});}public Node Pop(){var item=entries.Min;entries.Remove(item);return item.node;}}
    public sealed class Search
    {
        readonly LaciaDrone drone;readonly Vector3 goal,origin,low,high;readonly Dictionary<Vector3Int,Node> nodes=new();readonly Queue queue=new();int expanded;
        public Search(LaciaDrone drone,Vector3 goal)
        {
            // The search is confined to a box 9 units past the origin and the goal on every axis.
            this.drone=drone;this.goal=goal;origin=drone.transform.position;low=Vector3.Min(origin,goal)-new Vector3(9,9,9);high=Vector3.Max(origin,goal)+new Vector3(9,9,9);
            // If the goal itself is blocked the queue stays empty, and the first Advance returns
            // true with no route.
            if(!Clear(drone,goal,goal))return;var start=new Node{cell=Vector3Int.zero,cost=0};nodes.Add(start.cell,start);queue.Add(start,0);
        }
        public bool Advance(List<Vector3> route)
        {
            // At most 32 pops per call and 2400 expansions overall.
            int steps=32;while(queue.Count>0&&expanded<2400&&steps-->0)
            {
                var current=queue.Pop();if(current.closed)continue;current.closed=true;expanded++;
                var position=origin+(Vector3)current.cell*Cell;
                // Done once within 2.5 units of the goal with a clear line. The route is the goal
                // plus each cell back to, but not including, the start cell, then reversed into
                // travel order.
                if((position-goal).sqrMagnitude<2.5f*2.5f&&Clear(drone,position,goal))
                {
                    route.Add(goal);for(Node node=current;node.parent!=null;node=node.parent)route.Add(origin+(Vector3)node.cell*Cell);route.Reverse();return true;
                }
                for(int x=-1;x<=1;x++)for(int y=-1;y<=1;y++)for(int z=-1;z<=1;z++)
                {
                    if(x==0&&y==0&&z==0)continue;var next=current.cell+new Vector3Int(x,y,z);var point=origin+(Vector3)next*Cell;
                    if(point.x<low.x||point.y<low.y||point.z<low.z||point.x>high.x||point.y>high.y||point.z>high.z)continue;
                    // Step cost is Cell times the step length, so a full diagonal costs about
                    // 2.17. The neighbour is skipped if it is closed or already has a cost no
                    // worse.
                    nodes.TryGetValue(next,out var node);var cost=current.cost+Cell*Mathf.Sqrt(x*x+y*y+z*z);if(node!=null&&(node.closed||node.cost<=cost))continue;
                    if(!Clear(drone,position,point))continue;
                    if(node==null){node=new Node{cell=next};nodes.Add(next,node);}
                    // Straight-line distance weighted by 1.1 as heuristic, so a found path may be
                    // slightly longer than the shortest.
                    node.cost=cost;node.parent=current;queue.Add(node,cost+Vector3.Distance(point,goal)*1.1f);
                }
            }
            // True when the search runs out of nodes or budget with route untouched; the drone
            // then holds still and replans after 0.7 s.
            return queue.Count==0||expanded>=2400;
        }
    }
}
