// A plain stand-in for the Unity scene objects that the scripts and the example host use; it is
// not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Copies the original's whole GameObject, every component and child object, and points
        /// each field of the copies that pointed into the original at the matching copy. The copy
        /// is placed, made a child of parent, and the copy of original is returned.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = source.Copy(copies);

            foreach (Object part in copies.Values)
            {
                for (Type type = part.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(part) is Object target && copies.TryGetValue(target, out Object match))
                        {
                            field.SetValue(part, match);
                        }
                    }
                }
            }

            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.transform.parent = parent;
            return (T)copies[original];
        }

        /// <summary>
        /// Takes a GameObject out of its parent's children at once, where Unity waits for the end
        /// of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
            }
        }
    }

    public class GameObject : Object
    {
        public string name;

        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        internal GameObject Copy(Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(name);
            copy.activeSelf = activeSelf;
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            copies[this] = copy;
            copies[transform] = copy.transform;

            foreach (Component component in components)
            {
                Component componentCopy = component.CopyTo(copy);
                copy.components.Add(componentCopy);
                copies[component] = componentCopy;
            }

            foreach (Transform child in transform)
            {
                child.gameObject.Copy(copies).transform.parent = copy.transform;
            }

            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal Component CopyTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    /// <summary>
    /// Position and rotation are kept as given; there is no local space. Enumerating a transform
    /// gives its children, as in Unity.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        public Vector3 position;
        public Quaternion rotation;

        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                parentTransform?.children.Add(this);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return children.GetEnumerator();
        }
    }

    public class RectTransform : Component
    {
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Color[] colors = new Color[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;

        private Mesh instance;

        /// <summary>
        /// On first use this filter gets its own copy of the shared mesh, which then becomes its
        /// shared mesh, so changing it leaves other filters alone.
        /// </summary>
        public Mesh mesh
        {
            get
            {
                if (instance == null)
                {
                    instance = new Mesh { vertices = (Vector3[])sharedMesh.vertices.Clone(), colors = (Color[])sharedMesh.colors.Clone() };
                    sharedMesh = instance;
                }
                return instance;
            }
        }
    }
}
