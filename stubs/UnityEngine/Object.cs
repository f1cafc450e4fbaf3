// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects with Unity's null
// rule, GameObjects with components and transforms, MonoBehaviour coroutines and the frame clock.
// Only the members that the plugin, its host and the other stand-ins call. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }

    public class Object
    {
        // Every object that is not destroyed yet, oldest first.
        private static readonly List<Object> Live = new List<Object>();
        private bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            Live.Add(this);
        }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroyed at once here; Unity waits for the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;

            obj.destroyed = true;
            Live.Remove(obj);
            obj.OnDestroyed();
        }

        /// <summary>Only meshes can be copied here.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.Clone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

        protected virtual Object Clone() => throw new NotSupportedException($"Instantiate of {GetType().Name}");

        protected virtual void OnDestroyed() { }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Add(new Transform());
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            T component = (T)Add(new T());
            // Awake is private in most behaviours, as in Unity, so it is found by reflection.
            if (component is MonoBehaviour)
                Invoke(component, "Awake");
            return component;
        }

        private Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c != null);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy)
                return;

            found.AddRange(components.OfType<T>().Where(c => c != null));
            foreach (Transform child in transform.Children)
                child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>Deactivating stops the coroutines of every behaviour below, as in Unity.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value)
                foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
                    behaviour.StopAllCoroutines();
        }

        protected override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray())
                Destroy(child.gameObject);
            transform.SetParent(null);
            foreach (Component component in components.ToArray())
                Destroy(component);
        }

        internal static void Invoke(object target, string method)
            => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    /// <summary>Local position, rotation and scale under a parent; world values follow the chain.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 localPosition = Vector3.zero;
        private Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent == null ? value : Divide(Quaternion.Inverse(parent.rotation) * (value - parent.position), parent.lossyScale);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(worldPosition, worldRotation);
                localScale = parent == null ? worldScale : Divide(worldScale, parent.lossyScale);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal MonoBehaviour Owner;
        internal int ResumeFrame;
        internal double ResumeTime;
        internal bool Stopped;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        // Every coroutine of every behaviour, in the order they started; stopped ones leave it at
        // the next frame step.
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>Runs the routine at once up to its first yield, as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { Routine = routine, Owner = this };
            Running.Add(coroutine);
            Resume(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null && coroutine.Owner == this)
                coroutine.Stopped = true;
        }

        public void StopAllCoroutines() => Running.ForEach(c => c.Stopped |= c.Owner == this);

        protected override void OnDestroyed()
        {
            GameObject.Invoke(this, "OnDestroy");
            StopAllCoroutines();
        }

        private static void Resume(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext())
            {
                coroutine.Stopped = true;
                return;
            }

            // null and anything else wait for the next frame; WaitForSeconds waits on the clock.
            object wait = coroutine.Routine.Current;
            coroutine.ResumeFrame = Time.frameCount + 1;
            coroutine.ResumeTime = wait is WaitForSeconds seconds ? Time.Elapsed + seconds.Seconds : 0d;
        }

        /// <summary>
        /// Not Unity's API: the host calls this once per frame. It advances Time by deltaTime, then
        /// runs every coroutine that is due whose behaviour is still alive and active.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Running.RemoveAll(c => c.Stopped);
            foreach (Coroutine coroutine in Running.ToArray())
            {
                if (coroutine.Stopped || coroutine.Owner == null || !coroutine.Owner.gameObject.activeInHierarchy)
                    continue;
                if (Time.frameCount >= coroutine.ResumeFrame && Time.Elapsed >= coroutine.ResumeTime - 1e-6)
                    Resume(coroutine);
            }
        }
    }

    public static class Time
    {
        // The clock is summed in double, so a WaitForSeconds of 0.07 at 60 frames a second does
        // not drift a frame late.
        internal static double Elapsed;

        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float time => (float)Elapsed;

        internal static void Advance(float delta)
        {
            frameCount++;
            deltaTime = delta;
            Elapsed += delta;
        }
    }
}
