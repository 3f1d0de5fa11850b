/*
 * Converts between a numeric scale factor and a UnitType for position and velocity fields. From a
 * scale, the unit is picked by closeness within 0.001 to 1, 1000 or the degree-to-radian factor. A
 * scale of 1 means radians for HINGE parts and meters otherwise. The picked unit is returned only
 * if one of the given options offers it; otherwise the first option is returned. From a unit, the
 * matching constant is returned, and any other unit yields the supplied custom scale.
 */
using Battlehub.RTEditor;
using RangeOptions = Battlehub.RTEditor.RangeOptions;
using Interact;
using RalmeTor.Studio;
using static Interact.InteractMode;
using static RalmeTor.Studio.KinematicsManager;

namespace XRTwin.Utilities
{
    /// <summary>
    /// Utilities methods to help unit conversion.
    /// </summary>
    public class UnitConvertor
    {
        /// <summary>
        /// The tolerance is absolute. For the degree factor, any scale between about 0.01645 and
        /// 0.01845 counts as DEGREE.
        /// </summary>
        private const float EPSILON         = 0.001f;
        private const float UNIT_METERS     = 1f;
        private const float UNIT_MILLIMETERS= 1000f;
        /// <summary>
        /// π/180. A scale of 1 doubles as the radian factor, which is why HINGE changes how 1 is
        /// read.
        /// </summary>
        private const float UNIT_DEGREE     = 0.017453292f; //convert degrees to radians
        private const float UNIT_RADIAN     = 1f;

        public static UnitType FromScaleToPositionUnit(float p_scale, RangeOptions.Option[] p_options, PartType p_rigidbodyType)
        {
            UnitType l_res;

            // For example, scale 1.0004 on a HINGE gives RADIAN and on any other part type METERS,
            // while 999.9995 gives MILLIMETERS.
            if (UnityEngine.Mathf.Abs(p_scale - UNIT_METERS) <= EPSILON)
            {
                l_res           = p_rigidbodyType == PartType.HINGE ? UnitType.RADIAN : UnitType.METERS;
            }
            else if (UnityEngine.Mathf.Abs(p_scale - UNIT_MILLIMETERS) <= EPSILON)
            {
                l_res           = UnitType.MILLIMETERS;
            }
            else if (UnityEngine.Mathf.Abs(p_scale - UNIT_DEGREE) <= EPSILON)
            {
                l_res           = UnitType.DEGREE;
            }
            else
            {
                l_res           = UnitType.CUSTOM;
            }

            // The loop only checks that the chosen unit is offered; when it is found, the value
            // returned equals l_res.
            foreach (RangeOptions.Option l_option in p_options)
            {
                if((UnitType)l_option.Value == l_res)
                {
                    return (UnitType)l_option.Value;
                }
            }

            // p_options must hold at least one option. CUSTOM, or any unit the options do not
            // offer, falls back to the first option.
            return (UnitType)p_options[0].Value;
        }

        /// <summary>
        /// This is the velocity counterpart, with the same thresholds. A scale of 1 means radians
        /// per second for HINGE parts and meters per second otherwise.
        /// </summary>
        public static UnitType FromScaleToVelocityUnit(float p_scale, RangeOptions.Option[] p_options, PartType p_rigidbodyType)
        {
            UnitType l_res;

            if (UnityEngine.Mathf.Abs(p_scale - UNIT_METERS) <= EPSILON)
            {
                l_res           = p_rigidbodyType == PartType.HINGE ? UnitType.RADIAN_PER_SEC : UnitType.METERS_PER_SEC;
            }
            else if (UnityEngine.Mathf.Abs(p_scale - UNIT_MILLIMETERS) <= EPSILON)
            {
                l_res           = UnitType.MILLIMETERS_PER_SEC;
            }
            else if (UnityEngine.Mathf.Abs(p_scale - UNIT_DEGREE) <= EPSILON)
            {
                l_res           = UnitType.DEGREE_PER_SEC;
            }
            else
            {
                l_res           = UnitType.CUSTOM;
            }

            foreach (RangeOptions.Option l_option in p_options)
            {
                if((UnitType)l_option.Value == l_res)
                {
                    return (UnitType)l_option.Value;
                }
            }

            return (UnitType)p_options[0].Value;
        }

        /// <summary>
        /// Returns the scale for a position unit; CUSTOM and any unit without a case, including
        /// velocity units, return p_customScale (default 1).
        /// </summary>
        public static float FromPositionUnitToScale(UnitType p_unit, float p_customScale = 1.0f)
        {
            float l_res;

            switch (p_unit)
            {
                case UnitType.METERS:
                    l_res       = UNIT_METERS;
                    break;
                case UnitType.MILLIMETERS:
                    l_res       = UNIT_MILLIMETERS;
                    break;
                case UnitType.DEGREE:
                    l_res       = UNIT_DEGREE;
                    break;
                case UnitType.RADIAN:
                    l_res       = UNIT_RADIAN;
                    break;
                // For example, FromPositionUnitToScale(UnitType.CUSTOM, 25f) returns 25.
                default:
                    l_res       = p_customScale;
                    break;
            }

            return l_res;
        }

        /// <summary>
        /// Mirrors the position mapping for velocity units; position units passed here fall to the
        /// default and return p_customScale.
        /// </summary>
        public static float FromVelocityUnitToScale(UnitType p_unit, float p_customScale = 1f)
        {
            float l_res;

            switch (p_unit)
            {
                case UnitType.METERS_PER_SEC:
                    l_res = UNIT_METERS;
                    break;
                case UnitType.MILLIMETERS_PER_SEC:
                    l_res = UNIT_MILLIMETERS;
                    break;
                case UnitType.DEGREE_PER_SEC:
                    l_res = UNIT_DEGREE;
                    break;
                case UnitType.RADIAN_PER_SEC:
                    l_res = UNIT_RADIAN;
                    break;
                default:
                    l_res = p_customScale;
                    break;
            }

            return l_res;
        }
    }
}
