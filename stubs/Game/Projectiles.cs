// Stand-in for the game's projectiles and networking: projectile controllers tracked by the
// instance tracker, team filters, the plain projectile movers, the bubble shield's blocking
// sphere, and this host as the server. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class TeamFilter : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
    public static class InstanceTracker
    {
        private static readonly Dictionary<Type, List<MonoBehaviour>> lists = new Dictionary<Type, List<MonoBehaviour>>();
        public static void Add<T>(T instance) where T : MonoBehaviour => List(typeof(T)).Add(instance);
        public static void Remove<T>(T instance) where T : MonoBehaviour => List(typeof(T)).Remove(instance);
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour => List(typeof(T)).Cast<T>().ToList();
        private static List<MonoBehaviour> List(Type type) { if (!lists.TryGetValue(type, out var list)) lists[type] = list = new List<MonoBehaviour>(); return list; }
    }
    public class BetterBlockingEnablerSphere : MonoBehaviour { [SerializeField] private float radius = 10f; }
    public class ApplyTorqueOnStart : MonoBehaviour { }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public string ghostPrefabAddress;
        public GameObject owner;
        public TeamFilter teamFilter { get; private set; }
        public GameObject Networkowner { get => owner; set => owner = value; }
        private void Awake() => teamFilter = GetComponent<TeamFilter>();
        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);
    }
    /// <summary>Moves a projectile straight ahead at its speed until its lifetime ends.</summary>
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 40f, lifetime = 5f;
        private float age;
        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            var body = GetComponent<Rigidbody>();
            if (body && !body.isKinematic) body.velocity = transform.forward * desiredForwardSpeed; else transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            if (age >= lifetime) Destroy(gameObject);
        }
    }
    public class ProjectileStickOnImpact : MonoBehaviour { }
    public class ProjectileImpactExplosion : MonoBehaviour { public GameObject impactEffect; }
    public class ProjectileGhostController : MonoBehaviour { }
}

namespace RoR2.Networking { public static class NetworkSession { } }
namespace RoR2.Orbs { public abstract class Orb { } }

namespace UnityEngine.Networking
{
    /// <summary>This host is the server and the local authority.</summary>
    public static class NetworkServer
    {
        /// <summary>
        /// Always true in this stub, unlike UNet's NetworkServer.active, which is true only while a
        /// server is running.
        /// </summary>
        public static bool active => true;
        /// <summary>
        /// Does nothing in this stub, unlike UNet's NetworkServer.Spawn, which spawns the object on
        /// the connected clients.
        /// </summary>
        public static void Spawn(GameObject obj) { }
        /// <summary>
        /// Destroys only the local object here, with no message to clients.
        /// </summary>
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }
    public class NetworkBehaviour : MonoBehaviour { }
}
