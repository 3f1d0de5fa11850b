/*
 * Sets out, for each robot component, which fields a scene file stores and in what order. Each
 * component has one Visit that serves both saving and loading: f.Reading is true only while
 * loading, and each f call either writes a field or fills it from the file. The calls follow the
 * stored layout, so moving, adding or removing one breaks files already written. The V7 classes
 * reuse the V8 visits with HasHeader off, and the V6 classes inherit the V7 layout unchanged. The
 * two recorder classes hold only the readings the monitors take each frame.
 */
using System.Linq;
using RalmeTor.Core;
using RalmeTor.Robots;
using RalmeTor.Robots.Monitoring;
using UnityEngine;

// The robot component serializers XdeRobotsSerializer registers (V8 save/load, V7 and V6 readers).
namespace RalmeTor.Studio.SerializerV8
{
    public class XdeRobotSerializer : FieldSerializer<XdeRobot>
    {
        protected override void Visit(Fields f, XdeRobot c)
        {
            f.Ref(ref c.root);
            // On load a slot may still be empty, so a fresh XdeRobotBody is made before its body
            // reference is filled. Storing b back in a[i] is what puts it in the list.
            f.List(ref c.robotBodies, (a, i) => { var b = a[i] ?? new XdeRobot.XdeRobotBody(); f.Ref(ref b.body); a[i] = b; });
            // The connections go through a local so they can be passed by ref. They are then
            // assigned back, so a list replaced while loading reaches the semantic layer.
            var connections = c.semanticLayer.runtimeConnections;
            f.List(ref connections, (a, i) => { var r = a[i] ?? new XdeRobot.RuntimeConnection(); f.Ref(ref r.childRobot); a[i] = r; });
            c.semanticLayer.runtimeConnections = connections;
            // set after the bodies: the setter passes the values on to the bodies' joints
            double[] initial = c.InitialPosition;
            // InitialPosition is a property, so its values also pass through a local. When saving,
            // the getter's copy is only written; the setter receives the result on load alone.
            f.Doubles(ref initial);
            if (f.Reading) c.InitialPosition = initial;
        }
    }

    public class XdeRobotSimpleControllerSerializer : FieldSerializer<XdeRobotSimpleController>
    {
        protected override void Visit(Fields f, XdeRobotSimpleController c)
        {
            f.Bool(ref c.connectAtStartup);
            f.Ref(ref c.core);
            f.Ref(ref c.gripper);
            f.Ref(ref c.gripperController);
        }
    }

    public class XdeRobotPDControllerSerializer : FieldSerializer<XdeRobotPDController>
    {
        protected override void Visit(Fields f, XdeRobotPDController c)
        {
            f.Ref(ref c.robot);
            f.Doubles(ref c.desiredPosition);
            f.Doubles(ref c.desiredVelocity);
            f.Doubles(ref c.proportionalGain);
            f.Doubles(ref c.derivedGain);
            f.Bools(ref c.enableOnStart);
        }
    }

    public class XdeManualGripperControllerSerializer : FieldSerializer<XdeManualGripperController>
    {
        protected override void Visit(Fields f, XdeManualGripperController c)
        {
            f.Double(ref c.openAngle);
            f.Double(ref c.closeAngle);
            f.Double(ref c.currentAngle);
        }
    }

    public class XdeRobotPositionMonitorSerializer : FieldSerializer<XdeRobotPositionMonitor>
    {
        /// <summary>
        /// Only the robot link is visited here.
        /// </summary>
        protected override void Visit(Fields f, XdeRobotPositionMonitor c) => f.Ref(ref c.robot);
    }

    public class XdeRobotVelocityMonitorSerializer : FieldSerializer<XdeRobotVelocityMonitor>
    {
        protected override void Visit(Fields f, XdeRobotVelocityMonitor c) => f.Ref(ref c.robot);
    }

    /// <summary>Per frame: the joint positions the monitor read.</summary>
    public class XdeRobotPositionMonitorRecorder : FieldSerializer<XdeRobotPositionMonitor>
    {
        /// <summary>
        /// Unlike XdeRobotPositionMonitorSerializer, this visits only currentPosition and not the
        /// robot link.
        /// </summary>
        protected override void Visit(Fields f, XdeRobotPositionMonitor c) => f.Doubles(ref c.currentPosition);
    }

    /// <summary>Per frame: the joint velocities the monitor read.</summary>
    public class XdeRobotVelocityMonitorRecorder : FieldSerializer<XdeRobotVelocityMonitor>
    {
        protected override void Visit(Fields f, XdeRobotVelocityMonitor c) => f.Doubles(ref c.currentVelocity);
    }

    public class XdeTrajectoryPlayerSerializer : FieldSerializer<XdeRobotArticularTrajectoryPlayer>
    {
        protected override void Visit(Fields f, XdeRobotArticularTrajectoryPlayer c)
        {
            f.Ref(ref c.controller);
            f.Ref(ref c.recorder);
            f.String(ref c.filename);
            f.Bool(ref c.enableAtStartup);
            // the keypoints a trajectory file gave (RobotTrajectoryReaderPopup keeps no file name); V8 only
            if (!HasHeader)
                return;
            // The list is visited as an array, and each keypoint is stored back in its slot after
            // its fields, so values read from the file reach the array. On load that array then
            // replaces c.keypoints, while saving leaves the list itself untouched.
            var keypoints = c.keypoints.ToArray();
            f.List(ref keypoints, (a, i) => { var k = a[i]; f.Double(ref k.timing); f.Doubles(ref k.positions); f.Doubles(ref k.velocities); a[i] = k; });
            if (f.Reading) c.keypoints = keypoints.ToList();
        }
    }

    public class XdeTrajectoryRecorderSerializer : FieldSerializer<XdeRobotArticularTrajectoryRecorder>
    {
        protected override void Visit(Fields f, XdeRobotArticularTrajectoryRecorder c)
        {
            f.Ref(ref c.robot);
            f.Bool(ref c.recordAtStart);
            f.Bool(ref c.saveAtStop);
            f.Double(ref c.period);
            f.String(ref c.filename);
        }
    }

    public class XdeUnitJointAdditionalParametersSerializer : FieldSerializer<XdeUnitJointAdditionalParameters>
    {
        protected override void Visit(Fields f, XdeUnitJointAdditionalParameters c)
        {
            f.Double(ref c.maxVelocity);
            f.Double(ref c.maxTorque);
        }
    }

    public class TorquesDisplayerSerializer : FieldSerializer<TorquesDisplayer>
    {
        protected override void Visit(Fields f, TorquesDisplayer c)
        {
            f.Ref(ref c.monitor);
            f.Float(ref c.reductionRatio);
            f.Float(ref c.sphereScale);
        }
    }

    public class XdeRobotConfigurationSerializer : FieldSerializer<XdeRobotConfiguration>
    {
        protected override void Visit(Fields f, XdeRobotConfiguration c)
        {
            f.Ref(ref c.target);
            f.Double(ref c.kt);
            f.Double(ref c.kr);
            f.Double(ref c.bt);
            f.Double(ref c.br);
            f.Double(ref c.forceFactor);
            f.Double(ref c.speedFactor);
        }
    }
}

// Files before V8 hold the same fields behind the version, without an array header.
namespace RalmeTor.Studio.SerializerV7
{
    /// <summary>
    /// Each override only turns HasHeader off, so the V8 field order is kept and the trajectory
    /// player stops before its keypoint block.
    /// </summary>
    public class XdeRobotSerializer : SerializerV8.XdeRobotSerializer { protected override bool HasHeader => false; }
    public class XdeRobotSimpleControllerSerializer : SerializerV8.XdeRobotSimpleControllerSerializer { protected override bool HasHeader => false; }
    public class XdeRobotPDControllerSerializer : SerializerV8.XdeRobotPDControllerSerializer { protected override bool HasHeader => false; }
    public class XdeManualGripperControllerSerializer : SerializerV8.XdeManualGripperControllerSerializer { protected override bool HasHeader => false; }
    public class XdeRobotPositionMonitorSerializer : SerializerV8.XdeRobotPositionMonitorSerializer { protected override bool HasHeader => false; }
    public class XdeRobotVelocityMonitorSerializer : SerializerV8.XdeRobotVelocityMonitorSerializer { protected override bool HasHeader => false; }
    public class XdeRobotPositionMonitorRecorder : SerializerV8.XdeRobotPositionMonitorRecorder { protected override bool HasHeader => false; }
    public class XdeRobotVelocityMonitorRecorder : SerializerV8.XdeRobotVelocityMonitorRecorder { protected override bool HasHeader => false; }
    public class XdeTrajectoryPlayerSerializer : SerializerV8.XdeTrajectoryPlayerSerializer { protected override bool HasHeader => false; }
    public class XdeUnitJointAdditionalParametersSerializer : SerializerV8.XdeUnitJointAdditionalParametersSerializer { protected override bool HasHeader => false; }
    public class TorquesDisplayerSerializer : SerializerV8.TorquesDisplayerSerializer { protected override bool HasHeader => false; }
    public class XdeRobotConfigurationSerializer : SerializerV8.XdeRobotConfigurationSerializer { protected override bool HasHeader => false; }
}

namespace RalmeTor.Studio.SerializerV6
{
    /// <summary>
    /// These add nothing, so V6 files for these three components are read with the V7 layout.
    /// </summary>
    public class XdeRobotSerializer : SerializerV7.XdeRobotSerializer { }
    public class XdeRobotSimpleControllerSerializer : SerializerV7.XdeRobotSimpleControllerSerializer { }
    public class XdeRobotConfigurationSerializer : SerializerV7.XdeRobotConfigurationSerializer { }
}
