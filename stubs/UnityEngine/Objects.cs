/*
 * Stand-in for Unity's object model (UnityEngine): objects with names, GameObjects holding a
 * parent/child tree of transforms and their components, MonoBehaviours with coroutines, and
 * Resources.FindObjectsOfTypeAll. Not the engine: Engine runs the frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Base of everything the engine holds.
    /// </summary>
    public class Object
    {
        private string _name;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public HideFlags hideFlags;
    }

    /// <summary>
    /// A named object with a transform, an active flag and components.
    /// </summary>
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating runs OnDisable on every behaviour that goes inactive with this object.
        /// </summary>
        public void SetActive(bool value)
        {
            MonoBehaviour[] goingInactive = value ? new MonoBehaviour[0] : GetComponentsInChildren<MonoBehaviour>(false);
            activeSelf = value;
            foreach (MonoBehaviour behaviour in goingInactive)
            {
                Engine.Call(behaviour, "OnDisable");
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Creates the component, registers it with the engine and runs its Awake.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            _components.Add(component);
            Engine.Live.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return _components.OfType<T>().ToArray();
        }

        /// <summary>
        /// This object's and its descendants' components, depth first.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.CollectChildren(found, includeInactive);
            }
        }

        /// <summary>
        /// This object's and its ancestors' components, nearest first.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform cursor = transform; cursor != null; cursor = cursor.parent)
            {
                if (includeInactive || cursor.gameObject.activeInHierarchy)
                {
                    found.AddRange(cursor.gameObject._components.OfType<T>());
                }
            }
            return found.ToArray();
        }
    }

    /// <summary>
    /// A part of a GameObject; its name is the object's name.
    /// </summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentsInParent<T>(false).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInParent<T>(includeInactive);
        }
    }

    /// <summary>
    /// Position in the tree: the world position is the parent's position plus localPosition.
    /// </summary>
    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent
        {
            get { return _parent; }
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }

        public Vector3 InverseTransformPoint(Vector3 worldPosition)
        {
            return worldPosition - position;
        }
    }

    /// <summary>
    /// A scripted component: Engine calls its Awake, Update, LateUpdate, OnGUI, OnDisable and
    /// OnDestroy by name, as Unity does.
    /// </summary>
    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(routine);
        }
    }

    /// <summary>
    /// A running coroutine; yielding it waits until it ends.
    /// </summary>
    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal object waitingOn;
        internal bool done;
    }

    /// <summary>
    /// Yielded from a coroutine, resumes it once the given real seconds have passed.
    /// </summary>
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float until;

        public WaitForSecondsRealtime(float time)
        {
            until = Time.realtimeSinceStartup + time;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type, inactive ones too.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Engine.Live.OfType<T>().ToArray();
        }
    }
}
