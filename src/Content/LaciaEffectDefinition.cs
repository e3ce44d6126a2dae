/*
 * Serializable description of an animated effect: a key, source and sha256 string, a frame count
 * and frame rate, then arrays of bones, surfaces, meshes and particle emitters. Their numeric data
 * is held in flat float and int arrays.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using RoR2;
using RoR2.Networking;
using RoR2.Orbs;

namespace Lacia.Content
{
    [Serializable]
    public class LaciaEffectDefinition
    {
        public string key, source, sha256;
        public int frames;
        public float fps;
        public Bone[] bones;
        public Surface[] materials;
        public Geometry[] meshes;
        public Emitter[] emitters;

        [Serializable]
        public class Bone
        {
            public string name;
            /// <summary>
            /// Each bone keeps its transform tracks, inverse bind data and visibility as plain
            /// float arrays rather than Unity vector types, so each serializes as a list of
            /// numbers.
            /// </summary>
            public float[] positions, rotations, scales, inverseBind, visibility;
        }

        [Serializable]
        public class Surface
        {
            public string texture;
            public int flags;
            public float[] uvSpeed, colors, offsets;
        }

        [Serializable]
        public class Geometry
        {
            public string name;
            public int material, mainBone;
            public bool billboard;
            public float[] vertices, uv, weights;
            public int[] triangles, indices;
        }

        [Serializable]
        public class Emitter
        {
            public string name, texture;
            public int bone, count;
            public float speed, speedVariation, coneAngle, gravity, lifeSeconds, emissionRate, width, height;
            public int[] atlas, colors, alpha;
            public float[] sizes;
        }
    }
}
