/*
 * Draws an IMGUI panel for each listed PD controller, with a slider and text field per reducible
 * hinge or prismatic joint that edit the controller's desiredPosition. Start builds one helper per
 * controller; Update then has each helper write the controller's desired position and velocity
 * every frame while its panel toggle is on, and OnGUI stacks the panels vertically using the
 * height each one returns. robotControllers comes from child objects in Reset, or in Awake when
 * unset, and controllers added after Start get no panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Robots
{
    [AddComponentMenu("XDE/Robots/Xde Robot GUI")]
    public class XdeRobotGUI : MonoBehaviour
    {
        public XdeRobotPDController[] robotControllers;
        /// <summary>
        /// Filled once in Start, one helper per controller, and read by both OnGUI and Update.
        /// </summary>
        List<XdeRobotGUIInternal> robotGUIInternal = new List<XdeRobotGUIInternal>();

        private void Reset()
        {
            robotControllers = GetComponentsInChildren<XdeRobotPDController>();
        }

        void Awake()
        {
            if (robotControllers == null)
            {
                robotControllers = GetComponentsInChildren<XdeRobotPDController>();
            }
        }

        void OnEnable()
        {
        }
        void OnDisable()
        {
        }

        private void OnGUI()
        {
            // Only the first controller's HasComponent is checked before any panel is drawn; an
            // empty array draws nothing.
            if (enabled && robotControllers.Length > 0 && robotControllers[0].HasComponent)
            {
                var yValue = 0;

                foreach (var it in robotGUIInternal)
                {
                    // Each panel returns its height, which becomes the next panel's offset.
                    yValue += it.OnGUIRobot(yValue);
                }
            }
        }

        void Start()
        {
            foreach (var it in robotControllers)
            {
                robotGUIInternal.Add(new XdeRobotGUIInternal(it));
            }
        }

        void Update()
        {
            foreach (var it in robotGUIInternal)
            {
                it.Update();
            }
        }

        private class XdeRobotGUIInternal
        {
            /// <summary>
            /// Only joints with CanBeReduced are listed; the slider for entry j edits
            /// desiredPosition[j].
            /// </summary>
            List<XdeUnitJoint> unitJtsList;
            /// <summary>
            /// Row j holds the slider range: [j,0] minimum and [j,1] maximum; a joint that is
            /// neither hinge nor prismatic keeps 0 and 0.
            /// </summary>
            float[,] minmaxValues;
            XdeRobotPDController robotController;
            bool isActive = true;

            public XdeRobotGUIInternal(XdeRobotPDController robotController)
            {
                this.robotController = robotController;

                unitJtsList = new List<XdeUnitJoint>();
                for (int i = 0; i < robotController.robot.robotBodies.Length; i++)
                {
                    var unitJt = robotController.robot.robotBodies[i].body.GetComponent<XdeUnitJoint>();
                    if (unitJt != null && unitJt.CanBeReduced)
                    {
                        unitJtsList.Add(unitJt);
                    }
                }

                minmaxValues = new float[unitJtsList.Count, 2];
                for (int j = 0; j < unitJtsList.Count; j++)
                {
                    // The as cast yields null for another joint type, and Unity objects convert to
                    // false when null, so this works as a type test.
                    if (unitJtsList[j] as XdeHingeJoint)
                    {
                        minmaxValues[j, 0] = (unitJtsList[j] as XdeHingeJoint).minValue;
                        minmaxValues[j, 1] = (unitJtsList[j] as XdeHingeJoint).maxValue;
                    }
                    else if (unitJtsList[j] as XdePrismaticJoint)
                    {
                        minmaxValues[j, 0] = (unitJtsList[j] as XdePrismaticJoint).minValue;
                        minmaxValues[j, 1] = (unitJtsList[j] as XdePrismaticJoint).maxValue;
                    }
                }
            }

            public void Update()
            {
                if (isActive)
                {
                    // Passes the controller's own arrays back, so Write keeps the same references
                    // and forwards them to the component.
                    robotController.Write(robotController.desiredPosition, robotController.desiredVelocity);
                }
            }

            public int OnGUIRobot(int height)
            {
                int widthInit = 380;
              
                int paddingInitTop = 30;
                int paddingInitLeft = 30;
                int paddingText = 10;
                int paddingSlider = 30;
                int paddingEdit = 5;

                int lineSize = 30;

                int heightSep = 10;

                // 30 pixels of header plus 40 per joint, for example 6 joints give 270.
                int heightTextLabel = paddingInitTop + (lineSize + heightSep) * unitJtsList.Count;
                // The group starts 30 pixels below height but the returned value omits those 30,
                // so panels sit end to end: the second group begins at 30 plus the first height,
                // exactly where the first ends.
                GUI.BeginGroup(new Rect(paddingInitLeft, height + paddingInitTop , widthInit, heightTextLabel));
                GUI.Box(new Rect(0, 0, widthInit, heightTextLabel), robotController.robot.gameObject.name);

                // Unchecking stops Update from writing this controller; the sliders stay editable.
                isActive = GUI.Toggle(new Rect(300, 0, 20, 20), isActive, "");
                for (int j = 0; j < unitJtsList.Count; j++)
                {
                    GUI.Label(new Rect(paddingText, paddingInitTop + j * (lineSize + heightSep), 100, lineSize), unitJtsList[j].gameObject.name);
                    try
                    {
                        float tmpValue = GUI.HorizontalSlider(new Rect(120, paddingInitTop + paddingEdit + j * (lineSize + heightSep), 200, lineSize), (float)robotController.desiredPosition[j], minmaxValues[j, 0], minmaxValues[j, 1]);
                        // The text field shows the slider value and its text is parsed back with
                        // the current culture; unparseable input such as an empty field throws
                        // FormatException, caught below, so desiredPosition keeps the slider's
                        // value for that joint only if parsing succeeds.
                        robotController.desiredPosition[j] = float.Parse(GUI.TextField(new Rect(widthInit - 50, paddingInitTop + j * (lineSize + heightSep), 50, lineSize), tmpValue.ToString()), System.Globalization.NumberStyles.Float);
                    }
                    catch (FormatException)
                    {
                        
                    }
                }
                // Must pair with BeginGroup, otherwise later GUI calls stay offset into this
                // group.
                GUI.EndGroup();

                return heightTextLabel;
            }

        }
    }
  
}
