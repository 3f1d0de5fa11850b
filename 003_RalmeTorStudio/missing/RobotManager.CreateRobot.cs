using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    public partial class RobotManager
    {
        /// <summary>
        /// Makes a robot (RobotBuilderPopup's create button) of the joint tree the target body
        /// belongs to. The robot goes on the root body's parent when that is an empty group (the
        /// popup proposes its name), else on a new object named robotName put in the root body's
        /// place with the root body under it. False when the target is no body or already in a robot.
        /// </summary>
        public bool CreateRobot(Transform target, string robotName)
        {
            if (!ObjectManager.IsPartValid(target, out XdeRigidBody rb) || IsPartOfRobot(target))
                return false;
            Transform root = GetRoot(rb).transform;
            Transform robotTransform = root.parent;
            if (robotTransform == null || robotTransform.GetComponents<Component>().Length != 1)
            {
                robotTransform = new GameObject(robotName).transform;
                robotTransform.SetParent(root.parent, false);
                robotTransform.SetSiblingIndex(root.GetSiblingIndex());
                root.SetParent(robotTransform, true);
            }
            robotTransform.name = robotName;
            CreateRobot(rb, robotTransform);
            return true;
        }
    }
}
