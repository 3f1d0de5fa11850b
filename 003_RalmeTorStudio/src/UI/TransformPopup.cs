/*
 * Shows the current target's position, rotation and scale as editable X/Y/Z text fields, and sends
 * the user's edits back through ObjectManager. Values are read in world or local space, following
 * GizmoManager.IsGizmoGlobal. Display refreshes happen on TargetChanged, on a space switch, and
 * each frame the target's Transform.hasChanged flag is set. Edits and the step buttons parse the
 * field texts and call ObjectManager's Position/Rotate/ScaleCurrentTarget. lastTarget and
 * lastQuaternion are shared between Update, the rotation refresh and the rotation edits, so that
 * displayed Euler angles are only re-derived when the rotation really changes.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Globalization;

namespace RalmeTor.Studio.UI
{
    using static UnityEngine.Debug;

    public class TransformPopup : Popup
    {
        /// <summary>
        /// objectManager provides CurrentTarget, the TargetChanged event and the methods that apply
        /// edits; gizmoManager provides the global/local flag and the step sizes used by the
        /// increment buttons.
        /// </summary>
        private ObjectManager objectManager;
        private GizmoManager gizmoManager;

        // Transform panel components
        private Image transformGlobalSpaceImage;
        private Text transformGlobalSpaceText;
        private Image transformLocalSpaceImage;
        private Text transformLocalSpaceText;

        private GameObject positionPanel;
        private InputField positionXValue;
        private InputField positionYValue;
        private InputField positionZValue;

        private GameObject rotationPanel;
        private InputField rotationXValue;
        private InputField rotationYValue;
        private InputField rotationZValue;

        private GameObject scalePanel;
        private InputField scaleXValue;
        private InputField scaleYValue;
        private InputField scaleZValue;

        /// <summary>
        /// Colours for the Global/Local toggle, applied in RefreshGizmo: teal background with white
        /// text marks the active space, light grey with dark grey text the other one.
        /// </summary>
        private Color playerTypeSelectedButtonColor = new Color(46f / 255f, 134f / 255f, 125f / 255f);
        private Color playerTypeUnselectedButtonColor = new Color(211f / 255f, 211f / 255f, 211f / 255f);

        private Color playerTypeSelectedTextColor = Color.white;
        private Color playerTypeUnselectedTextColor = new Color(50f / 255f, 50f / 255f, 50f / 255f);

        /// <summary>
        /// ColorBlock is a struct, so these are independent copies of the scale field's colours
        /// taken in Awake; only readOnlyColorBlock is then greyed.
        /// </summary>
        private ColorBlock readOnlyColorBlock;
        private ColorBlock defaultColorBlock;


        /// <summary>
        /// Remembers the target and the quaternion last shown or applied, so RefreshRotation can
        /// skip rewriting fields whose rotation hasn't changed.
        /// </summary>
        private Transform lastTarget;
        private Quaternion lastQuaternion;

        void Awake()
        {
            // Every UI reference below is found by child name under this popup, so renaming a
            // child in the prefab breaks the lookup.
            objectManager = FindObjectOfType<ObjectManager>();
            if (objectManager == null)
            {
                LogError("No object manager");
            }
            gizmoManager = FindObjectOfType<GizmoManager>();

            // Transform panel
            GameObject transformPanel = transform.Find("Container").gameObject;

            GameObject transformType = transformPanel.transform.Find("Type").gameObject;
            transformGlobalSpaceImage = transformType.transform.Find("Global").GetComponent<Image>();
            transformGlobalSpaceText = transformType.transform.Find("Global").GetComponentInChildren<Text>();
            transformLocalSpaceImage = transformType.transform.Find("Local").GetComponent<Image>();
            transformLocalSpaceText = transformType.transform.Find("Local").GetComponentInChildren<Text>();

            positionPanel = transformPanel.transform.Find("Position").gameObject;
            positionXValue = positionPanel.transform.Find("ValueX").GetComponent<InputField>();
            positionYValue = positionPanel.transform.Find("ValueY").GetComponent<InputField>();
            positionZValue = positionPanel.transform.Find("ValueZ").GetComponent<InputField>();

            rotationPanel = transformPanel.transform.Find("Rotation").gameObject;
            rotationXValue = rotationPanel.transform.Find("ValueX").GetComponent<InputField>();
            rotationYValue = rotationPanel.transform.Find("ValueY").GetComponent<InputField>();
            rotationZValue = rotationPanel.transform.Find("ValueZ").GetComponent<InputField>();

            scalePanel = transformPanel.transform.Find("Scale").gameObject;
            scaleXValue = scalePanel.transform.Find("ValueX").GetComponent<InputField>();
            scaleYValue = scalePanel.transform.Find("ValueY").GetComponent<InputField>();
            scaleZValue = scalePanel.transform.Find("ValueZ").GetComponent<InputField>();

            // Both blocks start from the scale X field's colours, and only normalColor differs
            // (0.8 grey), so read-only fields look dimmed but otherwise unchanged.
            defaultColorBlock = scaleXValue.colors;
            readOnlyColorBlock = scaleXValue.colors;
            readOnlyColorBlock.normalColor = new Color(0.8f, 0.8f, 0.8f);

            // Sets the toggle colours and the scale read-only state for whatever space the gizmo
            // starts in.
            RefreshGizmo();
        }

        void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable keeps exactly one handler while the
            // popup is shown, and the immediate refresh fills the fields when it opens.
            objectManager.TargetChanged += RefreshPanels;
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
        }

        // Update texts
        void RefreshPanels()
        {
            // Target and selection arguments are taken from ObjectManager each time; RefreshGizmo
            // then runs even without a target, so the toggle and read-only state still follow the
            // space.
            RefreshPanels(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);
            RefreshGizmo();
        }

        void RefreshPanels(Transform target, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
        {
            // With no target the fields keep their last texts instead of being cleared.
            if (objectManager.CurrentTarget == null)
            {
                return;
            }
            RefreshPosition();
            RefreshRotation();
            RefreshScale();
        }

        void RefreshGizmo()
        {
            // Read once so the read-only state, the colours and both toggle buttons all agree
            // within one call.
            bool useGlobal = gizmoManager.IsGizmoGlobal;

            // The scale gizmos do not make sense in global space as it does not involve transfo of object
            scaleXValue.readOnly = useGlobal;
            scaleXValue.colors = useGlobal ? readOnlyColorBlock : defaultColorBlock;
            scaleYValue.readOnly = useGlobal;
            scaleYValue.colors = useGlobal ? readOnlyColorBlock : defaultColorBlock;
            scaleZValue.readOnly = useGlobal;
            scaleZValue.colors = useGlobal ? readOnlyColorBlock : defaultColorBlock;

            // Update gizmo text buttons
            // Global = teal /  Local = white
            transformGlobalSpaceImage.color = useGlobal ? playerTypeSelectedButtonColor : playerTypeUnselectedButtonColor;
            // Each pair of lines picks opposite colours, so exactly one of Global or Local looks
            // selected.
            transformGlobalSpaceText.color = useGlobal ? playerTypeSelectedTextColor : playerTypeUnselectedTextColor;
            transformLocalSpaceImage.color = useGlobal ? playerTypeUnselectedButtonColor : playerTypeSelectedButtonColor;
            transformLocalSpaceText.color = useGlobal ? playerTypeUnselectedTextColor : playerTypeSelectedTextColor;
        }

        void RefreshPosition()
        {
            Transform target = objectManager.CurrentTarget;
            // Global space shows world position, local space shows position relative to the
            // parent.
            Vector3 worldPosition = gizmoManager.IsGizmoGlobal ? target.position : target.localPosition;
            // Casting to decimal before ToString keeps the text in plain notation rather than
            // exponent form (e.g. 0.00001 instead of 1E-05), and invariant culture writes '.' as
            // separator, matching the invariant parsing in the edit handlers.
            positionXValue.text = ((decimal)worldPosition.x).ToString(CultureInfo.InvariantCulture.NumberFormat);
            positionYValue.text = ((decimal)worldPosition.y).ToString(CultureInfo.InvariantCulture.NumberFormat);
            positionZValue.text = ((decimal)worldPosition.z).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        void RefreshRotation()
        {
            Transform target = objectManager.CurrentTarget;
            // Same choice as position: world rotation in global space, parent-relative rotation in
            // local space.
            Quaternion quaternion = gizmoManager.IsGizmoGlobal ? target.rotation : target.localRotation;

            // The quaternion should always return the same vector for the same quaternion angle, and yet it does not
            // It can return 180 - 175 then 175 - 170 for example in successive calls
            // Converting quaternion to Euler seems to give better results
            if (lastQuaternion == quaternion && lastTarget == target) return;
            // Stored before the fields are rewritten, so the next call with the same rotation and
            // target returns early.
            lastQuaternion = quaternion;

            // eulerAngles returns each component in the 0–360 range, so a typed -10 would come
            // back as 350 if the fields were rewritten.
            Vector3 worldRotation = quaternion.eulerAngles;
            rotationXValue.text = ((decimal)worldRotation.x).ToString(CultureInfo.InvariantCulture.NumberFormat);
            rotationYValue.text = ((decimal)worldRotation.y).ToString(CultureInfo.InvariantCulture.NumberFormat);
            rotationZValue.text = ((decimal)worldRotation.z).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        void RefreshScale()
        {
            bool useGlobal = gizmoManager.IsGizmoGlobal;
            Transform target = objectManager.CurrentTarget;
            // lossyScale is the world-space scale and can only be shown, which is why RefreshGizmo
            // makes the scale fields read-only in global space.
            Vector3 worldScale = useGlobal ? target.lossyScale : target.localScale;
            scaleXValue.text = ((decimal)worldScale.x).ToString(CultureInfo.InvariantCulture.NumberFormat);
            scaleYValue.text = ((decimal)worldScale.y).ToString(CultureInfo.InvariantCulture.NumberFormat);
            scaleZValue.text = ((decimal)worldScale.z).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        public void OnChangePosition()
        {
            // All edit handlers share this guard, so an edit made with nothing selected is
            // dropped.
            if (objectManager?.CurrentTarget == null)
            {
                return;
            }
            Vector3 position = new Vector3();
            // A field that fails to parse leaves its component at 0; NumberStyles.Number accepts
            // signs, '.' and thousands separators but not exponents, so "1e3" becomes 0.
            float.TryParse(positionXValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out position.x);
            float.TryParse(positionYValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out position.y);
            float.TryParse(positionZValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out position.z);
            objectManager.PositionCurrentTarget(position);
        }

        public void OnChangeRotation()
        {
            if (objectManager?.CurrentTarget == null)
            {
                return;
            }
            Vector3 euler = new Vector3();
            float.TryParse(rotationXValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out euler.x);
            float.TryParse(rotationYValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out euler.y);
            float.TryParse(rotationZValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out euler.z);
            // Setting lastQuaternion before applying means that when the refresh sees the target
            // at this same rotation, it keeps the angles as typed instead of replacing them with
            // 0–360 values.
            lastQuaternion = Quaternion.Euler(euler);
            objectManager.RotateCurrentTarget(lastQuaternion);
        }

        public void OnChangeScale()
        {
            if (objectManager?.CurrentTarget == null)
            {
                return;
            }
            Vector3 scale = new Vector3();
            float.TryParse(scaleXValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out scale.x);
            float.TryParse(scaleYValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out scale.y);
            float.TryParse(scaleZValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out scale.z);
            objectManager.ScaleCurrentTarget(scale);
        }

        public void OnChangeTransformSpace(bool useGlobal)
        {
            // Only a real switch updates the gizmo and refreshes, which reloads all three vectors
            // in the new space and updates the scale read-only state.
            if (gizmoManager.IsGizmoGlobal != useGlobal)
            {
                gizmoManager.IsGizmoGlobal = useGlobal;
                RefreshPanels();
            }
        }

        void OnIncrPosition(Vector3 p)
        {

            if (objectManager?.CurrentTarget == null)
            {
                return;
            }
            Vector3 position = new Vector3();
            // The step is added to what the fields show, not to the transform, so any unapplied
            // text edit is applied together with the step.
            float.TryParse(positionXValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out position.x);
            float.TryParse(positionYValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out position.y);
            float.TryParse(positionZValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out position.z);
            position += p;
            objectManager.PositionCurrentTarget(position);
        }
        /// <summary>
        /// Each button moves one axis by GizmoTranslationThreshold in either direction.
        /// </summary>
        public void OnIncrXPosition() { OnIncrPosition(new Vector3(gizmoManager.GizmoTranslationThreshold, 0, 0)); }
        public void OnDecrXPosition() { OnIncrPosition(new Vector3(-gizmoManager.GizmoTranslationThreshold, 0, 0)); }
        public void OnIncrYPosition() { OnIncrPosition(new Vector3(0, gizmoManager.GizmoTranslationThreshold, 0)); }
        public void OnDecrYPosition() { OnIncrPosition(new Vector3(0, -gizmoManager.GizmoTranslationThreshold, 0)); }
        public void OnIncrZPosition() { OnIncrPosition(new Vector3(0, 0, gizmoManager.GizmoTranslationThreshold)); }
        public void OnDecrZPosition() { OnIncrPosition(new Vector3(0, 0, -gizmoManager.GizmoTranslationThreshold)); }

        public void OnIncrRotation(Vector3 euler)
        {
            if (objectManager?.CurrentTarget == null)
            {
                return;
            }
            Vector3 angles = new Vector3();
            float.TryParse(rotationXValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out angles.x);
            float.TryParse(rotationYValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out angles.y);
            float.TryParse(rotationZValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out angles.z);
            // E.g. X shows 355 and the step is 10: angles.x becomes 365, which Quaternion.Euler
            // treats like 5.
            angles += euler;
            lastQuaternion = Quaternion.Euler(angles);
            // The summed angles are written back unwrapped (365, not 5), and lastQuaternion
            // already matches, so the following rotation refresh leaves them as shown.
            rotationXValue.text = angles.x.ToString(CultureInfo.InvariantCulture.NumberFormat);
            rotationYValue.text = angles.y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            rotationZValue.text = angles.z.ToString(CultureInfo.InvariantCulture.NumberFormat);
            objectManager.RotateCurrentTarget(lastQuaternion);
        }
        /// <summary>
        /// Each button turns one axis by GizmoRotationThreshold in either direction.
        /// </summary>
        public void OnIncrXRotation() { OnIncrRotation(new Vector3(gizmoManager.GizmoRotationThreshold, 0, 0)); }
        public void OnDecrXRotation() { OnIncrRotation(new Vector3(-gizmoManager.GizmoRotationThreshold, 0, 0)); }
        public void OnIncrYRotation() { OnIncrRotation(new Vector3(0, gizmoManager.GizmoRotationThreshold, 0)); }
        public void OnDecrYRotation() { OnIncrRotation(new Vector3(0, -gizmoManager.GizmoRotationThreshold, 0)); }
        public void OnIncrZRotation() { OnIncrRotation(new Vector3(0, 0, gizmoManager.GizmoRotationThreshold)); }
        public void OnDecrZRotation() { OnIncrRotation(new Vector3(0, 0, -gizmoManager.GizmoRotationThreshold)); }

        public void OnIncrScale(Vector3 value)
        {
            if (objectManager?.CurrentTarget == null)
            {
                return;
            }
            Vector3 scale = new Vector3();
            float.TryParse(scaleXValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out scale.x);
            float.TryParse(scaleYValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out scale.y);
            float.TryParse(scaleZValue.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out scale.z);
            // No limit is applied, so repeated decrements can reach zero or negative scale, e.g.
            // 0.1 − 0.1 = 0.
            objectManager.ScaleCurrentTarget(scale + value);
        }
        /// <summary>
        /// Scale steps are a fixed 0.1 per click rather than a GizmoManager setting.
        /// </summary>
        public void OnIncrXScale() { OnIncrScale(new Vector3(0.1f, 0, 0)); }
        public void OnDecrXScale() { OnIncrScale(new Vector3(-0.1f, 0, 0)); }
        public void OnIncrYScale() { OnIncrScale(new Vector3(0, 0.1f, 0)); }
        public void OnDecrYScale() { OnIncrScale(new Vector3(0, -0.1f, 0)); }
        public void OnIncrZScale() { OnIncrScale(new Vector3(0, 0, 0.1f)); }
        public void OnDecrZScale() { OnIncrScale(new Vector3(0, 0, -0.1f)); }

        void Update()
        {
            // Ugly but works. Otherwise it gets overwritten by RefreshPanels since the script target can
            // have been set to null by gizmo code in the same Update call, and then it doesn't contain a Rigidboddy
            lastTarget = objectManager?.CurrentTarget;
            // Special case where the transform has moved outside of gizmo events or target
            if (objectManager?.CurrentTarget != null && objectManager.CurrentTarget.hasChanged)
            {
                // Runs once per frame in which Unity flagged the target's transform as changed,
                // which also covers moves made outside this popup.
                RefreshPosition();
                RefreshRotation();
                RefreshScale();
                // Clearing the flag stops the same change from triggering a refresh again next
                // frame.
                objectManager.CurrentTarget.hasChanged = false;
            }
        }
    }
}
