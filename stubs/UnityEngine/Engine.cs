// Stand-in for the Unity engine: objects, components, transforms, input and resources; only what the game calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics.Vector3;
using Q = System.Numerics.Quaternion;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// This operator is false only for a null reference. Unity also makes a destroyed object
        /// false, but here a destroyed object stays true.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;

        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            Copy(original as GameObject ?? (original as Component).gameObject, map);
            foreach (var c in map.Values.OfType<MonoBehaviour>().ToList())
            {
                for (var t = c.GetType(); t != null; t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var copy))
                        {
                            f.SetValue(c, copy);
                        }
                    }
                }
                GameObject.Call(c, "Awake");
            }
            return (T)map[original];
        }

        static GameObject Copy(GameObject g, Dictionary<Object, Object> map)
        {
            var n = new GameObject(g.name) { layer = g.layer, active = g.active };
            var t = n.transform;
            (t.lp, t.lr, t.localScale) = (g.transform.lp, g.transform.lr, g.transform.localScale);
            map[g] = n;
            map[g.transform] = t;
            foreach (var c in g.components.Skip(1))
            {
                var k = c.Clone();
                k.gameObject = n;
                n.components.Add(k);
                map[c] = k;
            }
            foreach (var child in g.transform.children)
            {
                var cn = Copy(child.gameObject, map).transform;
                cn.p = t;
                t.children.Add(cn);
            }
            return n;
        }

        /// <summary>
        /// Unity's Destroy also accepts components and takes effect at the end of the frame. This
        /// stub casts to GameObject, so passing a component throws. It unparents the object and
        /// drops it from the scene at once.
        /// </summary>
        public static void Destroy(Object o)
        {
            var g = (GameObject)o;
            g.transform.parent = null;
            g.Remove();
        }

        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.scene.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
    }

    public class GameObject : Object
    {
        internal static List<GameObject> scene = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
            scene.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => active && scene.Contains(this) && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            // Awake runs on every AddComponent here, even under an inactive parent such as the
            // Prefabs holder; Unity delays Awake until the object is active in the hierarchy.
            Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() =>
            new[] { GetComponent<T>() }.Concat(transform.children.Select(c => c.gameObject.GetComponentInChildren<T>())).FirstOrDefault(c => c != null);

        internal void Remove()
        {
            scene.Remove(this);
            transform.children.ForEach(c => c.gameObject.Remove());
        }

        internal static void Call(Component c, string method) =>
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => GetComponent<T>() ?? (transform.parent == null ? default : transform.parent.GetComponentInParent<T>());
        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal Transform p;
        internal List<Transform> children = new List<Transform>();
        internal N lp;
        internal Q lr = Q.Identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        Q rotation
        {
            get => p == null ? lr : p.rotation * lr;
            set => lr = p == null ? value : Q.Inverse(p.rotation) * value;
        }

        public Transform parent
        {
            get => p;
            set
            {
                var (pos, rot) = (position, rotation);
                p?.children.Remove(this);
                p = value;
                p?.children.Add(this);
                (position, rotation) = (pos, rot);
            }
        }

        public Vector3 localPosition { get => lp; set => lp = value; }

        public Vector3 position
        {
            get => p == null ? lp : p.position + (Vector3)N.Transform(lp, p.rotation);
            set => lp = p == null ? value : N.Transform(value - p.position, Q.Inverse(p.rotation));
        }

        public Vector3 forward => N.Transform(N.UnitZ, rotation);

        public Vector3 eulerAngles
        {
            get
            {
                N f = forward, r = N.Transform(N.UnitX, rotation), u = N.Transform(N.UnitY, rotation);
                return new Vector3(Degrees(Math.Asin(Math.Clamp(-f.Y, -1, 1))), Degrees(Math.Atan2(f.X, f.Z)), Degrees(Math.Atan2(r.Y, u.Y)));
            }
            set => rotation = Euler(value);
        }

        public void LookAt(Vector3 target)
        {
            var d = (target - position).normalized;
            // Looking (almost) straight up or down leaves the yaw at 0.
            rotation = Q.CreateFromYawPitchRoll(d.x * d.x + d.z * d.z < 1e-8f ? 0 : MathF.Atan2(d.x, d.z), MathF.Asin(-d.y), 0);
        }

        public void Rotate(Vector3 euler) => rotation *= Euler(euler);

        static Q Euler(Vector3 e) => Q.CreateFromYawPitchRoll(e.y * MathF.PI / 180, e.x * MathF.PI / 180, e.z * MathF.PI / 180);

        static float Degrees(double radians)
        {
            // Angles are rounded to three decimals here, which Unity's eulerAngles does not do.
            var a = Math.Round(radians * 180 / Math.PI, 3);
            return (float)((a % 360 + 360) % 360);
        }
    }

    public class Camera : Behaviour { }
    public class Material : Object { }
    public class Sprite : Object { }

    public class MeshRenderer : Component
    {
        public Material material;
    }

    public struct LayerMask { }

    public static class Resources
    {
        public static Dictionary<string, Object> registered = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object => registered.GetValueOrDefault(path) as T;
    }

    public enum KeyCode { Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, E = 101, Q = 113 }

    public static class Input
    {
        public static Vector2 mouseScrollDelta;
        public static HashSet<int> mouseButtonsDown = new HashSet<int>();
        public static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetMouseButtonDown(int button) => mouseButtonsDown.Contains(button);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }
}

namespace UnityEngine.PlayerLoop
{
    // The engine's frame: Start once, then Update of every active, enabled MonoBehaviour; then the frame's input is spent.
    public static class EngineLoop
    {
        public static void NewScene() => GameObject.scene.Clear();

        public static void RunFrame()
        {
            var all = GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in all.Where(b => !b.started))
            {
                b.started = true;
                GameObject.Call(b, "Start");
            }
            foreach (var b in all.Where(b => b.enabled && b.gameObject.activeInHierarchy && b.gameObject.components.Contains(b)))
            {
                GameObject.Call(b, "Update");
            }
            Input.mouseScrollDelta = new Vector2();
            Input.mouseButtonsDown.Clear();
            Input.keysDown.Clear();
        }
    }
}
