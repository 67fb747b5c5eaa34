// Stand-in for the Unity engine (not Unity itself): objects, game objects, components and the
// behaviour messages that the player loop in Player.cs sends by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) Player.Destroy(obj);
        }

        public static void DontDestroyOnLoad(Object target) { }

        static bool Alive(Object value) { return !ReferenceEquals(value, null) && !value.destroyed; }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object left, Object right)
        {
            if (!Alive(left) || !Alive(right)) return Alive(left) == Alive(right);
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) { return !(left == right); }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return base.GetHashCode(); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get { return on; }
            set
            {
                if (on && !value && gameObject.activeInHierarchy) Player.Send(this, "OnDisable");
                on = value;
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        internal IEnumerable<Transform> Children => children;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>A root fills the screen, as an overlay canvas does; a child spans its anchors plus offsets.</summary>
        public Rect rect
        {
            get
            {
                if (!(parent is RectTransform outer)) return new Rect(0, 0, Screen.width, Screen.height);
                Rect area = outer.rect;
                float width = area.width * (anchorMax.x - anchorMin.x) + offsetMax.x - offsetMin.x;
                float height = area.height * (anchorMax.y - anchorMin.y) + offsetMax.y - offsetMin.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            Player.Add(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal IEnumerable<Component> Components => components.ToArray();

        public static GameObject Find(string name) { return Player.Find(name); }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(component => type.IsInstanceOfType(component) && !component.destroyed);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Awake is sent at once on an active object; a second component of a DisallowMultipleComponent type is refused.</summary>
        public Component AddComponent(Type type)
        {
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(type) != null)
            {
                Debug.LogError("Can't add component '" + type.Name + "' to " + name + " because it disallows multiple components.");
                return null;
            }
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (activeInHierarchy) Player.Send(component, "Awake");
            return component;
        }

        internal void Remove(Component component) { components.Remove(component); }

        /// <summary>Deactivating sends OnDisable to the enabled behaviours of this object and its children.</summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            if (wasActive && !value) Player.Disable(this);
        }
    }
}
