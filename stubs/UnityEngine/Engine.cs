// Stand-in for the Unity engine (scene objects, components, rendering, time and input), not the real
// engine: only what the mod, its example and tests call. The host sets Time.deltaTime and Input.KeysDown.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static void Destroy(Object o) { if (o != null) o.Kill(); }
        public static void DestroyImmediate(Object o) { Destroy(o); }

        internal virtual void Kill() { destroyed = true; }

        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject g in GameObject.all)
                foreach (Component c in g.comps)
                    if (type.IsInstanceOfType(c)) found.Add(c);
            return found.ToArray();
        }

        // Jak w silniku: zniszczony obiekt jest rowny null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public enum PrimitiveType { Sphere, Cube }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> comps = new List<Component>();
        public readonly Transform transform;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool v) { activeSelf = v; }

        public T GetComponent<T>()
        {
            foreach (Component c in comps) if (c is T t) return t;
            return default(T);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            comps.Add(c);
            return c;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        // Obiekt ginie z dziecmi i skladnikami, i odlacza sie od rodzica.
        internal override void Kill()
        {
            base.Kill();
            all.Remove(this);
            foreach (Transform k in transform.kids.ToArray()) k.gameObject.Kill();
            transform.SetParent(null, false);
            foreach (Component c in comps) c.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        internal override void Kill()
        {
            base.Kill();
            gameObject.comps.Remove(this);
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        Transform par;
        internal readonly List<Transform> kids = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => par;
        public Transform root => par == null ? this : par.root;
        public int childCount => kids.Count;
        public Transform GetChild(int i) { return kids[i]; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position;
            Quaternion wr = rotation;
            if (par != null) par.kids.Remove(this);
            par = p;
            if (p != null) p.kids.Add(this);
            if (worldPositionStays && p != null)
            {
                localPosition = p.InverseTransformPoint(wp);
                localRotation = Quaternion.Inverse(p.rotation) * wr;
            }
        }

        public Vector3 position => par == null ? localPosition : par.TransformPoint(localPosition);
        public Quaternion rotation => par == null ? localRotation : par.rotation * localRotation;
        public Vector3 lossyScale => par == null ? localScale : Vector3.Scale(par.lossyScale, localScale);

        // Skala, obrot i przesuniecie kolejno w gore lancucha rodzicow.
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return par == null ? q : par.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (par != null) p = par.InverseTransformPoint(p);
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
    }

    public abstract class Collider : Component
    {
        public abstract Bounds bounds { get; }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float d = 2f * radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(transform.position, Vector3.one * d);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3[] c = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    c[i] = transform.TransformPoint(Vector3.Scale(size, new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2) - 0.5f)));
                return Bounds.Around(c);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    public class AudioSource : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public class Shader : Object
    {
        static readonly string[] known = { "Unlit/Color", "Sprites/Default", "Standard", "Legacy Shaders/Diffuse" };

        public static Shader Find(string name)
        {
            return Array.IndexOf(known, name) >= 0 ? new Shader { name = name } : null;
        }
    }

    public class Material : Object
    {
        public readonly Shader shader;
        public Color color = new Color(1f, 1f, 1f);

        public Material(Shader shader) { this.shader = shader; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        public Material sharedMaterial;
        Material own;

        // Wlasna kopia materialu tego renderera.
        public Material material
        {
            get
            {
                if (own == null || own != sharedMaterial)
                {
                    Material m = sharedMaterial;
                    own = sharedMaterial = new Material(m != null ? m.shader : null);
                    if (m != null) own.color = m.color;
                }
                return own;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        public void BakeMesh(Mesh mesh) { mesh.vertices = (Vector3[])sharedMesh.vertices.Clone(); }

        public Bounds bounds => Bounds.Around(Array.ConvertAll(sharedMesh.vertices, transform.TransformPoint));
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public enum KeyCode { F6, F7 }

    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return KeysDown.Contains(key); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
