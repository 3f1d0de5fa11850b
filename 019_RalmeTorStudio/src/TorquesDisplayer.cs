/*
 * Shows a robot's joint torques as spheres, one for each robot body that has an XdeUnitJoint. Each
 * sphere follows its body and is sized and colored by that joint's current torque relative to
 * reductionRatio times its maximum. Initialize builds the spheres under a holder GameObject, and
 * Start and Update call it lazily until it succeeds. Update then calls UpdateMeshes every frame.
 * The bodies, spheres and meshes arrays are parallel, and UpdateMeshes reads the monitor's and
 * robot's torque arrays with the same index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using mp_serialisation;
using RalmeTor.Core;
using RalmeTor.Robots.Monitoring;
using xsm_core_sdk_cs;
using RalmeTor.Robots;
using RalmeTor.Studio;
using wamp_cs;

namespace RalmeTor.Studio
{
    public class TorquesDisplayer : MonoBehaviour
    {
        public XdeRobotTorqueMonitor monitor;
        [SerializeField]
        [HideInInspector]
        private XdeRigidBody[] bodies = new XdeRigidBody[] { };
        [Range(0, 1)]
        public float reductionRatio = 0.5f;
        public float sphereScale = 0.01f;
        private Transform[] spheres = new Transform[] { };
        [SerializeField]
        [HideInInspector]
        private MeshRenderer[] meshes;
        private GameObject sphereHolder = null;

        private bool initialized = false;
        private XdeRobot robot = null;

        /// <summary>
        /// Returns false when already initialized or when no monitor is set. The robot is taken
        /// from the monitor only once. Any previous spheres and holder are destroyed before
        /// rebuilding.
        /// </summary>
        public bool Initialize()
        {
            if (initialized || monitor == null)
                return false;

            if (robot == null)
            {
                robot = monitor.Robot;
            }

            if (monitor == null)
                return false;

            for (int i = 0; i < spheres.Length; i++)
            {
                if (spheres[i] != null)
                    Destroy(spheres[i].gameObject);
            }
            if (sphereHolder != null)
                Destroy(sphereHolder);

            sphereHolder = new GameObject(this.name + "_sphereHolder");
            var spheresList = new List<Transform>();
            var bodiesList = new List<XdeRigidBody>();
            for (int i = 0; i < robot.robotBodies.Length; ++i)
            {
                XdeRigidBody body = robot.robotBodies[i].body;
                // Bodies without an XdeUnitJoint are skipped, so sphere i matches the i-th jointed
                // body, and i is the index UpdateMeshes uses into the torque arrays.
                if (body.GetComponent<XdeUnitJoint>() == null)
                    continue;

                bodiesList.Add(robot.robotBodies[i].body);
                GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphere.name = body.name + "_tau";
                sphere.transform.parent = sphereHolder.transform;
                sphere.transform.position = body.transform.position;
                // Starts almost invisible until the first UpdateMeshes call sets the real scale.
                sphere.transform.localScale = 0.001f * Vector3.one;
                Collider collider = sphere.GetComponent<Collider>();
                // Removes the primitive's default collider from the marker sphere.
                if (collider != null)
                    Destroy(collider);

                spheresList.Add(sphere.transform);
            }
            bodies = bodiesList.ToArray();
            spheres = spheresList.ToArray();

            var meshesList = new List<MeshRenderer>();
            for (int i = 0; i < spheres.Length; ++i)
            {
                if (spheres[i] != null)
                    meshesList.Add(spheres[i].GetComponentInChildren<MeshRenderer>());
            }
            meshes = meshesList.ToArray();

            initialized = true;
            return true;
        }

        private void Start()
        {
            if ((!initialized) && !Initialize())
                return;

            // Compares the number of SphereColliders among this object's children with the number
            // of torques the monitor reports.
            SphereCollider[] colliders = GetComponentsInChildren<SphereCollider>();
            if (colliders.Length != monitor.CurrentTorque.Length)
            {
                Debug.Log("Force initialization");
                for (int i = 0; i < colliders.Length; i++)
                {
                    DestroyImmediate(colliders[i]);
                }
                Initialize();
            }
        }

        void Update()
        {
            if ((!initialized) && !Initialize())
                return;

            UpdateMeshes();
        
        }

        public void UpdateMeshes()
        {
            for (int i = 0; i < spheres.Length; ++i)
            {
                if (spheres[i] == null)
                    continue;

                // value = |torque / (reductionRatio × maxTorque)|, or 0 when the maximum is 0. For
                // example, torque 20 with a maximum of 100 and a ratio of 0.5 gives 20/50 = 0.4, a
                // scale of 0.01 × 0.4 = 0.004, and a color of 0.6 green plus 0.4 red.
                float value = robot.JointMaxTorques[i] == 0 ? 0 : Mathf.Abs((float)(monitor.CurrentTorque[i] / (reductionRatio * robot.JointMaxTorques[i])));
                spheres[i].transform.position = bodies[i].transform.position;
                spheres[i].transform.localScale = new Vector3(1, 1, 1) * sphereScale * value;

                Color c = (1 - value) * Color.green + value * Color.red;
                // Only the first material is tinted, with the alpha fixed at 0.5.
                if (meshes[i] != null)
                    meshes[i].materials[0].color = new Color(c.r, c.g, c.b, 0.5f);

            }
        }

        /// <summary>
        /// Destroys the spheres and their holder together with this component, since they are not
        /// its children.
        /// </summary>
        void OnDestroy()
        {
            for (int i = 0; i < spheres.Length; ++i)
            {
                if (spheres[i] != null)
                    Destroy(spheres[i].gameObject);
            }
            if (sphereHolder != null)
                Destroy(sphereHolder);
        }
    }
}
