/*
 * Drives an effect prefab from a JSON timeline held in a TextAsset, which holds per-bone position,
 * scale, rotation and visibility tracks plus per-material colour and UV tracks. Each parsed
 * definition is cached statically by asset name. Update feeds Step, which advances Age, calls
 * Sample, stops particle emission and destroys the object once its lifetime ends. Sample picks a
 * frame, writes bone transforms, adds a spin for some key families, then pushes colour and UV
 * offset to each surface through one reused MaterialPropertyBlock. The arrays are parallel:
 * effectBones follows the definition's bones, particles follows its emitters, and surfaces follows
 * surfaceMaterials, surfaceBones and the definition's meshes.
 */
using System.Collections.Generic;
using Lacia.RoR2Mod;
using Newtonsoft.Json;
using UnityEngine;

namespace Lacia.Content;

/// <summary>
/// Animates an effect prefab using the corresponding native timeline.
/// </summary>
public sealed class LaciaSourceEffect : MonoBehaviour
{
    public TextAsset sourceData;
    public Transform[] effectBones;
    public SkinnedMeshRenderer[] surfaces;
    public int[] surfaceMaterials;
    public int[] surfaceBones;
    public ParticleSystem[] particles;
    public int[] particleBones;
    public bool loop;
    /// <summary>
    /// Seconds until the object is destroyed; zero or less keeps it alive indefinitely.
    /// </summary>
    public float lifetime = 1.2f;
    /// <summary>
    /// A negative value samples at the running time; zero or more freezes every sample at that
    /// authored time.
    /// </summary>
    public float heldTime = -1f;
    public Vector3 originOffset;
    public float Age { get; private set; }
    public string SourceKey => Data.key;
    private MaterialPropertyBlock block;
    private LaciaEffectDefinition definition;
    private static readonly Dictionary<string, LaciaEffectDefinition> Cache = new();
    private float nextSample;
    private bool settledUtility;
    private static readonly Dictionary<string, GameObject> Prefabs = new();
    /// <summary>
    /// Parses the JSON at most once per asset name, so two TextAssets with the same name share one
    /// definition.
    /// </summary>
    private LaciaEffectDefinition Data => definition ??= Cache.TryGetValue(sourceData.name, out var found) ? found : (Cache[sourceData.name] = JsonConvert.DeserializeObject<LaciaEffectDefinition>(sourceData.text));
    public int SamplesTaken { get; private set; }
    void Awake() => block = new MaterialPropertyBlock();
    void Update() => Step(Time.deltaTime);
    public void Step(float seconds)
    {
        Age += Mathf.Max(0, seconds);
        bool continuousUtility = Data.key.StartsWith("Utility");
        // Samples 0.04 s ahead of Age. Utility keys resample at most 30 times a second, and all
        // other keys resample on every call.
        if (!continuousUtility || Age >= nextSample) { Sample(Age + 0.04f); nextSample = Age + 1f / 30f; }
        // Runs once, 0.25 s into a looping Utility effect. It stops emission on emitters whose
        // names match these substrings, and particles already alive finish normally.
        if (continuousUtility && loop && !settledUtility && Age >= 0.25f)
        {
            settledUtility = true;
            for (int i = 0; i < particles.Length; i++)
            {
                string n = Data.emitters[i].name;
                if (n.Contains("kuosan") || n.Contains("dimian") || n.Contains("tiaoshang") || n.Contains("konghzong")) particles[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }
        // Non-looping effects only emit for their first 0.18 s, and particles already spawned keep
        // living until the object is destroyed.
        if (!loop && Age >= 0.18f) foreach (var ps in particles) if (ps && ps.isEmitting) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        // Deactivating first hides the effect immediately, since Destroy only takes effect at the
        // end of the frame.
        if (lifetime > 0 && Age >= lifetime) { gameObject.SetActive(false); Destroy(gameObject); }
    }
    /// <summary>
    /// Reads the xyz triple for a frame and clamps it to the last stored frame. For example, a
    /// 9-float array holds 3 frames, so frame 5 reads a[6..8]. Arrays shorter than 3 give the
    /// fallback.
    /// </summary>
    private static Vector3 V(float[] a, int frame, Vector3 fallback)
    {
        if (a == null || a.Length < 3) return fallback;
        int i = Mathf.Min(frame, a.Length / 3 - 1) * 3;
        return new Vector3(a[i], a[i + 1], a[i + 2]);
    }
    public void Sample(float seconds)
    {
        if (!sourceData) return;
        SamplesTaken++;
        var e = Data;
        bool charge = e.key.StartsWith("MonolithCharge"), utility = e.key.StartsWith("Utility"), special = e.key.StartsWith("SpecialLoop");
        float authored = heldTime >= 0 ? heldTime : seconds;
        // SpecialLoop keys ignore heldTime and swing the authored time between 0.2 s and 1.2 s
        // with a 2 s period (seconds 0 gives 0.2, seconds 1 gives 1.2).
        if (special) authored = .7f - .5f * Mathf.Cos(seconds * Mathf.PI);
        int frame = Mathf.FloorToInt(Mathf.Max(0, authored) * e.fps);
        // Looping effects wrap around the frame count, and other effects hold the last frame. At
        // 30 fps, an authored time of 0.5 gives frame 15.
        frame = loop ? frame % Mathf.Max(1, e.frames) : Mathf.Min(frame, e.frames - 1);
        int next = Mathf.Min(frame + 1, e.frames - 1);
        // Only SpecialLoop keys interpolate toward the next frame; every other key snaps to whole
        // frames.
        float blend = special ? Mathf.Repeat(authored * e.fps, 1f) : 0f;
        for (int i = 0; i < effectBones.Length; i++)
        {
            var bone = e.bones[i];
            effectBones[i].localPosition = Vector3.Lerp(V(bone.positions, frame, Vector3.zero), V(bone.positions, next, Vector3.zero), blend) + originOffset;
            effectBones[i].localScale = Vector3.Lerp(V(bone.scales, frame, Vector3.one), V(bone.scales, next, Vector3.one), blend);
            if (bone.rotations.Length >= 4)
            {
                int a = Mathf.Min(frame, bone.rotations.Length / 4 - 1) * 4, b = Mathf.Min(next, bone.rotations.Length / 4 - 1) * 4;
                effectBones[i].localRotation = Quaternion.Slerp(new Quaternion(bone.rotations[a], bone.rotations[a + 1], bone.rotations[a + 2], bone.rotations[a + 3]).normalized, new Quaternion(bone.rotations[b], bone.rotations[b + 1], bone.rotations[b + 2], bone.rotations[b + 3]).normalized, blend);
            }
        }
        // The timeline pose is rewritten above on every sample, so this spin uses the absolute Age
        // instead of accumulating. For charge keys, bone 0 turns 28°/s, bone 1 turns −16°/s and
        // bone 2 turns 34°/s about the parent's up axis.
        if (charge || utility || special)
        {
            for (int i = 0; i < effectBones.Length; i++)
            {
                float rate = charge ? (i % 2 == 0 ? 28 : -19) : utility ? (i % 2 == 0 ? 24 : -17) : (i % 2 == 0 ? 14 : -11);
                var rot = Quaternion.AngleAxis(Age * (rate + (i % 3) * 3), Vector3.up);
                effectBones[i].localPosition = rot * effectBones[i].localPosition;
                effectBones[i].localRotation = rot * effectBones[i].localRotation;
            }
        }
        // Runs after the spin, so it overrides the positions of the flash bones.
        if (charge) CenterChargeFlashes(e);
        block ??= new MaterialPropertyBlock();
        for (int i = 0; i < surfaces.Length; i++)
        {
            var material = e.materials[surfaceMaterials[i]];
            var bone = e.bones[surfaceBones[i]];
            // A bone with no visibility track counts as fully visible.
            float visibility = bone.visibility.Length == 0 ? 1 : Mathf.Lerp(bone.visibility[Mathf.Min(frame, bone.visibility.Length - 1)], bone.visibility[Mathf.Min(next, bone.visibility.Length - 1)], blend);
            Color c = Color.white;
            if (material.colors.Length >= 4)
            {
                int a = Mathf.Min(frame, material.colors.Length / 4 - 1) * 4, b = Mathf.Min(next, material.colors.Length / 4 - 1) * 4;
                c = Color.Lerp(new Color(material.colors[a], material.colors[a + 1], material.colors[a + 2], material.colors[a + 3]), new Color(material.colors[b], material.colors[b + 1], material.colors[b + 2], material.colors[b + 3]), blend);
            }
            c.a *= visibility;
            bool focus = charge && (e.meshes[i].name.Contains("shanguang") || e.meshes[i].name.Contains("guangci") || e.meshes[i].name.Contains("gya#") || e.meshes[i].name.Contains("guangdian"));
            if (focus && material.colors.Length >= 4)
            {
                int focal = 0;
                // Picks the colour keyframe with the highest alpha, and the earliest one wins a
                // tie. Its alpha then pulses between 0.45 and 0.85 times the stored value.
                for (int j = 4; j < material.colors.Length; j += 4) if (material.colors[j + 3] > material.colors[focal + 3]) focal = j;
                c = new Color(material.colors[focal], material.colors[focal + 1], material.colors[focal + 2], material.colors[focal + 3] * (0.65f + 0.20f * Mathf.Sin(Age * 5 + i)));
            }
            if (charge) c.a *= .9f + .1f * Mathf.Sin(Age * 5 + i * .7f);
            bool skin5 = special && e.key.EndsWith("_Skin5") && e.meshes[i].name.StartsWith("avmesh.gb#9");
            bool skin5Charge = charge && e.key.EndsWith("_Skin5") && e.meshes[i].name.StartsWith("avmesh.feng1");
            string meshName = e.meshes[i].name;
            bool skin5Caps = special && e.key.EndsWith("_Skin5") && (meshName.Contains("gy#") || meshName.Contains("yun#") || meshName.Contains("shang#") || meshName.Contains("Plane001"));
            bool overChargeDisc = e.key.StartsWith("MonolithFire") && meshName.StartsWith("avmesh.chongjibo");
            // A surface is hidden for the listed key and mesh combinations, or once its alpha
            // falls to 0.001 or less.
            surfaces[i].enabled = !skin5 && !skin5Charge && !skin5Caps && !overChargeDisc && c.a > .001f;
            Vector2 offset = Vector2.zero;
            if (material.offsets.Length >= 2)
            {
                int a = Mathf.Min(frame, material.offsets.Length / 2 - 1) * 2, b = Mathf.Min(next, material.offsets.Length / 2 - 1) * 2;
                // The stored V offset is negated on every read, and uvSpeed below is negated the
                // same way.
                offset = Vector2.Lerp(new Vector2(material.offsets[a], -material.offsets[a + 1]), new Vector2(material.offsets[b], -material.offsets[b + 1]), blend);
            }
            if (material.uvSpeed.Length >= 2) offset += new Vector2(material.uvSpeed[0], -material.uvSpeed[1]) * seconds;
            if (focus) offset = Vector2.zero;
            else if (charge || utility || special) offset.y += Age * (i % 2 == 0 ? .065f : -.045f);
            // Clearing matters because the block is shared, so a property set for one surface
            // would otherwise leak onto the next.
            block.Clear();
            if (!utility) block.SetFloat("_Intensity", 1f);
            block.SetColor("_Color", c);
            block.SetVector("_MainTex_ST", new Vector4(1, 1, offset.x, offset.y));
            surfaces[i].SetPropertyBlock(block);
        }
    }
    /// <summary>
    /// For each matching mesh, handled once per main bone, this finds the vertex centroid and maps
    /// it through the bone's local TRS times its inverse bind matrix (16 floats, row-major).
    /// Subtracting the result from localPosition moves that centroid onto the parent's origin. The
    /// bone's scale is first forced to its frame-8 scale, and halved for one name. Meshes with no
    /// vertices are skipped before the divide.
    /// </summary>
    private void CenterChargeFlashes(LaciaEffectDefinition data)
    {
        var done = new System.Collections.Generic.HashSet<int>();
        foreach (var geo in data.meshes)
        {
            if (!(geo.name.Contains("shanguang") || geo.name.Contains("guangci") || geo.name.Contains("gya#"))) continue;
            int boneIndex = geo.mainBone;
            if (!done.Add(boneIndex) || geo.vertices.Length == 0) continue;
            Vector3 centroid = Vector3.zero;
            for (int i = 0; i < geo.vertices.Length; i += 3) centroid += new Vector3(geo.vertices[i], geo.vertices[i + 1], geo.vertices[i + 2]);
            centroid /= geo.vertices.Length / 3;
            var inverse = data.bones[boneIndex].inverseBind;
            var matrix = new Matrix4x4();
            for (int row = 0; row < 4; row++) for (int col = 0; col < 4; col++) matrix[row, col] = inverse[row * 4 + col];
            var flash = effectBones[boneIndex];
            flash.localScale = V(data.bones[boneIndex].scales, 8, Vector3.one);
            if (geo.name.Contains("guangci")) flash.localScale *= .5f;
            var rendered = Matrix4x4.TRS(flash.localPosition, flash.localRotation, flash.localScale) * matrix;
            var normalized = rendered.MultiplyPoint3x4(centroid);
            flash.localPosition -= normalized;
        }
    }

    /// <summary>Spawns a native effect, optionally parented, that cleans itself up after its lifetime.</summary>
    public static LaciaSourceEffect Spawn(string key, bool skin5, Vector3 point, Quaternion rotation, float scale = 1, Transform parent = null, bool loop = false, float lifetime = 1.2f)
        => LaciaAssets.Effect(key, skin5, point, rotation, scale, parent, loop, lifetime);
}
