/*
 * Shows the velocity from an XdeRigidBodyVelocityMonitor as an indicator in the scene.
 * ShowVelocity instantiates the "VelocityIndicator" prefab under this object and caches its arrow
 * and six fill images. Update moves, scales and turns the arrow by linear velocity and fills the
 * images by angular velocity. HideVelocity and OnDestroy destroy the indicator. With no indicator
 * Update does nothing, and with no monitor both velocities read as zero.
 */
using UnityEngine;
using UnityEngine.UI;

using RalmeTor.Core;
using RalmeTor.Core.Utilities;
using RalmeTor.Core.Monitoring;

using cysario.unity;

namespace RalmeTor.Studio
{
   public class VelocityDisplayer : MonoBehaviour   // displays speed of the target attached to the geom
   {
      /// <summary>
      /// Root of the instantiated indicator. Being non-null is the "shown" state that ShowVelocity,
      /// Update and ResetVelocityIndicator test.
      /// </summary>
      private GameObject velocityDisplayerGO;
      
      // monitor
      [Header("Monitor")]
      public XdeRigidBodyVelocityMonitor velocityMonitor;
      public bool showVelocityAtStart = true;

      // object instantiated
      public GameObject linearVelocityIndicator;
      public GameObject linearDisplayPosition;
      [Header("Linear Velocity Settings")]
      public Color color = Color.blue;

      [Header("Angular Velocity Settings")]
      public GameObject angularVelocityIndicator;
      public GameObject angularDisplayPosition;
      public Image xPositiveVelocity;
      public Image yPositiveVelocity;
      public Image zPositiveVelocity;
      public Image xNegativeVelocity;
      public Image yNegativeVelocity;
      public Image zNegativeVelocity;
      /// <summary>
      /// Angular component that fills an image completely.
      /// </summary>
      public float maxVelocityRad = 1.0f;
      
      /// <summary>
      /// Editor defaults: take the monitor from this object and anchor both displays on it.
      /// </summary>
      void Reset()
      {
         velocityMonitor = GetComponent<XdeRigidBodyVelocityMonitor>();
         linearDisplayPosition = gameObject;
         angularDisplayPosition = gameObject;
      }
      
      void Awake()
      {
         // find default monitor
         if (velocityMonitor == null)
         {
            velocityMonitor = GetComponent<XdeRigidBodyVelocityMonitor>();
         }
         
         // no element found on gameObject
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
         if (show)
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
         // Returns while an indicator exists, so the prefab is never instantiated twice.
         if (velocityDisplayerGO) return;
            
         // instantiate
         velocityDisplayerGO = Instantiate(Resources.Load<GameObject>("VelocityIndicator"));
         velocityDisplayerGO.name = name + " Velocity Indicator";
         velocityDisplayerGO.transform.parent = transform;
         velocityDisplayerGO.AddComponent<SerializerCuller>();

         // instantiate linear object
         linearVelocityIndicator = velocityDisplayerGO.transform.Find("LinearVelocityIndicator").gameObject;
         linearVelocityIndicator.transform.parent = velocityDisplayerGO.transform;
         // Reading .material gives this renderer its own material copy, so the color changes only
         // this indicator.
         linearVelocityIndicator.GetComponentInChildren<MeshRenderer>().material.color = color;

         // instantiate angular object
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
            // DestroyImmediate also works in edit mode. Afterwards velocityDisplayerGO compares
            // equal to null, so ShowVelocity can create it again.
            DestroyImmediate(velocityDisplayerGO);
         }
      }

      void Update()
      {
         if (velocityDisplayerGO == null) return;

         // compute
         Vector3 lv = velocityMonitor == null ? Vector3.zero : velocityMonitor.velocity.linearVelocity;
         Vector3 av = velocityMonitor == null ? Vector3.zero : velocityMonitor.velocity.angularVelocity;
         
         // apply
         // linear
         linearVelocityIndicator.transform.position = linearDisplayPosition.transform.position;
         // Arrow size equals speed: velocity (3, 4, 0) gives scale 5 on all axes, and zero
         // velocity shrinks it to nothing.
         linearVelocityIndicator.transform.localScale = new Vector3(lv.magnitude, lv.magnitude, lv.magnitude);
         // Turns the indicator's local -Z axis toward the direction of motion.
         linearVelocityIndicator.transform.rotation = Quaternion.FromToRotation(new Vector3(0, 0, -1), lv.normalized);

         // angular
         angularVelocityIndicator.transform.position = angularDisplayPosition.transform.position;
         angularVelocityIndicator.transform.rotation = angularDisplayPosition.transform.rotation;
         // Each axis has a positive and a negative image and only one fills. With maxVelocityRad
         // 1, av.x = -0.5 fills positive 0 and negative 0.5. Image clamps fillAmount to at most 1.
         xPositiveVelocity.fillAmount = Mathf.Max(0, av.x / maxVelocityRad);
         xNegativeVelocity.fillAmount = Mathf.Max(0, - av.x / maxVelocityRad);
         yPositiveVelocity.fillAmount = Mathf.Max(0, av.y / maxVelocityRad);
         yNegativeVelocity.fillAmount = Mathf.Max(0, - av.y / maxVelocityRad);
         zPositiveVelocity.fillAmount = Mathf.Max(0, av.z / maxVelocityRad);
         zNegativeVelocity.fillAmount = Mathf.Max(0, - av.z / maxVelocityRad);
      }
      
      /// <summary>
      /// Zeros the visuals without destroying them, so a disabled displayer, whose Update no longer
      /// runs, shows no stale reading.
      /// </summary>
      void ResetVelocityIndicator()
      {
         // check if instantiated first
         if (velocityDisplayerGO == null) return;

         // apply
         // linear
         linearVelocityIndicator.transform.localScale = Vector3.zero;
         linearVelocityIndicator.transform.rotation = Quaternion.identity;
         // angular
         xPositiveVelocity.fillAmount = 0.0f;
         yPositiveVelocity.fillAmount = 0.0f;
         zPositiveVelocity.fillAmount = 0.0f;
         xNegativeVelocity.fillAmount = 0.0f;
         yNegativeVelocity.fillAmount = 0.0f;
         zNegativeVelocity.fillAmount = 0.0f;
      }
      
      void OnDisable()
      {
         ResetVelocityIndicator();
      }
      
      void OnDestroy()
      {
         if (velocityDisplayerGO)
         {
            DestroyImmediate(velocityDisplayerGO);
         }
      }
   }
}
