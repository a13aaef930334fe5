// Stand-in for the Unity engine's object model: Object (a destroyed object compares equal to null),
// GameObject, Component, Behaviour, MonoBehaviour and the scene they live in. Scripts get their
// messages (Awake, OnEnable, Start, Update, ...) by name, as in Unity; FrameLoop sends the per-frame ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string m_Name = "";
        internal bool m_Destroyed;

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return m_Name; }
        internal virtual void SetName(string value) { m_Name = value; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        public override bool Equals(object other) { return ReferenceEquals(this, other) || (other == null && m_Destroyed); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>Destroyed at the end of the current frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) Scene.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() { m_Destroyed = true; }

        /// <summary>A copy of the original: a GameObject with its hierarchy and components, or a shallow copy of any other object.</summary>
        public static Object Instantiate(Object original)
        {
            // A null original throws NullReferenceException at MemberwiseClone here, where Unity
            // throws ArgumentException.
            GameObject go = original as GameObject;
            if (go != null) return go.CloneHierarchy(null);
            // A Component is copied on its own: the copy shares the original's m_GameObject, is
            // not in its component list and gets no Awake. Unity instead clones the whole
            // GameObject and returns the matching component.
            Object copy = (Object)original.MemberwiseClone();
            copy.m_Name = original.name + "(Clone)";
            return copy;
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            Object copy = Instantiate(original);
            GameObject go = copy as GameObject;
            if (go != null)
            {
                go.transform.position = position;
                go.transform.rotation = rotation;
            }
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            // Only components are searched, so FindObjectsOfType<GameObject>() gives an empty
            // array, unlike Unity, which returns the active GameObjects.
            foreach (GameObject go in Scene.objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    T t = c as T;
                    if (t != null && !c.m_Destroyed) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    /// <summary>The objects of the running scene and what the engine still owes them.</summary>
    internal static class Scene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        internal static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch)
                    if (!o.m_Destroyed) o.DestroyNow();
            }
        }

        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>The parameterless method of that name the script declares, most derived first, as Unity finds its messages.</summary>
        internal static MethodInfo FindMessage(Type type, string message)
        {
            lock (messageCache)
            {
                Dictionary<string, MethodInfo> byName;
                if (!messageCache.TryGetValue(type, out byName))
                {
                    byName = new Dictionary<string, MethodInfo>();
                    messageCache[type] = byName;
                }
                MethodInfo method;
                if (!byName.TryGetValue(message, out method))
                {
                    for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (method != null) break;
                    }
                    byName[message] = method;
                }
                return method;
            }
        }

        /// <summary>Sends a message; an exception in a script is logged and the engine goes on, as in Unity.</summary>
        internal static bool SendMessage(Component c, string message)
        {
            MethodInfo method = FindMessage(c.GetType(), message);
            if (method == null) return false;
            try
            {
                object result = method.Invoke(c, null);
                IEnumerator routine = result as IEnumerator;
                MonoBehaviour mb = c as MonoBehaviour;
                if (routine != null && mb != null) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
            return true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform m_Transform;
        bool m_ActiveSelf = true;
        /// <summary>
        /// Any string is accepted, unlike Unity, which raises an error for a tag not defined in the
        /// project. FindGameObjectsWithTag likewise just gives an empty array for such a tag, where
        /// Unity throws.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            components.Add(m_Transform);
            Scene.objects.Add(this);
        }

        public Transform transform { get { return m_Transform; } }
        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform p = m_Transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            components.Add(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() where T : Component { return GetComponents(typeof(T)).Cast<T>().ToArray(); }

        public Component[] GetComponents(Type type)
        {
            return components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();
        }

        public void SetActive(bool value)
        {
            if (value == m_ActiveSelf) return;
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) PropagateActive(isActive);
        }

        void PropagateActive(bool isActive)
        {
            foreach (Component c in components.ToArray())
            {
                if (isActive) c.Activate();
                else c.Deactivate();
            }
            foreach (Transform child in m_Transform.children.ToArray())
                if (child.gameObject.m_ActiveSelf) child.gameObject.PropagateActive(isActive);
        }

        /// <summary>The first active object with that name.</summary>
        public static GameObject Find(string name)
        {
            // The whole name is compared, whereas Unity reads a name containing '/' as a path
            // through the hierarchy.
            foreach (GameObject go in Scene.objects)
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return Scene.objects.Where(go => go.activeInHierarchy && go.tag == tag).ToArray();
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in m_Transform.children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
                c.DestroyNow();
            m_Transform.SetParent(null, true);
            base.DestroyNow();
            Scene.objects.Remove(this);
        }

        internal GameObject CloneHierarchy(Transform parent)
        {
            GameObject copy = new GameObject(parent == null ? name + "(Clone)" : name);
            copy.tag = tag;
            copy.m_ActiveSelf = m_ActiveSelf;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            // Components are copied field by field with MemberwiseClone. A field that refers to
            // another object in the original hierarchy still refers to the original, and
            // reference-type fields such as lists are shared between original and copy. Unity
            // instead points such references at the copies and deep-copies serialized lists.
            foreach (Component c in components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component cc = c.CloneFor(copy);
                copy.components.Add(cc);
            }
            foreach (Transform child in transform.children)
                child.gameObject.CloneHierarchy(copy.transform);
            if (parent == null && copy.activeInHierarchy)
                copy.ActivateClone();
            return copy;
        }

        void ActivateClone()
        {
            foreach (Component c in components.ToArray()) c.Activate();
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.m_ActiveSelf) child.gameObject.ActivateClone();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject == null ? null : m_GameObject.transform; } }

        /// <summary>The Unity 4 shorthand for the object's active state.</summary>
        public bool active
        {
            get { return m_GameObject.activeSelf; }
            set { m_GameObject.SetActive(value); }
        }

        internal override string GetName() { return m_GameObject == null ? base.GetName() : m_GameObject.name; }

        internal override void SetName(string value)
        {
            if (m_GameObject == null) base.SetName(value);
            else m_GameObject.name = value;
        }

        public T GetComponent<T>() where T : Component { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T[] GetComponents<T>() where T : Component { return m_GameObject.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return m_GameObject.GetComponents(type); }

        internal virtual void Activate() { }
        internal virtual void Deactivate() { }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Deactivate();
            base.DestroyNow();
            if (m_GameObject != null) m_GameObject.components.Remove(this);
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.m_GameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (value == m_Enabled) return;
                m_Enabled = value;
                if (m_GameObject != null && m_GameObject.activeInHierarchy)
                {
                    if (value) Activate();
                    else Deactivate();
                }
            }
        }
    }

    public sealed class HideInInspector : Attribute { }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal float waitUntil = float.NegativeInfinity;
        internal int startedFrame;
        internal bool done;
        internal Coroutine(IEnumerator routine) { this.routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        bool m_OnEnableSent;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Awake once, then OnEnable, when the script first becomes active; Start comes before its first frame.</summary>
        internal override void Activate()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Scene.SendMessage(this, "Awake");
                if (m_Destroyed) return;
            }
            if (enabled && !m_OnEnableSent)
            {
                m_OnEnableSent = true;
                Scene.SendMessage(this, "OnEnable");
            }
        }

        internal override void Deactivate()
        {
            if (m_OnEnableSent)
            {
                m_OnEnableSent = false;
                Scene.SendMessage(this, "OnDisable");
            }
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            base.DestroyNow();
            if (m_Awoken) Scene.SendMessage(this, "OnDestroy");
        }

        internal override Component CloneFor(GameObject owner)
        {
            MonoBehaviour copy = (MonoBehaviour)base.CloneFor(owner);
            copy.m_Awoken = false;
            copy.m_Started = false;
            copy.m_OnEnableSent = false;
            copy.coroutines = new List<Coroutine>();
            return copy;
        }

        /// <summary>The routine runs now up to its first yield, then once a frame after the script's Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even on an inactive GameObject, where Unity logs an error and starts nothing.
            Coroutine c = new Coroutine(routine);
            c.startedFrame = Time.frameCount;
            coroutines.Add(c);
            FrameLoop.StepCoroutine(c);
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }
}
