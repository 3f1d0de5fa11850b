/*
 * Draws a velocity indicator for one object. ShowVelocity instantiates the VelocityIndicator
 * prefab from Resources as a child, and Update then sizes and turns an arrow by the monitor's
 * linear velocity and fills six images by the signed angular velocity components. Only one
 * indicator exists at a time: HideVelocity and OnDestroy destroy it, and OnDisable zeroes its
 * display. Reset and Awake default the monitor to one on the same object and both display anchors
 * to this object.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core.Monitoring;

namespace RalmeTor.Studio
{
    public class VelocityDisplayer : MonoBehaviour
    {
        /// <summary>
        /// Holds the prefab instance; whether it exists gates ShowVelocity and every per-frame
        /// update.
        /// </summary>
        private GameObject velocityDisplayerGO;
        
        [Header("Monitor")]
        public XdeRigidBodyVelocityMonitor velocityMonitor = null;
        public GameObject linearVelocityIndicator;
        public GameObject linearDisplayPosition;

        public bool showVelocityAtStart = true;
        [Header("Linear Velocity Settings")]
        public Color color = Color.blue;

        [Header("Angular Velocity Settings")]
        public GameObject angularVelocityIndicator = null;
        public GameObject angularDisplayPosition;
        /// <summary>
        /// This angular speed fills an image completely. Larger speeds still show a full image,
        /// because fillAmount is clamped to 0..1.
        /// </summary>
        public float maxVelocityRad = 1f;
        public Image xPositiveVelocity;
        public Image yPositiveVelocity;
        public Image zPositiveVelocity;
        public Image xNegativeVelocity;
        public Image yNegativeVelocity;
        public Image zNegativeVelocity;

        /// <summary>
        /// Unity calls this when the component is added or reset in the editor; it pre-fills the
        /// defaults that Awake applies to empty fields.
        /// </summary>
        private void Reset()
        {
            velocityMonitor = GetComponent<XdeRigidBodyVelocityMonitor>();
            linearDisplayPosition = gameObject;
            angularDisplayPosition = gameObject;
        }

        private void Awake()
        {
            if (velocityMonitor == null)
            {
                velocityMonitor = GetComponent<XdeRigidBodyVelocityMonitor>();
            }

            if (linearDisplayPosition == null)
            {
                linearDisplayPosition = gameObject;
            }

            if (angularDisplayPosition == null)
            {
                angularDisplayPosition = gameObject;
            }
        }

        public void ShowVelocity(bool show)
        {
            if(show)
            {
                ShowVelocity();
            }
            else
            {
                HideVelocity();
            }
        }

        public void ShowVelocity()
        {
            // Returning here when an indicator already exists keeps repeated calls from stacking
            // instances.
            if(velocityDisplayerGO)
            {
                return;
            }

            velocityDisplayerGO = Instantiate((GameObject)Resources.Load("VelocityIndicator", typeof(GameObject)));
            velocityDisplayerGO.name = this.name + " Velocity Indicator";
            // The indicator is parented under this object, though Update sets the world position
            // and rotation of both indicators every frame.
            velocityDisplayerGO.transform.parent = transform;
            velocityDisplayerGO.AddComponent<SerializerCuller>();

            // These child paths must exist in the prefab; otherwise Find returns null and the
            // chained call throws.
            linearVelocityIndicator = velocityDisplayerGO.transform.Find("LinearVelocityIndicator").gameObject;
            linearVelocityIndicator.transform.parent = velocityDisplayerGO.transform;
            linearVelocityIndicator.GetComponentInChildren<MeshRenderer>().material.color = color;
    
            angularVelocityIndicator = velocityDisplayerGO.transform.Find("AngularVelocityIndicator").gameObject;
            angularVelocityIndicator.transform.parent = velocityDisplayerGO.transform;
            xPositiveVelocity = angularVelocityIndicator.transform.Find("xVelocity/Canvas/x_velocity_positive").GetComponent<Image>();
            yPositiveVelocity = angularVelocityIndicator.transform.Find("yVelocity/Canvas/y_velocity_positive").GetComponent<Image>();
            zPositiveVelocity = angularVelocityIndicator.transform.Find("zVelocity/Canvas/z_velocity_positive").GetComponent<Image>();
            xNegativeVelocity = angularVelocityIndicator.transform.Find("xVelocity/Canvas/x_velocity_negative").GetComponent<Image>();
            yNegativeVelocity = angularVelocityIndicator.transform.Find("yVelocity/Canvas/y_velocity_negative").GetComponent<Image>();
            zNegativeVelocity = angularVelocityIndicator.transform.Find("zVelocity/Canvas/z_velocity_negative").GetComponent<Image>();
        }

        public void HideVelocity()
        {
            if (velocityDisplayerGO)
            {
                // DestroyImmediate removes the indicator at once, so the reference compares equal
                // to null right away. Update then stops, and ShowVelocity can create a new one.
                DestroyImmediate(velocityDisplayerGO);
            }
        }

        private void Update()
        {
            if(velocityDisplayerGO == null)
            {
                return;
            }

            // Without a monitor both velocities read as zero, so the arrow shrinks to nothing and
            // every fill is empty.
            Vector3 linVel = velocityMonitor != null ? velocityMonitor.velocity.linearVelocity : Vector3.zero;
            Vector3 angVel = velocityMonitor != null ? velocityMonitor.velocity.angularVelocity : Vector3.zero;

            // LINEAR VELOCITY
            linearVelocityIndicator.transform.position = linearDisplayPosition.transform.position;
            // The scale equals the speed: at 2 units per second the arrow is twice its prefab
            // size, and at zero it vanishes.
            linearVelocityIndicator.transform.localScale = new Vector3(linVel.magnitude, linVel.magnitude, linVel.magnitude);
            // The prefab arrow points along its local -Z, so that axis is turned toward the
            // velocity direction.
            linearVelocityIndicator.transform.rotation = Quaternion.FromToRotation(new Vector3(0f, 0f, -1f), linVel.normalized);

            // ANGULAR VELOCITY
            angularVelocityIndicator.transform.position = angularDisplayPosition.transform.position;
            angularVelocityIndicator.transform.rotation = angularDisplayPosition.transform.rotation;

            // Each axis has a positive and a negative image, and at most one is nonzero at a time.
            // With maxVelocityRad 1 and an x component of -0.5, the negative image fills to 0.5
            // and the positive one to 0.
            xPositiveVelocity.fillAmount = Mathf.Max(0.0f, angVel.x / maxVelocityRad);
            xNegativeVelocity.fillAmount = Mathf.Max(0.0f, -angVel.x / maxVelocityRad);
            yPositiveVelocity.fillAmount = Mathf.Max(0.0f, angVel.y / maxVelocityRad);
            yNegativeVelocity.fillAmount = Mathf.Max(0.0f, -angVel.y / maxVelocityRad);
            zPositiveVelocity.fillAmount = Mathf.Max(0.0f, angVel.z / maxVelocityRad);
            zNegativeVelocity.fillAmount = Mathf.Max(0.0f, -angVel.z / maxVelocityRad);
        }

        private void ResetVelocityIndicator()
        {
            if(velocityDisplayerGO == null)
            {
                return;
            }

            // LINEAR VELOCITY
            linearVelocityIndicator.transform.localScale = Vector3.zero;
            linearVelocityIndicator.transform.rotation = Quaternion.identity;

            // ANGULAR VELOCITY
            xPositiveVelocity.fillAmount = 0.0f;
            yPositiveVelocity.fillAmount = 0.0f;
            zPositiveVelocity.fillAmount = 0.0f;
            xNegativeVelocity.fillAmount = 0.0f;
            yNegativeVelocity.fillAmount = 0.0f;
            zNegativeVelocity.fillAmount = 0.0f;
        }

        private void OnDisable()
        {
            // Zeroing instead of destroying leaves the indicator in place but empty while Update
            // is not running.
            ResetVelocityIndicator();
        }

        private void OnDestroy()
        {
            if (velocityDisplayerGO)
            {
                DestroyImmediate(velocityDisplayerGO);
            }
        }
    }
}
