/*
 * Input System composite that passes a Vector2 through only while a button is held, otherwise
 * reporting zero; it is registered from both the static constructor and before scene load.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace Interact.OpenXrExtensions {
    [DisplayStringFormat("{vectorControl} gated by {buttonControl}")]
    public class ButtonVector2GateComposite : InputBindingComposite<Vector2> {
        [InputControl(layout = "Button")]
        public int buttonControl;

        [InputControl(layout = "Vector2")]
        public int vectorControl;

        public override Vector2 ReadValue(ref InputBindingCompositeContext p_context) {
            // A released button returns zero without reading the vector part.
            if (!p_context.ReadValueAsButton(buttonControl)) {
                return Vector2.zero;
            }

            // If several controls feed the vector part, the comparer picks the largest magnitude.
            return p_context.ReadValue<Vector2, Vector2MagnitudeComparer>(vectorControl);
        }

        public override float EvaluateMagnitude(ref InputBindingCompositeContext p_context) {
            // Gated value's magnitude, so 0 while the button is up.
            return ReadValue(ref p_context).magnitude;
        }

        static ButtonVector2GateComposite() {
            Initialize();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize() {
            InputSystem.RegisterBindingComposite<ButtonVector2GateComposite>();
        }
    }
}
