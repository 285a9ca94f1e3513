// Stand-in for the game engine (UnityEngine): only the members that the plug-in and the host
// call, with the engine behaviour those calls rely on. Nothing is drawn; frames are stepped by
// the host through EngineLoop.Step, each one a fixed sixtieth of a second.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName = string.Empty;
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public int GetInstanceID() { return id; }

        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.OnDestroying();
            }
        }

        internal virtual void OnDestroying() { destroyed = true; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        private Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                EngineLoop.Send(behaviour, "Awake");
                EngineLoop.pendingStarts.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        internal void CollectComponents<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.CollectComponents(found, includeInactive);
            }
        }

        // OnDestroy runs on each behaviour while it still compares non-null, then the children
        // go, then this object and its components count as destroyed.
        internal override void OnDestroying()
        {
            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                {
                    EngineLoop.Send(behaviour, "OnDestroy");
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }
            transform.SetParent(null, false);
            foreach (Component component in components)
            {
                component.destroyed = true;
            }
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            gameObject.CollectComponents(found, includeInactive);
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return parentTransform; } }

        public void SetParent(Transform value, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            parentTransform?.children.Add(this);
        }

        public Transform Find(string childName) { return children.Find(child => child.name == childName); }

        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null)
            {
                return;
            }
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current != null; current = current.parent)
            {
                if (current == ancestor)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The anchors span part of the parent's rect, and sizeDelta is added to that span.
        public Rect rect
        {
            get
            {
                RectTransform owner = parent as RectTransform;
                Rect outer = owner == null ? new Rect(0f, 0f, 0f, 0f) : owner.rect;
                float width = outer.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = outer.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            coroutine.Resume();
            if (!coroutine.done)
            {
                EngineLoop.running.Add(coroutine);
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
            }
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Due { get { return Time.unscaledTime >= resumeAt; } }

        // Runs up to the next yield: null waits one frame, WaitForSecondsRealtime its seconds.
        internal void Resume()
        {
            if (done || owner == null || !routine.MoveNext())
            {
                done = true;
                return;
            }
            WaitForSecondsRealtime wait = routine.Current as WaitForSecondsRealtime;
            resumeAt = Time.unscaledTime + (wait == null ? 0f : wait.seconds);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    /// <summary>
    /// The frame loop the host steps: pending Start calls, then the clock, then due coroutines in
    /// the order they were started.
    /// </summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal static int frame;

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                MonoBehaviour[] starting = pendingStarts.ToArray();
                pendingStarts.Clear();
                foreach (MonoBehaviour behaviour in starting)
                {
                    if (behaviour != null)
                    {
                        Send(behaviour, "Start");
                    }
                }
                frame++;
                foreach (Coroutine coroutine in running.ToArray())
                {
                    if (coroutine.Due)
                    {
                        coroutine.Resume();
                    }
                }
                running.RemoveAll(coroutine => coroutine.done);
            }
        }

        // The engine calls its messages whether they are private or public.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    method.Invoke(behaviour, null);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get { return EngineLoop.frame * EngineLoop.FrameSeconds; } }
        public static float unscaledDeltaTime { get { return EngineLoop.FrameSeconds; } }
    }
}
