/*
 * Checks the property editors that bind a UI control to a member of one or more target objects.
 * Handler provides a float property, a public field and a Transform property to edit. Each test
 * binds an editor either through Strong.MemberInfo or through a lambda, then drives either the
 * editor's API or its injected UI control and reads the targets back. Where an editor needs
 * serialized child controls, its GameObject stays inactive while they are injected and is
 * activated only after.
 */
using Battlehub.Utils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class EditorTests
    {
        private class Handler
        {
            public float Speed { get; set; }
            /// <summary>
            /// This is a field rather than a property, so the lambda-bound BoolEditor is tested on
            /// a field.
            /// </summary>
            public bool UseDamping;
            public Transform Target { get; set; }
        }

        [Fact]
        public void FloatEditorShowsTheMemberAndWritesAllTargets()
        {
            var handlers = new[] { new Handler { Speed = 1.5f }, new Handler { Speed = 2f } };
            var editor = new GameObject("Speed").AddComponent<FloatEditor>();
            int changed = 0;

            // The targets are 1.5 and 2. GetValue reports the first target's 1.5, and
            // HasMixedValues is true because the targets disagree; the last argument counts change
            // callbacks.
            editor.Init(handlers, handlers, Strong.MemberInfo((Handler h) => h.Speed), null, string.Empty, null, () => changed++);
            Assert.Equal(1.5f, editor.GetValue());
            Assert.True(editor.HasMixedValues());

            // One SetValue writes every target, after which the values agree. It also calls back
            // once in total, not once per target.
            editor.SetValue(3.25f);

            Assert.Equal(new[] { 3.25f, 3.25f }, new[] { handlers[0].Speed, handlers[1].Speed });
            Assert.False(editor.HasMixedValues());
            Assert.Equal(1, changed);
        }

        [Fact]
        public void TypedTextIsParsedWithEitherSeparatorAndBadOrLockedInputRestoresTheValue()
        {
            var handler = new Handler { Speed = 2f };
            var go = new GameObject("Speed");
            // The editor is inactive while m_input is set, so its activation logic first runs with
            // the field already in place.
            go.SetActive(false);
            var editor = go.AddComponent<FloatEditor>();
            var field = new GameObject("Input").AddComponent<TMPro.TMP_InputField>();
            TestUtil.Set(editor, "m_input", field);
            go.SetActive(true);
            editor.Init(handler, Strong.MemberInfo((Handler h) => h.Speed));
            Assert.Equal("2", field.text);

            // A comma is accepted as the decimal separator, so "1,5" parses to 1.5.
            field.onEndEdit.Invoke("1,5");
            Assert.Equal(1.5f, handler.Speed);

            // Unparseable text leaves the member at 1.5 and rewrites the field with the current
            // value, formatted with a point as "1.5".
            field.onEndEdit.Invoke("abc");
            Assert.Equal(1.5f, handler.Speed);
            Assert.Equal("1.5", field.text);

            // SetState(false) locks the editor: later end-edit text is not written, and the input
            // stops being interactable.
            editor.SetState(false);
            field.onEndEdit.Invoke("7");
            Assert.Equal(1.5f, handler.Speed);
            Assert.False(field.interactable);
        }

        [Fact]
        public void LambdaBoundBoolEditorWritesFieldAndCallsBack()
        {
            var handlers = new[] { new Handler() };
            var editor = new GameObject("Damping").AddComponent<BoolEditor>();
            int called = 0;

            editor.Init(handlers, null, h => h.UseDamping, default, () => called++);
            editor.SetValue(true);

            Assert.True(handlers[0].UseDamping);
            Assert.Equal(1, called);
        }

        [Fact]
        public void ObjectEditorSetsOnlyAcceptedPicksAndEndsPicking()
        {
            var handler = new Handler();
            var go = new GameObject("Target");
            go.SetActive(false);
            var editor = go.AddComponent<ObjectEditor>();
            var picker = TestUtil.Child(go, "Picker").AddComponent<Toggle>();
            TestUtil.Set(editor, "m_pickerToggle", picker);
            go.SetActive(true);
            editor.Init(handler, Strong.MemberInfo((Handler h) => h.Target), null, null);
            var picked = new GameObject("picked");
            // GetObjectType decides which picked objects are accepted, with null meaning rejected.
            // LoadObject turns an accepted pick into the member's value.
            editor.GetObjectType = (p_object, p_type) => p_object is GameObject ? typeof(Transform) : null;
            editor.LoadObject = (p_object, p_type) => ((GameObject)p_object).transform;
            bool? mode = null;
            editor.PickerModeChanged += p_active => mode = p_active;

            picker.isOn = true;
            Assert.True(mode);
            // A string is rejected, so Target stays null, yet picking still ends and
            // PickerModeChanged reports false.
            editor.PickEntity("not an entity");
            Assert.Null(handler.Target);
            Assert.False(mode);

            // The accepted pick is written as its Transform even though picker mode has already
            // ended.
            editor.PickEntity(picked);
            Assert.Same(picked.transform, handler.Target);
        }
    }
}
