// Stand-in for the Unity engine (assembly UnityEngine). Not the engine: a plain scene of GameObjects and
// components in memory, with only the members that the three parts and the other stand-ins reach.
// Objects handed to an asset bundle (EngineHost.LoadAssetBundle) are assets: outside the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// An in-memory scene that stands in for the engine. Every object joins a live list when it is
    /// created and leaves it when destroyed. Destroyed objects compare equal to null. Instantiate
    /// copies a whole tree and points references inside the tree at the copies.
    /// </summary>
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = string.Empty;
        internal bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get => GetName(); set => SetName(value); }

        internal virtual string GetName() => _name;

        internal virtual void SetName(string value) => _name = value ?? string.Empty;

        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unity keeps the original's local offset under the new parent, but this stub puts the
            // copy exactly at the parent's world position and rotation.
            return Place(original, parent, parent.position, parent.rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Place(original, null, position, rotation);
        }

        private static T Place<T>(T original, Transform parent, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Only a GameObject or a component can be instantiated.");
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            copy.transform.parent = parent;
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)map[original];
        }

        public static void Destroy(Object obj)
        {
            // Unity waits until the end of the frame to destroy an object, but this stub destroys
            // it at once, so the object compares equal to null right after the call.
            if (obj != null) obj.DestroyNow();
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj != null) EngineHost.DestroyLater(obj, Time.time + t);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return Live.Where(o => type.IsInstanceOfType(o) && InActiveScene(o)).ToArray();
        }

        public static Object FindObjectOfType(Type type)
        {
            return FindObjectsOfType(type).FirstOrDefault();
        }

        private static bool InActiveScene(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            return go != null && go.scene.IsValid() && go.activeInHierarchy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene = true;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public Scene scene => new Scene(inScene && !destroyed);

        public bool activeInHierarchy => !destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once, whatever its access; an exception in it reaches the caller.
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            // Unity runs Awake only when the object is active, but here it runs even on an
            // inactive object.
            MethodInfo awake = EngineHost.FindMessage(componentType, "Awake");
            try
            {
                awake?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren(typeof(T), includeInactive).OfType<T>().FirstOrDefault();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(type, includeInactive, found);
            return found.ToArray();
        }

        private void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.Where(type.IsInstanceOfType));
            foreach (Transform child in transform.children.ToList())
                child.gameObject.Collect(type, includeInactive, found);
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        // Copies this object, its children and their components; references to objects inside the
        // copied tree point at the copies, as Unity's Instantiate does.
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneNode(map, pairs);
            foreach (KeyValuePair<Component, Component> pair in pairs)
            {
                for (Type t = pair.Key.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                {
                    // Every instance field is copied here, private ones too, while Unity's
                    // Instantiate copies only serialized fields.
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(pair.Value, MapValue(field.GetValue(pair.Key), map));
                }
            }
            return root;
        }

        private GameObject CloneNode(Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject copy = new GameObject(name);
            copy._active = _active;
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (Component component in components.Where(c => !(c is Transform)))
            {
                // No Awake runs on the clones here, unlike Unity, which calls it on an active
                // instantiated object.
                Component cloned = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(cloned);
                map[component] = cloned;
                pairs.Add(new KeyValuePair<Component, Component>(component, cloned));
            }
            foreach (Transform child in transform.children.ToList())
                child.gameObject.CloneNode(map, pairs).transform.parent = copy.transform;
            return copy;
        }

        private static object MapValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out Object mapped)) return mapped;
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(MapValue(item, map));
                return copy;
            }
            return value;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToList())
                child.gameObject.DestroyNow();
            foreach (Component component in components.ToList())
                component.DestroyNow();
            transform.parent = null;
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        internal override string GetName() => (object)owner != null ? owner.name : base.GetName();

        internal override void SetName(string value)
        {
            if ((object)owner != null) owner.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        internal override void DestroyNow()
        {
            owner?.components.Remove(this);
            base.DestroyNow();
        }
    }

    // Positions and rotations are world values; a parent does not carry its children along.
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) => EngineHost.StartRoutine(this, routine);
    }

    public class Camera : Component
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, no Awake or OnEnable runs on the new instance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        internal readonly List<Object> assets = new List<Object>();

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.Where(b => b != null).ToArray();

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().Where(a => a != null).ToArray();
    }

    public static class Resources
    {
        // Every live object of the type: in the scene, inactive, or an asset.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid)
        {
            _valid = valid;
        }

        public bool IsValid() => _valid;
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Component
    {
        public bool Warp(Vector3 newPosition)
        {
            // Unity's Warp fails and returns false when no navigation mesh is near, but this stub
            // always moves the transform and returns true.
            transform.position = newPosition;
            return true;
        }
    }
}
