// Stand-in for Unity's player loop and its clock: Time, Debug, and EngineLoop, which steps frames
// (Start, FixedUpdate every 0.02 s, Update, coroutines, LateUpdate, end-of-frame destruction) and
// resets the world between runs. EngineLoop has no Unity counterpart; the host drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static float now, fixedNow, unscaledNow, delta = 1f / 60f, unscaledDelta = 1f / 60f;
        internal static bool inFixed;
        public static float time => inFixed ? fixedNow : now;
        public static double timeAsDouble => time;
        public static float unscaledTime => unscaledNow;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogException(Exception exception) { EngineLoop.Errors.Add(exception); System.Console.WriteLine("[Unity exception] " + exception); }
    }

    /// <summary>The frame loop that stands in for Unity's player loop (stand-in only).</summary>
    public static class EngineLoop
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<(Object target, float due)> pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by callbacks; Unity logs them and goes on, so does this.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>Runs at the end of every frame, after destruction (input that lasts one frame ends here).</summary>
        public static event Action FrameEnded;
        /// <summary>Runs while the world is reset, after every object is destroyed, so stand-ins clear their statics.</summary>
        public static event Action Resetting;

        internal static void Register(Behaviour b) => behaviours.Add(b);

        internal static void Call(Behaviour b, string name)
        {
            var method = Find(b.GetType(), name);
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException ?? error); }
        }

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return methods[(type, name)] = found;
        }

        static bool Running(Behaviour b) => Object.Alive(b) && b.m_Enabled && b.awoken && b.gameObject.activeInHierarchy && !b.gameObject.building;

        /// <summary>One frame of dt seconds.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.unscaledDelta = dt;
            Time.delta = dt * Time.timeScale;
            Time.now += Time.delta;
            Time.unscaledNow += dt;
            Time.frameCount++;
            RunStarts();
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-5f)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixed = true;
                try
                {
                    foreach (var b in behaviours.ToArray()) if (Running(b) && b.started) Call(b, "FixedUpdate");
                    ResumeCoroutines(Phase.Fixed);
                }
                finally { Time.inFixed = false; }
            }
            foreach (var b in behaviours.ToArray()) if (Running(b) && b.started) Call(b, "Update");
            ResumeCoroutines(Phase.Update);
            foreach (var b in behaviours.ToArray()) if (Running(b) && b.started) Call(b, "LateUpdate");
            ResumeCoroutines(Phase.EndOfFrame);
            foreach (var item in pendingDestroy.ToArray())
            {
                if (item.due > Time.now + 1e-6f) continue;
                pendingDestroy.Remove(item);
                Object.DestroyImmediate(item.target);
            }
            try { FrameEnded?.Invoke(); } catch (Exception error) { Debug.LogException(error); }
            behaviours.RemoveAll(b => b.destroyed);
            Object.All.RemoveAll(o => o.destroyed);
        }

        /// <summary>Frames of dt until at least the given seconds of game time have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            float end = Time.now + seconds - 1e-5f;
            while (Time.now < end) Frame(dt);
        }

        static void RunStarts()
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!Running(b) || b.started) continue;
                b.started = true;
                Call(b, "Start");
            }
        }

        internal static void QueueDestroy(Object target, float delay) => pendingDestroy.Add((target, Time.now + delay));

        static void ResumeCoroutines(Phase phase)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!(b is MonoBehaviour m) || m.coroutines.Count == 0 || !Object.Alive(m)) continue;
                foreach (var c in m.coroutines.ToArray())
                    if (!c.done && Ready(c, phase)) Advance(c, phase);
            }
        }

        static bool Ready(Coroutine c, Phase phase)
        {
            switch (c.waitingOn)
            {
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == Phase.Fixed;
                case WaitForSeconds _: return phase == Phase.Update && Time.now >= c.resumeAt;
                case Coroutine other: return phase == Phase.Update && other.done;
                default: return phase == Phase.Update && Time.frameCount > c.yieldFrame;
            }
        }

        /// <summary>Runs a coroutine until it yields something to wait on, or ends.</summary>
        internal static void Advance(Coroutine c, Phase phase)
        {
            while (!c.done)
            {
                if (!Object.Alive(c.owner) || !c.owner.gameObject.activeInHierarchy) { c.owner.StopCoroutine(c); return; }
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception error) { Debug.LogException(error); c.owner.StopCoroutine(c); return; }
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { c.owner.StopCoroutine(c); return; }
                    continue;
                }
                var yielded = top.Current;
                if (yielded is IEnumerator nested && !(yielded is Coroutine)) { c.stack.Push(nested); continue; }
                c.waitingOn = yielded;
                c.yieldFrame = Time.frameCount;
                if (yielded is WaitForSeconds wait) c.resumeAt = Time.now + wait.seconds;
                return;
            }
        }

        /// <summary>Destroys every object and clears the engine's statics.</summary>
        public static void Reset()
        {
            foreach (var g in Object.All.OfType<GameObject>().Where(g => !g.destroyed && !g.transform.parentTransform).ToArray())
                Object.DestroyImmediate(g);
            foreach (var o in Object.All) o.destroyed = true;
            try { Resetting?.Invoke(); } catch (Exception error) { Debug.LogException(error); }
            Object.All.Clear();
            behaviours.Clear();
            pendingDestroy.Clear();
            Errors.Clear();
            // The clock keeps running, as it does in one process across worlds: statics of a plug-in that
            // outlive a world (timers, throttles) stay consistent with it.
            Time.timeScale = 1f;
        }
    }
}
