using System;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.Tools.Data
{
    /// <summary>
    /// Keyed entries of a configurator as serialized by the inspector: a key names a part, graphic,
    /// selectable or colour for the states.
    /// </summary>
    [Serializable]
    public struct KeyGameObjectPair
    {
        public string key;
        public GameObject value;
    }

    [Serializable]
    public struct KeyGraphicPair
    {
        public string key;
        public Graphic value;
    }

    [Serializable]
    public struct KeySelectablePair
    {
        public string key;
        public Selectable value;
    }

    [Serializable]
    public struct KeyColorPair
    {
        public string key;
        public Color value;
    }

    /// <summary>
    /// A graphic resolved from its key, with the colour a state gives it.
    /// </summary>
    public struct GraphicColorPair
    {
        public Graphic key;
        public Color value;
    }
}
