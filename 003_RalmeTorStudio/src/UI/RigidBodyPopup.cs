/*
 * Edits the physical parameters of the object currently selected in the ObjectManager when that
 * object is an XdeRigidBody: mass and weight, centre of gravity, inertia (as moments plus axes or
 * as a symmetric matrix), composite offset and mesh persistence. Awake resolves every panel and
 * widget once by child name. OnEnable subscribes RefreshPanels to TargetChanged, and RefreshPanels
 * copies values from RigidBodyManager into the fields and shows or hides the matching panels. Each
 * UI callback parses its field with the invariant culture and writes to RigidBodyManager only when
 * parsing succeeds; several callbacks then refresh. The two async actions set the shared computing
 * status, and RefreshPanels uses it to disable both action buttons until the work ends.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Globalization;
using RalmeTor.Core;
using cysario.unity.utils;
using RalmeTor.Studio.Settings;


namespace RalmeTor.Studio.UI
{
    public class RigidBodyPopup : Popup
    {
        /// <summary>
        /// Names the long-running action in progress, if any. RefreshPanels uses it to relabel and
        /// lock the compute and persistence buttons, so neither button can be pressed while the
        /// other action runs.
        /// </summary>
        private enum STATUS
        {
            IDLE,
            COMPUTING_PERSISTENCE,
            COMPUTING_INERTIA
        }

        #region Fields
            #region Constants

                /// <summary>
                /// Scale between the centre of gravity stored in metres and the millimetres shown
                /// in the fields. A stored 0.025 m displays as 25, and typing 25 stores 25 / 1000 =
                /// 0.025 m.
                /// </summary>
                private float distanceUnit = 1000f; // m <-> mm

                // Managing conversions
                private NumberStyles numberStyle = (NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent);
                /// <summary>
                /// Parsing uses the invariant culture, so a dot is the decimal separator whatever
                /// the machine locale. Together with numberStyle, text such as " -1.5e-3 " parses,
                /// while "1,000" fails because thousands separators are not allowed.
                /// </summary>
                private CultureInfo cultureInfo = CultureInfo.InvariantCulture;
                /// <summary>
                /// Used for display, so the text written into fields uses the same separators that
                /// the parsing above expects.
                /// </summary>
                private NumberFormatInfo formatInfo = CultureInfo.InvariantCulture.NumberFormat;

                // Note that the XdeRigidBody's inertia frame axes is the same than the link frame axes:
                private InputField[] cogValues = new InputField[3] { null, null, null };
                private InputField[] momentValues = new InputField[3] { null, null, null };
                /// <summary>
                /// Row-major 3x3 axes matrix. Indices 0..2 hold row X (XX, XY, XZ), 3..5 hold row Y
                /// and 6..8 hold row Z. This matches m11..m33 in RefreshPanels and
                /// OnSetInertiaAxes.
                /// </summary>
                private InputField[] axisValues = new InputField[9] { null, null, null, null, null, null, null, null, null };
                /// <summary>
                /// Holds only the upper triangle of the symmetric inertia matrix: XX, XY, XZ, YY,
                /// YZ, ZZ, mapped to m11, m12, m13, m22, m23 and m33.
                /// </summary>
                private InputField[] matrixValues = new InputField[6] { null, null, null, null, null, null, };

                /// <summary>
                /// Both managers are looked up once in Awake and must exist in the scene by then.
                /// Later calls use them without further lookup.
                /// </summary>
                private ObjectManager objectManager;
                private PhysicsEngineSettings physicsSettings;
            #endregion

            #region Panel objects
                private GameObject targetPanel;
                private GameObject nonePanel;
                private GameObject validPanel;
                private GameObject massPanel;
                private GameObject cogPanel;
                private GameObject customCogPanel;
                /// <summary>
                /// The Inertia panel contains the Custom subpanel, which holds two exclusive
                /// editors: Moments (moments plus axes) and Matrix.
                /// </summary>
                private GameObject inertiaPanel;
                    private GameObject customInertiaPanel;
                    private GameObject customInertiaMomentsPanel;
                    private GameObject customInertiaMatrixPanel;
                private GameObject compositePanel;
                private Button computeParamsButton;
                private Text computeParamsText;
                private GameObject computeParamsPanel;
                private GameObject persistencePanel;
                    private GameObject persistenceExistPanel;
                    private GameObject persistenceDontExistPanel;
                    private Button persistenceGenerationButton;
                    private Text persistenceGenerationText;
            #endregion

            #region Input objects
                private Text targetName;
                private Toggle weightCheckbox;
                private InputField massValue;
                private Toggle customCogCheckbox;
                private Toggle customInertiaCheckbox;
                private Toggle fullInertiaCheckbox;
                private Toggle persistenceCheckbox;
                private InputField compositeOffsetValue;
            #endregion

            #region Temporary fields
                /// <summary>
                /// Shared between RefreshPanels and the two async callbacks. It is set before each
                /// awaited operation and reset to IDLE afterwards.
                /// </summary>
                private STATUS computing = STATUS.IDLE;
            #endregion
        #endregion

        #region MonoBehaviour functions
            /// <summary>
            /// Every widget is found by a fixed child path. If a child is renamed or moved in the
            /// hierarchy, Find returns null and the following .gameObject or GetComponent access
            /// throws here.
            /// </summary>
            void Awake()
            {
                objectManager = FindObjectOfType<ObjectManager>();
                physicsSettings = FindObjectOfType<PhysicsEngineSettings>();

                targetPanel = transform.Find("Target").gameObject;
                nonePanel = transform.Find("None").gameObject;
                validPanel = transform.Find("Valid").gameObject;
                massPanel = validPanel.transform.Find("Mass").gameObject;
                cogPanel = validPanel.transform.Find("Cog").gameObject;
                    customCogPanel = cogPanel.transform.Find("Custom").gameObject;
                inertiaPanel = validPanel.transform.Find("Inertia").gameObject;
                    customInertiaPanel = inertiaPanel.transform.Find("Custom").gameObject;
                    customInertiaMomentsPanel = customInertiaPanel.transform.Find("Moments").gameObject;
                    customInertiaMatrixPanel = customInertiaPanel.transform.Find("Matrix").gameObject;
                compositePanel = validPanel.transform.Find("Composite").gameObject;
                // The button's own GameObject acts as the panel that is shown or hidden, so hiding
                // the panel also removes the button.
                computeParamsPanel = validPanel.transform.Find("ComputeParamsButton").gameObject;
                computeParamsButton = computeParamsPanel.GetComponent<Button>();
                computeParamsText = computeParamsPanel.GetComponentInChildren<Text>();
                persistencePanel = validPanel.transform.Find("Persistence").gameObject;
                    persistenceExistPanel = persistencePanel.transform.Find("Exist").gameObject;
                    persistenceDontExistPanel = persistencePanel.transform.Find("DontExist").gameObject;
                    // The generate button sits inside the DontExist subpanel, so it is visible
                    // only when persistence is on and no file exists.
                    persistenceGenerationButton = persistenceDontExistPanel.transform.Find("GeneratePersistenceButton").GetComponent<Button>();
                    persistenceGenerationText = persistenceDontExistPanel.transform.Find("GeneratePersistenceButton").GetComponentInChildren<Text>();

                targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
                massValue = massPanel.transform.Find("MassValue").GetComponent<InputField>();
                weightCheckbox = massPanel.transform.Find("WeightCheckbox").GetComponent<Toggle>();
                customCogCheckbox = cogPanel.transform.Find("CogCheckbox").GetComponent<Toggle>();
                cogValues[0] = customCogPanel.transform.Find("CogXValue").GetComponent<InputField>();
                cogValues[1] = customCogPanel.transform.Find("CogYValue").GetComponent<InputField>();
                cogValues[2] = customCogPanel.transform.Find("CogZValue").GetComponent<InputField>();
                customInertiaCheckbox = inertiaPanel.transform.Find("InertiaCheckbox").GetComponent<Toggle>();
                fullInertiaCheckbox = customInertiaPanel.transform.Find("FullInertiaCheckbox").GetComponent<Toggle>();
                momentValues[0] = customInertiaMomentsPanel.transform.Find("MomentXValue").GetComponent<InputField>();
                momentValues[1] = customInertiaMomentsPanel.transform.Find("MomentYValue").GetComponent<InputField>();
                momentValues[2] = customInertiaMomentsPanel.transform.Find("MomentZValue").GetComponent<InputField>();
                axisValues[0] = customInertiaMomentsPanel.transform.Find("AxisXXValue").GetComponent<InputField>();
                axisValues[1] = customInertiaMomentsPanel.transform.Find("AxisXYValue").GetComponent<InputField>();
                axisValues[2] = customInertiaMomentsPanel.transform.Find("AxisXZValue").GetComponent<InputField>();
                axisValues[3] = customInertiaMomentsPanel.transform.Find("AxisYXValue").GetComponent<InputField>();
                axisValues[4] = customInertiaMomentsPanel.transform.Find("AxisYYValue").GetComponent<InputField>();
                axisValues[5] = customInertiaMomentsPanel.transform.Find("AxisYZValue").GetComponent<InputField>();
                axisValues[6] = customInertiaMomentsPanel.transform.Find("AxisZXValue").GetComponent<InputField>();
                axisValues[7] = customInertiaMomentsPanel.transform.Find("AxisZYValue").GetComponent<InputField>();
                axisValues[8] = customInertiaMomentsPanel.transform.Find("AxisZZValue").GetComponent<InputField>();
                matrixValues[0] = customInertiaMatrixPanel.transform.Find("MatrixXXValue").GetComponent<InputField>();
                matrixValues[1] = customInertiaMatrixPanel.transform.Find("MatrixXYValue").GetComponent<InputField>();
                matrixValues[2] = customInertiaMatrixPanel.transform.Find("MatrixXZValue").GetComponent<InputField>();
                matrixValues[3] = customInertiaMatrixPanel.transform.Find("MatrixYYValue").GetComponent<InputField>();
                matrixValues[4] = customInertiaMatrixPanel.transform.Find("MatrixYZValue").GetComponent<InputField>();
                matrixValues[5] = customInertiaMatrixPanel.transform.Find("MatrixZZValue").GetComponent<InputField>();
                persistenceCheckbox = persistencePanel.transform.Find("PersistenceCheckbox").GetComponent<Toggle>();
                compositeOffsetValue = compositePanel.transform.Find("CompositeOffsetValue").GetComponent<InputField>();
            }

            void OnEnable()
            {
                // Subscribes before the first refresh so that later target changes are shown.
                // OnDisable removes a new delegate built from the same method and instance, which
                // C# delegate equality treats as equal, so the unsubscription matches.
                objectManager.TargetChanged += new ObjectManager.TargetChangedHandler(RefreshPanels);
                RefreshPanels();
            }

            void OnDisable()
            {
                objectManager.TargetChanged -= new ObjectManager.TargetChangedHandler(RefreshPanels);
            }
        #endregion

        #region Specific functions
            /** ######## -------- ######## **/
            /** ######## REFRESH ######## **/
            /** ######## -------- ######## **/

            private void RefreshPanels()
            {
                Transform target = objectManager.CurrentTarget;
                bool isRigidBody = ObjectManager.IsPartValid<XdeRigidBody>(target);

                // With no target, the Target and None panels are hidden. A target without a valid
                // XdeRigidBody shows Target and None. A valid rigid body shows Target and Valid.
                targetPanel.SetActive(target != null);
                nonePanel.SetActive(target != null && !isRigidBody);
                validPanel.SetActive(isRigidBody);

                // Everything below reads the rigid body, so it runs only for a valid target.
                // Hidden panels keep their previous values.
                if (!isRigidBody) return;

                // Read once here because the property walks the target's children. Its result
                // gates both the auto-compute button and the persistence panel.
                bool meshCollider = HasMeshCollider;
                computeParamsPanel.SetActive(meshCollider);
                customCogPanel.SetActive(true);
                customInertiaPanel.SetActive(true);
                // The full-inertia flag selects which editor is shown: the Matrix subpanel when it
                // is set, otherwise the Moments and axes subpanel.
                customInertiaMomentsPanel.SetActive(!RigidBodyManager.GetDefineFullInertia(target));
                customInertiaMatrixPanel.SetActive(RigidBodyManager.GetDefineFullInertia(target));

                // Sets which fields can be edited from the stored flags before the values are
                // written into them.
                RefreshInertiaInputs();

                targetName.text = (target != null) ? target.name : "";
                // The decimal cast makes the value display in plain decimal notation rather than
                // the exponent form that float or double text can use. A NaN or a value outside
                // the decimal range throws OverflowException at the cast.
                massValue.text = ((decimal)RigidBodyManager.GetMassValue(target)).ToString(formatInfo);
                weightCheckbox.isOn = RigidBodyManager.GetWeightEnabled(target);
                
                customCogCheckbox.isOn = RigidBodyManager.GetOverwriteCog(target);
                // Converted from metres to millimetres for display. For example, a stored (0,
                // 0.01, 0.2) fills the fields with 0, 10 and 200.
                Vector3 cog = distanceUnit * RigidBodyManager.GetCog(target);
                cogValues[0].text = ((decimal)cog.x).ToString(formatInfo);
                cogValues[1].text = ((decimal)cog.y).ToString(formatInfo);
                cogValues[2].text = ((decimal)cog.z).ToString(formatInfo);
                
                customInertiaCheckbox.isOn = RigidBodyManager.GetCustomMomentsOfInertia(target);
                fullInertiaCheckbox.isOn = RigidBodyManager.GetDefineFullInertia(target);
                // Moments and axes are shown as stored, with no unit scaling, unlike the centre of
                // gravity.
                Vector3 d = RigidBodyManager.GetInertiaMoments(target);
                momentValues[0].text = ((decimal)d.x).ToString(formatInfo);
                momentValues[1].text = ((decimal)d.y).ToString(formatInfo);
                momentValues[2].text = ((decimal)d.z).ToString(formatInfo);
                
                Matrix3 m = RigidBodyManager.GetInertiaAxes(target);
                axisValues[0].text = ((decimal)m.m11).ToString(formatInfo);
                axisValues[1].text = ((decimal)m.m12).ToString(formatInfo);
                axisValues[2].text = ((decimal)m.m13).ToString(formatInfo);
                axisValues[3].text = ((decimal)m.m21).ToString(formatInfo);
                axisValues[4].text = ((decimal)m.m22).ToString(formatInfo);
                axisValues[5].text = ((decimal)m.m23).ToString(formatInfo);
                axisValues[6].text = ((decimal)m.m31).ToString(formatInfo);
                axisValues[7].text = ((decimal)m.m32).ToString(formatInfo);
                axisValues[8].text = ((decimal)m.m33).ToString(formatInfo);
                
                // Only the six upper-triangle entries are shown, matching the layout of
                // matrixValues.
                Matrix3s inertiaMatrix = RigidBodyManager.GetInertiaMatrix(target);
                matrixValues[0].text = ((decimal)inertiaMatrix.m11).ToString(formatInfo);
                matrixValues[1].text = ((decimal)inertiaMatrix.m12).ToString(formatInfo);
                matrixValues[2].text = ((decimal)inertiaMatrix.m13).ToString(formatInfo);
                matrixValues[3].text = ((decimal)inertiaMatrix.m22).ToString(formatInfo);
                matrixValues[4].text = ((decimal)inertiaMatrix.m23).ToString(formatInfo);
                matrixValues[5].text = ((decimal)inertiaMatrix.m33).ToString(formatInfo);
                
                // Formatted without the decimal cast that the other fields use.
                compositeOffsetValue.text = RigidBodyManager.GetCompositeOffset(target).ToString(formatInfo);

                bool persistence = RigidBodyManager.GetPersistenceUse(target);
                // Checked on every refresh against the configured persistence folder, so the Exist
                // and DontExist panels track whether the file is present.
                bool exists = RigidBodyManager.ExistsMeshPersistenceFile(target, physicsSettings.PersistenceFolder);
                persistencePanel.SetActive(meshCollider);
                persistenceCheckbox.isOn = persistence;
                // While generation runs, the Exist panel stays hidden even if a file is present,
                // and DontExist shows only when the file is missing. When persistence is off, both
                // are hidden.
                persistenceExistPanel.SetActive(persistence && !(computing == STATUS.COMPUTING_PERSISTENCE) && exists);
                persistenceDontExistPanel.SetActive(persistence && !exists);

                // Each busy state locks both buttons so the other action cannot start, and only
                // the running action's button changes its label. The idle branch restores both
                // labels and re-enables both buttons.
                if (computing == STATUS.COMPUTING_PERSISTENCE)
                {
                    persistenceGenerationText.text = "COMPUTING";
                    persistenceGenerationButton.interactable = false;
                    computeParamsButton.interactable = false;
                }
                else if (computing == STATUS.COMPUTING_INERTIA)
                {
                    computeParamsText.text = "COMPUTING";
                    computeParamsButton.interactable = false;
                    persistenceGenerationButton.interactable = false;
                }
                else
                {
                    persistenceGenerationButton.interactable = true;
                    persistenceGenerationText.text = "GENERATE FILE";
                    computeParamsButton.interactable = true;
                    computeParamsText.text = "AUTO - COMPUTE INERTIA VALUES";
                }
            }

            private readonly Color colorButtonIdle = new Color(46f/255f, 134f/255f, 125f/255f);
            private readonly Color colorButtonWorking = new Color(211f/255f, 211f/255f, 211f/255f);

            /// <summary>
            /// Enables fields from the current target's flags. The cog fields follow the
            /// overwrite-cog flag. The moment and axis fields need custom inertia with full inertia
            /// off, and the matrix fields need custom inertia with full inertia on. For example,
            /// custom on and full on makes only the six matrix fields editable.
            /// </summary>
            private void RefreshInertiaInputs()
            {
                for (int i = 0; i < cogValues.Length; i++)
                {
                    cogValues[i].interactable = RigidBodyManager.GetOverwriteCog(objectManager.CurrentTarget);
                }
                for (int i = 0; i < momentValues.Length; i++)
                {
                    momentValues[i].interactable = RigidBodyManager.GetCustomMomentsOfInertia(objectManager.CurrentTarget) && !RigidBodyManager.GetDefineFullInertia(objectManager.CurrentTarget);
                }
                for (int i = 0; i < axisValues.Length; i++)
                {
                    axisValues[i].interactable = RigidBodyManager.GetCustomMomentsOfInertia(objectManager.CurrentTarget) && !RigidBodyManager.GetDefineFullInertia(objectManager.CurrentTarget);
                }
                for (int i = 0; i < matrixValues.Length; i++)
                {
                    matrixValues[i].interactable = RigidBodyManager.GetCustomMomentsOfInertia(objectManager.CurrentTarget) && RigidBodyManager.GetDefineFullInertia(objectManager.CurrentTarget);
                }
            }

            /** ######## ----------- ######## **/
            /** ######## CALLBACKS ######## **/
            /** ######## ----------- ######## **/
            public void OnSetMassValue()
            {
                double value;
                // If parsing fails, the stored mass is unchanged. The refresh below then writes
                // the stored value back into the field, replacing the text that did not parse.
                if (Double.TryParse(massValue.text, numberStyle, cultureInfo, out value))
                    RigidBodyManager.SetMassValue(objectManager.CurrentTarget, value);
                RefreshPanels();
            }

            public void OnSetWeightEnabled()
            {
                // No refresh is needed here; the toggle already shows the new state, and no other
                // widget depends on it.
                RigidBodyManager.SetWeightEnabled(objectManager.CurrentTarget, weightCheckbox.isOn);
            }

            public void OnSetCustomCog()
            {
                RigidBodyManager.SetOverwriteCog(objectManager.CurrentTarget, customCogCheckbox.isOn);
                // The refresh lets RefreshInertiaInputs unlock or lock the three cog fields.
                RefreshPanels();
            }

            public void OnSetCog()
            {
                Vector3 value = Vector3.zero;
                // All three components must parse, or nothing is stored. The field text is not
                // refreshed, so text that fails to parse stays visible. On success the values are
                // converted back to metres; for example, 10 mm typed is stored as 0.01.
                if (Single.TryParse(cogValues[0].text, numberStyle, cultureInfo, out value.x) 
                    && Single.TryParse(cogValues[1].text, numberStyle, cultureInfo, out value.y)
                    && Single.TryParse(cogValues[2].text, numberStyle, cultureInfo, out value.z))
                    RigidBodyManager.SetCog(objectManager.CurrentTarget, value / distanceUnit);
            }

            public void OnSetCustomInertia()
            {
                RigidBodyManager.SetCustomMomentsOfInertia(objectManager.CurrentTarget, customInertiaCheckbox.isOn);
                // The refresh updates which inertia fields can be edited.
                RefreshPanels();
            }

            public void OnSetDefineFullInertia()
            {
                RigidBodyManager.SetDefineFullInertia(objectManager.CurrentTarget, fullInertiaCheckbox.isOn);
                // The refresh swaps the Moments and Matrix subpanels and their editable state.
                RefreshPanels();
            }

            public void OnSetInertiaMoments()
            {
                Vector3 value = Vector3.zero;
                // Stored as typed, with no unit scaling. Nothing is written unless all three
                // components parse.
                if (Single.TryParse(momentValues[0].text, numberStyle, cultureInfo, out value.x) 
                    && Single.TryParse(momentValues[1].text, numberStyle, cultureInfo, out value.y)
                    && Single.TryParse(momentValues[2].text, numberStyle, cultureInfo, out value.z))
                    RigidBodyManager.SetInertiaMoments(objectManager.CurrentTarget, value);
            }

            public void OnSetInertiaAxes()
            {
                Matrix3 value = new Matrix3();
                // The entries are parsed in row order, XX through ZZ, straight into the fields of
                // a new Matrix3. The first failure stops the chain and skips the write, so the
                // stored axes stay as they were.
                if (Double.TryParse(axisValues[0].text, numberStyle, cultureInfo, out value.m11) && Double.TryParse(axisValues[1].text, numberStyle, cultureInfo, out value.m12) && Double.TryParse(axisValues[2].text, numberStyle, cultureInfo, out value.m13) &&
                    Double.TryParse(axisValues[3].text, numberStyle, cultureInfo, out value.m21) && Double.TryParse(axisValues[4].text, numberStyle, cultureInfo, out value.m22) && Double.TryParse(axisValues[5].text, numberStyle, cultureInfo, out value.m23) &&
                    Double.TryParse(axisValues[6].text, numberStyle, cultureInfo, out value.m31) && Double.TryParse(axisValues[7].text, numberStyle, cultureInfo, out value.m32) && Double.TryParse(axisValues[8].text, numberStyle, cultureInfo, out value.m33))
                    RigidBodyManager.SetInertiaAxes(objectManager.CurrentTarget, value);
            }

            public void OnSetInertiaMatrix()
            {
                Matrix3s value = new Matrix3s();
                // Only the six upper-triangle fields of the new Matrix3s are parsed and set before
                // it is stored.
                if (Double.TryParse(matrixValues[0].text, numberStyle, cultureInfo, out value.m11) && Double.TryParse(matrixValues[1].text, numberStyle, cultureInfo, out value.m12) && Double.TryParse(matrixValues[2].text, numberStyle, cultureInfo, out value.m13) && 
                                                                                                        Double.TryParse(matrixValues[3].text, numberStyle, cultureInfo, out value.m22) && Double.TryParse(matrixValues[4].text, numberStyle, cultureInfo, out value.m23) &&
                                                                                                                                                                                 Double.TryParse(matrixValues[5].text, numberStyle, cultureInfo, out value.m33))
                    RigidBodyManager.SetInertiaMatrix(objectManager.CurrentTarget, value);
            }

            public void OnSetPersistenceUse()
            {
                RigidBodyManager.SetPersistenceUse(objectManager.CurrentTarget, persistenceCheckbox.isOn);
                // The refresh shows or hides the Exist and DontExist subpanels to match the new
                // flag.
                RefreshPanels();
            }

            public void OnSetCompositeOffset()
            {
                double value;
                // Same pattern as the mass field: text that fails to parse is replaced by the
                // stored value on refresh.
                if (Double.TryParse(compositeOffsetValue.text, numberStyle, cultureInfo, out value))
                    RigidBodyManager.SetCompositeOffset(objectManager.CurrentTarget, value);
                RefreshPanels();
            }

            public async void OnComputeDynamicParameters()
            {
                // The method is async void so it can serve as a UI event handler. The busy status
                // is set and shown before the await, and reset after it completes.
                computing = STATUS.COMPUTING_INERTIA;
                RefreshPanels();
                // The current target is read when the call starts, so the computation keeps
                // working on that object even if the selection changes while it is awaited.
                await RigidBodyManager.ComputeDynamicParametersAsync(objectManager.CurrentTarget);
                computing = STATUS.IDLE;
                RefreshPanels();
            }

            public async void OnGenerateMeshPersistenceFile()
            {
                computing = STATUS.COMPUTING_PERSISTENCE;
                RefreshPanels();
                try
                {
                    await RigidBodyManager.GenerateMeshPersistenceFileAsync(objectManager.CurrentTarget, physicsSettings.PersistenceFolder);
                }
                finally
                {
                    computing = STATUS.IDLE;
                    RefreshPanels();
                }
            }

            public void OnRemoveMeshPersistenceFile()
            {
                RigidBodyManager.RemoveMeshPersistenceFile(objectManager.CurrentTarget, physicsSettings.PersistenceFolder);
                // The refresh re-reads whether the file exists, so the Exist and DontExist panels
                // follow the removal.
                RefreshPanels();
            }

            /// <summary>
            /// True when at least one XdeMeshCollider in the target's hierarchy has the target
            /// itself as its nearest XdeRigidBody, the collider's own object included. For example,
            /// a collider under a child body B of target A resolves to B and does not count.
            /// Requires a non-null current target.
            /// </summary>
            public bool HasMeshCollider
            {
                get
                {
                    XdeMeshCollider[] meshColliders = objectManager.CurrentTarget.GetComponentsInChildren<XdeMeshCollider>();
                    foreach (XdeMeshCollider mc in meshColliders)
                    {
                        if (mc.GetComponentInParent<XdeRigidBody>().transform == objectManager.CurrentTarget)
                            return true;
                    }
                    return false;
                }
            }
        #endregion
    }
}
