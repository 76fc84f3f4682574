/*
 * Samples the first clip onto a copy of the source model and recomputes each vertex position on
 * the CPU by weighted bone blending, drawing debug lines to show the result. Start records, for
 * each vertex, every bone with a positive weight and the vertex expressed in that bone's bind
 * space. Update moves a time value back and forth over the clip and samples the clip so the bones
 * move. It then blends each bone's placement of its stored point. allBones is indexed by vertex,
 * so Start must run before Update.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace TEST
{
    public class BonesTest : MonoBehaviour
    {
        SkinnedMeshRenderer _skinnedMeshRenderer;
        GameObject _root;

        Matrix4x4[] bindposes;

        public GameObject source;


        public AnimationClip[] animations;

        public int currentVertex = 0;
        public float t = 0;

        float animTime;
        bool backward = false;

        void Start()
        {
            _root = Instantiate(source, Vector3.zero, Quaternion.identity);
            _skinnedMeshRenderer = _root.GetComponentInChildren<SkinnedMeshRenderer>();
            // With this component gone, the bones move only through the sampling in Update.
            Destroy(_root.GetComponent<Animation>());

            bindposes = _skinnedMeshRenderer.sharedMesh.bindposes;

            for (var v = 0; v < _skinnedMeshRenderer.sharedMesh.vertexCount; v++)
            {
                Vector3 dit = _skinnedMeshRenderer.sharedMesh.vertices[v];
                // The vertex moves by the renderer's transform, the space the mesh is defined in.
                dit = _skinnedMeshRenderer.transform.TransformPoint(dit);

                BoneWeight weight = _skinnedMeshRenderer.sharedMesh.boneWeights[v];

                int[] bindposeIndices = new[]
                {
                    weight.boneIndex0,
                    weight.boneIndex1,
                    weight.boneIndex2,
                    weight.boneIndex3
                };

                float[] boneWeights = new[]
                {
                    weight.weight0,
                    weight.weight1,
                    weight.weight2,
                    weight.weight3
                };

                var bones = new List<Bone>();
                // Added even when no weight is positive, so allBones[v] stays aligned with vertex
                // v.
                allBones.Add(bones);

                for (int i = 0; i < 4; i++)
                {
                    if (boneWeights[i] > 0)
                    {
                        var bone = new Bone();
                        bones.Add(bone);

                        bone.bone = _skinnedMeshRenderer.bones[bindposeIndices[i]];
                        bone.weight = boneWeights[i];
                        // The point goes back into renderer space and the bind pose maps it into
                        // this bone's bind space. TransformPoint of it in Update then returns the
                        // vertex while the bone sits at bind pose, and follows the bone when it
                        // moves.
                        bone.delta = bindposes[bindposeIndices[i]].MultiplyPoint3x4(_skinnedMeshRenderer.transform.InverseTransformPoint(dit));
                    }
                }
            }
        }

        void Update()
        {
            if (backward)
            {
                animTime -= Time.deltaTime;

            }
            else
            {
                animTime += Time.deltaTime;

            }
            // Clamping lets the exact equality tests succeed: with a 2 s clip, 1.98 plus a 0.05 s
            // frame becomes 2.03, clamps to 2 and turns playback backward.
            animTime = math.clamp(animTime, 0, animations[0].length);
            if (!backward && animTime == animations[0].length)
            {
                backward = true;

            }
            else if (backward && animTime == 0)
            {
                backward = false;
            }

            var oldWrapMode = animations[0].wrapMode;
            // Once mode is set only for this sample and then restored on the clip asset.
            animations[0].wrapMode = WrapMode.Once;
            animations[0].SampleAnimation(_root, animTime);
            animations[0].wrapMode = oldWrapMode;

            for (int i = 0; i < _skinnedMeshRenderer.bones.Length; i++)
            {
                var t = _skinnedMeshRenderer.bones[i];
                Debug.DrawRay(t.position, t.forward * .1F, Color.yellow);
            }

            for (var v = 0; v < _skinnedMeshRenderer.sharedMesh.vertexCount; v++)
            {
                Vector3 verticeFinalPosition = Vector3.zero;
                foreach (var bone in allBones[v])
                {
                    // Weights 0.75 and 0.25 give three quarters of one bone's point plus a quarter
                    // of the other's.
                    verticeFinalPosition += bone.bone.TransformPoint(bone.delta) * bone.weight;
                }

                Vector3 normalFinalPosition = Vector3.zero;
                foreach (var bone in allBones[v])
                {
                    normalFinalPosition += bone.bone.TransformDirection(_skinnedMeshRenderer.sharedMesh.normals[v]) * bone.weight;
                }
                foreach (var bone in allBones[v])
                {
                    Debug.DrawLine(verticeFinalPosition, bone.bone.position, Color.red);
                }
            }

        }

        class Bone
        {
            public Transform bone;
            public float weight;
            public Vector3 delta;
        }

        List<List<Bone>> allBones = new List<List<Bone>>();
    }
}
