/*
 * Poses a character's Animator at chosen normalized times with animator speed held at zero, blends
 * each new pose in from the last displayed one, and switches mesh renderers on and off per
 * exported frame from JSON visibility tracks. Initialize lazily reads the sourceData JSON and
 * indexes renderers, clips and bones, and every public entry point calls it first. Play, PlayAir
 * and PoseAt each call BeginSample, sample the animator, apply visibility and then FinishSample,
 * which stores the blended result. LateUpdate writes that stored pose back every frame, so the
 * animator's own evaluation does not replace it. AdvanceTransitions drives the blend and idle
 * clocks, and SetLocomotion drives the gait clock and leg heading.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace Lacia.Content
{
    /// <summary>
    /// Exported frame span of one clip. ApplyVisibility maps normalized time linearly from start to
    /// end, and the span is looked up by the Animator hash of name.
    /// </summary>
    [Serializable]
    public sealed class LaciaClipRange
    {
        public string name;
        public int start;
        public int end;
    }

    /// <summary>
    /// The name is matched against renderer GameObject names, and visibility is indexed by absolute
    /// exported frame. MuzzlePosition treats the role "sidearm" specially.
    /// </summary>
    [Serializable]
    public sealed class LaciaMeshTrack
    {
        public string name;
        public string role;
        public int material;
        public float[] visibility;
    }

    [Serializable]
    public sealed class LaciaMaterialInfo
    {
        public int index;
        public string texture;
        public bool transparent;
    }

    /// <summary>
    /// Root of the sourceData JSON. Initialize rejects it when clips is null, and meshes is
    /// iterated by ApplyVisibility and MuzzlePosition.
    /// </summary>
    [Serializable]
    public sealed class LaciaPresentationData
    {
        public LaciaClipRange[] clips;
        public LaciaMeshTrack[] meshes;
        public LaciaMaterialInfo[] materials;
    }

    public sealed class LaciaPresentation : MonoBehaviour
    {
        public Animator animator;
        public TextAsset sourceData;
        /// <summary>
        /// Stays null until Initialize succeeds, so it doubles as the initialized flag. It is reset
        /// to null on failure so the next call retries and throws again.
        /// </summary>
        private LaciaPresentationData data;
        /// <summary>
        /// Keyed by GameObject name. Renderers that share a name overwrite each other, and the last
        /// one found wins.
        /// </summary>
        private readonly Dictionary<string, Renderer> renderers = new Dictionary<string, Renderer>();
        /// <summary>
        /// Keyed by Animator.StringToHash of the clip name, the same hash that ApplyFrame uses to
        /// look up a state name.
        /// </summary>
        private readonly Dictionary<int, LaciaClipRange> clips = new Dictionary<int, LaciaClipRange>();
        /// <summary>
        /// GetLayerIndex returns -1 when no "Moving legs" layer exists, and every use of the leg
        /// layer is guarded by a check for a value of at least 0.
        /// </summary>
        private int legLayer = -1;
        /// <summary>
        /// Starts at 1 so TransitionProgress reads as complete before the first sample: 1 / 0.12 is
        /// clamped to 1.
        /// </summary>
        private float blendAge = 1f;
        private float blendSeconds = 0.12f;
        /// <summary>
        /// For each skinned renderer, holds the indices into poseTransforms of the non-Bip001 bones
        /// that move it. FinishSample snaps or holds these bones when the renderer's visibility
        /// changes.
        /// </summary>
        private readonly Dictionary<Renderer, int[]> meshBoneIndices = new Dictionary<Renderer, int[]>();
        /// <summary>
        /// Renderer enabled state captured by BeginSample as the blend origin.
        /// </summary>
        private readonly Dictionary<Renderer, bool> fromVisibility = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Written by FinishSample and re-applied by LateUpdate.
        /// </summary>
        private readonly Dictionary<Renderer, bool> displayedVisibility = new Dictionary<Renderer, bool>();
        /// <summary>
        /// The sharedMaterials arrays as they were at Initialize, restored when Cloaked is turned
        /// off.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> normalMaterials = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// One transparent copy per source material, reused across renderers and destroyed in
        /// OnDestroy.
        /// </summary>
        private readonly Dictionary<Material, Material> cloakMaterials = new Dictionary<Material, Material>();
        private string currentState;
        private Mesh muzzleMesh;
        private Transform pelvis, leftThigh, rightThigh, combatSpine;
        /// <summary>
        /// Reticle pitch in degrees. PoseAt clamps it to ±70 and ignores values within 0.01 of
        /// zero.
        /// </summary>
        public float CombatPitch;
        private Vector3 movement;
        /// <summary>
        /// World-space pelvis and thigh poses sampled from the gait clip alone, later rotated by
        /// ApplyLegHeading.
        /// </summary>
        private Vector3 runPelvis, runLeftPosition, runRightPosition;
        /// <summary>
        /// freeFacing is the body facing used outside combat poses; it turns toward movement in
        /// SetLocomotion.
        /// </summary>
        private Quaternion runLeftRotation, runRightRotation, freeFacing;
        private float locomotionClock;
        private float legYaw;
        private bool splitPose;
        private Transform[] poseTransforms;
        /// <summary>
        /// Arrays parallel to poseTransforms: the pose shown last, and the pose a blend starts
        /// from.
        /// </summary>
        private Vector3[] displayedPositions, fromPositions;
        private Quaternion[] displayedRotations, fromRotations;
        private Quaternion displayedFacing, fromFacing;
        private string blendKey;
        private float idleClock;
        private bool[] snapBones, holdBones;
        private bool cloaked;
        private float airPhase;

        public string CurrentState { get { return currentState; } }
        public float CurrentPhase { get; private set; }
        public bool InstantPreview { get; set; }
        /// <summary>
        /// Matches the 0.3 alpha written into each cloak material.
        /// </summary>
        public float CloakOpacity { get { return Cloaked ? 0.3f : 1f; } }
        public bool Cloaked
        {
            get { return cloaked; }
            set
            {
                // An unchanged value returns early, so no materials are rebuilt or reassigned.
                if (cloaked == value)
                {
                    return;
                }

                // Called before anything else so that normalMaterials is filled before it is
                // iterated.
                Initialize();
                cloaked = value;
                foreach (var renderPair in normalMaterials)
                {
                    if (!value)
                    {
                        // Uncloaking restores the arrays captured at Initialize.
                        renderPair.Key.sharedMaterials = renderPair.Value;
                        continue;
                    }
                    var cloakMaterialsForRenderer = new Material[renderPair.Value.Length];
                    for (var materialIndex = 0; materialIndex < cloakMaterialsForRenderer.Length; materialIndex++)
                    {
                        var source = renderPair.Value[materialIndex];
                        // Null material slots stay null in the cloak array.
                        if (!source)
                        {
                            continue;
                        }
                        if (!cloakMaterials.TryGetValue(source, out var cloakMaterial))
                        {
                            cloakMaterial = new Material(source);
                            cloakMaterial.name = source.name + " cloak preview";
                            // These are the Unity Standard shader's transparent-mode settings:
                            // alpha blending, no depth writes and the transparent render queue
                            // 3000. The alpha is then set to 0.3.
                            cloakMaterial.SetFloat("_Mode", 3f);
                            cloakMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                            cloakMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                            cloakMaterial.SetInt("_ZWrite", 0);
                            cloakMaterial.DisableKeyword("_ALPHATEST_ON");
                            cloakMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                            cloakMaterial.EnableKeyword("_ALPHABLEND_ON");
                            cloakMaterial.renderQueue = 3000;
                            var color = cloakMaterial.color;
                            color.a = 0.3f;
                            cloakMaterial.color = color;
                            cloakMaterials[source] = cloakMaterial;
                        }
                        cloakMaterialsForRenderer[materialIndex] = cloakMaterial;
                    }
                    renderPair.Key.sharedMaterials = cloakMaterialsForRenderer;
                }
            }
        }
        /// <summary>
        /// Blend fraction. For example, blendAge 0.06 with blendSeconds 0.12 gives 0.5. The Max
        /// guards against division by zero, and InstantPreview forces 1.
        /// </summary>
        public float TransitionProgress { get { return InstantPreview ? 1f : Mathf.Clamp01(blendAge / Mathf.Max(0.001f, blendSeconds)); } }
        public LaciaAirState AirState { get; private set; }
        private bool AirPose { get { return AirState != LaciaAirState.Grounded; } }
        /// <summary>
        /// Landing uses the end clip, and both airborne states otherwise share the same clip.
        /// </summary>
        public string AirClip { get { return AirState == LaciaAirState.Landing ? "single_skill_01_a_end" : "single_skill_01_a"; } }
        /// <summary>
        /// True when horizontal speed exceeds 0.1, because the squared magnitude is compared with
        /// 0.01.
        /// </summary>
        public bool Moving { get { return movement.sqrMagnitude > 0.01f; } }
        public bool SplitPose { get { return splitPose; } }
        public float LegHeading { get { return legYaw; } }
        public float LocomotionTime { get { return locomotionClock; } }
        public bool Sprinting { get; private set; }
        public string LocomotionClip { get { return Sprinting ? "single_run" : "bat_run"; } }
        public void SetSprinting(bool sprinting) { Sprinting = sprinting; }
        /// <summary>
        /// Takes effect on the next PlayAir or PoseAt, which sample at airPhase.
        /// </summary>
        public void SetAirState(LaciaAirState state, float phase)
        {
            AirState = state;
            airPhase = Mathf.Clamp01(phase);
        }
        public void AdvanceTransitions(float seconds)
        {
            // Negative time is ignored. The idle clock covers one full cycle per 1.67 seconds,
            // because Play wraps it with Repeat(idleClock, 1).
            blendAge += Mathf.Max(0f, seconds);
            idleClock += Mathf.Max(0f, seconds) / 1.67f;
        }
        /// <summary>
        /// A repeated key returns early, so a running blend continues instead of restarting on
        /// every call. A new key snapshots the displayed pose and renderer states as the blend
        /// origin.
        /// </summary>
        private void BeginSample(string key, float seconds)
        {
            if (blendKey == key)
            {
                return;
            }
            blendKey = key;
            blendAge = 0f;
            blendSeconds = seconds;
            Array.Copy(displayedPositions, fromPositions, poseTransforms.Length);
            Array.Copy(displayedRotations, fromRotations, poseTransforms.Length);
            fromFacing = displayedFacing;
            foreach (var item in meshBoneIndices)
            {
                fromVisibility[item.Key] = item.Key.enabled;
            }
        }
        private void FinishSample()
        {
            // Eased blend weight; it is shared by bones, facing and the 0.8 visibility threshold.
            var time = Mathf.SmoothStep(0f, 1f, TransitionProgress);
            Array.Clear(snapBones, 0, snapBones.Length);
            Array.Clear(holdBones, 0, holdBones.Length);
            foreach (var item in meshBoneIndices)
            {
                if (!fromVisibility.TryGetValue(item.Key, out var oldVisible))
                {
                    continue;
                }
                var newVisible = item.Key.enabled;
                // A renderer that appears stays hidden until the eased weight reaches 0.8, which
                // is about 71% of the blend time. Its bones jump straight to the new pose, so it
                // never shows half-blended.
                if (newVisible && !oldVisible)
                {
                    foreach (var index in item.Value)
                    {
                        snapBones[index] = true;
                    }
                    item.Key.enabled = time >= 0.8f;
                }
                else if (!newVisible && oldVisible && time < 0.8f)
                {
                    item.Key.enabled = true;
                    foreach (var index in item.Value)
                    {
                        holdBones[index] = true;
                    }
                }
            }
            for (var index = 0; index < poseTransforms.Length; index++)
            {
                var transformItem = poseTransforms[index];
                // A bone flagged both ways holds, because holdBones is tested first.
                var amount = holdBones[index] ? 0f : snapBones[index] ? 1f : time;
                transformItem.localPosition = Vector3.Lerp(fromPositions[index], transformItem.localPosition, amount);
                transformItem.localRotation = Quaternion.Slerp(fromRotations[index], transformItem.localRotation, amount);
                displayedPositions[index] = transformItem.localPosition;
                displayedRotations[index] = transformItem.localRotation;
            }
            // Root facing blends with the same eased weight and has no snap or hold.
            transform.rotation = Quaternion.Slerp(fromFacing, transform.rotation, time);
            displayedFacing = transform.rotation;
            foreach (var item in meshBoneIndices)
            {
                displayedVisibility[item.Key] = item.Key.enabled;
            }
        }
        public void PlayAir()
        {
            Initialize();
            // AirState is part of the key, so moving from rising to landing starts a fresh 0.1 s
            // blend.
            BeginSample("air:" + AirState, 0.1f);
            splitPose = false;
            if (legLayer >= 0) animator.SetLayerWeight(legLayer, 0f);
            transform.rotation = freeFacing;
            animator.speed = 0f;
            // The phase is kept just below 1 so the sample stays at the clip's end. Update(0)
            // evaluates it at once, so FinishSample reads the new transforms.
            animator.Play(AirClip, 0, Mathf.Min(airPhase, 0.99999f));
            animator.Update(0f);
            currentState = AirClip;
            CurrentPhase = airPhase;
            ApplyFrame(AirClip, airPhase);
            FinishSample();
        }
        /// <summary>
        /// Sets the clocks and facing directly, with no blend. Writing displayedFacing and
        /// fromFacing as well makes LateUpdate and the next blend start from this facing.
        /// </summary>
        public void RestoreLocomotion(Vector3 velocity, float clock, Quaternion facing, float heading = 0f)
        {
            Initialize();
            movement = Vector3.ProjectOnPlane(velocity, Vector3.up);
            locomotionClock = clock;
            legYaw = heading;
            freeFacing = displayedFacing = fromFacing = facing;
            transform.rotation = facing;
        }
        public void SetLocomotion(Vector3 velocity, float deltaTime)
        {
            Initialize();
            movement = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // Gait clock step. At a speed of 7, walking adds 1.25 × deltaTime, or one cycle per
            // 0.8 s, and sprinting adds 1.5 × deltaTime, or one cycle per about 0.67 s.
            var cycleSpeed = Sprinting ? 1f / 1.5f : 1f / 1.25f;
            locomotionClock += deltaTime * movement.magnitude / 7f / cycleSpeed;
            // Turns at up to 900 degrees per second toward the movement direction, and keeps its
            // facing while standing.
            if (Moving) freeFacing = Quaternion.RotateTowards(freeFacing, Quaternion.LookRotation(movement), 900f * deltaTime);
            var parentForward = transform.parent ? transform.parent.forward : transform.forward;
            // Measured against the parent's forward. For example, 135 folds to -45, and the result
            // is then clamped to ±60 and approached at 540 degrees per second.
            var rawYaw = Moving ? Vector3.SignedAngle(parentForward, movement, Vector3.up) : 0f;
            // Fold the independent leg heading into [-90, 90] degrees so a
            // backward step does not turn the legs around.
            if (Mathf.Abs(rawYaw) > 90f)
            {
                rawYaw = Mathf.DeltaAngle(0f, rawYaw + 180f);
            }
            // The leg heading is bounded around the forward pose and eases
            // toward its target without changing the cycle phase.
            legYaw = Mathf.MoveTowardsAngle(legYaw, Mathf.Clamp(rawYaw, -60f, 60f), 540f * deltaTime);
        }
        /// <summary>
        /// Rotates the captured thigh offsets about the current pelvis position by legYaw, or by
        /// zero in the air. It runs after the combat clip is sampled, so the hips come from the
        /// combat pose while the legs keep the gait.
        /// </summary>
        private void ApplyLegHeading()
        {
            if (!splitPose) return;
            var hip = pelvis.position;
            var rotation = Quaternion.AngleAxis(AirPose ? 0f : legYaw, Vector3.up);
            leftThigh.SetPositionAndRotation(hip + rotation * (runLeftPosition - runPelvis), rotation * runLeftRotation);
            rightThigh.SetPositionAndRotation(hip + rotation * (runRightPosition - runPelvis), rotation * runRightRotation);
        }
        /// <summary>
        /// Returns the most forward vertex, measured along owner.forward, of the qualifying visible
        /// skinned meshes, pushed 0.03 further forward. Monolith mode skips sidearms and meshes
        /// over 5000 vertices, and otherwise only sidearms count.
        /// </summary>
        public Vector3 MuzzlePosition(bool monolith, Transform owner)
        {
            Initialize();
            if (!muzzleMesh)
            {
                // One scratch mesh is reused by every call and destroyed in OnDestroy.
                muzzleMesh = new Mesh { name = "Temporary muzzle sample" };
            }
            // Sample the forward extent of the visible weapon mesh.
            var fallback = owner.position + Vector3.up * 1.35f + owner.forward * 0.55f;
            var forwardExtent = float.NegativeInfinity;
            foreach (var track in data.meshes)
            {
                if (!renderers.TryGetValue(track.name, out var renderer) || !renderer.enabled)
                {
                    continue;
                }
                if (!(renderer is SkinnedMeshRenderer skinned))
                {
                    continue;
                }
                var limited = monolith ? track.role == "sidearm" || skinned.sharedMesh.vertexCount > 5000 : track.role != "sidearm";
                if (limited)
                {
                    continue;
                }
                skinned.BakeMesh(muzzleMesh);
                var baked = skinned.transform.localScale;
                foreach (var rawLocalVertex in muzzleMesh.vertices)
                {
                    // BakeMesh output already includes the renderer's local scale, so dividing it
                    // out keeps TransformPoint from applying the scale twice.
                    var localVertex = new Vector3(
                        rawLocalVertex.x / baked.x,
                        rawLocalVertex.y / baked.y,
                        rawLocalVertex.z / baked.z);
                    var world = skinned.transform.TransformPoint(localVertex);
                    var depth = Vector3.Dot(world - owner.position, owner.forward);
                    if (depth > forwardExtent)
                    {
                        forwardExtent = depth;
                        fallback = world;
                    }
                }
            }
            return fallback + owner.forward * 0.03f;
        }
        private void OnDestroy()
        {
            // Only objects created at runtime are destroyed, and renderers still holding cloak
            // materials are not switched back.
            if (muzzleMesh) Destroy(muzzleMesh);
            foreach (var material in cloakMaterials.Values)
            {
                if (material) Destroy(material);
            }
        }
        /// <summary>
        /// Unlike Play, an unknown state throws here rather than returning.
        /// </summary>
        public void PoseAt(string state, float phase)
        {
            Initialize();
            var hash = Animator.StringToHash(state);
            if (!animator.HasState(0, hash)) throw new InvalidOperationException("Missing animation: " + state);
            var parentForward = transform.parent ? transform.parent.forward : transform.forward;
            // The blend key combines the combat state with the gait context: air state, run clip
            // with direction, or stand. A change of gait starts a blend, while a new phase within
            // the same context does not.
            var locomotionClip = AirPose ? AirState.ToString() : Moving ? LocomotionClip + (Vector3.Dot(parentForward, movement) < 0f ? ":back" : ":forward") : "stand";
            BeginSample("combat:" + state + ":" + locomotionClip, state == "single_skill_02_b" ? 0.025f : 0.05f);
            // The body faces its parent during combat, and freeFacing follows so leaving combat
            // does not snap.
            transform.localRotation = Quaternion.identity;
            freeFacing = transform.rotation;
            CurrentPhase = Mathf.Clamp01(phase);
            animator.speed = 0f;
            splitPose = (Moving || AirPose) && legLayer >= 0;
            if (legLayer >= 0) animator.SetLayerWeight(legLayer, 0f);
            if (splitPose)
            {
                var heading = Vector3.SignedAngle(transform.forward, movement, Vector3.up);
                // Movement after looking behind is still continuing its
                // original gait. The cycle only reverses when the chosen
                // heading is backward. The visible heading is folded into the
                // forward 180 degrees, and backward strides play their clip
                // in reverse rather than making the body spin through 180.
                var backwardContact = Mathf.Abs(heading) > 90f;
                var motionClip = AirPose ? AirClip : LocomotionClip;
                // A backward stride runs the cycle in reverse: a clock of 0.3 samples phase 0.7. A
                // heading of 150 folds to -30.
                var motionPhase = AirPose ? airPhase : Mathf.Repeat(backwardContact ? -locomotionClock : locomotionClock, 1f);
                if (backwardContact) heading = Mathf.DeltaAngle(0f, heading + 180f);
                // The gait clip is sampled alone on layer 0 first, so the pelvis and thigh poses
                // recorded next are pure gait. It then moves to the leg layer at full weight, and
                // layer 0 takes the combat state.
                animator.Play(motionClip, 0, Mathf.Min(motionPhase, 0.99999f));
                animator.Update(0f);
                runPelvis = pelvis.position;
                runLeftPosition = leftThigh.position;
                runLeftRotation = leftThigh.rotation;
                runRightPosition = rightThigh.position;
                runRightRotation = rightThigh.rotation;
                animator.Play(motionClip, legLayer, Mathf.Min(motionPhase, 0.99999f));
                animator.SetLayerWeight(legLayer, 1f);
            }
            animator.Play(hash, 0, Mathf.Min(CurrentPhase, 0.99999f));
            animator.Update(0f);
            ApplyLegHeading();
            currentState = state;
            ApplyFrame(state, CurrentPhase);
            if (combatSpine && Mathf.Abs(CombatPitch) > 0.01f)
            {
                // The source fire clips do not contain the reticle pitch.
                // Preserve the body's yaw, propagated recoil/body pose, and
                // localized legs; apply absolute pitch only to the authored
                // vertical spine chain after those poses have been sampled.
                combatSpine.rotation = Quaternion.AngleAxis(Mathf.Clamp(CombatPitch, -70f, 70f), transform.right) * combatSpine.rotation;
            }
            FinishSample();
        }
        private void Awake()
        {
        }
        /// <summary>
        /// Runs once; later calls return at once. sourceData must be set, and missing clips throw.
        /// </summary>
        public void Initialize()
        {
            if (data != null) return;
            if (!animator) animator = GetComponentInChildren<Animator>(true);
            data = JsonConvert.DeserializeObject<LaciaPresentationData>(sourceData.text);
            if (data == null || data.clips == null) { data = null; throw new InvalidOperationException("Lacia animation metadata failed to deserialize: " + sourceData.name); }
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderers[renderer.name] = renderer;
                normalMaterials[renderer] = renderer.sharedMaterials;
            }
            foreach (var clip in data.clips) clips[Animator.StringToHash(clip.name)] = clip;
            foreach (var item in GetComponentsInChildren<Transform>(true))
            {
                // The spine is checked separately from the else-if chain, so its match does not
                // stop the pelvis and thigh checks.
                if (item.name == "Bip001 Spine") combatSpine = item;
                if (item.name == "Bip001 Pelvis") pelvis = item;
                else if (item.name == "Bip001 L Thigh") leftThigh = item;
                else if (item.name == "Bip001 R Thigh") rightThigh = item;
            }
            legLayer = animator.GetLayerIndex("Moving legs");
            freeFacing = transform.rotation;
            // The root is excluded from the pose arrays because its rotation is tracked separately
            // as displayedFacing.
            poseTransforms = GetComponentsInChildren<Transform>(true);
            var transformList = new List<Transform>(poseTransforms);
            transformList.Remove(transform);
            poseTransforms = transformList.ToArray();
            displayedPositions = new Vector3[poseTransforms.Length];
            fromPositions = new Vector3[poseTransforms.Length];
            displayedRotations = new Quaternion[poseTransforms.Length];
            fromRotations = new Quaternion[poseTransforms.Length];
            // Seeds both pose arrays with the current pose, so the first blend starts from it.
            for (var index = 0; index < poseTransforms.Length; index++)
            {
                displayedPositions[index] = fromPositions[index] = poseTransforms[index].localPosition;
                displayedRotations[index] = fromRotations[index] = poseTransforms[index].localRotation;
            }
            displayedFacing = fromFacing = transform.rotation;
            snapBones = new bool[poseTransforms.Length];
            holdBones = new bool[poseTransforms.Length];
            var transformIndex = new Dictionary<Transform, int>();
            for (var index = 0; index < poseTransforms.Length; index++)
            {
                transformIndex[poseTransforms[index]] = index;
            }
            // Collects every bone with a nonzero weight, then walks up its parents, stopping at
            // the root or at any Bip001 bone. A helper bone under "Bip001 R Hand" is added, while
            // the hand itself is not.
            foreach (var skinned in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var used = new HashSet<int>();
                var influences = new HashSet<int>();
                foreach (var weight in skinned.sharedMesh.boneWeights)
                {
                    if (weight.weight0 > 0f) influences.Add(weight.boneIndex0);
                    if (weight.weight1 > 0f) influences.Add(weight.boneIndex1);
                    if (weight.weight2 > 0f) influences.Add(weight.boneIndex2);
                    if (weight.weight3 > 0f) influences.Add(weight.boneIndex3);
                }
                foreach (var influence in influences)
                {
                    for (var bone = skinned.bones[influence]; bone && bone != transform && !bone.name.StartsWith("Bip001"); bone = bone.parent)
                    {
                        if (transformIndex.TryGetValue(bone, out var index)) used.Add(index);
                    }
                }
                var indices = new int[used.Count];
                used.CopyTo(indices);
                meshBoneIndices[skinned] = indices;
            }
        }
        public void Play(string state, float speed = 1f, bool restart = false)
        {
            Initialize();
            // bat_run is swapped for the current LocomotionClip, so sprinting plays single_run.
            if (state == "bat_run") state = LocomotionClip;
            BeginSample("ground:" + state, 0.12f);
            splitPose = false;
            if (legLayer >= 0) animator.SetLayerWeight(legLayer, 0f);
            transform.rotation = freeFacing;
            var hash = Animator.StringToHash(state);
            // An unknown state returns after the blend has begun and before any sampling.
            if (!animator.HasState(0, hash)) return;
            // Locomotion clips follow the shared locomotion clock; every
            // other state follows the idle clock.
            CurrentPhase = Mathf.Repeat(state == "bat_run" || state == "single_run" ? locomotionClock : idleClock, 1f);
            animator.speed = 0f;
            animator.Play(hash, 0, CurrentPhase);
            animator.Update(0f);
            currentState = state;
            ApplyFrame(state, CurrentPhase);
            FinishSample();
        }
        public void ApplyFrame(string sourceClip, float normalizedTime)
        {
            Initialize();
            // Clip names without exported metadata leave visibility unchanged.
            if (!clips.TryGetValue(Animator.StringToHash(sourceClip), out var range)) return;
            ApplyVisibility(range, normalizedTime);
        }
        /// <summary>
        /// Re-applies the stored pose, facing and visibility every frame, after the Animator has
        /// evaluated.
        /// </summary>
        private void LateUpdate() { Initialize(); for (var index = 0; index < poseTransforms.Length; index++) { poseTransforms[index].localPosition = displayedPositions[index]; poseTransforms[index].localRotation = displayedRotations[index]; } transform.rotation = displayedFacing; foreach (var item in displayedVisibility) item.Key.enabled = item.Value; }
        private void ApplyVisibility(LaciaClipRange range, float time)
        {
            // The frame is absolute. For example, a start of 10, an end of 50 and a time of 0.5
            // give frame 30, and the index is clamped to the track length.
            var exportedFrame = Mathf.RoundToInt(Mathf.Lerp(range.start, range.end, Mathf.Clamp01(time)));
            foreach (var track in data.meshes)
            {
                if (!renderers.TryGetValue(track.name, out var renderer)) continue;
                if (track.visibility.Length == 0) continue;
                // A visibility value below 0.001 counts as hidden.
                renderer.enabled = track.visibility[Mathf.Clamp(exportedFrame, 0, track.visibility.Length - 1)] >= 0.001f;
            }
        }
    }
}
