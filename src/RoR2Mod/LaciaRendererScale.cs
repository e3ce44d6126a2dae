/*
 * Removes a uniform non-unit scale from each skinned mesh renderer's own transform by building it
 * into a copy of the mesh, so the drawn shape stays the same. Normalize scales the vertices,
 * blend-shape deltas and bounds by the ratio and compensates the bind poses. It then compares
 * world vertices baked before and after with BakedWorld, and if any moved more than 0.002 it
 * restores the original mesh, scale and bounds and throws. Main picks the renderer with the most
 * vertices.
 */
using RoR2;
using System;
using System.Linq;
using UnityEngine;

namespace Lacia.RoR2Mod
{
    public static class LaciaRendererScale
    {
        public static int ValidatedRenderers { get; private set; }
        public static float MaximumVertexError { get; private set; }

        public static SkinnedMeshRenderer Main(GameObject visual)
        {
            // Renderers without a shared mesh are ignored; returns null when none has one.
            return visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh)
                .OrderByDescending(r => r.sharedMesh.vertexCount)
                .FirstOrDefault();
        }

        public static void Normalize(GameObject visual)
        {
            foreach (var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var local = renderer.transform.localScale;
                float ratio = local.x;
                // Renderers already at unit scale keep their mesh and are not counted.
                if (Mathf.Abs(ratio - 1f) < 0.0001f && Mathf.Abs(local.y - 1f) < 0.0001f && Mathf.Abs(local.z - 1f) < 0.0001f) continue;
                // Handles only a positive uniform scale on a transform with no children, since
                // children would inherit the scale change.
                if (ratio <= 0f || Mathf.Abs(local.y - ratio) > 0.0001f ||
                    Mathf.Abs(local.z - ratio) > 0.0001f ||
                    renderer.transform.childCount != 0)
                    throw new InvalidOperationException("Unsupported Lacia renderer scale: " + renderer.name);

                Mesh source = renderer.sharedMesh;
                var sourceBounds = renderer.localBounds;
                Vector3[] sourceWorld = BakedWorld(renderer);
                Mesh mesh = UnityEngine.Object.Instantiate(source);
                mesh.name = source.name + "_NativeScale";

                var vertices = mesh.vertices;
                // With ratio 0.01, vertex (100, 0, 0) becomes (1, 0, 0).
                for (int i = 0; i < vertices.Length; i++) vertices[i] *= ratio;
                mesh.vertices = vertices;
                var bindPoses = mesh.bindposes;
                var fit = Matrix4x4.Scale(Vector3.one / ratio);
                // Post-multiplying by Scale(1/ratio) turns each scaled vertex back into its old
                // value before the original bind pose applies, so bone-space positions do not
                // change.
                for (int i = 0; i < bindPoses.Length; i++) bindPoses[i] = bindPoses[i] * fit;
                mesh.bindposes = bindPoses;
                if (source.blendShapeCount > 0)
                {
                    // Blend shapes are rebuilt with position deltas scaled by the ratio; normals
                    // and tangents are directions and pass through unchanged.
                    mesh.ClearBlendShapes();
                    var shapeVertices = new Vector3[vertices.Length];
                    var shapeNormals = new Vector3[vertices.Length];
                    var shapeTangents = new Vector3[vertices.Length];
                    for (int shape = 0; shape < source.blendShapeCount; shape++)
                        for (int frame = 0; frame < source.GetBlendShapeFrameCount(shape); frame++)
                        {
                            source.GetBlendShapeFrameVertices(
                                shape, frame, shapeVertices, shapeNormals, shapeTangents);
                            for (int i = 0; i < shapeVertices.Length; i++) shapeVertices[i] *= ratio;
                            mesh.AddBlendShapeFrame(
                                source.GetBlendShapeName(shape), source.GetBlendShapeFrameWeight(shape, frame),
                                shapeVertices, shapeNormals, shapeTangents);
                        }
                }
                mesh.RecalculateBounds();

                renderer.sharedMesh = mesh;
                renderer.transform.localScale = Vector3.one;
                renderer.localBounds = new Bounds(
                    sourceBounds.center * ratio, sourceBounds.size * ratio);

                Vector3[] fittedWorld = BakedWorld(renderer);
                float error = 0f;
                // The copy keeps the source's vertex count, so both arrays line up index by index.
                for (int i = 0; i < sourceWorld.Length; i++)
                    error = Mathf.Max(error, Vector3.Distance(sourceWorld[i], fittedWorld[i]));
                if (float.IsNaN(error) || float.IsInfinity(error) || error > 0.002f)
                {
                    renderer.sharedMesh = source;
                    renderer.transform.localScale = local;
                    renderer.localBounds = sourceBounds;
                    UnityEngine.Object.DestroyImmediate(mesh);
                    throw new InvalidOperationException(
                        "Lacia renderer normalization moved vertices: " + renderer.name +
                        " error=" + error);
                }

                // Counts renderers converted and accepted; MaximumVertexError keeps the largest
                // accepted error.
                ++ValidatedRenderers;
                MaximumVertexError = Mathf.Max(MaximumVertexError, error);
            }
        }

        /// <summary>
        /// Divides each baked vertex by the renderer's local scale on each axis before
        /// TransformPoint, which applies that scale along with the rest of the transform. This
        /// makes results from before and after normalization comparable in world space; the
        /// temporary mesh is destroyed before returning.
        /// </summary>
        public static Vector3[] BakedWorld(SkinnedMeshRenderer renderer)
        {
            var bake = new Mesh();
            renderer.BakeMesh(bake);
            var local = bake.vertices;
            var scale = renderer.transform.localScale;
            for (int i = 0; i < local.Length; i++)
                local[i] = renderer.transform.TransformPoint(new Vector3(
                    local[i].x / scale.x, local[i].y / scale.y, local[i].z / scale.z));
            UnityEngine.Object.DestroyImmediate(bake);
            return local;
        }
    }
}
