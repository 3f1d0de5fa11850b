/*
 * Mutable bag of CAD import options: loader choice, scale, up axis and handedness, vertex and
 * triangle-set merging, polygon representation, quality level and property reading. It sets no
 * defaults of its own, so a new instance holds false and 0 until each property is assigned.
 */
using LS.Utility.Thread;
using LS.Utility.Unity.Runtime;
using LS.Utility.Unity.Runtime.Thread;
using GARTATRO.RuntimeEditor.Window.Common.DialogWindow;
using UnityEngine;
using GARTATRO.CadEx.Data;
using GARTATRO.RuntimeEditor.DialogWindow;
using RalmeTor.Studio.Editor;
using RalmeTor.Core.Commands;
using LogLevel = LS.Utility.Log.LogLevel;
using LS.Utility.Log;

using Interact.Dialogs;
using UnityEngine.Events;
using GARTATRO.CadEx.Runtime;
using cadex;

namespace XRTwin
{
    public class CadexSettings
    {
        public bool UseAlternativeLoader { get; set; }
        public float ScaleFactor { get; set; }
        public bool IsZUp { get; set; }
        public bool IsLeftHanded { get; set; }
        public bool MergeVertices { get; set; }
        public bool MergeTriangleSets { get; set; }

        public bool UsePolyRepresentation { get; set; }

        public int Quality { get; set; }
        public bool ReadProperties { get; set; }
    }
}
