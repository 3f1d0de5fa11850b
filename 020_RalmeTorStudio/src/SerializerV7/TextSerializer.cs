/*
 * Saves and restores a UI Text component's string, layout and style settings, color and raycast
 * flag, with an optional material block handled by MaterialSerializer. Size computes the byte
 * count of exactly the fields Serialize writes, under the same hasFont and hasMaterial conditions,
 * and Deserialize dispatches on the leading version int to DeserializeV0. Enum properties such as
 * alignment and the wrap modes travel as ints and are cast back on load. No font asset is written,
 * only a flag with style and size, and loading assigns the built-in Arial font.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Studio.SerializerV8;
using xde_types;
using RalmeTor.Studio.Serializers;

namespace RalmeTor.Studio.SerializerV7
{
    public class TextSerializer : ComponentSerializer<UnityEngine.UI.Text>
    {
        /// <summary>
        /// Format version written ahead of every payload; Deserialize only accepts 0.
        /// </summary>
        private static int version = 0;
        public override int Size(UnityEngine.UI.Text text)
        {
            int size = 0;

            size += xde_int.size(ref version);
            // Values
            string _text = text.text;
            // fontStyle and fontSize are counted and written only when a font is set, and the
            // reader uses the same flag to decide whether to read them.
            bool hasFont = text.font!=null;
            int _fontStyle = (int)text.fontStyle;
            int _fontSize = text.fontSize;
            float _lineSpacing = text.lineSpacing;
            bool _supportRichText = text.supportRichText;
            int _alignment = (int)text.alignment;
            bool _alignByGeometry = text.alignByGeometry;
            int _horizontalOverflow = (int)text.horizontalOverflow;
            int _verticalOverflow = (int)text.verticalOverflow;
            bool _resizeTextForBestFit = text.resizeTextForBestFit;
            Color _color = text.color;
            bool hasMaterial = text.material != null;
            bool _raycastTarget = text.raycastTarget;
            // Unlike the fixed-size fields, the string's byte count depends on the content of
            // text.text.
            size += xde_string.size(ref _text);
            size += xde_bool.size(ref hasFont);
            if (hasFont)
            {
                size += xde_int.size(ref _fontStyle);
                size += xde_int.size(ref _fontSize);
            }
            size += xde_float.size(ref _lineSpacing);
            size += xde_bool.size(ref _supportRichText);
            size += xde_int.size(ref _alignment);
            size += xde_bool.size(ref _alignByGeometry);
            size += xde_int.size(ref _horizontalOverflow);
            size += xde_int.size(ref _verticalOverflow);
            size += xde_bool.size(ref _resizeTextForBestFit);
            size += xde_bool.size(ref _raycastTarget);
            size += xde_float.size(ref _color.r);
            size += xde_float.size(ref _color.g);
            size += xde_float.size(ref _color.b);
            size += xde_float.size(ref _color.a);
            size += xde_bool.size(ref hasMaterial);
            if (hasMaterial)
            {
                size += MaterialSerializer.Size(text.material);
            }

            return size;
        }
        public override int Serialize(byte[] dest, UnityEngine.UI.Text text, int offset)
        {
            int oldOffset = offset;
            // Layout after the version: text, hasFont, optional fontStyle and fontSize,
            // lineSpacing, supportRichText, alignment, alignByGeometry, horizontalOverflow,
            // verticalOverflow, resizeTextForBestFit, raycastTarget, color r g b a, hasMaterial,
            // optional material.
            offset += xde_int.serialize(dest, version, offset);
            // Values
            bool hasFont = text.font!=null;
            bool hasMaterial = text.material!=null;
            offset += xde_string.serialize(dest, text.text, offset);
            offset += xde_bool.serialize(dest, hasFont, offset);
            if (hasFont)
            {
                // FontStyle is stored as its int value and cast back to FontStyle on load.
                offset += xde_int.serialize(dest, (int)text.fontStyle, offset);
                offset += xde_int.serialize(dest, text.fontSize, offset);
            }
            offset += xde_float.serialize(dest, text.lineSpacing, offset);
            offset += xde_bool.serialize(dest, text.supportRichText, offset);
            offset += xde_int.serialize(dest, (int)text.alignment, offset);
            offset += xde_bool.serialize(dest, text.alignByGeometry, offset);
            offset += xde_int.serialize(dest, (int)text.horizontalOverflow, offset);
            offset += xde_int.serialize(dest, (int)text.verticalOverflow, offset);
            offset += xde_bool.serialize(dest, text.resizeTextForBestFit, offset);
            offset += xde_bool.serialize(dest, text.raycastTarget, offset);
            offset += xde_float.serialize(dest, text.color.r, offset);
            offset += xde_float.serialize(dest, text.color.g, offset);
            offset += xde_float.serialize(dest, text.color.b, offset);
            offset += xde_float.serialize(dest, text.color.a, offset);
            offset += xde_bool.serialize(dest, hasMaterial, offset);
            if (hasMaterial)
            {
                offset += MaterialSerializer.Serialize(dest, text.material, offset);
            }
            return offset - oldOffset;
        }
        public override int Deserialize(byte[] src, UnityEngine.UI.Text text, int offset)
        {
            int oldOffset = offset;
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            if (version == 0)
            {
                offset += DeserializeV0(src, text, offset);
            }
            else
            {
                // Any version other than 0 logs this error and only the version field is counted
                // as consumed.
                Debug.LogError("Cannot deserialize Text : version "+version.ToString()+" not supported");
            }
            return offset - oldOffset;
        }

        private static int DeserializeV0(byte[] src, UnityEngine.UI.Text text, int offset)
        {
            int oldOffset = offset;
            
            // The -1 defaults of fontStyle and fontSize survive only when hasFont is false, and
            // those two are then not applied; every other field is overwritten by the reads below.
            string _text = "";
            int _fontSize = -1;
            int _fontStyle = -1;
            float _lineSpacing = -1.0f;
            bool _supportRichText = false;
            int _alignment = -1;
            bool _alignByGeometry = false;
            int _horizontalOverflow = -1;
            int _verticalOverflow = -1;
            bool _resizeTextForBestFit = false;
            Color _color = Color.white;
            bool _raycastTarget = false;
            bool hasFont = false;
            bool hasMaterial = false;


            // Each read starts where the previous one ended, so the order must match Serialize
            // field for field.
            offset += xde_string.deserialize(src, ref _text, offset);
            offset += xde_bool.deserialize(src, ref hasFont, offset);
            if (hasFont)
            {
                offset += xde_int.deserialize(src, ref _fontStyle, offset);
                offset += xde_int.deserialize(src, ref _fontSize, offset);
            }
            offset += xde_float.deserialize(src, ref _lineSpacing, offset);
            offset += xde_bool.deserialize(src, ref _supportRichText, offset);
            offset += xde_int.deserialize(src, ref _alignment, offset);
            offset += xde_bool.deserialize(src, ref _alignByGeometry, offset);
            offset += xde_int.deserialize(src, ref _horizontalOverflow, offset);
            offset += xde_int.deserialize(src, ref _verticalOverflow, offset);
            offset += xde_bool.deserialize(src, ref _resizeTextForBestFit, offset);
            offset += xde_bool.deserialize(src, ref _raycastTarget, offset);
            offset += xde_float.deserialize(src, ref _color.r, offset);
            offset += xde_float.deserialize(src, ref _color.g, offset);
            offset += xde_float.deserialize(src, ref _color.b, offset);
            offset += xde_float.deserialize(src, ref _color.a, offset);
            offset += xde_bool.deserialize(src, ref hasMaterial, offset);
            // dummy receives the byte count of the material block, so offset moves past it and the
            // returned total covers the whole payload.
            int dummy = 0;

            if (hasMaterial)
            {
                MaterialSerializer.Deserialize(src, ref dummy, offset);
                offset += dummy;
            }

            text.text = _text;
            // Without the font flag the Text keeps its current fontSize and fontStyle.
            if (hasFont)
            {
                text.fontSize = _fontSize;
                text.fontStyle = (FontStyle)_fontStyle;
            }
            text.lineSpacing = _lineSpacing;
            text.supportRichText = _supportRichText;
            // The stored ints are cast straight back to the enum types; C# assigns the value as is
            // even if it matches no defined member.
            text.alignment = (TextAnchor)_alignment;
            text.alignByGeometry = _alignByGeometry;
            text.horizontalOverflow = (HorizontalWrapMode)_horizontalOverflow;
            text.verticalOverflow = (VerticalWrapMode)_verticalOverflow;
            text.resizeTextForBestFit = _resizeTextForBestFit;
            text.color = _color;
            text.raycastTarget = _raycastTarget;

            // The font is set to Unity's built-in Arial.ttf on every load, whatever hasFont was,
            // since the data holds no font reference.
            text.font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;

            return offset - oldOffset;
        }
    }
}
