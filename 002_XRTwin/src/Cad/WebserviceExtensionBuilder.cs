/*
 * Serializes the web service behaviours of a scene entity into a compact json object, built by
 * hand with a StringBuilder. BuildJson calls one Append method per behaviour in a fixed order.
 * Each method writes its section only when the entity has that behaviour and returns whether it
 * wrote. The flag each method receives decides whether a separating comma must come first. String
 * values pass through Escape, and numbers are written in invariant culture. An entity with none of
 * these behaviours, or a null entity, yields null rather than an empty object.
 */
using JetBrains.Annotations;
using System.Globalization;
using System.Text;
using XRTwin.Data;

namespace XRTwin.Cad
{
    /// <summary>
    /// Builds XRTwin web service settings json string.
    /// </summary>
    public static class WebserviceExtensionBuilder
    {
        /// <summary>
        /// Build json string from <see cref="SceneEntity"/>.
        /// </summary>
        /// <param name="p_entity"> SceneEntity from which to build the json. </param>
        /// <returns> Json string. </returns>
        [CanBeNull]
        public static string BuildJson(SceneEntity p_entity)
        {
            if (p_entity == null)
            {
                return null;
            }

            // The opening brace is written before it is known whether any section follows. When
            // none does, the builder is dropped and null is returned.
            var l_sb = new StringBuilder();
            l_sb.Append("{");

            // Each call gets the flag as it stood before that call, so only sections after the
            // first written one get a leading comma. For an entity with only a gripper and a
            // sensor, the result is
            // {"gripper":{"topic":"a","tolerance":0.5},"sensor":{"topic":"b"}}.
            bool l_hasContent = false;
            l_hasContent |= AppendController(p_entity, l_sb, l_hasContent);
            l_hasContent |= AppendGripper(p_entity, l_sb, l_hasContent);
            l_hasContent |= AppendSensor(p_entity, l_sb, l_hasContent);
            l_hasContent |= AppendSetColor(p_entity, l_sb, l_hasContent);
            l_hasContent |= AppendTrigger(p_entity, l_sb, l_hasContent);
            l_hasContent |= AppendJointType(p_entity, l_sb, l_hasContent);
            if (!l_hasContent)
            {
                return null;
            }

            l_sb.Append("}");
            return l_sb.ToString();
        }

        /// <summary>
        /// Writes a nested controller object with two topic and scale pairs. Only the last field
        /// passes false for its trailing comma, so the object closes without a dangling comma.
        /// </summary>
        private static bool AppendController(SceneEntity p_entity, StringBuilder p_sb, bool p_hasContent)
        {
            if (!p_entity.TryGetBehaviour(Feature.WS_CONTROLLER, out WSControllerBehaviour l_controller))
            {
                return false;
            }

            AppendSeparator(p_sb, p_hasContent);
            p_sb.Append("\"controller\":{");
            AppendString(p_sb, "positionTopic", l_controller.positionTopic, true);
            AppendNumber(p_sb, "positionScale", l_controller.positionScale, true);
            AppendString(p_sb, "velocityTopic", l_controller.velocityTopic, true);
            AppendNumber(p_sb, "velocityScale", l_controller.velocityScale, false);
            p_sb.Append("}");
            return true;
        }

        /// <summary>
        /// Nested object with a topic and a tolerance, following the same comma pattern as the
        /// controller.
        /// </summary>
        private static bool AppendGripper(SceneEntity p_entity, StringBuilder p_sb, bool p_hasContent)
        {
            if (!p_entity.TryGetBehaviour(Feature.WS_GRIPPER, out WSGripperBehaviour l_gripper))
            {
                return false;
            }

            AppendSeparator(p_sb, p_hasContent);
            p_sb.Append("\"gripper\":{");
            AppendString(p_sb, "topic", l_gripper.Topic, true);
            AppendNumber(p_sb, "tolerance", l_gripper.Tolerance, false);
            p_sb.Append("}");
            return true;
        }

        /// <summary>
        /// Sensor and set-color sections each hold a single topic, so that field takes no trailing
        /// comma.
        /// </summary>
        private static bool AppendSensor(SceneEntity p_entity, StringBuilder p_sb, bool p_hasContent)
        {
            if (!p_entity.TryGetBehaviour(Feature.WS_SENSOR, out WSSensorBehaviour l_sensor))
            {
                return false;
            }

            AppendSeparator(p_sb, p_hasContent);
            p_sb.Append("\"sensor\":{");
            AppendString(p_sb, "topic", l_sensor.Topic, false);
            p_sb.Append("}");
            return true;
        }

        private static bool AppendSetColor(SceneEntity p_entity, StringBuilder p_sb, bool p_hasContent)
        {
            if (!p_entity.TryGetBehaviour(Feature.WS_SETCOLOR, out WSSetColorBehaviour l_setColor))
            {
                return false;
            }

            AppendSeparator(p_sb, p_hasContent);
            p_sb.Append("\"setColor\":{");
            AppendString(p_sb, "topic", l_setColor.Topic, false);
            p_sb.Append("}");
            return true;
        }

        /// <summary>
        /// Nested object with a topic followed by the numeric trigger value.
        /// </summary>
        private static bool AppendTrigger(SceneEntity p_entity, StringBuilder p_sb, bool p_hasContent)
        {
            if (!p_entity.TryGetBehaviour(Feature.WS_TRIGGER, out WSTriggerBehaviour l_trigger))
            {
                return false;
            }

            AppendSeparator(p_sb, p_hasContent);
            p_sb.Append("\"trigger\":{");
            AppendString(p_sb, "topic", l_trigger.Topic, true);
            AppendNumber(p_sb, "triggerValue", l_trigger.TriggerValue, false);
            p_sb.Append("}");
            return true;
        }
        /// <summary>
        /// Unlike the other sections, jointType is a plain string at the top level rather than a
        /// nested object. It is skipped, and returns false, when the physics behaviour has a null
        /// or empty joint type.
        /// </summary>
        private static bool AppendJointType(SceneEntity p_entity, StringBuilder p_sb, bool p_hasContent)
        {
            if (!p_entity.TryGetBehaviour(Feature.PHYSICS, out RigidbodyBehaviour l_rigidBody))
            {
                return false;
            }

            if (string.IsNullOrEmpty(l_rigidBody.m_jointType))
            {
                return false;
            }

            AppendSeparator(p_sb, p_hasContent);
            AppendString(p_sb, "jointType", l_rigidBody.m_jointType, false);
            return true;
        }

        /// <summary>
        /// The comma goes before a section and never after one, so the last section is never
        /// followed by a comma.
        /// </summary>
        private static void AppendSeparator(StringBuilder p_sb, bool p_hasContent)
        {
            if (p_hasContent)
            {
                p_sb.Append(",");
            }
        }

        /// <summary>
        /// p_trailingComma is true for every field except the last one in a section. Keys are
        /// written exactly as given, without escaping.
        /// </summary>
        private static void AppendString(StringBuilder p_sb, string p_key, string p_value, bool p_trailingComma)
        {
            p_sb.Append("\"" + p_key + "\":\"" + Escape(p_value) + "\"");
            if (p_trailingComma)
            {
                p_sb.Append(",");
            }
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, so 0.5 is written as 0.5 even
        /// where the current culture would write 0,5.
        /// </summary>
        private static void AppendNumber(StringBuilder p_sb, string p_key, float p_value, bool p_trailingComma)
        {
            p_sb.Append("\"" + p_key + "\":" + p_value.ToString(CultureInfo.InvariantCulture));
            if (p_trailingComma)
            {
                p_sb.Append(",");
            }
        }

        /// <summary>
        /// Null and empty values both become an empty string, so a missing topic is written as "".
        /// </summary>
        private static string Escape(string p_value)
        {
            if (string.IsNullOrEmpty(p_value))
            {
                return string.Empty;
            }

            var l_sb = new StringBuilder(p_value.Length);
            foreach (char l_char in p_value)
            {
                switch (l_char)
                {
                    case '"':
                        l_sb.Append("\\\"");
                        break;
                    case '\\':
                        l_sb.Append("\\\\");
                        break;
                    case '\b':
                        l_sb.Append("\\b");
                        break;
                    case '\f':
                        l_sb.Append("\\f");
                        break;
                    case '\n':
                        l_sb.Append("\\n");
                        break;
                    case '\r':
                        l_sb.Append("\\r");
                        break;
                    case '\t':
                        l_sb.Append("\\t");
                        break;
                    default:
                        if (l_char < ' ')
                        {
                            l_sb.Append("\\u");
                            l_sb.Append(((int)l_char).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            l_sb.Append(l_char);
                        }

                        break;
                }
            }

            return l_sb.ToString();
        }
    }
}
