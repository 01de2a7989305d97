// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): object lifetime, the
// GameObject hierarchy and its messages, the frame loop, textures, meshes, renderers, raycasts, a
// camera and audio state. Nothing is drawn or heard; each part keeps what it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine {
    public class Object {
        bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null and is false, as in the engine.
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => !a && !b || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// In the engine, Destroy with no delay only marks the object and finishes at the end of
        /// the frame. Here it is released at once, so OnDisable and OnDestroy run inside this call
        /// and the object tests false on the next line.
        /// </summary>
        public static void Destroy(Object obj, float t = 0) {
            if (!obj) return;
            if (t > 0) EngineLoop.pendingDestroys.Add((obj, Time.time + t));
            else obj.Release();
        }

        internal virtual void Release() => destroyed = true;

        // Copies the fields into a new object, which is how a ScriptableObject is instantiated.
        public static T Instantiate<T>(T original) where T : ScriptableObject {
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// An empty body: the engine would move the object into a scene that survives loads, but
        /// here EngineLoop.DestroyAll still destroys it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        bool selfActive = true;
        SceneManagement.Scene ownScene;

        public GameObject(string name = "New Game Object") {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.gameObjects.Add(this);
        }

        public int layer;
        public Transform transform { get; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public SceneManagement.Scene scene {
            get => transform.parent ? transform.parent.gameObject.scene : ownScene;
            internal set => ownScene = value;
        }

        public T AddComponent<T>() where T : Component, new() {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour) {
                EngineLoop.behaviours.Add(behaviour);
                // Awake is sent even when the GameObject is inactive, unlike the engine, which
                // waits until the object is first activated.
                behaviour.Send("Awake");
                behaviour.Refresh();
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        public void SetActive(bool value) {
            if (selfActive == value) return;
            selfActive = value;
            RefreshTree();
        }

        // Sends OnEnable or OnDisable to every behaviour below whose active state has changed.
        internal void RefreshTree() {
            foreach (var behaviour in components.OfType<Behaviour>().ToArray()) behaviour.Refresh();
            foreach (var child in transform.children.ToArray()) child.gameObject.RefreshTree();
        }

        internal override void Release() {
            foreach (var child in transform.children.ToArray()) child.gameObject.Release();
            foreach (var component in components.ToArray()) component.Release();
            transform.SetParent(null, false);
            EngineLoop.gameObjects.Remove(this);
            base.Release();
        }
    }

    public class Component : Object {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Messages are found by name on the class and its bases, private ones too.
        internal void Send(string message) {
            if (!messages.TryGetValue((GetType(), message), out var method)) {
                for (var type = GetType(); type != null && method == null; type = type.BaseType) {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(GetType(), message)] = method;
            }
            method?.Invoke(this, null);
        }

        internal override void Release() {
            if (this is Behaviour behaviour && behaviour.live) {
                behaviour.live = false;
                Send("OnDisable");
            }
            if (this is MonoBehaviour) Send("OnDestroy");
            gameObject.components.Remove(this);
            base.Release();
        }
    }

    public class Behaviour : Component {
        bool on = true;
        internal bool live;

        public bool enabled {
            get => on;
            set {
                on = value;
                Refresh();
            }
        }

        public bool isActiveAndEnabled => on && this && gameObject.activeInHierarchy;

        internal void Refresh() {
            if (live == isActiveAndEnabled) return;
            live = !live;
            Send(live ? "OnEnable" : "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent {
            get => parentTransform;
            set => SetParent(value);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true) {
            var worldPosition = position;
            var worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
            gameObject.RefreshTree();
        }

        public Vector3 position {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point) {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point) {
            var local = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(point) : point) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        /// <summary>
        /// Matches only a direct child's exact name. The engine's Transform.Find also accepts
        /// slash-separated paths such as "a/b".
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);
    }

    public static class Time {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// The engine keeps its fixed timestep apart from the frame time and may run FixedUpdate
        /// zero or more times a frame. Here Advance sets it to each frame's seconds, and RunFrame
        /// sends FixedUpdate exactly once.
        /// </summary>
        public static float fixedDeltaTime { get; private set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds) {
            frameCount++;
            fixedDeltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
        }
    }

    // Stand-in only: the engine's player loop, run one frame at a time by the caller.
    public static class EngineLoop {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<(Object target, float at)> pendingDestroys = new List<(Object, float)>();

        public static void RunFrame(float seconds = 0.02f) {
            Time.Advance(seconds);
            behaviours.RemoveAll(behaviour => !behaviour);
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" }) {
                foreach (var behaviour in behaviours.ToArray()) {
                    if (behaviour.isActiveAndEnabled) behaviour.Send(message);
                }
            }
            foreach (var due in pendingDestroys.Where(pending => pending.at <= Time.time).ToArray()) {
                pendingDestroys.Remove(due);
                Object.Destroy(due.target);
            }
        }

        // Ends the scene: every GameObject is destroyed.
        public static void DestroyAll() {
            foreach (var gameObject in gameObjects.ToArray()) Object.Destroy(gameObject);
        }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Texture2D : Object {
        Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false) {
            Reinitialize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public bool isReadable { get; private set; } = true;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        internal void Reinitialize(int width, int height) {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, width, height, colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors) {
            for (var row = 0; row < blockHeight; row++) Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => isReadable &= !makeNoLongerReadable;
    }

    public static class ImageConversion {
        // Decodes PNG and the other formats StbImageSharp reads; rows are kept bottom-up.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false) {
            Color32[] pixels;
            ImageResult image;
            try {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                pixels = new Color32[image.Width * image.Height];
                for (var i = 0; i < pixels.Length; i++) {
                    var source = ((image.Height - 1 - i / image.Width) * image.Width + i % image.Width) * 4;
                    pixels[i] = new Color32(image.Data[source], image.Data[source + 1], image.Data[source + 2], image.Data[source + 3]);
                }
            }
            catch (Exception) {
                return false;
            }
            tex.Reinitialize(image.Width, image.Height);
            tex.SetPixels32(pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }

    public sealed class Sprite : Object {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0,
                                    SpriteMeshType meshType = SpriteMeshType.Tight) {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed class Mesh : Object {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public bool isReadable = true;

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The channel argument is ignored, so every call replaces uv. The engine writes the given
        /// UV channel. SetTriangles below likewise ignores its submesh.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;

        public void RecalculateNormals() {
            normals = new Vector3[vertices.Length];
            for (var i = 0; i + 2 < triangles.Length; i += 3) {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                normals[a] += normal;
                normals[b] += normal;
                normals[c] += normal;
            }
            for (var i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        }
    }

    public sealed class Shader : Object {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name) {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object {
        public Material(Shader shader) => this.shader = shader;

        public Material(Material source) {
            shader = source.shader;
            mainTexture = source.mainTexture;
            name = source.name;
        }

        public Shader shader;
        public Texture2D mainTexture;
    }

    public sealed class MaterialPropertyBlock {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var value) ? value : 0;
    }

    public class Renderer : Component {
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        public bool enabled = true;
        public Material sharedMaterial;
        public int sortingOrder;

        public void GetPropertyBlock(MaterialPropertyBlock dest) => Copy(properties, dest);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => Copy(properties, this.properties);

        static void Copy(MaterialPropertyBlock from, MaterialPropertyBlock to) {
            to.floats.Clear();
            foreach (var entry in from.floats) to.floats[entry.Key] = entry.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public sealed class MeshFilter : Component {
        public Mesh sharedMesh;
    }

    // A box, axis-aligned in world space, around its centre offset from the transform.
    public class Collider : Component {
        internal static readonly List<Collider> all = new List<Collider>();

        public Collider() => all.Add(this);

        public bool enabled = true;
        public Vector3 center;
        public Vector3 size = Vector3.one;
        /// <summary>
        /// The box uses size as given, with neither the transform's rotation nor its scale. The
        /// engine's box collider turns and scales with its transform.
        /// </summary>
        public Bounds bounds => new Bounds(transform.TransformPoint(center), size);
    }

    public struct RaycastHit {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics {
        // Reports the nearest box the ray enters within maxDistance; boxes holding the origin are passed.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
            hitInfo = default;
            var ray = direction.normalized;
            Collider.all.RemoveAll(collider => !collider);
            foreach (var collider in Collider.all) {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || (layerMask & 1 << collider.gameObject.layer) == 0) continue;
                var box = collider.bounds;
                float near = 0, far = maxDistance;
                var normal = Vector3.zero;
                for (var axis = 0; axis < 3 && near <= far; axis++) {
                    if (Mathf.Abs(ray[axis]) < 1e-8f) {
                        if (origin[axis] < box.min[axis] || origin[axis] > box.max[axis]) far = -1;
                        continue;
                    }
                    var entry = ((ray[axis] > 0 ? box.min : box.max)[axis] - origin[axis]) / ray[axis];
                    var exit = ((ray[axis] > 0 ? box.max : box.min)[axis] - origin[axis]) / ray[axis];
                    if (entry > near) {
                        near = entry;
                        normal = Vector3.zero;
                        normal[axis] = -Mathf.Sign(ray[axis]);
                    }
                    far = Mathf.Min(far, exit);
                }
                if (near > far || normal == Vector3.zero) continue;
                hitInfo = new RaycastHit { point = origin + ray * near, normal = normal, distance = near, collider = collider };
                maxDistance = near;
            }
            return hitInfo.collider;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask);
    }

    // An orthographic camera looking along its transform's forward.
    public sealed class Camera : Behaviour {
        static readonly List<Camera> all = new List<Camera>();

        public Camera() => all.Add(this);

        public float orthographicSize = 5;
        public float aspect = 16 / 9f;
        /// <summary>
        /// The engine returns the first enabled camera tagged MainCamera. Here it takes the first
        /// active, enabled camera built, whatever its tag.
        /// </summary>
        public static Camera main => all.FirstOrDefault(camera => camera && camera.isActiveAndEnabled);

        public Vector3 WorldToViewportPoint(Vector3 position) {
            var local = transform.InverseTransformPoint(position);
            return new Vector3(local.x / (2 * orthographicSize * aspect) + 0.5f, local.y / (2 * orthographicSize) + 0.5f, local.z);
        }
    }

    public sealed class AudioClip : Object {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples) {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour {
        float endsAt = -1;

        public AudioClip clip;
        public float volume = 1;
        public float panStereo;
        /// <summary>
        /// Never read: this stub plays nothing on enable, unlike the engine, which starts the clip
        /// when the source is enabled.
        /// </summary>
        public bool playOnAwake = true;
        public int priority = 128;
        public bool isPlaying => clip && Time.time < endsAt;

        public void Play() => endsAt = Time.time + (clip ? clip.length : 0);
    }

    public static class AudioListener {
        public static bool pause;
        public static float volume = 1;
    }
}

namespace UnityEngine.SceneManagement {
    public struct Scene {
        public string name;
    }

    public static class SceneManager {
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;
    }
}
