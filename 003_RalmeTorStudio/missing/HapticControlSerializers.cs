/*
 * Each serializer lists a component's fields through one Fields visitor, passing each by ref so
 * the same Visit can serve both for saving and for loading; the order of the calls is the order of
 * the stored values, so moving or inserting a call changes how existing data is read. V7 classes
 * reuse the V8 visits and differ only in HasHeader.
 */
using RalmeTor.Control;
using RalmeTor.Haptic;
using UnityEngine;
using xde_types.haptic;

// The haptic and control component serializers XdeHapticSerializer and XdeControlSerializer
// register (V8 save/load, V7 readers).
namespace RalmeTor.Studio.SerializerV8
{
    public class XdeVirtuoseSerializer : FieldSerializer<XdeVirtuose>
    {
        protected override void Visit(Fields f, XdeVirtuose c)
        {
            f.String(ref c.address);
            f.Double(ref c.kt); f.Double(ref c.kr); f.Double(ref c.bt); f.Double(ref c.br);
            f.Double(ref c.forceFactor); f.Double(ref c.speedFactor);
            // The enum goes through an int local because the visitor takes an int by ref;
            // assigning it back afterwards turns a loaded number into button_mode, so 2 becomes
            // (button_mode)2.
            int mode = (int)c.buttonMode;
            f.Int(ref mode);
            c.buttonMode = (button_mode)mode;
            // The vector is copied into three locals, visited as x, y, z floats and rebuilt, so a
            // load replaces baseFrame while a save writes it back unchanged.
            float x = c.baseFrame.x, y = c.baseFrame.y, z = c.baseFrame.z;
            f.Float(ref x); f.Float(ref y); f.Float(ref z);
            c.baseFrame = new Vector3(x, y, z);
            // Ref is used for fields that refer to other objects rather than for plain values.
            f.Ref(ref c.observationFrame);
            f.Double(ref c.speedControlFactor);
            f.Bool(ref c.speedControlTranslationActive);
            f.Double(ref c.speedControlRadius);
            f.Bool(ref c.speedControlRotationActive);
            f.Double(ref c.speedControlAngle);
        }
    }

    public class XdeHapticManipulatorSerializer : FieldSerializer<XdeHapticManipulator>
    {
        protected override void Visit(Fields f, XdeHapticManipulator c)
        {
            f.Ref(ref c.device);
            f.Ref(ref c.targetRigidBody);
            f.Bool(ref c.autoAttach);
            f.Bool(ref c.useObservationFrame);
            f.Ref(ref c.observationFrame);
            f.Double(ref c.tau);
        }
    }

    public class XdeVirtuoseButtonListenerSerializer : FieldSerializer<XdeVirtuoseButtonListener>
    {
        protected override void Visit(Fields f, XdeVirtuoseButtonListener c)
        {
            f.Ref(ref c.virtuose);
            f.Ref(ref c.manipulator);
            f.Ref(ref c.robot);
            f.Int(ref c.attachButtonIndex);
            f.Int(ref c.detachButtonIndex);
            f.Int(ref c.lockButtonIndex);
        }
    }

    public class XdeVirtuoseGripperControllerSerializer : FieldSerializer<XdeVirtuoseGripperController>
    {
        protected override void Visit(Fields f, XdeVirtuoseGripperController c)
        {
            f.Ref(ref c.virtuose);
            f.Double(ref c.closeAngle);
            f.Double(ref c.openAngle);
            // Same int round trip as buttonMode, here for trigger_input.
            int source = (int)c.triggerSource;
            f.Int(ref source);
            c.triggerSource = (trigger_input)source;
            f.Int(ref c.triggerIndex);
        }
    }

    /// <summary>The exporter has no settings: only the version is written.</summary>
    public class XdeControlRobotMonitorExporterSerializer : FieldSerializer<XdeControlRobotMonitorExporter>
    {
        protected override void Visit(Fields f, XdeControlRobotMonitorExporter c) { }
    }

    /// <summary>Per frame: the joint efforts the engine computed.</summary>
    public class XdeControlEffortsRecorder : FieldSerializer<XdeControlEfforts>
    {
        /// <summary>
        /// The whole effort array is one Doubles entry.
        /// </summary>
        protected override void Visit(Fields f, XdeControlEfforts c) => f.Doubles(ref c.jointEfforts);
    }
}

namespace RalmeTor.Studio.SerializerV7
{
    /// <summary>
    /// These V7 readers keep the V8 field order but read no header before the fields.
    /// </summary>
    public class XdeVirtuoseSerializer : SerializerV8.XdeVirtuoseSerializer { protected override bool HasHeader => false; }
    public class XdeHapticManipulatorSerializer : SerializerV8.XdeHapticManipulatorSerializer { protected override bool HasHeader => false; }
    public class XdeVirtuoseButtonListenerSerializer : SerializerV8.XdeVirtuoseButtonListenerSerializer { protected override bool HasHeader => false; }
    public class XdeVirtuoseGripperControllerSerializer : SerializerV8.XdeVirtuoseGripperControllerSerializer { protected override bool HasHeader => false; }
    /// <summary>
    /// Overrides nothing, so it keeps the V8 base's HasHeader value.
    /// </summary>
    public class XdeControlModelSerializer : SerializerV8.XdeControlModelSerializer { }
}
