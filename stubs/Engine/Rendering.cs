// Stand-in for the engine's rendering types: renderers, meshes with CPU skinning, materials as
// property bags, textures, sprites, particle systems as plain data, lights, cameras, gradients
// and the animator. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader carrying the given name, even when no shader has that name;
        /// Unity returns null in that case.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            foreach (var pair in source.properties) properties[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }
        protected internal override Object Copy() => new Material(this);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// True only for properties set on this material or copied from its source; Unity asks the
        /// shader, so there a declared property counts even if it was never set.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal void CopyTo(MaterialPropertyBlock dest) { foreach (var pair in values) dest.values[pair.Key] = pair.Value; }
        public void Clear() => values.Clear();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] materials = new Material[0];
        // Replaced, never edited in place, so copies made by Instantiate may share it.
        private MaterialPropertyBlock block;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set { materials = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1]; materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])(value ?? new Material[0]).Clone(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new MaterialPropertyBlock(); properties?.CopyTo(block); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); block?.CopyTo(dest); }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] bones_ = new Transform[0];
        /// <summary>
        /// Nothing in the class writes this array, so GetBlendShapeWeight reads 0 for every index
        /// and BakeMesh adds no blend shape deltas; Unity returns the weight last set on the
        /// renderer.
        /// </summary>
        private float[] blendShapeWeights = new float[0];
        public Mesh sharedMesh;
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public Transform[] bones { get => (Transform[])bones_.Clone(); set => bones_ = (Transform[])(value ?? new Transform[0]).Clone(); }
        public float GetBlendShapeWeight(int index) => index < blendShapeWeights.Length ? blendShapeWeights[index] : 0f;
        /// <summary>Linear skinning of the current pose (blend shapes at their current weights),
        /// expressed in this transform's space with its scale left applied.</summary>
        public void BakeMesh(Mesh mesh)
        {
            var source = sharedMesh;
            if (!source) { mesh.Clear(); return; }
            var vertices = source.vertices;
            for (int shape = 0; shape < source.blendShapeCount; shape++) source.AddBlendShapeDeltas(shape, GetBlendShapeWeight(shape), vertices);
            var weights = source.boneWeights; var bindposes = source.bindposes;
            bool skinned = bindposes.Length > 0 && weights.Length == vertices.Length;
            var skin = new Matrix4x4[bindposes.Length];
            for (int b = 0; b < skin.Length; b++) skin[b] = b < bones_.Length && bones_[b] ? bones_[b].localToWorldMatrix * bindposes[b] : transform.localToWorldMatrix;
            var toBaked = Matrix4x4.Scale(transform.localScale) * transform.worldToLocalMatrix;
            for (int i = 0; i < vertices.Length; i++)
            {
                var v = vertices[i];
                Vector3 world;
                if (!skinned) world = transform.localToWorldMatrix.MultiplyPoint3x4(v);
                else
                {
                    var w = weights[i];
                    world = skin[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0;
                    if (w.weight1 > 0f) world += skin[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1;
                    if (w.weight2 > 0f) world += skin[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2;
                    if (w.weight3 > 0f) world += skin[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
                }
                vertices[i] = toBaked.MultiplyPoint3x4(world);
            }
            mesh.Clear();
            mesh.vertices = vertices; mesh.uv = source.uv; mesh.triangles = source.triangles;
            mesh.RecalculateBounds();
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        private sealed class Frame { public float weight; public Vector3[] vertices, normals, tangents; }
        private Vector3[] vertices_ = new Vector3[0];
        private Vector2[] uv_ = new Vector2[0];
        private int[] triangles_ = new int[0];
        private Matrix4x4[] bindposes_ = new Matrix4x4[0];
        private BoneWeight[] boneWeights_ = new BoneWeight[0];
        private readonly List<(string name, List<Frame> frames)> shapes = new List<(string, List<Frame>)>();
        private static T[] Copy<T>(T[] array) => array == null ? new T[0] : (T[])array.Clone();
        public Vector3[] vertices { get => Copy(vertices_); set => vertices_ = Copy(value); }
        public Vector2[] uv { get => Copy(uv_); set => uv_ = Copy(value); }
        public int[] triangles { get => Copy(triangles_); set => triangles_ = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(bindposes_); set => bindposes_ = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(boneWeights_); set => boneWeights_ = Copy(value); }
        public int vertexCount => vertices_.Length;
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (vertices_.Length == 0) { bounds = default; return; }
            Vector3 min = vertices_[0], max = vertices_[0];
            foreach (var v in vertices_) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        public void Clear() { vertices_ = new Vector3[0]; uv_ = new Vector2[0]; triangles_ = new int[0]; boneWeights_ = new BoneWeight[0]; bindposes_ = new Matrix4x4[0]; shapes.Clear(); }
        public int blendShapeCount => shapes.Count;
        public string GetBlendShapeName(int shapeIndex) => shapes[shapeIndex].name;
        public int GetBlendShapeIndex(string name) => shapes.FindIndex(s => s.name == name);
        public int GetBlendShapeFrameCount(int shapeIndex) => shapes[shapeIndex].frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => shapes[shapeIndex].frames[frameIndex].weight;
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = shapes[shapeIndex].frames[frameIndex];
            Array.Copy(frame.vertices, deltaVertices, frame.vertices.Length);
            if (deltaNormals != null) Array.Copy(frame.normals, deltaNormals, frame.normals.Length);
            if (deltaTangents != null) Array.Copy(frame.tangents, deltaTangents, frame.tangents.Length);
        }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != vertices_.Length) throw new ArgumentException("Blend shape deltas must match the vertex count: " + shapeName);
            int index = GetBlendShapeIndex(shapeName);
            if (index < 0) { shapes.Add((shapeName, new List<Frame>())); index = shapes.Count - 1; }
            var frames = shapes[index].frames;
            if (frames.Count > 0 && frameWeight <= frames[^1].weight) throw new ArgumentException("Blend shape frame weights must increase: " + shapeName);
            var none = new Vector3[deltaVertices.Length];
            frames.Add(new Frame { weight = frameWeight, vertices = Copy(deltaVertices), normals = Copy(deltaNormals ?? none), tangents = Copy(deltaTangents ?? none) });
        }
        public void ClearBlendShapes() => shapes.Clear();
        /// <summary>Adds a shape's position deltas at a weight, interpolating between its frames
        /// (from zero up to the first frame).</summary>
        internal void AddBlendShapeDeltas(int shapeIndex, float weight, Vector3[] target)
        {
            var frames = shapes[shapeIndex].frames;
            if (weight == 0f || frames.Count == 0) return;
            int upper = frames.FindIndex(f => f.weight >= weight);
            if (upper < 0) upper = frames.Count - 1;
            Frame high = frames[upper], low = upper > 0 ? frames[upper - 1] : null;
            float lowWeight = low?.weight ?? 0f, t = (weight - lowWeight) / (high.weight - lowWeight);
            for (int i = 0; i < target.Length; i++) target[i] += (low == null ? Vector3.zero : low.vertices[i]) * (1 - t) + high.vertices[i] * t;
        }
        protected internal override Object Copy()
        {
            var copy = new Mesh { name = name, vertices_ = Copy(vertices_), uv_ = Copy(uv_), triangles_ = Copy(triangles_), bindposes_ = Copy(bindposes_), boneWeights_ = Copy(boneWeights_), bounds = bounds };
            foreach (var (shapeName, frames) in shapes)
                copy.shapes.Add((shapeName, frames.Select(f => new Frame { weight = f.weight, vertices = Copy(f.vertices), normals = Copy(f.normals), tangents = Copy(f.tangents) }).ToList()));
            return copy;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        /// <summary>
        /// The format and mip chain arguments are ignored, and pixels are kept as Color32 whatever
        /// the format; Unity honours the requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        private Color32[] Readable => pixels ?? throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        public void SetPixels(Color[] colors) { var p = Readable; if (colors.Length != p.Length) throw new ArgumentException("SetPixels: wrong pixel count"); for (int i = 0; i < p.Length; i++) p[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { var p = Readable; if (colors.Length != p.Length) throw new ArgumentException("SetPixels32: wrong pixel count"); Array.Copy(colors, p, p.Length); }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { _ = Readable; if (makeNoLongerReadable) pixels = null; }
        /// <summary>Replaces size and pixels (rows bottom to top), as an image decode does.</summary>
        internal void Load(int width, int height, Color32[] data) { this.width = width; this.height = height; pixels = data; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        /// <summary>
        /// pixelsPerUnit is ignored here, while Unity keeps it on the sprite; the pivot is stored
        /// in pixels, as Unity reports it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), };
    }

    public enum GradientMode { Blend, Fixed }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        internal Gradient Clone() => new Gradient { colors = colors, alphas = alphas, mode = mode };
    }

    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        private Gradient gradient = new Gradient();
        public bool useWorldSpace = true, loop;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public Gradient colorGradient { get => gradient.Clone(); set => gradient = value.Clone(); }
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    /// <summary>Its trail points are not recorded: Clear has nothing to drop.</summary>
    public class TrailRenderer : Renderer
    {
        private Gradient gradient = new Gradient();
        public float time = 5f, minVertexDistance = .1f, widthMultiplier = 1f;
        public bool emitting = true, autodestruct;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0, 1));
        public Gradient colorGradient { get => gradient.Clone(); set => gradient = value.Clone(); }
        public void Clear() { }
    }

    public sealed class Light : Behaviour { public Color color = Color.white; public float intensity = 1f; }
    public sealed class LODGroup : Component { }

    public sealed class Camera : Behaviour
    {
        /// <summary>The live, enabled camera tagged "MainCamera", else the first live one.</summary>
        public static Camera main
        {
            get
            {
                var cameras = FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
                // Falls back to the first enabled camera when none is tagged MainCamera; Unity
                // returns null in that case.
                return cameras.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? cameras.FirstOrDefault();
            }
        }
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Mesh, ConeVolume, Circle, SingleSidedEdge, MeshRenderer, SkinnedMeshRenderer }

    /// <summary>Particles are not simulated: the system keeps whether it plays and emits.
    /// Modules are views that write through to it.</summary>
    public sealed class ParticleSystem : Component
    {
        private bool started, emitting_;
        private bool playOnAwake = true, emissionEnabled = true, overLifetimeEnabled, bySpeedEnabled;
        private int maxParticles = 1000;
        private float simulationSpeed = 1f, startLifetime = 5f, startSize = 1f, rateOverTimeMultiplier = 10f;
        private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        private MinMaxGradient startColor = new MinMaxGradient(Color.white), overLifetimeColor = new MinMaxGradient(new Gradient()), bySpeedColor = new MinMaxGradient(new Gradient());
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private SkinnedMeshRenderer shapeRenderer;

        public bool isEmitting => started ? emitting_ : playOnAwake && gameObject.activeInHierarchy;
        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) { s.started = true; s.emitting_ = true; } }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // stopBehavior is ignored, and since no particles are kept there is nothing to clear;
            // in Unity StopEmittingAndClear also removes the live particles.
            foreach (var s in Systems(withChildren)) { s.started = true; s.emitting_ = false; }
        }
        public void Clear(bool withChildren = true) { }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public float startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public float startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }
        public struct EmissionModule
        {
            private readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTimeMultiplier; set => s.rateOverTimeMultiplier = value; }
        }
        public struct ShapeModule
        {
            private readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.shapeRenderer; set => s.shapeRenderer = value; }
        }
        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.overLifetimeEnabled; set => s.overLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.overLifetimeColor; set => s.overLifetimeColor = value; }
        }
        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem s; internal ColorBySpeedModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.bySpeedEnabled; set => s.bySpeedEnabled = value; }
            public MinMaxGradient color { get => s.bySpeedColor; set => s.bySpeedColor = value; }
        }

        public struct MinMaxGradient
        {
            private Gradient gradientMin_, gradientMax_;
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax_ = gradient?.Clone(); }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin_ = min?.Clone(); gradientMax_ = max?.Clone(); }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax_?.Clone(); set => gradientMax_ = value?.Clone(); }
            public Gradient gradientMin { get => gradientMin_?.Clone(); set => gradientMin_ = value?.Clone(); }
            public Gradient gradientMax { get => gradientMax_?.Clone(); set => gradientMax_ = value?.Clone(); }
        }
    }

    /// <summary>Holds the states and layers its prefab lists; Play records the state and
    /// normalized time per layer and Update advances that time. The placeholder clips hold the
    /// rest pose, so Update writes it back to the skinned renderers' bones under the animator.</summary>
    public sealed class Animator : Behaviour
    {
        private Transform[] bones;
        private Vector3[] restPositions;
        private Quaternion[] restRotations;
        private string[] states = new string[0], layers = { "Base Layer" };
        private int[] current = new int[1];
        private float[] times = new float[1], weights = { 1f };
        public float speed = 1f;
        internal void Setup(string[] stateNames, string[] layerNames)
        {
            states = stateNames;
            layers = layerNames.Length > 0 ? layerNames : new[] { "Base Layer" };
            current = new int[layers.Length]; times = new float[layers.Length];
            weights = layers.Select((_, i) => i == 0 ? 1f : 0f).ToArray();
        }
        /// <summary>32-bit FNV-1a of the name.</summary>
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
        public int GetLayerIndex(string layerName) => Array.IndexOf(layers, layerName);
        public void SetLayerWeight(int layerIndex, float weight) => weights[layerIndex] = weight;
        /// <summary>
        /// The layer index is only range-checked, so any listed state matches on any layer; Unity
        /// looks for the state on that layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => layerIndex >= 0 && layerIndex < layers.Length && states.Any(s => StringToHash(s) == stateID);
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            // A negative layer always means layer 0 here; Unity instead plays the first state with
            // that name or hash.
            if (layer < 0) layer = 0;
            if (!HasState(layer, stateNameHash)) { Debug.LogWarning("Animator.Play: state could not be found (" + stateNameHash + ")"); return; }
            current[layer] = stateNameHash;
            times[layer] = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }
        /// <summary>Advances every layer's normalized time by deltaTime × speed (clips of one second).</summary>
        public void Update(float deltaTime)
        {
            for (int i = 0; i < times.Length; i++) times[i] += deltaTime * speed;
            if (bones == null)
            {
                bones = GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r => r.bones).Where(b => b && b.IsChildOf(transform)).Distinct().ToArray();
                restPositions = bones.Select(b => b.localPosition).ToArray(); restRotations = bones.Select(b => b.localRotation).ToArray();
            }
            for (int i = 0; i < bones.Length; i++) if (bones[i]) bones[i].SetLocalPositionAndRotation(restPositions[i], restRotations[i]);
        }
        public string CurrentStateName(int layer) => states.FirstOrDefault(s => StringToHash(s) == current[layer]);
        public float CurrentStateTime(int layer) => times[layer];
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
