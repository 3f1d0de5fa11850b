/*
 * Provides immediate-mode GUILayout controls for numbers, colors and enums, drawn on each GUI
 * event from the values passed in and returned. The number fields keep their edit text in a
 * dictionary keyed by Unity control ID, so the text stays as typed while it still parses to the
 * caller's value. The slider and color picker draw boxes with a white-texture style, tinted
 * through background colors that GUI.PushBackgroundColor saves and restores. Static fields hold
 * the drag target and the open drop-down, and ResetStatics returns all of this state to its start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace GARTATRO.Tools
{
    public static class Layout
    {
        private static GUIStyle COLOR_STYLE;
        private static Texture2D GRADIENT_TEXTURE;
        private static GUIStyle GRADIENT_STYLE;
        /// <summary>
        /// Edit text for each control ID. Entries are added on first draw and kept until
        /// ResetStatics runs.
        /// </summary>
        private static Dictionary<int, string> CONTROL_VALUES;
        /// <summary>
        /// Control ID of the slider being dragged, or -1 when none is.
        /// </summary>
        private static int s_currentControlId;
        /// <summary>
        /// Control ID of the open drop-down, or -1. Because this is a single field, opening one
        /// drop-down closes any other.
        /// </summary>
        private static int s_currentlyOpenedDropDown;
        private static Rect s_currentlyOpenedDropDownRect;

        static Layout()
        {
            ResetStatics();
        }

        /// <summary>
        /// Runs from the static constructor and again at subsystem registration, so a new play
        /// session without a domain reload starts with fresh styles and empty control state.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // A white background texture lets backgroundColor tint the box to any flat color.
            COLOR_STYLE = new GUIStyle
            {
                normal = new GUIStyleState
                {
                    background = Texture2D.whiteTexture
                }
            };

            // ColorField also samples this texture with GetPixel.
            GRADIENT_TEXTURE = Resources.Load<Texture2D>("Hsv_full");
            GRADIENT_STYLE = new GUIStyle
            {
                normal = new GUIStyleState
                {
                    background = GRADIENT_TEXTURE
                }
            };
            CONTROL_VALUES = new Dictionary<int, string>();
            s_currentControlId = -1;
            s_currentlyOpenedDropDown = -1;
            s_currentlyOpenedDropDownRect = Rect.zero;
        }

        public static int IntField(int p_value, params GUILayoutOption[] p_options)
        {
            return IntField(p_value, UnityEngine.GUI.skin.textField, p_options);
        }

        /// <summary>
        /// Draws a text field for an int and returns the parsed input, or p_value when the text
        /// does not parse.
        /// </summary>
        public static int IntField(int p_value, GUIStyle p_style, params GUILayoutOption[] p_options)
        {
            var rect = GUILayoutUtility.GetRect(GUIContent.none, p_style, p_options);

            var controlId = GUIUtility.GetControlID(FocusType.Keyboard, rect);
            if (controlId < 0)
                return p_value;

            if (!CONTROL_VALUES.ContainsKey(controlId))
                CONTROL_VALUES.Add(controlId, p_value.ToString());

            // If the caller's value has changed since the text was stored, the stored text is
            // replaced so the field shows the new value.
            if (int.TryParse(CONTROL_VALUES[controlId], out var val))
                if (val != p_value)
                    CONTROL_VALUES[controlId] = p_value.ToString();

            var strVal = UnityEngine.GUI.TextField(rect, CONTROL_VALUES[controlId], p_style);
            // Only parsable text is stored. Unparsable input leaves the stored text alone and
            // returns p_value unchanged.
            if (int.TryParse(strVal, out val))
            {
                CONTROL_VALUES[controlId] = strVal;
                return val;
            }

            return p_value;
        }

        public static float FloatField(float p_value, params GUILayoutOption[] p_options)
        {
            return FloatField(p_value, UnityEngine.GUI.skin.textField, p_options);
        }

        public static float FloatField(float p_value, GUIStyle p_style, params GUILayoutOption[] p_options)
        {
            // Invariant culture makes "1.5" the only decimal form, whatever the system locale.
            var fltStr = p_value.ToString(CultureInfo.InvariantCulture);
            var rect = GUILayoutUtility.GetRect(GUIContent.none, p_style, p_options);

            int controlId = GUIUtility.GetControlID(FocusType.Keyboard, rect);
            if (controlId < 0)
                return p_value;

            if (!CONTROL_VALUES.ContainsKey(controlId))
                CONTROL_VALUES.Add(controlId, fltStr);

            // The stored text is kept while it parses to about p_value, so typing "1." (which
            // parses as 1) is not rewritten to "1" on the next frame.
            if (float.TryParse(CONTROL_VALUES[controlId], NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
                if (!Mathf.Approximately(val, p_value))
                    CONTROL_VALUES[controlId] = fltStr;

            string strVal = UnityEngine.GUI.TextField(rect, CONTROL_VALUES[controlId], p_style);
            if (float.TryParse(strVal, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
            {
                CONTROL_VALUES[controlId] = strVal;
                return val;
            }

            return p_value;
        }

        /// <summary>
        /// A horizontal slider drawn as a black frame, a gray track inset by two pixels, and a
        /// white fill whose width shows where result sits between p_min and p_max.
        /// </summary>
        public static float FloatRangeField(float p_value, float p_min, float p_max, float p_step, params GUILayoutOption[] p_options)
        {
            float result = p_value;

            GUI.PushBackgroundColor(Color.black);
            GUILayout.Box(string.Empty, COLOR_STYLE, p_options);
            var rect = GUILayoutUtility.GetLastRect();
            var controlId = GUIUtility.GetControlID(FocusType.Passive);

            rect.x += 2;
            rect.y += 2;
            rect.width -= 4;
            rect.height -= 4;

            UnityEngine.GUI.backgroundColor = Color.gray;
            UnityEngine.GUI.Box(rect, string.Empty, COLOR_STYLE);

            var mousePos = Event.current.mousePosition;
            // A left press inside the track starts the drag. After that, moves are followed until
            // the left button is released, even outside the track, because the position is
            // clamped.
            if (rect.Contains(mousePos))
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
                    s_currentControlId = controlId;
            if (Event.current.type == EventType.MouseUp && Event.current.button == 0 && s_currentControlId == controlId)
                s_currentControlId = -1;

            if (s_currentControlId == controlId && Event.current.isMouse)
            {
                // The mouse position becomes an offset from p_min, is snapped to multiples of
                // p_step, and then has p_min added. For example, with p_min 1, p_max 11 and p_step
                // 2, a mouse at 37% of the width gives 3.7, which rounds to 2 steps, so 4, and
                // result is 5.
                result = Mathf.Clamp01((mousePos.x - rect.x) / rect.width) * (p_max - p_min);
                if (p_step > 0)
                {
                    var steps = Mathf.RoundToInt(result / p_step);
                    result = p_step * steps;
                }

                result += p_min;
                // Using the event stops other controls from also handling this mouse input.
                Event.current.Use();
            }

            // The fill width is the track width times the value's fraction of the range.
            rect.width = rect.width * (result - p_min) / (p_max - p_min);
            UnityEngine.GUI.backgroundColor = Color.white;
            UnityEngine.GUI.Box(rect, string.Empty, COLOR_STYLE);
            // The pop undoes the direct backgroundColor writes above by restoring the color saved
            // before the black frame.
            GUI.PopBackgroundColor();

            return result;
        }

        /// <summary>
        /// Draws a 20-pixel swatch of the current color above a 100-pixel gradient. It returns the
        /// color under the mouse while the mouse is pressed or dragged inside the gradient, and
        /// p_color unchanged otherwise.
        /// </summary>
        public static Color ColorField(Color p_color, params GUILayoutOption[] p_options)
        {
            GUI.PushBackgroundColor(Color.black);
            // The height option is appended to the caller's options to leave room for the swatch,
            // the gradient and the frame inset.
            GUILayout.Box(string.Empty, COLOR_STYLE, p_options.Concat(new[] { GUILayout.Height(125f) }).ToArray());
            var rect = GUILayoutUtility.GetLastRect();
            var controlId = GUIUtility.GetControlID(FocusType.Passive);

            rect.x += 2;
            rect.y += 2;
            rect.width -= 4;
            rect.height -= 4;

            UnityEngine.GUI.backgroundColor = p_color;
            var colorRect = rect;
            colorRect.height = 20.0f;
            UnityEngine.GUI.Box(colorRect, string.Empty, COLOR_STYLE);

            var gradRect = rect;
            gradRect.height = 100.0f;
            gradRect.y += 20.0f;
            UnityEngine.GUI.backgroundColor = Color.white;
            UnityEngine.GUI.Box(gradRect, string.Empty, GRADIENT_STYLE);


            var mousePos = Event.current.mousePosition;
            if (gradRect.Contains(mousePos))
                if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag)
                {
                    var x = Mathf.Clamp01((mousePos.x - gradRect.x) / gradRect.width);
                    var y = Mathf.Clamp01((mousePos.y - gradRect.y) / gradRect.height);

                    // GUI y grows downward while texture rows count up from the bottom, hence 1 -
                    // y. For example, a click at the middle of the gradient's top edge reads pixel
                    // ((width-1)/2, height-1), the middle of the top row.
                    p_color = GRADIENT_TEXTURE.GetPixel((int)((GRADIENT_TEXTURE.width - 1) * x), (int)((GRADIENT_TEXTURE.height - 1) * (1 - y)));

                    Event.current.Use();
                }

            GUI.PopBackgroundColor();

            return p_color;
        }

        public static T DropDown<T>(T p_value) where T : Enum
        {
            // The Enum constraint still admits System.Enum itself, and this check rejects it.
            if (!typeof(T).IsEnum)
                throw new ArgumentException("T must be an enumerated type");

            var controlId = GUIUtility.GetControlID(FocusType.Passive);
            var names = Enum.GetNames(typeof(T));

            // The button toggles: pressing a closed drop-down makes it the open one, and pressing
            // the open one closes it.
            if (GUILayout.Button(p_value.ToString()))
            {
                if (s_currentlyOpenedDropDown != controlId)
                {
                    s_currentlyOpenedDropDown = controlId;
                    // The button rect is only stored outside the Layout event, and the later area
                    // position is taken from it.
                    if(Event.current.type != EventType.Layout)
                        s_currentlyOpenedDropDownRect = GUILayoutUtility.GetLastRect();
                }
                else
                {
                    s_currentlyOpenedDropDown = -1;
                }
            }

            if (s_currentlyOpenedDropDown == controlId)
            {
                // The 500 by 300 area sits directly above the stored button rect.
                GUILayout.BeginArea(new Rect(s_currentlyOpenedDropDownRect.x, s_currentlyOpenedDropDownRect.y - 300.0f, 500, 300));
                GUILayout.BeginScrollView(Vector2.zero);

                GUILayout.EndScrollView();
                GUILayout.EndArea();
            }
            
            // The given value is returned as is.
            return p_value;
        }
    }
}
