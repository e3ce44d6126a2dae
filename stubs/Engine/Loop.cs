// Stand-in for the engine's player loop: MonoBehaviour messages by reflection, fixed steps of
// 0.02 s, coroutines, deferred destruction, time and logging. The host and the tests step it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static readonly List<GameObject> Live = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object target, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedAccumulator;
        /// <summary>Raised after every fixed step, for the host's own per-step work.</summary>
        public static event Action FixedStepped;

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var method)) return method;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = method;
        }
        public static void Send(MonoBehaviour behaviour, string name)
        {
            var method = Message(behaviour.GetType(), name);
            if (method == null) return;
            try
            {
                var result = method.Invoke(behaviour, null);
                if (result is IEnumerator routine && name == "Start") behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviours.Contains(behaviour)) behaviours.Add(behaviour);
            if (!behaviour.awoken) { behaviour.awoken = true; Send(behaviour, "Awake"); }
            if (behaviour.enabled_ && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy) Send(behaviour, "OnEnable");
        }
        internal static void Activate(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(false).ToList()) if (!behaviour.destroyed) Wake(behaviour);
        }
        internal static void Deactivate(GameObject root)
        {
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour.awoken && behaviour.enabled_) Send(behaviour, "OnDisable");
        }
        internal static void ScheduleDestroy(Object target, float delay) => pendingDestroy.Add((target, Time.time + delay));
        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject gameObject)
            {
                if (gameObject.activeInHierarchy) Deactivate(gameObject);
                foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true)) if (behaviour.awoken) Send(behaviour, "OnDestroy");
                var nodes = gameObject.GetComponentsInChildren<Transform>(true); // taken before their components are marked destroyed
                foreach (var component in gameObject.GetComponentsInChildren<Component>(true)) component.destroyed = true;
                foreach (var child in nodes) { child.gameObject.destroyed = true; Live.Remove(child.gameObject); }
                gameObject.transform.SetParent(null, false);
            }
            else if (target is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken)
                {
                    if (behaviour.enabled_ && behaviour.gameObject.activeInHierarchy) Send(behaviour, "OnDisable");
                    Send(behaviour, "OnDestroy");
                }
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
            else target.destroyed = true;
        }
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }
        internal static void StopCoroutines(MonoBehaviour owner) { foreach (var c in coroutines) if (c.owner == (object)owner) c.stopped = true; }
        private static void Advance(Coroutine coroutine)
        {
            while (!coroutine.stopped && coroutine.stack.Count > 0 && Time.time >= coroutine.resumeAt)
            {
                var top = coroutine.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); coroutine.stopped = true; return; }
                if (!more) { coroutine.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds wait: coroutine.resumeAt = Time.time + wait.seconds; return;
                    case IEnumerator nested: coroutine.stack.Push(nested); break;
                    // Any other yielded value resumes on the next frame's coroutine pass,
                    // including null, a Coroutine and WaitForFixedUpdate. Unity instead waits for
                    // a yielded Coroutine to finish, and it resumes WaitForFixedUpdate after the
                    // next fixed step.
                    default: return;
                }
            }
            if (coroutine.stack.Count == 0) coroutine.stopped = true;
        }
        /// <summary>Runs the loop for the given seconds of game time in frames of frameSeconds.</summary>
        public static void Run(float seconds, float frameSeconds = 0.02f)
        {
            for (float done = 0f; done < seconds - 1e-5f; done += frameSeconds) Frame(Mathf.Min(frameSeconds, seconds - done));
        }
        public static void Frame(float deltaTime)
        {
            deltaTime *= Time.timeScale;
            fixedAccumulator += deltaTime;
            // Every owed fixed step runs, however long the frame is, while Unity caps a frame's
            // delta at Time.maximumDeltaTime. So Frame(1f) here runs FixedUpdate 50 times at 0.02
            // s each before Update is sent once.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Time.time = Time.fixedTime; Time.deltaTime = Time.fixedDeltaTime;
                StartPending();
                Each("FixedUpdate");
                FixedStepped?.Invoke();
                Time.inFixedTimeStep = false;
            }
            Time.time = Time.fixedTime + fixedAccumulator; Time.unscaledTime += deltaTime; Time.deltaTime = deltaTime; Time.frameCount++;
            StartPending();
            Each("Update");
            // Here a coroutine is stopped for good as soon as its owner is only disabled. Unity
            // keeps a disabled behaviour's coroutines running and stops them only when the object
            // is deactivated or the behaviour is destroyed.
            foreach (var coroutine in coroutines.ToList()) if (!coroutine.owner || !coroutine.owner.isActiveAndEnabled) coroutine.stopped = true; else Advance(coroutine);
            coroutines.RemoveAll(c => c.stopped);
            Each("LateUpdate");
            foreach (var item in pendingDestroy.Where(p => p.at <= Time.time + 1e-6f).ToList()) { pendingDestroy.Remove(item); DestroyNow(item.target); }
            behaviours.RemoveAll(b => b.destroyed);
        }
        private static void StartPending()
        {
            foreach (var behaviour in behaviours.ToList())
                if (!behaviour.started && !behaviour.destroyed && behaviour.isActiveAndEnabled) { behaviour.started = true; Send(behaviour, "Start"); }
        }
        private static void Each(string message)
        {
            foreach (var behaviour in behaviours.ToList())
                if (!behaviour.destroyed && behaviour.started && behaviour.isActiveAndEnabled) Send(behaviour, message);
        }
        /// <summary>Sends OnApplicationQuit to every live behaviour, as the engine does at exit.</summary>
        public static void Quit() { foreach (var behaviour in behaviours.ToList()) if (!behaviour.destroyed) Send(behaviour, "OnApplicationQuit"); }
    }

    public static class Time
    {
        public static float time, fixedTime, deltaTime = 0.02f, fixedDeltaTime = 0.02f, unscaledTime, timeScale = 1f;
        public static int frameCount;
        public static bool inFixedTimeStep;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }
}
