using System;
using System.Collections.Generic;
using GARTATRO.Tools.Data;
using UnityEngine;

namespace GARTATRO.Tools
{
    /// <summary>
    /// Something that switches between the states of TEnum (PrefabConfigurator).
    /// </summary>
    public interface IConfigurator<TEnum> where TEnum : struct, IComparable, IFormattable, IConvertible
    {
        TEnum CurrentState { get; }
        IEnumerable<IConfigurationState<TEnum>> States { get; }
        void ApplyState(TEnum p_value);
    }

    /// <summary>
    /// One state of a configurator: the keys of the parts shown, the colour of each keyed graphic and
    /// the keys of the selectables left interactable. Everything not listed is hidden, white and not
    /// interactable.
    /// </summary>
    public interface IConfigurationState<TEnum>
    {
        TEnum State { get; }
        IEnumerable<string> Visible { get; }
        IEnumerable<KeyColorPair> Color { get; }
        IEnumerable<string> Interactable { get; }
    }

    /// <summary>
    /// A state as set in the inspector; configurators derive an empty serializable class from it.
    /// </summary>
    [Serializable]
    public class ConfigurationState<TEnum> : IConfigurationState<TEnum>
    {
        [SerializeField] private TEnum m_state;
        [SerializeField] private List<string> m_visible = new List<string>();
        [SerializeField] private List<KeyColorPair> m_color = new List<KeyColorPair>();
        [SerializeField] private List<string> m_interactable = new List<string>();

        public TEnum State => m_state;
        public IEnumerable<string> Visible => m_visible;
        public IEnumerable<KeyColorPair> Color => m_color;
        public IEnumerable<string> Interactable => m_interactable;
    }
}
