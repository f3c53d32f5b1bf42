// 引擎替身（UnityEngine）：不是 Unity 本身，只有插件用到的成员，
// 对象、层级、组件、帧循环、协程、延迟销毁、无模拟的物理查询。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;
        private string objName = "";
        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags;

        internal static readonly List<Object> live = new List<Object>();

        public Object() { live.Add(this); }

        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj) { EngineLoop.Schedule(obj, 0f); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj, float t) { EngineLoop.Schedule(obj, t); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroyImmediate(Object obj) { EngineLoop.DestroyNow(obj); }

        /// <summary>
        /// This does nothing here, unlike Unity, which keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.Scene())
            {
                if ((go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            }
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.Clone(go);
            if (original is Component c)
            {
                var clone = GameObject.Clone(c.gameObject);
                return (T)(Object)clone.components[c.gameObject.components.IndexOf(c)];
            }
            var copy = (T)original.MemberwiseClone();
            copy.id = ++nextId;
            copy.destroyed = false;
            live.Add(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = Instantiate(original);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        internal void NewId() { id = ++nextId; destroyed = false; live.Add(this); }
        internal virtual void OnDestroyed() { }
        internal void Kill() { if (destroyed) return; OnDestroyed(); destroyed = true; live.Remove(this); }
    }

    /// <summary>帧循环：推进时间、跑 Update、推进协程、执行到期的销毁。</summary>
    public static class EngineLoop
    {
        private class Pending { public Object Obj; public float Due; }
        private static readonly List<Pending> pending = new List<Pending>();
        private static readonly Dictionary<Type, MethodInfo> updates = new Dictionary<Type, MethodInfo>();

        public static void Frame(float dt)
        {
            Time.deltaTime = dt; Time.unscaledDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt;
            Time.frameCount++;
            foreach (var b in GameObject.Scene().SelectMany(g => g.components).OfType<MonoBehaviour>().ToList())
            {
                if (b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                // Only Update is called by this loop. Start, LateUpdate and FixedUpdate are never
                // called here, unlike Unity, which calls Start before a script's first Update and
                // the others every frame.
                MethodInfo m = Method(b.GetType(), "Update", updates);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[引擎] " + b.GetType().Name + ".Update 异常: " + e.InnerException); }
            }
            // A coroutine waits only while its current value is an unfinished AsyncOperation. Any
            // other yielded value, such as a WaitForSeconds, resumes on the next frame, unlike
            // Unity, which waits for the given time.
            foreach (var b in MonoBehaviour.running.ToList()) b.StepCoroutines();
            var due = pending.Where(p => p.Due <= Time.time).ToList();
            foreach (var p in due) { pending.Remove(p); DestroyNow(p.Obj); }
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Frame(dt);
        }

        internal static MethodInfo Method(Type t, string name, Dictionary<Type, MethodInfo> cache)
        {
            if (cache.TryGetValue(t, out var m)) return m;
            for (Type x = t; x != null && m == null && x != typeof(MonoBehaviour); x = x.BaseType)
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[t] = m;
        }

        internal static void Schedule(Object obj, float delay)
        {
            if (obj == null) return;
            pending.Add(new Pending { Obj = obj, Due = Time.time + Mathf.Max(0f, delay) });
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is Component c && !(obj is Transform))
            {
                c.gameObject.components.Remove(c);
                (c as MonoBehaviour)?.CallOnDestroy();
                c.Kill();
                return;
            }
            if (obj is Transform t) obj = t.gameObject;
            obj.Kill();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        private int layerValue;
        internal bool asset;
        private static readonly List<GameObject> all = new List<GameObject>();

        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            components.Add(t);
            all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get => layerValue; set => layerValue = value; }

        internal static IEnumerable<GameObject> Scene()
        {
            foreach (var g in all.ToList())
                if (!g.destroyed && g.activeInHierarchy) yield return g;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) foreach (var b in GetComponentsInChildren<MonoBehaviour>()) b.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            // 调用它的对象本身总被搜索，不论是否激活；includeInactive 只管子对象
            T own = GetComponent<T>();
            return own != null || !active && !includeInactive ? own : GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject g, List<T> list, bool inactive)
        {
            if (!inactive && !g.active) return;
            list.AddRange(g.components.OfType<T>());
            foreach (var ch in g.transform.children.ToList()) Collect(ch.gameObject, list, inactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>
        /// Every primitive type gets a quad mesh and a flat box collider in this stub, unlike
        /// Unity, which builds the matching shape and collider, such as a SphereCollider for a
        /// sphere.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Quad();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
            return go;
        }

        internal override void OnDestroyed()
        {
            foreach (var ch in transform.children.ToList()) ch.gameObject.Kill();
            foreach (var b in components.OfType<MonoBehaviour>().ToList()) b.CallOnDestroy();
            foreach (var c in components.ToList()) c.Kill();
            transform.SetParent(null, true);
            all.Remove(this);
        }

        /// <summary>复制整棵层级：字段逐个拷贝，指向原层级内的引用改指向副本。</summary>
        internal static GameObject Clone(GameObject src)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(src, null, map);
            copy.name = src.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component oc && !(oc is Transform))
                    CopyFields(oc, (Component)kv.Value, map);
            if (copy.activeInHierarchy) foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>()) b.Wake();
            return copy;
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layerValue = src.layerValue, active = src.active };
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            map[st] = t;
            t.SetParent(parent, false);
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType());
                nc.gameObject = go;
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (var ch in st.children) CopyTree(ch.gameObject, t, map);
            return go;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // All remaining instance fields are copied, private and non-serialized ones
                    // included. Unity's Instantiate copies only serialized fields and leaves the
                    // others at their defaults.
                    if (f.DeclaringType == typeof(MonoBehaviour) || (f.IsInitOnly && f.DeclaringType.Namespace == "UnityEngine")) continue;
                    object v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out var m)) v = m;
                    else if (v is Object[] arr && arr.GetType().GetElementType() is Type et)
                    {
                        var na = Array.CreateInstance(et, arr.Length);
                        for (int i = 0; i < arr.Length; i++)
                            na.SetValue(arr[i] != null && map.TryGetValue(arr[i], out var e) ? e : arr[i], i);
                        v = na;
                    }
                    f.SetValue(to, v);
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine { internal IEnumerator Routine; }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> running = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, MethodInfo> awakes = new Dictionary<Type, MethodInfo>();
        private static readonly Dictionary<Type, MethodInfo> destroys = new Dictionary<Type, MethodInfo>();
        private readonly List<Coroutine> routines = new List<Coroutine>();
        private bool awoken;

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Call(awakes, "Awake");
        }

        internal void CallOnDestroy() { if (awoken) Call(destroys, "OnDestroy"); }

        private void Call(Dictionary<Type, MethodInfo> cache, string name)
        {
            MethodInfo m = EngineLoop.Method(GetType(), name, cache);
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[引擎] " + GetType().Name + "." + name + " 异常: " + e.InnerException); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Routine = routine };
            routines.Add(c);
            if (!running.Contains(this)) running.Add(this);
            Advance(c);
            return c;
        }

        internal void StepCoroutines()
        {
            if (destroyed) { running.Remove(this); return; }
            foreach (var c in routines.ToList())
            {
                if (c.Routine.Current is AsyncOperation op && !op.isDone) continue;
                Advance(c);
            }
            if (routines.Count == 0) running.Remove(this);
        }

        private void Advance(Coroutine c)
        {
            bool more;
            try { more = c.Routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine("[引擎] 协程异常: " + e); more = false; }
            if (!more) routines.Remove(c);
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; protected set; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentT;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
    }

    // ---------------- 物理（只有查询，没有模拟） ----------------
    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing ever integrates velocity here, so a Rigidbody never moves or falls on its own,
        /// unlike Unity's physics simulation.
        /// </summary>
        public Vector3 velocity;
        public float mass = 1f;
        private bool kinematic;
        private bool gravity = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }

        public bool isKinematic
        {
            get => kinematic;
            [MethodImpl(MethodImplOptions.NoInlining)] set => kinematic = value;
        }

        public bool useGravity
        {
            get => gravity;
            [MethodImpl(MethodImplOptions.NoInlining)] set => gravity = value;
        }

        /// <summary>
        /// The force changes velocity immediately, unlike Unity, which applies it at the next
        /// physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Acceleration: velocity += force * Time.deltaTime; break;
                default: velocity += force / mass * Time.deltaTime; break;
            }
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Abs(Vector3.Scale(transform.lossyScale, size)));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            foreach (var go in GameObject.Scene())
            {
                if ((mask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.components.OfType<Collider>())
                    if (c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) yield return c;
            }
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                Bounds b = c.bounds;
                // Overlap is tested against the collider's axis-aligned bounds, so a sphere counts
                // as its box and corners overlap, unlike Unity, which tests the real shape.
                if ((b.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            Vector3 d = direction.normalized;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                // Rays are also tested against the bounds box rather than the collider's real
                // shape.
                if (c.bounds.IntersectRay(origin, d, out float dist) && dist <= maxDistance)
                    results[n++] = new RaycastHit { point = origin + d * dist, distance = dist, collider = c };
            }
            return n;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>替身专用：游戏替身登记它带的资源（预制体算资源，不在场景里）。</summary>
        public static void Register(string path, Object obj)
        {
            if (obj is GameObject go) foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.asset = true;
            assets[path] = obj;
        }

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var o) && o is T t && t != null ? t : null;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.live.ToList())
            {
                if (o.destroyed) continue;
                if (o is T t) list.Add(t);
            }
            return list.ToArray();
        }
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    }
}
