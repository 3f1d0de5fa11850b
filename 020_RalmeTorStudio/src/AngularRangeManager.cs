/*
 * Shows a hinge joint's allowed rotation range as a radially filled sprite on a world-space
 * canvas, and provides a manager that adds this display to a part or removes it. Start builds the
 * canvas and its images, then calls Init, which caches the joint center and axis orientation
 * relative to the parent. Each Update recomputes the fill from the joint limits and places the
 * canvas using the current parent pose.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    public class AngularRangeDisplayer : MonoBehaviour
    {
        public XdeHingeJoint joint;

        GameObject angularRangeGO;
        Canvas canvas;
        Image angularIndicatorImage;
        Image angularIndicator360Image;
        Vector3 center;
        Quaternion quat;

        /// <summary>
        /// Awake repeats this lookup only when the field is still empty, so a joint assigned in the
        /// inspector is kept.
        /// </summary>
        void Reset()
        {
            joint = GetComponent<XdeHingeJoint>();
        }

        void Awake()
        {
            if (joint == null)
            {
                joint = GetComponent<XdeHingeJoint>();
            }
        }

        void Start()
        {
            angularRangeGO = new GameObject(name + " Angular Range");
            canvas = angularRangeGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            GameObject go = new GameObject("AngularRange");
            go.transform.parent = angularRangeGO.transform;
            // The three images use local scales of 0.005, 0.007 and 0.010, so the range fill and
            // the two scale sprites appear at different sizes.
            go.transform.localScale = new Vector3(0.005f, 0.005f, 0.005f);
            angularIndicatorImage = go.AddComponent<Image>();
            angularIndicatorImage.sprite = Resources.Load<Sprite>("angularRange");
            angularIndicatorImage.type = Image.Type.Filled;
            // The 360-degree radial fill starts at the left and runs counter-clockwise, so a fill
            // of 1 covers the full range from -180 to 180.
            angularIndicatorImage.fillMethod = Image.FillMethod.Radial360;
            angularIndicatorImage.fillOrigin = (int)Image.Origin360.Left;
            angularIndicatorImage.fillClockwise = false;

            go = new GameObject("AngularScale1");
            go.transform.parent = angularRangeGO.transform;
            go.transform.localScale = new Vector3(0.007f, 0.007f, 0.007f);
            angularIndicator360Image = go.AddComponent<Image>();
            angularIndicator360Image.sprite = Resources.Load<Sprite>("angularRange360");

            go = new GameObject("AngularScale2");
            go.transform.parent = angularRangeGO.transform;
            go.transform.localScale = new Vector3(0.010f, 0.010f, 0.010f);
            angularIndicator360Image = go.AddComponent<Image>();
            angularIndicator360Image.sprite = Resources.Load<Sprite>("angularRange360");

            // Init reads joint without a null check, so a joint must be found or assigned before
            // Start runs.
            Init();
        }

        public void Init()
        {
            // Without a configuration transform, the center is scaled by the parent body's world
            // scale when there is a parent body, and the orientation looks along the raw axis.
            if (joint.configurationTransform == null)
            {
                var parentSpace = joint.ParentPosition;

                center = joint.parentBody != null ? Vector3.Scale(joint.parentBody.transform.lossyScale, joint.center) : joint.center;
                var axis = joint.axis;
                quat = Quaternion.LookRotation(axis);
            }
            else
            {
                // Otherwise, the center and axis go to world space through the configuration
                // transform, then into parent space through the inverse parent pose, which Update
                // reapplies each frame.
                var parentSpace = joint.ParentPosition;
                center = parentSpace.inverse * joint.configurationTransform.TransformPoint(joint.center);
                var axis = joint.configurationTransform.TransformDirection(joint.axis);
                quat = parentSpace.inverse.rotation * Quaternion.LookRotation(axis);
            }
        }

        void Update()
        {
            if (joint == null) { return; }
            // With no limits in use, the range is -180 to 180 and the fill is 1; with limits of
            // -90 and 90, the fill is 180 / 360 = 0.5.
            float lower = 180;
            float defaultMin = -lower;
            float defaultMax = lower;

            if (joint.useMin) { defaultMin = joint.minValue; }
            if (joint.useMax) { defaultMax = joint.maxValue; }
            angularIndicatorImage.fillAmount = (defaultMax - defaultMin) / (2 * lower);

            var parent = joint.ParentPosition;
            angularRangeGO.transform.position = parent * center;
            angularRangeGO.transform.rotation = parent.rotation * quat;
        }

        void OnDestroy()
        {
            if (angularRangeGO) { DestroyImmediate(angularRangeGO); }
        }
    }

    /// <summary>
    /// 3d旋转角度范围的管理类
    /// </summary>
    public class AngularRangeManager : MonoBehaviour
    {
        /// <summary>
        /// 创建角度范围指示器
        /// </summary>
        public AngularRangeDisplayer CreateDisplayer(Transform target)
        {
            // Returns null without adding anything when the target fails the hinge-joint check or
            // already passes IsPartAngularRangeValid.
            if (!KinematicsManager.IsPartValid<XdeHingeJoint>(target))
            {
                return null;
            }
            if (IsPartAngularRangeValid(target))
            {
                return null;
            }
            return target.gameObject.AddComponent<AngularRangeDisplayer>();
        }

        /// <summary>
        /// 删除角度范围指示器
        /// </summary>
        public void RemoveDisplayer(Transform target)
        {
            // Uses the same check as CreateDisplayer in the opposite sense; a null target returns
            // at once.
            if (target == null || !IsPartAngularRangeValid(target))
            {
                return;
            }
            DestroyImmediate(target.GetComponent<AngularRangeDisplayer>());
        }

        /// <summary>
        /// 一个物体是否可以附加角度范围
        /// </summary>
        public static bool IsPartAngularRangeValid(Transform target)
        {
            return KinematicsManager.IsPartValid<AngularRangeDisplayer>(target);
        }
    }
}
