/*
 * Bundles a name, a navigation scheme, an icon and a controls-detail object into one value, and
 * lists the schemes.
 */
using QFSW.QC;
using System;
using UnityEngine;

namespace XRTwin.Settings
{
    /// <summary>
    /// Lets Unity save and edit this struct when it is a serialized field.
    /// </summary>
    [Serializable]
    public struct NavigationDatas
    {
        [SerializeField] public string Name;
        [SerializeField] public NavigationSoftware NavigationSoftware;
        [SerializeField] public Sprite Icon;
        [SerializeField] public GameObject ControlsDetails;
    }

    public enum NavigationSoftware
    {
        UNITY,
        CATIA,
        INVENTOR,
        REVIT,
        SOLIDWORKS,
        SKETCHUP
    }
}
