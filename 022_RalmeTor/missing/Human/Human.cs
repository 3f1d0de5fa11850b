using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using xde_types.human;
using RalmeTor.Core;
using RalmeTor.Hand;

namespace RalmeTor.Human
{
    /// <summary>The lengths (m) a humanoid is built from, as the engine's morphological parameters hold them.</summary>
    [Serializable]
    public class MorphologicalParameters
    {
        public double ankleHeight, hipWidth, hipHeight, kneeHeight, footLength, armSpan,
            shoulderHeight, upperArmLength, forearmLength, handLength, topHead;

        public morphological_parameters FromUnityToXsmParams() => new morphological_parameters
        {
            ankleHeight = (float)ankleHeight, hipWidth = (float)hipWidth, hipHeight = (float)hipHeight,
            kneeHeight = (float)kneeHeight, footLength = (float)footLength, armSpan = (float)armSpan,
            shoulderHeight = (float)shoulderHeight, upperArmLength = (float)upperArmLength,
            forearmLength = (float)forearmLength, handLength = (float)handLength, topHead = (float)topHead,
        };

        public void FromXsmToUnityParams(morphological_parameters p)
        {
            ankleHeight = p.ankleHeight; hipWidth = p.hipWidth; hipHeight = p.hipHeight;
            kneeHeight = p.kneeHeight; footLength = p.footLength; armSpan = p.armSpan;
            shoulderHeight = p.shoulderHeight; upperArmLength = p.upperArmLength;
            forearmLength = p.forearmLength; handLength = p.handLength; topHead = p.topHead;
        }
    }

    /// <summary>
    /// The morphology of a humanoid. With the NORMAL generator its lengths follow the stature in
    /// the usual anthropometric proportions; FROM_KINECT keeps the lengths a body scan measured.
    /// </summary>
    [AddComponentMenu("XDE/Human/Xde Morphological Parameters")]
    public class XdeMorphologicalParameters : MonoBehaviour
    {
        public morpho_parameters_generator generatorMode = morpho_parameters_generator.NORMAL;
        /// <summary>Height (m) and mass (kg) the NORMAL generator starts from.</summary>
        public float stature = 1.75f;
        public float mass = 75f;
        public MorphologicalParameters internalParams = new MorphologicalParameters();

        /// <summary>Computes the lengths from the stature in NORMAL mode (segment lengths as fractions of the height).</summary>
        public void GenerateParams()
        {
            if (generatorMode != morpho_parameters_generator.NORMAL)
                return;
            double h = stature;
            internalParams.topHead = h;
            internalParams.shoulderHeight = 0.818 * h;
            internalParams.hipHeight = 0.530 * h;
            internalParams.kneeHeight = 0.285 * h;
            internalParams.ankleHeight = 0.039 * h;
            internalParams.footLength = 0.152 * h;
            internalParams.armSpan = h;
            internalParams.upperArmLength = 0.186 * h;
            internalParams.forearmLength = 0.146 * h;
            internalParams.handLength = 0.108 * h;
            internalParams.hipWidth = 0.191 * h;
        }
    }

    /// <summary>
    /// A human body built from the XdeMorphologicalParameters beside it: one child node per joint
    /// (Head, neck, pelvis, and the hips, knees, ankles, shoulders, elbows and hands of each side),
    /// placed in a standing T pose facing +z.
    /// </summary>
    [AddComponentMenu("XDE/Human/Xde Humanoid")]
    [RequireComponent(typeof(XdeMorphologicalParameters))]
    public class XdeHumanoid : MonoBehaviour
    {
        public bool showMesh = true;

        private static readonly string[] s_central = { "pelvis", "neck", "Head" };
        private static readonly string[] s_sided = { "hip", "knee", "ankle", "shoulder", "elbow", "hand" };

        private XdeMorphologicalParameters Parameters => GetComponent<XdeMorphologicalParameters>();

        /// <summary>
        /// Builds the joint nodes (engine-shared transforms) from the morphology, after generating
        /// it in NORMAL mode: fromScratch rebuilds existing nodes, cleanAfterGeneration removes the
        /// engine-shared children that are not joint nodes (left from an earlier model).
        /// </summary>
        public Task GenerateSubComponentsAsync(bool fromScratch, bool cleanAfterGeneration)
        {
            var nodes = Generate(fromScratch);
            if (cleanAfterGeneration)
                foreach (Transform child in new List<Transform>(ChildList()))
                    if (!nodes.Contains(child) && child.GetComponent<XdeTransform>() != null)
                        DestroyImmediate(child.gameObject);
            return Task.CompletedTask;
        }

        /// <summary>On a client that is not the master: builds the joint nodes only, what the master built stays.</summary>
        public Task GenerateClientSubComponentsAsync(bool fromScratch)
        {
            Generate(fromScratch);
            return Task.CompletedTask;
        }

        /// <summary>While the simulation runs: moves the existing joint nodes to the current morphology.</summary>
        public Task UpdateMorphologyAsync()
        {
            Parameters.GenerateParams();
            foreach (var node in Layout(Parameters.internalParams))
            {
                var t = transform.Find(node.Key);
                if (t != null)
                    t.localPosition = node.Value;
            }
            return Task.CompletedTask;
        }

        /// <summary>Shows or hides the body's meshes per showMesh.</summary>
        public void UpdateMeshMaterial()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                r.enabled = showMesh;
        }

        private HashSet<Transform> Generate(bool fromScratch)
        {
            Parameters.GenerateParams();
            var nodes = new HashSet<Transform>();
            foreach (var node in Layout(Parameters.internalParams))
            {
                var t = transform.Find(node.Key);
                if (t != null && fromScratch)
                {
                    DestroyImmediate(t.gameObject);
                    t = null;
                }
                if (t == null)
                {
                    t = new GameObject(node.Key, typeof(XdeTransform)).transform;
                    t.SetParent(transform, false);
                }
                t.localPosition = node.Value;
                t.localRotation = Quaternion.identity;
                nodes.Add(t);
            }
            return nodes;
        }

        private IEnumerable<Transform> ChildList()
        {
            for (int i = 0; i < transform.childCount; i++)
                yield return transform.GetChild(i);
        }

        /// <summary>Joint positions in the humanoid's frame (x to the right, y up); the arms span armSpan from hand to hand.</summary>
        private static Dictionary<string, Vector3> Layout(MorphologicalParameters p)
        {
            float hipX = (float)p.hipWidth / 2;
            float shoulderX = (float)(p.armSpan / 2 - p.upperArmLength - p.forearmLength - p.handLength);
            float shoulderY = (float)p.shoulderHeight;
            var layout = new Dictionary<string, Vector3>
            {
                [s_central[0]] = new Vector3(0, (float)p.hipHeight, 0),
                [s_central[1]] = new Vector3(0, shoulderY, 0),
                [s_central[2]] = new Vector3(0, (float)(p.shoulderHeight + p.topHead) / 2, 0),
            };
            float[] sideX = { hipX, hipX, hipX, shoulderX, shoulderX + (float)p.upperArmLength, shoulderX + (float)(p.upperArmLength + p.forearmLength) };
            float[] sideY = { (float)p.hipHeight, (float)p.kneeHeight, (float)p.ankleHeight, shoulderY, shoulderY, shoulderY };
            for (int i = 0; i < s_sided.Length; i++)
            {
                layout["left_" + s_sided[i]] = new Vector3(-sideX[i], sideY[i], 0);
                layout["right_" + s_sided[i]] = new Vector3(sideX[i], sideY[i], 0);
            }
            return layout;
        }
    }

    /// <summary>The tracked human users: their height and mass, and the skeleton trackers below that drive them.</summary>
    [AddComponentMenu("XDE/Human/Xde Human Manager")]
    public class XdeHumanManager : MonoBehaviour
    {
        [Serializable]
        public class User
        {
            public float height = 1.75f;
            public float mass = 75f;
        }

        public List<User> users = new List<User> { new User() };

        /// <summary>Lets go of the user: every skeleton tracker below detaches.</summary>
        public async void DetachUser()
        {
            foreach (var tracker in GetComponentsInChildren<XdeSkeletonTracker>())
                await tracker.DetachAsync();
        }

        /// <summary>Sets the first user's height and regenerates its morphology from its height and mass.</summary>
        public void SetUser0Height(float height)
        {
            users[0].height = height;
            var morpho = GetComponentInChildren<XdeMorphologicalParameters>();
            if (morpho == null)
                return;
            morpho.generatorMode = morpho_parameters_generator.NORMAL;
            morpho.stature = height;
            morpho.mass = users[0].mass;
            morpho.GenerateParams();
        }
    }
}
