/*
 * Two holder classes whose private, Preserve-marked methods reference the basic msgpack converters
 * and the peer converters with concrete types. Nothing here calls them, and every result is
 * discarded. Their effect is that the IL2CPP ahead-of-time build sees each generic instantiation
 * and static member in use, so code for them exists at run time, and Preserve keeps the methods
 * from being stripped. Each block builds a converter, gets its DefaultValue, calls the static
 * members over a byte buffer, then calls Write and Read over a stream. A new converter needs a
 * block of the same shape.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine.Scripting;

namespace xsm.serialization.msgpack.IL2CPP
{
    #region Basic type converters
    class BasicTypes // SO_BasicTypes
    {
        //To solve issue of AOT (ahead of time) compilation in IL2CPP
        //A method is defined to register custom messagepack generics definition
        [Preserve]
        static void ForceRegistrationOfMethod()
        {
            //Register generic explicit type used in Xmp_heterogeneous_Map
            new DictionarySerializer<string, Dictionary<string, string>>();

            // All blocks share one stream and one empty buffer, only so that each call gets
            // arguments of the right type.
            MemoryStream s = new MemoryStream();
            byte[] buff = new byte[0];

            // bool
            {
                xmp_bool method = new xmp_bool();
                bool value = method.DefaultValue();
                int size = xmp_bool.fixedSize;

                // The value is passed by ref, so the ref-taking signatures are the ones that get
                // referenced.
                xmp_bool.size(ref value);
                xmp_bool.serialize(buff, value);

                xmp_bool.deserialize(buff, ref value);

                method.Write(s, value);
                method.Read(s, ref value);

            }

            // integer
            {
                // Signed 32-bit, 64-bit and unsigned 32-bit integers each get their own block,
                // because every closed type needs its own reference.
                xmp_integer method = new xmp_integer();
                int value = method.DefaultValue();
                int size = xmp_integer.fixedSize;

                xmp_integer.size(ref value);
                xmp_integer.serialize(buff, value);

                xmp_integer.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // long_integer
            {
                xmp_long_integer method = new xmp_long_integer();
                long value = method.DefaultValue();
                int size = xmp_long_integer.fixedSize;

                xmp_long_integer.size(ref value);
                xmp_long_integer.serialize(buff, value);

                xmp_long_integer.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // fixed32_integer
            {
                xmp_fixed32_integer method = new xmp_fixed32_integer();
                UInt32 value = method.DefaultValue();
                int size = xmp_fixed32_integer.fixedSize;

                xmp_fixed32_integer.size(ref value);
                xmp_fixed32_integer.serialize(buff, value);

                xmp_fixed32_integer.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // float
            {
                xmp_float method = new xmp_float();
                float value = method.DefaultValue();
                int size = xmp_float.fixedSize;

                xmp_float.size(ref value);
                xmp_float.serialize(buff, value);

                xmp_float.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // double
            {
                xmp_double method = new xmp_double();
                double value = method.DefaultValue();
                int size = xmp_double.fixedSize;

                xmp_double.size(ref value);
                xmp_double.serialize(buff, value);

                xmp_double.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // std::string
            {
                // string and byte[] are reference types but follow the same pattern, so their
                // converters are referenced too.
                xmp_string method = new xmp_string();
                string value = method.DefaultValue();
                int size = xmp_string.fixedSize;

                xmp_string.size(ref value);
                xmp_string.serialize(buff, value);

                xmp_string.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }


            // ByteArray
            {
                xmp_bytearray method = new xmp_bytearray();
                byte[] value = method.DefaultValue();
                int size = xmp_bytearray.fixedSize;

                xmp_bytearray.size(ref value);
                xmp_bytearray.serialize(buff, value);

                xmp_bytearray.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // displacementf
            {
                // The displacement, wrench and twist types and the double-precision vector and
                // quaternion types come from cysario.unity.math. The float vector and quaternion
                // types are Unity's own.
                xmp_displacementf method = new xmp_displacementf();
                cysario.unity.math.Displacement value = method.DefaultValue();
                int size = xmp_displacementf.fixedSize;

                xmp_displacementf.size(ref value);
                xmp_displacementf.serialize(buff, value);

                xmp_displacementf.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // displacementd
            {
                xmp_displacementd method = new xmp_displacementd();
                cysario.unity.math.Displacementd value = method.DefaultValue();
                int size = xmp_displacementd.fixedSize;

                xmp_displacementd.size(ref value);
                xmp_displacementd.serialize(buff, value);

                xmp_displacementd.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // wrenchf
            {
                xmp_wrench method = new xmp_wrench();
                cysario.unity.math.Wrench value = method.DefaultValue();
                int size = xmp_wrenchd.fixedSize;

                xmp_wrench.size(ref value);
                xmp_wrench.serialize(buff, value);

                xmp_wrench.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // twistf
            {
                xmp_twist method = new xmp_twist();
                cysario.unity.math.Twist value = method.DefaultValue();
                int size = xmp_twistd.fixedSize;

                xmp_twist.size(ref value);
                xmp_twist.serialize(buff, value);

                xmp_twist.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // vector3f
            {
                xmp_vector3f method = new xmp_vector3f();
                UnityEngine.Vector3 value = method.DefaultValue();
                int size = xmp_vector3f.fixedSize;

                xmp_vector3f.size(ref value);
                xmp_vector3f.serialize(buff, value);

                xmp_vector3f.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // vector3d
            {
                xmp_vector3d method = new xmp_vector3d();
                cysario.unity.math.Vector3d value = method.DefaultValue();
                int size = xmp_vector3d.fixedSize;

                xmp_vector3d.size(ref value);
                xmp_vector3d.serialize(buff, value);

                xmp_vector3d.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // vector2d
            {
                xmp_vector2d method = new xmp_vector2d();
                cysario.unity.math.Vector2d value = method.DefaultValue();
                int size = xmp_vector2d.fixedSize;

                xmp_vector2d.size(ref value);
                xmp_vector2d.serialize(buff, value);

                xmp_vector2d.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // vector2f
            {
                xmp_vector2f method = new xmp_vector2f();
                UnityEngine.Vector2 value = method.DefaultValue();
                int size = xmp_vector2f.fixedSize;

                xmp_vector2f.size(ref value);
                xmp_vector2f.serialize(buff, value);

                xmp_vector2f.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // quatf
            {
                xmp_quaternionf method = new xmp_quaternionf();
                UnityEngine.Quaternion value = method.DefaultValue();
                int size = xmp_quaternionf.fixedSize;

                xmp_quaternionf.size(ref value);
                xmp_quaternionf.serialize(buff, value);

                xmp_quaternionf.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // quatd
            {
                xmp_quaterniond method = new xmp_quaterniond();
                cysario.unity.math.Quaterniond value = method.DefaultValue();
                int size = xmp_quaterniond.fixedSize;

                xmp_quaterniond.size(ref value);
                xmp_quaterniond.serialize(buff, value);

                xmp_quaterniond.deserialize(buff, ref value);

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // heterogeneousArray
            {
                // The heterogeneous array and map converters are exercised only through Read and
                // Write, with no static size or serialize calls.
                xmp_heterogeneous_array method = new xmp_heterogeneous_array();
                HeterogeneousArray value = method.DefaultValue();

                method.Read(s, ref value);
                method.Write(s, value);
            }

            // heterogeneousMap
            {
                xmp_heterogeneous_map method = new xmp_heterogeneous_map();
                HeterogeneousMap value = method.DefaultValue();

                method.Read(s, ref value);
                method.Write(s, value);
            }
        }
    } // BasicTypes
    #endregion

    #region Xmp bindings
    /// <summary>
    /// Applies the same technique to the xsm2 peer types. Each block uses its own stream and skips
    /// the static calls.
    /// </summary>
    class XmpTypes // SO_XmpTypes
    {
        //To solve issue of AOT (ahead of time) compilation in IL2CPP
        //A method is defined to register custom messagepack generics definition
        [Preserve]
        static void ForceRegistrationOfMethod()
        {
            // XsmPeerInfo
            {
                MemoryStream s = new MemoryStream();

                // PeerInfo is written and then read, so both directions of its converter are
                // referenced.
                xmp_peer_info method = new xmp_peer_info();
                xsm2.PeerInfo value = method.DefaultValue();


                method.Write(s, value);
                method.Read(s, ref value);
            }

            // XsmPeerType
            {
                MemoryStream s = new MemoryStream();

                // XsmPeerType follows the same write-then-read pair as PeerInfo.
                xmp_peer_type method = new xmp_peer_type();
                xsm2.XsmPeerType value = method.DefaultValue();


                method.Write(s, value);
                method.Read(s, ref value);
            }
        }
    } // XmpTypes
    #endregion
} // xsm.serialization.msgpack.IL2CPP
