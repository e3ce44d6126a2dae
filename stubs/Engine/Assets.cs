// Stand-in for the engine's assets: text assets, PNG decoding and the asset bundle, which here is
// a folder of "<key>.txt" text assets and "<key>.prefab.json" prefabs (JSON node trees).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            // Any format this decoder reads is accepted, and every image comes out with four
            // channels, whereas Unity's LoadImage takes only PNG and JPEG data.
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            // The decoder gives rows top to bottom; textures keep them bottom to top.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.Load(w, h, markNonReadable ? null : pixels);
            return true;
        }
    }

    public sealed class AssetBundle : Object
    {
        private string folder;
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        /// <summary>
        /// A missing path gives null here with nothing logged, and loading the same path twice
        /// gives a second bundle. Unity's LoadFromFile logs an error when it fails, and it refuses
        /// a bundle whose contents are already loaded.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => Directory.Exists(path) ? new AssetBundle { folder = path, name = Path.GetFileName(path) } : null;
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        /// <summary>Loads once and hands out the same object on every call; null when the key
        /// is missing or of another type.</summary>
        public Object LoadAsset(string name, Type type)
        {
            if (!loaded.TryGetValue(name, out var asset))
            {
                string prefab = Path.Combine(folder, name + ".prefab.json"), text = Path.Combine(folder, name + ".txt");
                if (File.Exists(prefab)) asset = BundlePrefab.Build(JObject.Parse(File.ReadAllText(prefab)));
                else if (File.Exists(text)) asset = new TextAsset(File.ReadAllText(text)) { name = name };
                if (asset) loaded[name] = asset;
            }
            return type.IsInstanceOfType(asset) ? asset : null;
        }
    }

    /// <summary>Builds a prefab from a node tree {name, active, layer, position, rotation, scale,
    /// components: [{type, ...fields}], children}; bone paths are Find paths from the root.</summary>
    internal static class BundlePrefab
    {
        public static GameObject Build(JObject json)
        {
            var nodes = new List<(JObject json, GameObject gameObject)>();
            var root = Node(json, null, nodes);
            foreach (var (node, gameObject) in nodes)
                foreach (JObject component in node["components"] ?? new JArray()) AddComponent(gameObject, component, root.transform);
            return root;
        }
        private static GameObject Node(JObject json, Transform parent, List<(JObject, GameObject)> nodes)
        {
            var gameObject = new GameObject((string)json["name"] ?? "GameObject") { layer = (int?)json["layer"] ?? 0 };
            var t = gameObject.transform;
            if (parent == null) gameObject.isPrefab = true; else t.SetParent(parent, false);
            if (json["position"] != null) t.localPosition = Vector(Floats(json["position"]), 0);
            if (json["rotation"] is JArray r) t.localRotation = new Quaternion((float)r[0], (float)r[1], (float)r[2], (float)r[3]);
            if (json["scale"] != null) t.localScale = Vector(Floats(json["scale"]), 0);
            if ((bool?)json["active"] == false) gameObject.SetActive(false);
            nodes.Add((json, gameObject));
            foreach (JObject child in json["children"] ?? new JArray()) Node(child, t, nodes);
            return gameObject;
        }
        private static void AddComponent(GameObject gameObject, JObject json, Transform root)
        {
            string kind = (string)json["type"];
            var type = typeof(GameObject).Assembly.GetType("UnityEngine." + kind);
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type == typeof(Transform)) throw new InvalidDataException("Unknown component type in bundle prefab: " + kind);
            var component = gameObject.AddComponent(type);
            Transform Find(JToken path) => path == null ? null : (string)path == "" ? root : root.Find((string)path) ?? throw new InvalidDataException("No transform at bundle path " + path);
            if (component is Renderer renderer && json["materials"] is JArray materials) renderer.sharedMaterials = materials.Select(m => Material((JObject)m)).ToArray();
            switch (component)
            {
                case Animator animator: animator.Setup(json["states"]?.ToObject<string[]>() ?? new string[0], json["layers"]?.ToObject<string[]>() ?? new string[0]); break;
                case MeshFilter filter: filter.sharedMesh = Mesh(json["mesh"]); break;
                case SkinnedMeshRenderer skinned:
                    skinned.sharedMesh = Mesh(json["mesh"]);
                    skinned.bones = (json["bones"] ?? new JArray()).Select(Find).ToArray();
                    skinned.rootBone = Find(json["rootBone"]);
                    skinned.updateWhenOffscreen = (bool?)json["updateWhenOffscreen"] ?? false;
                    if (skinned.sharedMesh) skinned.localBounds = skinned.sharedMesh.bounds;
                    break;
            }
        }
        private static float[] Floats(JToken token) => token?.ToObject<float[]>() ?? new float[0];
        private static Vector3 Vector(float[] a, int i) => new Vector3(a[i], a[i + 1], a[i + 2]);
        private static Vector3[] Vectors(float[] a) => Enumerable.Range(0, a.Length / 3).Select(i => Vector(a, 3 * i)).ToArray();
        private static Mesh Mesh(JToken token)
        {
            if (!(token is JObject json)) return null;
            var mesh = new Mesh { name = (string)json["name"] ?? "" };
            mesh.vertices = Vectors(Floats(json["vertices"]));
            mesh.triangles = json["triangles"]?.ToObject<int[]>() ?? new int[0];
            var uv = Floats(json["uv"]);
            mesh.uv = Enumerable.Range(0, uv.Length / 2).Select(i => new Vector2(uv[2 * i], uv[2 * i + 1])).ToArray();
            // Bind poses are listed row by row, 16 floats each.
            var b = Floats(json["bindposes"]);
            mesh.bindposes = Enumerable.Range(0, b.Length / 16).Select(i => { var m = new Matrix4x4(); for (int k = 0; k < 16; k++) m[k / 4, k % 4] = b[16 * i + k]; return m; }).ToArray();
            mesh.boneWeights = (json["boneIndices"]?.ToObject<int[]>() ?? new int[0]).Select(i => new BoneWeight { boneIndex0 = i, weight0 = 1f }).ToArray();
            foreach (JObject shape in json["blendShapes"] ?? new JArray())
                mesh.AddBlendShapeFrame((string)shape["name"], (float?)shape["weight"] ?? 100f, Vectors(Floats(shape["deltas"])), null, null);
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>A material carries the properties it lists; a listed texture is a property
        /// without a texture.</summary>
        private static Material Material(JObject json)
        {
            var material = new Material(Shader.Find((string)json["shader"] ?? "Standard")) { name = (string)json["name"] ?? "" };
            foreach (var p in (json["colors"] as JObject ?? new JObject()).Properties()) { var c = Floats(p.Value); material.SetColor(p.Name, new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f)); }
            foreach (var p in (json["floats"] as JObject ?? new JObject()).Properties()) material.SetFloat(p.Name, (float)p.Value);
            foreach (var p in (json["textures"] as JObject ?? new JObject()).Properties()) material.SetTexture(p.Name, null);
            return material;
        }
    }
}
