// Stand-in for the Unity player loop, driven by the host: StandIn.Engine.Step advances Time by
// one frame and runs Start, Update, due Invokes, coroutines and end-of-frame destruction, in
// that order. Awake/OnEnable/OnDisable/OnDestroy run when objects are activated or destroyed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        private sealed class Invocation
        {
            internal MonoBehaviour Target;
            internal string Method;
            internal float Due;
            internal float Rate;
            internal bool Cancelled;
        }

        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Invocation> Invokes = new List<Invocation>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(Object Target, float At)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        private static readonly List<GameObject> Created = new List<GameObject>();

        internal static void Track(GameObject go) => Created.Add(go);

        /// <summary>Every live object without a parent.</summary>
        public static List<GameObject> Roots()
        {
            Created.RemoveAll(go => go.destroyed);
            return Created.FindAll(go => go.transform.parent == null);
        }

        /// <summary>Frames are stepped at this length when the host waits.</summary>
        public const float FrameSeconds = 0.05f;

        /// <summary>Forgets every object and resets the clock: a fresh process, for tests.</summary>
        public static void Reset()
        {
            Behaviours.Clear();
            Invokes.Clear();
            Coroutines.Clear();
            Doomed.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        /// <summary>Runs frames until the given game seconds have passed.</summary>
        public static void Run(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-4f) Step(Math.Min(FrameSeconds, end - Time.time));
        }

        public static void Step(float dt = FrameSeconds)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (!mb.live || mb.destroyed) continue;
                if (!mb.started)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
                if (mb.live && !mb.destroyed) Call(mb, "Update");
            }
            foreach (Invocation call in Invokes.ToArray())
            {
                if (call.Cancelled || Time.time + 1e-5f < call.Due) continue;
                MonoBehaviour target = call.Target;
                if (!target) { call.Cancelled = true; continue; }
                if (!target.gameObject.activeInHierarchy) continue;
                if (call.Rate >= 0f) call.Due += Math.Max(call.Rate, 1e-3f); else call.Cancelled = true;
                Call(target, call.Method);
            }
            Invokes.RemoveAll(c => c.Cancelled);
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.Done || !co.Owner || !co.Owner.gameObject.activeInHierarchy) { co.Done = true; continue; }
                if (Time.time + 1e-5f < co.ResumeAt) continue;
                Advance(co);
            }
            Coroutines.RemoveAll(c => c.Done);
            FlushDestroyed();
        }

        /// <summary>Destroys what was queued for the end of this frame.</summary>
        public static void FlushDestroyed()
        {
            for (int i = 0; i < Doomed.Count; i++)
            {
                if (Doomed[i].At > Time.time + 1e-5f) continue;
                Object target = Doomed[i].Target;
                Doomed.RemoveAt(i--);
                if (target) DestroyNow(target);
            }
        }

        internal static void QueueDestroy(Object target, float delay) => Doomed.Add((target, Time.time + delay));

        internal static void DestroyNow(Object target)
        {
            if (target is GameObject go)
            {
                go.transform.DetachRaw();
                Teardown(go);
            }
            else if (target is Component c)
            {
                if (c is MonoBehaviour mb) Retire(mb);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else target.destroyed = true;
        }

        private static void Teardown(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour mb) Retire(mb);
            foreach (Transform child in go.transform.ChildList()) Teardown(child.gameObject);
            foreach (Component c in go.components) c.destroyed = true;
            go.destroyed = true;
        }

        private static void Retire(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            if (mb.live) { mb.live = false; Call(mb, "OnDisable"); }
            if (mb.awoken) Call(mb, "OnDestroy");
            mb.destroyed = true;
            Behaviours.Remove(mb);
            CancelInvokes(mb, null);
            StopCoroutines(mb);
        }

        /// <summary>Wakes, enables or disables every behaviour under go to match its activity.</summary>
        internal static void RefreshActivation(GameObject go)
        {
            if (go.destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (active) Wake(mb);
                else if (mb.live) { mb.live = false; Call(mb, "OnDisable"); StopCoroutines(mb); }
            }
            foreach (Transform child in go.transform.ChildList()) RefreshActivation(child.gameObject);
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                Behaviours.Add(mb);
                Call(mb, "Awake");
            }
            if (mb.destroyed || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabledFlag && !mb.live) { mb.live = true; Call(mb, "OnEnable"); }
        }

        internal static void RefreshEnabled(MonoBehaviour mb)
        {
            if (!mb.gameObject.activeInHierarchy) return;
            if (mb.enabledFlag) Wake(mb);
            else if (mb.live) { mb.live = false; Call(mb, "OnDisable"); }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float rate)
            => Invokes.Add(new Invocation { Target = target, Method = method, Due = Time.time + delay, Rate = rate });

        internal static void CancelInvokes(MonoBehaviour target, string method)
        {
            foreach (Invocation call in Invokes)
                if (call.Target == (object)target && (method == null || call.Method == method)) call.Cancelled = true;
        }

        internal static bool IsInvoking(MonoBehaviour target, string method)
            => Invokes.Exists(c => !c.Cancelled && ReferenceEquals(c.Target, target) && c.Method == method);

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { Owner = owner, Routine = routine };
            Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in Coroutines) if (ReferenceEquals(co.Owner, owner)) co.Done = true;
        }

        private static void Advance(Coroutine co)
        {
            if (!co.Routine.MoveNext()) { co.Done = true; return; }
            // Any yielded value other than WaitForSeconds waits just one frame here, so yielding a
            // nested coroutine, an IEnumerator or WaitUntil does not wait for it to finish, unlike
            // Unity.
            co.ResumeAt = co.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : Time.time + 1e-6f;
        }

        /// <summary>
        /// Behaviours stay in the list after their object is deactivated, so this can return one on
        /// an inactive object, whereas Unity's FindObjectOfType skips inactive objects.
        /// </summary>
        internal static T Find<T>() where T : Object
        {
            foreach (MonoBehaviour mb in Behaviours) if (mb is T t && !mb.destroyed) return t;
            return null;
        }

        private static void Call(MonoBehaviour mb, string name)
        {
            Type type = mb.GetType();
            if (!Methods.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, name)] = method;
            }
            if (method == null) return;
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{type.Name}.{name}: {e.InnerException}"); }
        }
    }
}
