/*
 * Lists length and angle units and their per-second rates, plus a CUSTOM option.
 */
using UnityEngine;

namespace XRTwin.Utilities
{
    public enum UnitType
    {
        METERS,
        MILLIMETERS,
        DEGREE,
        RADIAN,
        METERS_PER_SEC,
        MILLIMETERS_PER_SEC,
        DEGREE_PER_SEC,
        RADIAN_PER_SEC,
        CUSTOM
    }
}
