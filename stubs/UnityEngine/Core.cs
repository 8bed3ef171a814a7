/*
 * Stand-in for UnityEngine's object model, written for this plugin's host: objects, game objects,
 * components and their transform hierarchy, behaviours with Awake/OnEnable/Update/LateUpdate/
 * OnDisable/OnDestroy messages, coroutines and Unity's deferred Destroy, under which a destroyed
 * object compares equal to null. Nothing is rendered. EngineLoop is the host's side: it runs one
 * frame at a time with an unscaled time step that the host chooses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int nextId;
        private string objectName = "";
        internal bool alive = true;
        internal readonly int id = ++nextId;

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }

        /// <summary>
        /// As in Unity, an object that has been destroyed compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || !a.alive, bNull = ReferenceEquals(b, null) || !b.alive;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !alive; }
        public override int GetHashCode() { return id; }

        /// <summary>
        /// Marks the object for destruction at the end of the current frame.
        /// </summary>
        public static void Destroy(Object value) { if (value != null) EngineLoop.Pending(value); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.sceneHandle = SceneManager.PersistentHandle;
        }

        /// <summary>
        /// The sort argument is ignored in this stub. Results come in the order the game objects
        /// were created, then in each object's component order. Unity sorts by instance ID when
        /// InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.Objects.ToArray())
            {
                if (go == null || !SceneManager.IsLoaded(go.scene.handle)) continue;
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                foreach (Component c in go.components) if (c is T t && c != null) found.Add(t);
            }
            return found.ToArray();
        }

        internal virtual void Release() { alive = false; }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            EngineLoop.Objects.Add(this);
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return activeSelfValue; } }
        public bool activeInHierarchy { get { return activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public Scene scene { get { return new Scene(transform.root.gameObject.sceneHandle); } }

        /// <summary>
        /// Sends OnDisable or OnEnable to the behaviours whose active state in the hierarchy
        /// changes.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            var before = GetComponentsInChildren<Behaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            activeSelfValue = value;
            foreach (Behaviour behaviour in GetComponentsInChildren<Behaviour>(true))
                if (before.Contains(behaviour) != behaviour.isActiveAndEnabled) behaviour.Send(value ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component.NeedsRect && !(transform is RectTransform)) Attach(new RectTransform());
            // Awake runs inside this call even when the game object is inactive. Unity holds Awake
            // back until the object is first activated.
            component.Added();
            return component;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t && c != null) return t; return default(T); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.Children<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.InParent<T>(); }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>
        /// Sets the object's transform, moving an existing hierarchy over to a RectTransform
        /// where a UI component needs one.
        /// </summary>
        private void Attach(Transform next)
        {
            next.gameObject = this;
            Transform old = transform;
            if (old != null)
            {
                next.localPosition = old.localPosition; next.localRotation = old.localRotation; next.localScale = old.localScale;
                Transform parent = old.parent;
                foreach (Transform child in old.children) child.parentValue = next;
                next.children.AddRange(old.children);
                if (parent != null) parent.children[parent.children.IndexOf(old)] = next;
                next.parentValue = parent;
                components.Remove(old);
            }
            components.Insert(0, next);
            transform = next;
        }

        internal override void Release()
        {
            base.Release();
            foreach (Component c in components) c.Release();
            EngineLoop.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        internal virtual bool NeedsRect { get { return false; } }
        internal virtual void Added() { }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return transform.InParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.Children<T>(includeInactive); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentValue;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent { get { return parentValue; } set { SetParent(value, true); } }
        public Transform root { get { return parentValue == null ? this : parentValue.root; } }
        public int childCount { get { return children.Count; } }

        /// <summary>
        /// Positions are kept local whatever worldPositionStays says; there is no world space
        /// to keep.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (parent == null && parentValue != null) gameObject.sceneHandle = gameObject.scene.handle;
            if (parentValue != null) parentValue.children.Remove(this);
            parentValue = parent;
            if (parent != null) parent.children.Add(this);
        }

        /// <summary>
        /// Finds a descendant by a path of child names separated by '/', inactive ones included.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c != null && c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal T[] Children<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (gameObject == null || (!includeInactive && !gameObject.activeInHierarchy)) return;
            foreach (Component c in gameObject.components) if (c is T t && c != null) found.Add(t);
            foreach (Transform child in children.ToList()) child.Collect(found, includeInactive);
        }
        internal T InParent<T>()
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return enabledValue && gameObject.activeInHierarchy; } }

        internal override void Added() { Send("Awake"); if (isActiveAndEnabled) Send("OnEnable"); }

        /// <summary>
        /// Calls a Unity message by name, as Unity does, and logs instead of throwing when the
        /// message fails.
        /// </summary>
        internal void Send(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(Behaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException exception) { EngineLoop.LogException(exception.InnerException); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal readonly int startFrame = Time.frameCount;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
        /// <summary>
        /// Runs the routine to its next yield; whatever it yields waits one frame.
        /// </summary>
        internal void Step()
        {
            if (done) return;
            if (owner == null || !owner.gameObject.activeInHierarchy) { done = true; return; }
            try { if (!routine.MoveNext()) done = true; }
            catch (Exception exception) { done = true; EngineLoop.LogException(exception); }
        }
    }

    /// <summary>
    /// The host's side of the engine: the frame loop, the deferred destroy queue and the list of
    /// live game objects.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> destroyQueue = new List<Object>();

        internal static void Pending(Object value) { if (!destroyQueue.Contains(value)) destroyQueue.Add(value); }
        internal static void LogException(Exception exception) { Console.Error.WriteLine(exception); }

        /// <summary>
        /// One frame: time advances by step, then Update on every live behaviour, the coroutines
        /// (those started this frame wait for the next), LateUpdate, and the objects destroyed
        /// during the frame.
        /// </summary>
        public static void Frame(float step = 1f / 60f)
        {
            Time.unscaledTime += step; Time.frameCount++;
            // This stub never sends Start, FixedUpdate or OnGUI. Unity calls Start once before a
            // behaviour's first Update.
            Send("Update");
            foreach (Coroutine coroutine in Coroutines.ToArray()) if (coroutine.startFrame != Time.frameCount) coroutine.Step();
            Coroutines.RemoveAll(c => c.done);
            Send("LateUpdate");
            DestroyPending();
        }
        public static void Frames(int count, float step = 1f / 60f) { for (int i = 0; i < count; i++) Frame(step); }

        private static void Send(string message)
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (go == null || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour behaviour && behaviour != null && behaviour.enabled) behaviour.Send(message);
            }
        }

        internal static void DestroyPending()
        {
            while (destroyQueue.Count > 0)
            {
                Object value = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (value == null) continue;
                if (value is GameObject go) DestroyNow(go);
                else if (value is Component c)
                {
                    if (c is Behaviour b) { if (b.isActiveAndEnabled) b.Send("OnDisable"); b.Send("OnDestroy"); }
                    c.gameObject.components.Remove(c);
                    c.Release();
                }
                else value.Release();
            }
        }

        /// <summary>
        /// Destroys a game object with its children at once, as a scene unload does.
        /// </summary>
        internal static void DestroyNow(GameObject go)
        {
            if (go == null) return;
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
                if (b.isActiveAndEnabled) b.Send("OnDisable");
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true)) b.Send("OnDestroy");
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.Release();
            Transform parent = go.transform.parentValue;
            if (parent != null) parent.children.Remove(go.transform);
        }

        /// <summary>
        /// Destroys every object and scene, and puts time, screen and resources back, so a host
        /// can boot again in the same process.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToArray()) if (go != null && go.transform.parent == null) DestroyNow(go);
            Objects.Clear(); Coroutines.Clear(); destroyQueue.Clear();
            Time.unscaledTime = 0; Time.frameCount = 0;
            Screen.width = 1920; Screen.height = 1080; Screen.safeArea = new Rect(0, 0, 1920, 1080);
            Resources.Clear();
            SceneManager.Clear();
        }
    }
}
