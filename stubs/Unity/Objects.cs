// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour and Transform. Plain, but real: a destroyed object compares equal to null,
// Instantiate clones a hierarchy with its components and remaps references inside it, and the
// life cycle (Awake, OnEnable, OnDisable, Start, Update, OnDestroy) runs through StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>Stand-in only: a field value that Instantiate copies with its own rule.</summary>
    public interface ICloneOnInstantiate { object CloneForInstantiate(); }

    public class Object
    {
        private static int lastId;
        internal readonly int instanceId = ++lastId;
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object
            => Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
            => Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static void Destroy(Object obj, float t = 0f) { if (obj) StandIn.Engine.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) StandIn.Engine.DestroyNow(obj); }
        public static T FindObjectOfType<T>() where T : Object => StandIn.Engine.Find<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        /// <summary>
        /// Any int is accepted here, unlike Unity, which rejects a layer outside 0 to 31 with an
        /// error.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is stored as the tag here, unlike Unity, which throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag = "Untagged";

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            StandIn.Engine.Track(this);
            bool rect = Array.IndexOf(componentTypes, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            components.Add(transform);
            foreach (Type type in componentTypes)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        internal void UseTransform(Transform t)
        {
            components.Remove(transform);
            transform = t;
            t.Attach(this);
            components.Insert(0, t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            StandIn.Engine.RefreshActivation(this);
        }

        internal void SetActiveRaw(bool value) { selfActive = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (activeInHierarchy) StandIn.Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in components) if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            Collect(this, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            Collect(this, includeInactive, list, false);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results, false);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null && !(found is Object o && !o)) return found;
            }
            return default;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
            {
                if (!c.destroyed && c is T t) { into.Add(t); if (firstOnly) return; }
            }
            foreach (Transform child in go.transform.ChildList())
            {
                Collect(child.gameObject, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal void Attach(GameObject go) { owner = go; }

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; } }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb) StandIn.Engine.RefreshEnabled(mb);
            }
        }
        public bool isActiveAndEnabled => enabledFlag && owner != null && owner.activeInHierarchy;
    }

    public class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal float ResumeAt;
        internal bool Done;
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;

        public void Invoke(string methodName, float time) => StandIn.Engine.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StandIn.Engine.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => StandIn.Engine.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => StandIn.Engine.CancelInvokes(this, methodName);
        public bool IsInvoking(string methodName) => StandIn.Engine.IsInvoking(this, methodName);
        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
        public void StopAllCoroutines() => StandIn.Engine.StopCoroutines(this);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => parentTransform != null && !parentTransform.destroyed ? parentTransform : null;
            set => SetParent(value, true);
        }

        internal List<Transform> ChildList() => new List<Transform>(children);
        internal void DetachRaw()
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = null;
        }
        internal void AttachRaw(Transform newParent)
        {
            DetachRaw();
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            AttachRaw(newParent);
            // Only world position and rotation are restored and localScale is left as it was,
            // unlike Unity, which also adjusts localScale so the world scale stays the same.
            if (worldPositionStays) { position = pos; rotation = rot; }
            StandIn.Engine.RefreshActivation(gameObject);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root => parent == null ? this : parent.root;
        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string step in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in at.children) if (!child.destroyed && child.name == step) { next = child; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 inParent = parent == null ? world : parent.InverseTransformPoint(world);
            Vector3 d = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / localScale.z);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = localRotation * turn;
            else rotation = turn * rotation;
        }

        public IEnumerator GetEnumerator() => ChildList().GetEnumerator();
    }

    /// <summary>Stand-in only: clones a GameObject hierarchy the way Instantiate does.</summary>
    internal static class Cloner
    {
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<(Component, Component)> pairs = new List<(Component, Component)>();
            GameObject copy = CloneTree(source, map, pairs);
            copy.name = source.name + "(Clone)";
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);
            if (parent != null)
            {
                copy.transform.AttachRaw(parent);
                if (worldPositionStays)
                {
                    copy.transform.position = source.transform.position;
                    copy.transform.rotation = source.transform.rotation;
                }
            }
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            StandIn.Engine.RefreshActivation(copy);
            if (original is GameObject) return (T)(Object)copy;
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject copy = new GameObject(source.name);
            copy.SetActiveRaw(source.activeSelf);
            copy.layer = source.layer;
            copy.tag = source.tag;
            if (source.transform is RectTransform) copy.UseTransform(new RectTransform());
            map[source] = copy;
            map[source.transform] = copy.transform;
            pairs.Add((source.transform, copy.transform));
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.Attach(copy);
                copy.components.Add(made);
                map[c] = made;
                pairs.Add((c, made));
            }
            foreach (Transform child in source.transform.ChildList())
            {
                if (child.destroyed) continue;
                GameObject childCopy = CloneTree(child.gameObject, map, pairs);
                childCopy.transform.AttachRaw(copy.transform);
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).enabledFlag = fb.enabledFlag;
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every public, non-readonly, non-NonSerialized field is copied whatever its
                    // type, unlike Unity, which skips types it cannot serialize, such as
                    // Dictionary or interfaces, and leaves the clone's own initial value there.
                    bool serialized = (field.IsPublic && !field.IsNotSerialized && !field.IsInitOnly)
                        || field.GetCustomAttribute<SerializeField>() != null;
                    if (!serialized) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case ICloneOnInstantiate c:
                    return c.CloneForInstantiate();
                case Array array:
                {
                    Array copy = (Array)array.Clone();
                    if (typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    IList copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map));
                    return copy;
                }
                // Any other reference, such as a plain serializable class instance or a
                // Dictionary, ends up shared by the original and the clone, unlike Unity, which
                // gives the clone its own copy of serializable class values.
                default:
                    return value;
            }
        }
    }
}
