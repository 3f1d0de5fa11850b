/*
 * Converts robot-monitor components to and from flat byte buffers through the xde_types encoders,
 * with four classes sharing the ComponentSerializer Size/Serialize/Deserialize contract. Each
 * method moves an offset forward field by field and returns the number of bytes it covered. Within
 * one class, Size, Serialize and Deserialize must therefore list the same fields in the same
 * order. The monitor, display and complement serializers write a leading version int and choose a
 * read layout from it. References to other components are stored as GameObject instance IDs and
 * turned back into objects through SceneSerializer.oldUidToNewGO. The recorder class writes no
 * version and no references, only computed values, and reads them back in place.
 */
using System;
using UnityEngine;
using RalmeTor.Studio.SerializerV7;
using RalmeTor.Control;

namespace RalmeTor.Studio.SerializerV7
{
    /// <summary>
    /// Saves a monitor's configuration behind a version number: its model, body, tool frame and
    /// sensor frame references, then the three limits maxEffort, maxSpeed and maxEnergy.
    /// </summary>
    public class XdeControlRobotMonitorSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Control.XdeControlRobotMonitor>
    {
        /// <summary>
        /// This is the version Serialize writes, while Deserialize also reads 0 as the older,
        /// shorter layout. A change to the written fields needs a new number and a matching branch
        /// in Deserialize, or older buffers would be read with the new layout.
        /// </summary>
        static int version = 1;

        /// <summary>
        /// Counts bytes by running every field through the same size call that Serialize uses. The
        /// fields must match Serialize one for one, or the returned total and the bytes actually
        /// written diverge.
        /// </summary>
        public override int Size(XdeControlRobotMonitor monitor)
        {
            int size = 0;
            size += xde_types.xde_int.size(ref version);

            // A missing or destroyed reference is stored as -1. Unity's overloaded bool test on
            // the component is false for both null and destroyed objects, so no destroyed object
            // is dereferenced.
            int model = -1;
            // The ID comes from the referenced component's GameObject, not from the component
            // itself, because the reader maps IDs back to GameObjects and then fetches the
            // component from them.
            if (monitor.model) model = monitor.model.gameObject.GetInstanceID();
            size += xde_types.xde_int.size(ref model);
            
            int body = -1;
            if (monitor.body) body = monitor.body.gameObject.GetInstanceID();
            size += xde_types.xde_int.size(ref body);
            
            int toolFrame = -1;
            if (monitor.toolFrame) toolFrame = monitor.toolFrame.gameObject.GetInstanceID();
            size += xde_types.xde_int.size(ref toolFrame);
            
            int sensorFrame = -1;
            if (monitor.sensorFrame) sensorFrame = monitor.sensorFrame.gameObject.GetInstanceID();
            size += xde_types.xde_int.size(ref sensorFrame);
            
            // The three limits follow the four IDs, in the same order Serialize writes them.
            size += xde_types.xde_float.size(ref monitor.maxEffort);
            size += xde_types.xde_float.size(ref monitor.maxSpeed);
            size += xde_types.xde_float.size(ref monitor.maxEnergy);            
                

            return size;
        }
        
        /// <summary>
        /// Writes the version, four instance IDs and three floats starting at offset, adding each
        /// encoder's returned byte count. dest must have room for Size(monitor) bytes past offset.
        /// </summary>
        public override int Serialize(byte[] dest, XdeControlRobotMonitor monitor, int offset)
        {
            // origin keeps the start position so the method returns a byte count rather than the
            // end offset, and callers add that count to their own offset.
            int origin = offset;
            offset += xde_types.xde_int.serialize(dest, version, offset);

            int model = -1;
            if (monitor.model) model = monitor.model.gameObject.GetInstanceID();
            offset += xde_types.xde_int.serialize(dest, model, offset);
            
            int body = -1;
            if (monitor.body) body= monitor.body.gameObject.GetInstanceID();
            offset += xde_types.xde_int.serialize(dest, body, offset);

            int toolFrame = -1;
            if (monitor.toolFrame) toolFrame = monitor.toolFrame.gameObject.GetInstanceID();
            offset += xde_types.xde_int.serialize(dest, toolFrame, offset);

            // sensorFrame comes after the three IDs that layout 0 also has, so those three sit in
            // the same positions in both layouts.
            int sensorFrame = -1;
            if (monitor.sensorFrame) sensorFrame = monitor.sensorFrame.gameObject.GetInstanceID();
            offset += xde_types.xde_int.serialize(dest, sensorFrame, offset);
            
            offset += xde_types.xde_float.serialize(dest, monitor.maxEffort, offset);
            offset += xde_types.xde_float.serialize(dest, monitor.maxSpeed, offset);
            offset += xde_types.xde_float.serialize(dest, monitor.maxEnergy, offset);
            

            return offset - origin;
        }

        /// <summary>
        /// Reads the version first and picks the matching layout: V1 matches Serialize and V0 is
        /// the shorter older layout. For any other version it logs an error and counts only the
        /// version int, so the caller's offset moves past that int alone.
        /// </summary>
        public override int Deserialize(byte[] src, XdeControlRobotMonitor monitor, int offset)
        {
            int origin = offset;

            int buffer_version = 0;
            offset += xde_types.xde_int.deserialize(src, ref buffer_version, offset);

            if (buffer_version == 1)
                offset += DeserializeV1(src, monitor, offset);
            else if (buffer_version == 0)
            {
                offset += DeserializeV0(src, monitor, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeControlRobotMonitor : version " + buffer_version + " not supported");
            }

            return offset - origin;
        }

        /// <summary>
        /// Layout 0 holds only the model, body and tool frame IDs. sensorFrame and the three limits
        /// are not in it, so they keep whatever values the monitor already has.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeControlRobotMonitor monitor, int offset)
        {
            int origin = offset;

            int model = -1;
            offset += xde_types.xde_int.deserialize(src, ref model, offset);
            // oldUidToNewGO maps the instance ID saved in the buffer to the GameObject recreated
            // during this load, because the saved ID by itself does not identify anything in the
            // new scene. An ID with no entry leaves the field untouched and only logs a message.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(model))
            {
                // GetComponent returns null when the recreated GameObject has no XdeControlModel,
                // so even a found ID can give a null model.
                monitor.model = SceneSerializer.oldUidToNewGO[model].GetComponent<XdeControlModel>();
            }
            else
            {
                Debug.Log("There was a missing model reference when deserializing XdeControlRobotMonitor " + monitor.name);
            }

            int body = -1;
            offset += xde_types.xde_int.deserialize(src, ref body, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(body))
            {
                monitor.body = SceneSerializer.oldUidToNewGO[body].GetComponent<RalmeTor.Core.XdeRigidBody>();
            }
            else
            { 
                Debug.Log("There was a missing body reference when deserializing XdeControlRobotMonitor " + monitor.name);
            }

            int toolFrame = -1;
            offset += xde_types.xde_int.deserialize(src, ref toolFrame, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(toolFrame))
            {
                // Frames are held as Transforms, so the mapped GameObject's transform is assigned
                // directly without a GetComponent lookup.
                monitor.toolFrame = SceneSerializer.oldUidToNewGO[toolFrame].transform;
            }
            else
            {
                Debug.Log("There was a missing frame reference when deserializing XdeControlRobotMonitor " + monitor.name);
            }

            return offset - origin;
        }
        
        /// <summary>
        /// Reads exactly what Serialize writes after the version: the model, body, tool frame and
        /// sensor frame IDs, then maxEffort, maxSpeed and maxEnergy. Each ID is read and the offset
        /// advanced before the lookup, so a missing reference still moves past its bytes.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeControlRobotMonitor monitor, int offset)
        {
            int origin = offset;

            int model = -1;
            offset += xde_types.xde_int.deserialize(src, ref model, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(model))
            {
                monitor.model = SceneSerializer.oldUidToNewGO[model].GetComponent<XdeControlModel>();
            }
            else
            {
                Debug.Log("There was a missing model reference when deserializing XdeControlRobotMonitor " + monitor.name);
            }

            int body = -1;
            offset += xde_types.xde_int.deserialize(src, ref body, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(body))
            {
                monitor.body = SceneSerializer.oldUidToNewGO[body].GetComponent<RalmeTor.Core.XdeRigidBody>();
            }
            else
            { 
                Debug.Log("There was a missing body reference when deserializing XdeControlRobotMonitor " + monitor.name);
            }

            int toolFrame = -1;
            offset += xde_types.xde_int.deserialize(src, ref toolFrame, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(toolFrame))
            {
                monitor.toolFrame = SceneSerializer.oldUidToNewGO[toolFrame].transform;
            }
            else
            {
                Debug.Log("There was a missing frame reference when deserializing XdeControlRobotMonitor " + monitor.name);
            }

            int sensorFrame = -1;
            offset += xde_types.xde_int.deserialize(src, ref sensorFrame, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(sensorFrame))
            {
                monitor.sensorFrame = SceneSerializer.oldUidToNewGO[sensorFrame].transform;
            }
            else
            {
                Debug.Log("There was a missing sensor reference when deserializing XdeControlRobotMonitor " + monitor.name);
            }

            // The limits are decoded straight into the monitor's fields through ref, in the order
            // Serialize wrote them.
            offset += xde_types.xde_float.deserialize(src, ref monitor.maxEffort, offset);
            offset += xde_types.xde_float.deserialize(src, ref monitor.maxSpeed, offset);
            offset += xde_types.xde_float.deserialize(src, ref monitor.maxEnergy, offset);

            return offset - origin;
        }
    }

    /// <summary>
    /// Records the monitor's computed values: the four manipulatibility/mass eigen lists, kinetic
    /// energy, effective effort, effective mass and tool frame velocity. No version and no element
    /// counts are written. A buffer can therefore only be read back by a monitor whose four lists
    /// already have the lengths they had when it was written.
    /// </summary>
    public class XdeControlRobotMonitorRecorder : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Control.XdeControlRobotMonitor>
    {
        public override int Size(XdeControlRobotMonitor monitor)
        { 
            //The recorder does not record model, body, toolFrame monitor references

            int size = 0;
            // Each list contributes one encoded element per current entry and nothing for its
            // count. For example, 3 manipulatibility eigenvalues and 3 eigenvectors add three
            // xde_double sizes plus three xde_vector3f sizes.
            for (int i = 0; i < monitor.manipulatibilityEigenValues.Count; ++i)
            {
                // The encoder takes a ref argument, so each element is first copied into a local.
                double value = monitor.manipulatibilityEigenValues[i];
                size += xde_types.xde_double.size(ref value);
            }
            for (int i = 0; i < monitor.manipulatibilityEigenVectors.Count; ++i)
            {
                Vector3 value = monitor.manipulatibilityEigenVectors[i];
                size += xde_types.xde_vector3f.size(ref value);
            }

            for (int i = 0; i < monitor.massEigenValues.Count; ++i)
            {
                double value = monitor.massEigenValues[i];
                size += xde_types.xde_double.size(ref value);
            }
            for (int i = 0; i < monitor.massEigenVectors.Count; ++i)
            {
                Vector3 value = monitor.massEigenVectors[i];
                size += xde_types.xde_vector3f.size(ref value);
            }

            // The scalar, vector and twist results follow the four lists in a fixed order that
            // Serialize and Deserialize repeat.
            size += xde_types.xde_double.size(ref monitor.kineticEnergy);
            size += xde_types.xde_vector3f.size(ref monitor.effectiveEffort);
            size += xde_types.xde_double.size(ref monitor.effectiveMass);
            size += xde_types.xde_twistd.size(ref monitor.toolFrameVelocity);

            return size;
        }

        /// <summary>
        /// Writes the lists element by element in the same order as Size, then the four results.
        /// The list lengths themselves are not written.
        /// </summary>
        public override int Serialize(byte[] dest, XdeControlRobotMonitor monitor, int offset)
        {
            int origin = offset;
            for (int i = 0; i < monitor.manipulatibilityEigenValues.Count; ++i)
                offset += xde_types.xde_double.serialize(dest, monitor.manipulatibilityEigenValues[i], offset);

            for (int i = 0; i < monitor.manipulatibilityEigenVectors.Count; ++i)
                offset += xde_types.xde_vector3f.serialize(dest, monitor.manipulatibilityEigenVectors[i], offset);

            for (int i = 0; i < monitor.massEigenValues.Count; ++i)
                offset += xde_types.xde_double.serialize(dest, monitor.massEigenValues[i], offset);

            for (int i = 0; i < monitor.massEigenVectors.Count; ++i)
                offset += xde_types.xde_vector3f.serialize(dest, monitor.massEigenVectors[i], offset);

            offset += xde_types.xde_double.serialize(dest, monitor.kineticEnergy, offset);
            offset += xde_types.xde_vector3f.serialize(dest, monitor.effectiveEffort, offset);
            offset += xde_types.xde_double.serialize(dest, monitor.effectiveMass, offset);
            offset += xde_types.xde_twistd.serialize(dest, monitor.toolFrameVelocity, offset);

            return offset - origin;
        }

        /// <summary>
        /// Loops over the monitor's current list lengths, not over lengths taken from the buffer,
        /// and overwrites entries by index. Each loop consumes Count elements from src, and the
        /// next field is read right after them, so every length must equal its recorded length.
        /// </summary>
        public override int Deserialize(byte[] src, XdeControlRobotMonitor monitor, int offset)
        {
            int origin = offset;

            for (int i = 0; i < monitor.manipulatibilityEigenValues.Count; ++i)
            {
                // Each value is decoded into a local and then assigned back by index, because the
                // list element cannot be decoded in place through ref.
                double value = 0.0;
                offset += xde_types.xde_double.deserialize(src, ref value, offset);
                monitor.manipulatibilityEigenValues[i] = value;
            }
            for (int i = 0; i < monitor.manipulatibilityEigenVectors.Count; ++i)
            {
                Vector3 value = Vector3.zero;
                offset += xde_types.xde_vector3f.deserialize(src, ref value, offset);
                monitor.manipulatibilityEigenVectors[i] = value;
            }

            for (int i = 0; i < monitor.massEigenValues.Count; ++i)
            {
                double value = 0.0;
                offset += xde_types.xde_double.deserialize(src, ref value, offset);
                monitor.massEigenValues[i] = value;
            }
            for (int i = 0; i < monitor.massEigenVectors.Count; ++i)
            {
                Vector3 value = Vector3.zero;
                offset += xde_types.xde_vector3f.deserialize(src, ref value, offset);
                monitor.massEigenVectors[i] = value;
            }
            
            // The four results are decoded directly into the monitor's fields, after all list
            // data.
            offset += xde_types.xde_double.deserialize(src, ref monitor.kineticEnergy, offset);
            offset += xde_types.xde_vector3f.deserialize(src, ref monitor.effectiveEffort, offset);
            offset += xde_types.xde_double.deserialize(src, ref monitor.effectiveMass, offset);
            offset += xde_types.xde_twistd.deserialize(src, ref monitor.toolFrameVelocity, offset);

            return offset - origin;
        }
    }

    /// <summary>
    /// Saves a monitor display's settings behind a version number: a reference to its monitor, six
    /// on/off flags, six scale factors and nine colors.
    /// </summary>
    public class XdeControlRobotMonitorDisplaySerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Control.XdeControlRobotMonitorDisplay>
    {
        /// <summary>
        /// Version 1 is written. Deserialize also accepts 0, an older layout that holds indicator
        /// references and fewer settings.
        /// </summary>
        static int version = 1;

        /// <summary>
        /// Adds up the version, the monitor ID, six bools, six floats and nine colors. The colors
        /// use MeshSerializer.Size so that the total matches what Serialize emits through
        /// MeshSerializer.Serialize.
        /// </summary>
        public override int Size(XdeControlRobotMonitorDisplay display)
        {
            int size = 0;
            size += xde_types.xde_int.size(ref version);
            
            int monitor = -1;
            // As in the monitor serializer, a missing monitor becomes -1 and an existing one is
            // stored by its GameObject's instance ID.
            if (display.monitor) monitor = display.monitor.gameObject.GetInstanceID();
            size += xde_types.xde_int.size(ref monitor);

            size += xde_types.xde_bool.size(ref display.manipDisplay);
            size += xde_types.xde_bool.size(ref display.massDisplay);
            size += xde_types.xde_bool.size(ref display.effortDisplay);
            size += xde_types.xde_bool.size(ref display.projectedMassDisplay);
            size += xde_types.xde_bool.size(ref display.kineticEnergyDisplay);
            size += xde_types.xde_bool.size(ref display.toolFrameVelocityDisplay);

            size += xde_types.xde_float.size(ref display.manipScale);
            size += xde_types.xde_float.size(ref display.massScale);
            size += xde_types.xde_float.size(ref display.effortScale);
            size += xde_types.xde_float.size(ref display.projectedMassScale);
            size += xde_types.xde_float.size(ref display.kineticEnergyScale);
            size += xde_types.xde_float.size(ref display.toolFrameVelocityScale);
                            
            size += MeshSerializer.Size(display.manipColor);
            size += MeshSerializer.Size(display.massColor);
            size += MeshSerializer.Size(display.effortSafetyColor);
            size += MeshSerializer.Size(display.effortDangerousColor);
            size += MeshSerializer.Size(display.projectedMassColor);
            size += MeshSerializer.Size(display.energySafetyColor);
            size += MeshSerializer.Size(display.energyDangerousColor);
            size += MeshSerializer.Size(display.speedSafetyColor);
            size += MeshSerializer.Size(display.speedDangerousColor);
            

            return size;
        }

        /// <summary>
        /// Writes in the order version, monitor ID, flags, scales, colors, and DeserializeV1 relies
        /// on exactly this order.
        /// </summary>
        public override int Serialize(byte[] dest, XdeControlRobotMonitorDisplay display, int offset)
        {
            int origin = offset;
            offset += xde_types.xde_int.serialize(dest, version, offset);

            int monitor = -1;
            if (display.monitor) monitor = display.monitor.gameObject.GetInstanceID();
            offset += xde_types.xde_int.serialize(dest, monitor, offset);

            offset += xde_types.xde_bool.serialize(dest, display.manipDisplay, offset);
            offset += xde_types.xde_bool.serialize(dest, display.massDisplay, offset);
            offset += xde_types.xde_bool.serialize(dest, display.effortDisplay, offset);
            offset += xde_types.xde_bool.serialize(dest, display.projectedMassDisplay, offset);
            offset += xde_types.xde_bool.serialize(dest, display.kineticEnergyDisplay, offset);
            offset += xde_types.xde_bool.serialize(dest, display.toolFrameVelocityDisplay, offset);

            offset += xde_types.xde_float.serialize(dest, display.manipScale, offset);
            offset += xde_types.xde_float.serialize(dest, display.massScale, offset);
            offset += xde_types.xde_float.serialize(dest, display.effortScale, offset);
            offset += xde_types.xde_float.serialize(dest, display.projectedMassScale, offset);
            offset += xde_types.xde_float.serialize(dest, display.kineticEnergyScale, offset);
            offset += xde_types.xde_float.serialize(dest, display.toolFrameVelocityScale, offset);
            
            offset += MeshSerializer.Serialize(dest, display.manipColor, offset);
            offset += MeshSerializer.Serialize(dest, display.massColor, offset);
            offset += MeshSerializer.Serialize(dest, display.effortSafetyColor, offset);
            offset += MeshSerializer.Serialize(dest, display.effortDangerousColor, offset);            
            offset += MeshSerializer.Serialize(dest, display.projectedMassColor, offset);            
            offset += MeshSerializer.Serialize(dest, display.energySafetyColor, offset);            
            offset += MeshSerializer.Serialize(dest, display.energyDangerousColor, offset);            
            offset += MeshSerializer.Serialize(dest, display.speedSafetyColor, offset);            
            offset += MeshSerializer.Serialize(dest, display.speedDangerousColor, offset);            

            return offset - origin;
        }

        /// <summary>
        /// Chooses the layout from the version the same way the monitor serializer does. An
        /// unsupported version logs an error and consumes only the version int.
        /// </summary>
        public override int Deserialize(byte[] src, XdeControlRobotMonitorDisplay display, int offset)
        {
            int origin = offset;

            int buffer_version = 0;
            offset += xde_types.xde_int.deserialize(src, ref buffer_version, offset);

            if (buffer_version == 1)
                offset += DeserializeV1(src, display, offset);
            else if (buffer_version == 0)
            {
                offset += DeserializeV0(src, display, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeControlRobotMonitorDisplay : version " + buffer_version + " not supported");
            }

            return offset - origin;
        }

        /// <summary>
        /// Layout 0 stores the monitor ID, three indicator IDs, three flags (manip, mass, effort)
        /// and two scales (mass, effort). manipScale, the projected mass, kinetic energy and tool
        /// velocity settings, and all colors are not in it, so they keep their current values.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeControlRobotMonitorDisplay display, int offset)
        {
            int origin = offset;

            int monitor = -1;
            offset += xde_types.xde_int.deserialize(src, ref monitor, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(monitor))
            {
                display.monitor = SceneSerializer.oldUidToNewGO[monitor].GetComponent<XdeControlRobotMonitor>();
            }
            else
            {
                Debug.Log("There was a missing monitor reference when deserializing XdeControlRobotMonitorDisplay " + display.name);
            }

            // The three indicator IDs must be read even though the indicators are removed
            // afterwards, because they sit in the buffer ahead of the flags.
            int manip = -1;
            offset += xde_types.xde_int.deserialize(src, ref manip, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(manip))
            {
                // GetComponent<MeshRenderer> gives null when the recreated object has no
                // MeshRenderer, and the destroy step below then skips it.
                display.manipIndicator = SceneSerializer.oldUidToNewGO[manip].GetComponent<MeshRenderer>();
            }
            else
            {
                Debug.Log("There was a missing manip reference when deserializing XdeControlRobotMonitorDisplay " + display.name);
            }

            int mass = -1;
            offset += xde_types.xde_int.deserialize(src, ref mass, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(mass))
            {
                display.massIndicator = SceneSerializer.oldUidToNewGO[mass].GetComponent<MeshRenderer>();
            }
            else
            {
                Debug.Log("There was a missing mass reference when deserializing XdeControlRobotMonitorDisplay " + display.name);
            }

            int effort = -1;
            offset += xde_types.xde_int.deserialize(src, ref effort, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(effort))
            {
                display.effortIndicator = SceneSerializer.oldUidToNewGO[effort].GetComponent<MeshRenderer>();
            }
            else
            {
                Debug.Log("There was a missing effort reference when deserializing XdeControlRobotMonitorDisplay " + display.name);
            }

            offset += xde_types.xde_bool.deserialize(src, ref display.manipDisplay, offset);
            offset += xde_types.xde_bool.deserialize(src, ref display.massDisplay, offset);
            offset += xde_types.xde_bool.deserialize(src, ref display.effortDisplay, offset);

            // This layout has only two scales, massScale then effortScale, and no manipScale.
            offset += xde_types.xde_float.deserialize(src, ref display.massScale, offset);
            offset += xde_types.xde_float.deserialize(src, ref display.effortScale, offset);

            // Once the flags and scales are read, each indicator that was found is destroyed
            // together with its whole GameObject. DestroyImmediate removes it at once rather than
            // at the end of the frame, after which the indicator field tests false.
            if (display.manipIndicator)
            {
                UnityEngine.Object.DestroyImmediate(display.manipIndicator.gameObject);
            }

            if (display.massIndicator)
            {
                UnityEngine.Object.DestroyImmediate(display.massIndicator.gameObject);
            }

            if (display.effortIndicator)
            {
                UnityEngine.Object.DestroyImmediate(display.effortIndicator.gameObject);
            }

            // An XdeControlRobotMonitorComplement is added to the display's GameObject on every
            // layout-0 load, while layout 1 adds none.
            display.gameObject.AddComponent<XdeControlRobotMonitorComplement>();

            return offset - origin;
        }

        /// <summary>
        /// Mirrors Serialize after the version: the monitor ID, six flags, six scales and nine
        /// colors, each read into the display's fields through ref.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeControlRobotMonitorDisplay display, int offset)
        {
            int origin = offset;

            int monitor = -1;
            offset += xde_types.xde_int.deserialize(src, ref monitor, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(monitor))
            {
                display.monitor = SceneSerializer.oldUidToNewGO[monitor].GetComponent<XdeControlRobotMonitor>();
            }
            else
            {
                Debug.Log("There was a missing monitor reference when deserializing XdeControlRobotMonitorDisplay " + display.name);
            }

            offset += xde_types.xde_bool.deserialize(src, ref display.manipDisplay, offset);
            offset += xde_types.xde_bool.deserialize(src, ref display.massDisplay, offset);
            offset += xde_types.xde_bool.deserialize(src, ref display.effortDisplay, offset);
            offset += xde_types.xde_bool.deserialize(src, ref display.projectedMassDisplay, offset);
            offset += xde_types.xde_bool.deserialize(src, ref display.kineticEnergyDisplay, offset);
            offset += xde_types.xde_bool.deserialize(src, ref display.toolFrameVelocityDisplay, offset);

            offset += xde_types.xde_float.deserialize(src, ref display.manipScale, offset);
            offset += xde_types.xde_float.deserialize(src, ref display.massScale, offset);
            offset += xde_types.xde_float.deserialize(src, ref display.effortScale, offset);
            offset += xde_types.xde_float.deserialize(src, ref display.projectedMassScale, offset);
            offset += xde_types.xde_float.deserialize(src, ref display.kineticEnergyScale, offset);
            offset += xde_types.xde_float.deserialize(src, ref display.toolFrameVelocityScale, offset);

            
            // Colors are decoded by MeshSerializer to match the MeshSerializer calls in Size and
            // Serialize, so their byte width is whatever that encoder defines.
            offset += MeshSerializer.Deserialize(src, ref display.manipColor, offset);
            offset += MeshSerializer.Deserialize(src, ref display.massColor, offset);
            offset += MeshSerializer.Deserialize(src, ref display.effortSafetyColor, offset);
            offset += MeshSerializer.Deserialize(src, ref display.effortDangerousColor, offset);
            offset += MeshSerializer.Deserialize(src, ref display.projectedMassColor, offset);
            offset += MeshSerializer.Deserialize(src, ref display.energySafetyColor, offset);
            offset += MeshSerializer.Deserialize(src, ref display.energyDangerousColor, offset);
            offset += MeshSerializer.Deserialize(src, ref display.speedSafetyColor, offset);
            offset += MeshSerializer.Deserialize(src, ref display.speedDangerousColor, offset);

            return offset - origin;
        }
    }

    /// <summary>
    /// Saves the complement component as a version number only, with no fields of its own in the
    /// buffer.
    /// </summary>
    public class XdeControlRobotMonitorComplementSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Studio.XdeControlRobotMonitorComplement>
    {
        /// <summary>
        /// Stays at 0, the only layout Deserialize accepts.
        /// </summary>
        static int version = 0;

        public override int Size(XdeControlRobotMonitorComplement comp)
        {
            int size = 0;
            size += xde_types.xde_int.size(ref version);

            return size;
        }

        public override int Serialize(byte[] dest, XdeControlRobotMonitorComplement comp, int offset)
        {
            int origin = offset;
            offset += xde_types.xde_int.serialize(dest, version, offset);

            return offset - origin;
        }

        /// <summary>
        /// Accepts version 0 only. Any other value logs an error and consumes just the version int.
        /// </summary>
        public override int Deserialize(byte[] src, XdeControlRobotMonitorComplement comp, int offset)
        {
            int origin = offset;

            int buffer_version = 0;
            offset += xde_types.xde_int.deserialize(src, ref buffer_version, offset);

            if (buffer_version == 0)
                offset += DeserializeV0(src, comp, offset);
            else
            {
                Debug.LogError("Cannot deserialize XdeControlRobotMonitorComplement : version " + buffer_version + " not supported");
            }

            return offset - origin;
        }

        /// <summary>
        /// Layout 0 has no payload after the version, so this reads nothing and returns 0 because
        /// origin and offset are equal.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeControlRobotMonitorComplement comp, int offset)
        {
            int origin = offset;
            return offset - origin;
        }
    }
}
