/*
 * Exercises PrefabConfigurator<Mode>, which holds keyed parts, graphics and selectables plus one
 * state per mode. Each state names the parts to show, the colours to set and the selectables to
 * enable. The constructor makes fresh objects for every test. Load writes the serialized lists
 * with Host.Set, then sends the deserialization signal, and after that ApplyState switches the
 * view to the chosen mode. The tests cover a normal switch, unknown keys, a mode with no state,
 * and two states for the same mode.
 */
using System;
using System.Collections.Generic;
using GARTATRO.Tools;
using GARTATRO.Tools.Data;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

namespace GARTATRO.Tools.Tests
{
    // Runs one at a time: the stand-in engine is process-wide.
    [Collection("engine")]
    public class PrefabConfiguratorTests
    {
        public enum Mode { NODELOCK, SERVER, OFFLINE }

        [Serializable] public class State : ConfigurationState<Mode> { }

        [Serializable]
        public class Configurator : PrefabConfigurator<Mode>
        {
            [SerializeField] private List<State> m_states = new List<State>();
            /// <summary>
            /// States exposes the serialized list, so whatever Load writes into m_states is exactly
            /// what the configurator reads.
            /// </summary>
            public override IEnumerable<IConfigurationState<Mode>> States => m_states;
        }

        // A component holding the configurator, as ModeConfigurator and the XRTwin views do.
        public class View : MonoBehaviour
        {
            [SerializeField] public Configurator m_configurator = new Configurator();
        }

        readonly GameObject m_keyPart, m_serverPart;
        readonly Image m_banner;
        readonly Button m_activate;
        readonly View m_view;

        public PrefabConfiguratorTests()
        {
            Host.Reset();
            m_keyPart = new GameObject("key");
            m_serverPart = new GameObject("server");
            m_banner = new GameObject("banner").AddComponent<Image>();
            m_activate = new GameObject("activate").AddComponent<Button>();
            m_view = new GameObject("view").AddComponent<View>();
        }

        /// <summary>
        /// Writes the state's private serialized fields by name, since the test has no other way to
        /// set them.
        /// </summary>
        static State MakeState(Mode mode, string[] visible, KeyColorPair[] colors, string[] interactable)
        {
            var s = new State();
            Host.Set(s, "m_state", mode);
            Host.Set(s, "m_visible", new List<string>(visible));
            Host.Set(s, "m_color", new List<KeyColorPair>(colors));
            Host.Set(s, "m_interactable", new List<string>(interactable));
            return s;
        }

        // What the inspector holds for the view: the keyed parts and the two states.
        Configurator Load(params State[] states)
        {
            var c = m_view.m_configurator;
            // The keys here ("key", "server", "banner", "activate") are the ones the states refer
            // to. A state key matching none of them is an unknown key.
            Host.Set(c, "m_parts", new List<KeyGameObjectPair> { new KeyGameObjectPair { key = "key", value = m_keyPart }, new KeyGameObjectPair { key = "server", value = m_serverPart } });
            Host.Set(c, "m_graphics", new List<KeyGraphicPair> { new KeyGraphicPair { key = "banner", value = m_banner } });
            Host.Set(c, "m_selectables", new List<KeySelectablePair> { new KeySelectablePair { key = "activate", value = m_activate } });
            Host.Set(c, "m_states", new List<State>(states));
            // The deserialization signal comes last, once every list is in place. It is where
            // duplicate states are rejected, as the last test shows.
            Host.Deserialized(m_view);
            return c;
        }

        State NodeLock => MakeState(Mode.NODELOCK, new[] { "key" }, new[] { new KeyColorPair { key = "banner", value = Color.green } }, new[] { "activate" });
        State Server => MakeState(Mode.SERVER, new[] { "server" }, new[] { new KeyColorPair { key = "banner", value = Color.red } }, new string[0]);

        [Fact]
        public void ApplyState_shows_colours_and_enables_what_the_state_lists()
        {
            var c = Load(NodeLock, Server);

            // NODELOCK shows only "key", turns the banner green and enables "activate". SERVER
            // then reverses all of this: key hidden, server shown, banner red, and activate
            // disabled because SERVER lists no interactables.
            c.ApplyState(Mode.NODELOCK);
            Assert.True(m_keyPart.activeSelf);
            Assert.False(m_serverPart.activeSelf);
            Assert.Equal(Color.green, m_banner.color);
            Assert.True(m_activate.interactable);

            c.ApplyState(Mode.SERVER);
            Assert.Equal(Mode.SERVER, c.CurrentState);
            Assert.False(m_keyPart.activeSelf);
            Assert.True(m_serverPart.activeSelf);
            Assert.Equal(Color.red, m_banner.color);
            Assert.False(m_activate.interactable);
        }

        [Fact]
        public void A_state_with_no_entry_resets_everything_and_unknown_keys_are_skipped()
        {
            // Only "key" resolves. "missing", "nope" and "gone" match no part, graphic or
            // selectable, and they are skipped without any error.
            var withUnknownKeys = MakeState(Mode.NODELOCK, new[] { "key", "missing" }, new[] { new KeyColorPair { key = "nope", value = Color.blue } }, new[] { "gone" });
            var c = Load(withUnknownKeys);

            c.ApplyState(Mode.NODELOCK);
            Assert.True(m_keyPart.activeSelf);
            // The state names nothing that reaches the banner or the button, so both are reset:
            // the banner ends white and the button not interactable.
            Assert.Equal(Color.white, m_banner.color);
            Assert.False(m_activate.interactable);

            // OFFLINE has no state at all. It still becomes CurrentState, and every part is
            // hidden.
            c.ApplyState(Mode.OFFLINE);
            Assert.Equal(Mode.OFFLINE, c.CurrentState);
            Assert.False(m_keyPart.activeSelf);
            Assert.False(m_serverPart.activeSelf);
        }

        [Fact]
        public void Two_states_for_one_value_fail_deserialization()
        {
            // Two NODELOCK states make Load throw ArgumentException when it deserializes.
            Assert.Throws<ArgumentException>(() => Load(NodeLock, NodeLock));
        }
    }
}
