// Stand-in for the Unity engine (not rebuilt): scene objects, their components, behaviours,
// physics bodies and renderers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// A destroyed object equals null and converts to false, as in Unity.
    /// </summary>
    public class Object
    {
        public string name;

        internal virtual bool destroyed => false;

        static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unlike Unity, which gives the copy the original's name with a "(Clone)" suffix and also
        /// copies its child objects, this stub keeps the same name and copies only the object's own
        /// components.
        /// </summary>
        public static GameObject Instantiate(GameObject original) => original.Clone();

        /// <summary>
        /// The active objects of the scene and their components that are of the type.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type) =>
            Engine.objects.Where(g => g.activeSelf).SelectMany(g => g.components.Prepend<Object>(g))
                .Where(type.IsInstanceOfType).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dead;

        public GameObject(string name) {
            this.name = name;
            AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        internal override bool destroyed => dead;
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];

        public void SetActive(bool value) { activeSelf = value; }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        T Attach<T>(T component) where T : Component {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>
        /// A copy with its transform and components and their field values.
        /// </summary>
        internal GameObject Clone() {
            GameObject copy = new GameObject(name);
            copy.components.Clear();
            foreach(Component component in components) {
                copy.Attach(component.Clone());
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal override bool destroyed => gameObject.dead;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    /// <summary>
    /// Positions and rotations are world values; a parent is only remembered.
    /// </summary>
    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent { get; private set; }

        public Vector3 forward {
            get => rotation * new Vector3(0, 0, 1);
            set => rotation = Quaternion.LookRotation(value);
        }

        public void SetParent(Transform p) { parent = p; }

        /// <summary>
        /// The worldUp argument is ignored here, unlike Unity, which uses it to set the up
        /// direction of the resulting rotation.
        /// </summary>
        public void LookAt(Transform target, Vector3 worldUp) { rotation = Quaternion.LookRotation(target.position - position); }

        public void Rotate(Vector3 axis, float angle) { rotation = rotation * Quaternion.AngleAxis(angle, axis); }

        public void Rotate(float xAngle, float yAngle, float zAngle) { rotation = rotation * Quaternion.Euler(xAngle, yAngle, zAngle); }

        public void Translate(float x, float y, float z) { position = position + rotation * new Vector3(x, y, z); }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>
        /// Runs to the first yield at once; the engine's frames resume it.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) { Engine.Resume(this, routine); }

        internal override Component Clone() {
            MonoBehaviour copy = (MonoBehaviour)base.Clone();
            copy.started = false;
            return copy;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public enum RigidbodyConstraints { None, FreezePositionY }

    /// <summary>
    /// Mass 1 and no gravity; position and rotation are the transform's.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public RigidbodyConstraints constraints;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddRelativeForce(Vector3 force) { velocity = velocity + rotation * force * Time.deltaTime; }
    }

    /// <summary>
    /// The box of position plus or minus localScale / 2.
    /// </summary>
    public class BoxCollider : Component { }

    public class Collision { }

    public class Material
    {
        public Color color = Color.white;
        public Texture2D mainTexture;

        internal Material Copy() => (Material)MemberwiseClone();
    }

    public class Renderer : Component
    {
        /// <summary>
        /// The material cannot be replaced from outside in this stub, unlike Unity, where
        /// Renderer.material also has a public setter.
        /// </summary>
        public Material material { get; private set; } = new Material();

        internal override Component Clone() {
            Renderer copy = (Renderer)base.Clone();
            copy.material = material.Copy();
            return copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Sprite
    {
        /// <summary>
        /// This stub ignores every argument and returns an empty sprite, unlike Unity, which builds
        /// a sprite from the given rect of the texture with that pivot and pixels per unit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }
}
