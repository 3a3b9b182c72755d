// Stand-in for the Unity engine's player loop (the host's part): object registry, messages, coroutines, Invoke, Destroy, Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>Unscaled length of one frame in seconds.</summary>
        public static float frameTime = 1f / 30f;
        /// <summary>Raised once a frame after coroutines, with the scaled delta time (drives the DOTween stand-in).</summary>
        public static event Action<float> TweenUpdate;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Component> pending = new List<Component>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> doomedLater = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static int hold;
        static float fixedAcc;

        internal sealed class Invocation { public MonoBehaviour target; public string method; public float at, rate; }

        /// <summary>Runs build with Awake/OnEnable held back (as while a scene loads), then wakes every active scene object it made.</summary>
        public static void Build(Action build) { hold++; try { build(); } finally { Release(); } }
        /// <summary>Marks a root object as a prefab (an asset): it gets no messages and is not found; Instantiate makes live copies.</summary>
        public static GameObject Prefab(GameObject root) { root.prefab = true; return root; }

        /// <summary>One frame: Start, FixedUpdate steps, Update, Invoke timers, coroutines, tweens, LateUpdate, end of frame, Destroys.</summary>
        public static void Frame()
        {
            Time.Advance(frameTime);
            RunStarts();
            for (fixedAcc += Time.deltaTime; Time.fixedDeltaTime > 0f && fixedAcc >= Time.fixedDeltaTime; fixedAcc -= Time.fixedDeltaTime)
            {
                float dt = Time.deltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Resume(1);
                Time.deltaTime = dt;
            }
            RunStarts();
            Broadcast("Update");
            RunInvokes();
            Resume(0);
            if (TweenUpdate != null) TweenUpdate(Time.deltaTime);
            Broadcast("LateUpdate");
            Resume(2);
            for (int i = doomedLater.Count - 1; i >= 0; i--)
                if (doomedLater[i].Value <= Time.time) { doomed.Add(doomedLater[i].Key); doomedLater.RemoveAt(i); }
            while (doomed.Count > 0) { Object o = doomed[0]; doomed.RemoveAt(0); if (o) DestroyNow(o); }
            Input.EndFrame();
        }

        /// <summary>Unloads the scene (every object gets OnDisable, then OnDestroy) and resets Time, Input, Resources, tweens and a quit request: a blank world for a new scene.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (!go.destroyed && go.transform.parentT == null) DestroyNow(go); // the scene unloads: OnDisable, OnDestroy
            objects.Clear(); behaviours.Clear(); pending.Clear(); routines.Clear(); invokes.Clear(); doomed.Clear(); doomedLater.Clear();
            Camera.all.Clear(); Collider.all.Clear();
            hold = 0; fixedAcc = 0f;
            Time.Reset(); Input.Reset(); Resources.Reset(); Application.quitRequested = false; TweenUpdate = null;
        }

        // ---- registry and activation
        internal static void Register(GameObject go) { objects.Add(go); }
        internal static List<GameObject> Objects() { return objects.FindAll(InScene); }
        static bool InScene(GameObject go) { return !go.destroyed && !go.transform.root.gameObject.prefab; }
        static bool Live(Component c) { return !c.destroyed && InScene(c.go) && c.go.activeInHierarchy; }

        internal static List<Object> FindAll(Type t)
        {
            List<Object> res = new List<Object>();
            foreach (GameObject go in objects)
                if (InScene(go) && go.activeInHierarchy)
                {
                    if (t.IsInstanceOfType(go)) res.Add(go);
                    foreach (Component c in go.components) if (t.IsInstanceOfType(c) && !c.destroyed) res.Add(c);
                }
            return res;
        }

        internal static Component AttachComponent(GameObject go, Component c)
        {
            c.go = go;
            if (c is Transform && go.components.Count > 0) ReplaceTransform(go, (Transform)c); else go.components.Add(c);
            if (c is MonoBehaviour) behaviours.Add((MonoBehaviour)c);
            TryWake(c);
            return c;
        }

        static void ReplaceTransform(GameObject go, Transform t)
        {
            Transform old = go.transform;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = t;
            foreach (Transform ch in old.children) { ch.parentT = t; t.children.Add(ch); }
            old.destroyed = true;
            go.components[0] = t;
        }

        static void TryWake(Component c)
        {
            if (hold > 0) pending.Add(c);
            else if (!c.awoken && Live(c)) Wake(c);
        }

        static void Wake(Component c)
        {
            c.awoken = true;
            MonoBehaviour b = c as MonoBehaviour;
            if (b == null) return;
            Message(b, "Awake");
            if (b.on && !b.live && Live(b)) { b.live = true; Message(b, "OnEnable"); }
        }

        static void Release()
        {
            if (--hold > 0) return;
            while (pending.Count > 0)
            {
                Component[] now = pending.ToArray();
                pending.Clear();
                foreach (Component c in now) if (!c.awoken && Live(c)) Wake(c);
            }
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go.selfActive == value) return;
            bool was = go.activeInHierarchy;
            go.selfActive = value;
            if (was != go.activeInHierarchy) Activated(go, !was);
        }

        // The hierarchy under go became active (or inactive): wake, enable or disable what changed.
        internal static void Activated(GameObject go, bool active)
        {
            if (!InScene(go)) return;
            List<GameObject> list = new List<GameObject>();
            Walk(go.transform, true, g => { if (g == go || g.transform.parent.gameObject.activeInHierarchy == active && g.selfActive) list.Add(g); });
            foreach (GameObject g in list)
                foreach (Component c in g.components.ToArray())
                {
                    if (c.destroyed) continue;
                    if (active && !c.awoken) TryWake(c);
                    else if (c is Behaviour) Refresh((Behaviour)c);
                    if (!active && c is MonoBehaviour) foreach (Coroutine r in ((MonoBehaviour)c).routines) r.done = true;
                }
        }

        internal static void Refresh(Behaviour b)
        {
            if (!b.awoken || b.destroyed || !(b is MonoBehaviour)) return;
            bool want = b.on && Live(b);
            if (want == b.live) return;
            b.live = want;
            Message((MonoBehaviour)b, want ? "OnEnable" : "OnDisable");
        }

        // Calls visit on go and its descendants (only active ones unless includeInactive).
        internal static void Walk(Transform t, bool includeInactive, Action<GameObject> visit)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            visit(t.gameObject);
            foreach (Transform c in t.children.ToArray()) Walk(c, includeInactive, visit);
        }

        internal static string Path(Transform t) { return t.parent == null ? t.name : Path(t.parent) + "/" + t.name; }
        internal static T[] Cast<T>(Component[] cs) { return Array.ConvertAll(cs, c => (T)(object)c); }

        // ---- messages
        internal static MethodInfo Find(Type t, string name)
        {
            MethodInfo m;
            if (methods.TryGetValue((t, name), out m)) return m;
            for (Type k = t; k != null && m == null; k = k.BaseType)
                foreach (MethodInfo mi in k.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (mi.Name == name && mi.GetParameters().Length <= 1 && (m == null || mi.GetParameters().Length == 0)) m = mi;
            return methods[(t, name)] = m;
        }

        // Calls a method by name; exceptions are logged (as Unity does) unless rethrow.
        internal static object Call(object target, string name, object arg, bool rethrow)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) { Debug.LogError(target.GetType().Name + "." + name + " not found"); return null; }
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 0 ? null : new[] { arg }, null); }
            catch (Exception e) { if (rethrow) throw; Debug.LogError(e); return null; }
        }

        static void Message(MonoBehaviour b, string name)
        {
            if (Find(b.GetType(), name) == null) return;
            // Any message that returns IEnumerator runs as a coroutine here, Awake included, which
            // Unity does not allow.
            IEnumerator r = Call(b, name, null, false) as IEnumerator;
            if (r != null) StartRoutine(b, r, null);
        }

        static void Broadcast(string name)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && b.on && Live(b)) Message(b, name);
        }

        static void RunStarts()
        {
            for (bool again = true; again;)
            {
                again = false;
                foreach (MonoBehaviour b in behaviours.ToArray())
                    if (!b.started && b.awoken && b.on && Live(b)) { b.started = again = true; Message(b, "Start"); }
            }
        }

        internal static void Send(GameObject go, string name, object value, SendMessageOptions options)
        {
            bool found = false;
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour && !c.destroyed && Find(c.GetType(), name) != null) { found = true; Call(c, name, value, false); }
            if (!found && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + name + " has no receiver!");
        }

        // ---- coroutines and Invoke
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator e, string method)
        {
            if (e == null) return null;
            if (!Live(owner)) { Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"); return null; }
            Coroutine c = new Coroutine { owner = owner, method = method };
            c.stack.Add(e);
            owner.routines.Add(c);
            routines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            c.frame = Time.frameCount;
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator top = c.stack[c.stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError(e); c.done = true; break; }
                if (!more) { c.stack.RemoveAt(c.stack.Count - 1); continue; }
                object cur = top.Current;
                if (cur is IEnumerator) { c.stack.Add((IEnumerator)cur); continue; }
                c.wait = cur;
                if (cur is WaitForSeconds) c.until = Time.time + ((WaitForSeconds)cur).seconds;
                return;
            }
            c.done = true;
        }

        // phase 0: after Update, 1: after a FixedUpdate step, 2: end of frame.
        static void Resume(int phase)
        {
            foreach (Coroutine c in routines.ToArray())
            {
                if (!c.done && !Live(c.owner)) c.done = true;
                if (c.done) { routines.Remove(c); c.owner.routines.Remove(c); continue; }
                object w = c.wait;
                bool ready = w is WaitForEndOfFrame ? phase == 2 : w is WaitForFixedUpdate ? phase == 1
                    : phase == 0 && c.frame != Time.frameCount && (w is WaitForSeconds ? Time.time >= c.until : w is Coroutine ? ((Coroutine)w).done : true);
                if (ready) Step(c);
            }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float rate)
        {
            invokes.Add(new Invocation { target = target, method = method, at = Time.time + time, rate = rate });
        }

        static void RunInvokes()
        {
            foreach (Invocation i in invokes.ToArray())
            {
                if (i.target.destroyed) { invokes.Remove(i); continue; }
                if (i.at > Time.time || !invokes.Contains(i)) continue;
                if (i.rate > 0f) i.at += i.rate; else invokes.Remove(i);
                Call(i.target, i.method, null, false);
            }
        }

        // ---- destruction
        internal static void DestroyLater(Object o, float t)
        {
            if (t > 0f) doomedLater.Add(new KeyValuePair<Object, float>(o, Time.time + t)); else if (!doomed.Contains(o)) doomed.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            GameObject go = o as GameObject;
            Component comp = o as Component;
            // Destroying a Transform is silently ignored; Unity also refuses it, but logs an
            // error.
            if (comp is Transform) return;
            List<Component> cs = new List<Component>();
            List<GameObject> gos = new List<GameObject>();
            if (go != null) { Walk(go.transform, true, gos.Add); foreach (GameObject g in gos) cs.AddRange(g.components); }
            else if (comp != null) cs.Add(comp);
            cs.RemoveAll(c => c.destroyed);
            // as Unity: OnDisable to all, then OnDestroy to all, and only then are they gone
            foreach (Component c in cs) { MonoBehaviour b = c as MonoBehaviour; if (b != null && b.live) { b.live = false; Message(b, "OnDisable"); } }
            foreach (Component c in cs) { MonoBehaviour b = c as MonoBehaviour; if (b != null && b.awoken) Message(b, "OnDestroy"); }
            foreach (Component c in cs)
            {
                MonoBehaviour b = c as MonoBehaviour;
                c.destroyed = true;
                if (b != null) { behaviours.Remove(b); b.routines.ForEach(r => r.done = true); }
                if (comp != null) comp.go.components.Remove(comp);
            }
            foreach (GameObject g in gos) { g.destroyed = true; objects.Remove(g); }
            if ((object)go != null && go.transform.parentT != null) go.transform.parentT.children.Remove(go.transform); // go is marked destroyed: == null
            o.destroyed = true;
        }

        // ---- Instantiate: copy the tree, point references inside it at the copies, then wake the copies.
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3 pos, Quaternion rot, bool setPose)
        {
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject src = original is GameObject ? (GameObject)original : original is Component ? ((Component)original).go : null;
            if (src == null)
            {
                Object o = (Object)CopyObject(original, map);
                o.name = original.name + "(Clone)";
                return o;
            }
            hold++;
            try
            {
                GameObject copy = CopyTree(src, map);
                foreach (KeyValuePair<object, object> kv in new List<KeyValuePair<object, object>>(map))
                    if (kv.Key is Component) CopyFields(kv.Key, kv.Value, map, typeof(Component));
                copy.name = src.name + "(Clone)";
                Transform t = copy.transform;
                t.localPosition = src.transform.position; t.localRotation = src.transform.rotation;
                if (parent != null) t.SetParent(parent, worldStays);
                if (setPose) { t.position = pos; t.rotation = rot; }
                return (Object)map[original];
            }
            finally { Release(); }
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(src.name);
            map[src] = go;
            go.tag = src.tag; go.layer = src.layer; go.selfActive = src.selfActive;
            foreach (Component c in src.components)
                if (!c.destroyed) map[c] = c == src.components[0] && !(c is RectTransform) ? go.transform : AttachComponent(go, (Component)Activator.CreateInstance(c.GetType(), true));
            Transform t = go.transform, st = src.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            foreach (Transform ch in st.children)
            {
                Transform ct = CopyTree(ch.go, map).transform;
                ct.parentT = t;
                t.children.Add(ct);
            }
            return go;
        }

        static readonly HashSet<Type> own = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        // Copies the fields Unity would serialize (here: all but [NonSerialized], events and non-serializable class instances).
        static void CopyFields(object src, object dst, Dictionary<object, object> map, Type stop)
        {
            if (src is Behaviour) ((Behaviour)dst).on = ((Behaviour)src).on;
            for (Type k = src.GetType(); k != null && k != stop && k != typeof(object); k = k.BaseType)
            {
                if (own.Contains(k)) continue;
                foreach (FieldInfo f in k.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && Copies(f.FieldType)) f.SetValue(dst, CopyValue(f.GetValue(src), map));
            }
        }

        static bool Copies(Type t)
        {
            return t.IsValueType || t == typeof(string) || t == typeof(object) || t.IsInterface || t.IsArray || typeof(Object).IsAssignableFrom(t)
                || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) || Deep(t);
        }
        static bool Deep(Type t)
        {
            return t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t) && (t.Namespace == null || !t.Namespace.StartsWith("System"));
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            object done;
            if (map.TryGetValue(v, out done)) return done;
            Type t = v.GetType();
            if (v is Array)
            {
                Array a = (Array)v, b = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = b;
                for (int i = 0; i < a.Length; i++) b.SetValue(CopyValue(a.GetValue(i), map), i);
                return b;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList l = (IList)Activator.CreateInstance(t);
                map[v] = l;
                foreach (object e in (IList)v) l.Add(CopyValue(e, map));
                return l;
            }
            // A class instance that is not [Serializable], reached through an object, interface,
            // array or List slot, is shared with the original rather than copied; Unity would not
            // serialize it at all.
            return Deep(t) ? CopyObject(v, map) : v;
        }

        static object CopyObject(object v, Dictionary<object, object> map)
        {
            Type t = v.GetType();
            object n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = n;
            CopyFields(v, n, map, typeof(Object));
            return n;
        }
    }
}
