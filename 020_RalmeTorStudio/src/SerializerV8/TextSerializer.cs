/*
 * Serializes a UI Text's string, font options, line spacing, alignment, overflow modes, best-fit
 * and raycast flags, colour and material into a fifteen-element array headed by a version number,
 * and restores them onto an existing Text. The font asset itself is not stored: a flag records
 * whether a font was set. On reading, the component always gets the built-in Arial font, and takes
 * the stored size and style only when the flag is true. Size computes each value exactly as
 * Serialize does so the byte counts agree, and Deserialize sends version 0 data to DeserializeV0.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.SerializerV8
{
    public class TextSerializer : ComponentSerializer<Text>
    {
        private static int version = 0;

        public override int Size (Text value)
        {
            int s = 0;

            // Fifteen elements, counting the version, the font flag, and the style and size values
            // that are written even when no font is set.
            s += xsm.serialization.msgpack.xsm_headers.headerSize3(15);
            s += xde_types.xde_int.size(ref version);

            string refText = value.text;
            s += xde_types.xde_string.size(ref refText);
            
            // Records only whether a font is assigned, not which font it is.
            var usePerso = value.font != null;
            s += xde_types.xde_bool.size(ref usePerso);

            // Without a font, style 0 and size 1 are written instead of the component's values, so
            // the element count never changes. These expressions must match those in Serialize,
            // because Size measures these exact values.
            int fontStyle = usePerso ? (int)value.fontStyle : 0;
            int fontSize = usePerso ? value.fontSize : 1;
            s += xde_types.xde_int.size(ref fontStyle);
            s += xde_types.xde_int.size(ref fontSize);
			
            float lineSpacing = value.lineSpacing;
            bool supportRichText = value.supportRichText;

            s += xde_types.xde_float.size(ref lineSpacing);
            s += xde_types.xde_bool.size(ref supportRichText);

            int alignment = (int)value.alignment;
            bool alignByGeometry = value.alignByGeometry;

            s += xde_types.xde_int.size(ref alignment);
            s += xde_types.xde_bool.size(ref alignByGeometry);

            // The first local holds horizontalOverflow and the second holds verticalOverflow; each
            // is stored as the enum's integer.
            int excessVerticalHorizontal = (int)value.horizontalOverflow;
            int excessVerticalOverflow = (int)value.verticalOverflow;
            s += xde_types.xde_int.size(ref excessVerticalHorizontal);
            s += xde_types.xde_int.size(ref excessVerticalOverflow);

            bool resizeTextForBestFit = value.resizeTextForBestFit;
            bool raycastTarget = value.raycastTarget;

            s += xde_types.xde_bool.size(ref resizeTextForBestFit);
            s += xde_types.xde_bool.size(ref raycastTarget);

            s += ColorSerializer.Size(value.color);

            s += MaterialSerializer.Size(value.material);
            return s;
        }

        public override int Serialize (byte[] dest, Text value, int offset)
        {
	        int beginOffset = offset;
	        
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 15, offset);
			
	        offset += xde_types.xde_int.serialize(dest, version, offset);

            string refText = value.text;
            offset += xde_types.xde_string.serialize(dest, refText, offset);

            var usePerso = value.font != null;
            offset += xde_types.xde_bool.serialize(dest, usePerso, offset);

            // The same choice as in Size, so a Text with no font writes style 0 and size 1.
            int fontStyle = usePerso ? (int)value.fontStyle : 0;
            int fontSize = usePerso ? value.fontSize : 1;
            offset += xde_types.xde_int.serialize(dest, fontStyle, offset);
            offset += xde_types.xde_int.serialize(dest, fontSize, offset);

            offset += xde_types.xde_float.serialize(dest, value.lineSpacing, offset);
            offset += xde_types.xde_bool.serialize(dest, value.supportRichText, offset);

            offset += xde_types.xde_int.serialize(dest, (int)value.alignment, offset);
            offset += xde_types.xde_bool.serialize(dest, value.alignByGeometry, offset);

            offset += xde_types.xde_int.serialize(dest, (int)value.horizontalOverflow, offset);
            offset += xde_types.xde_int.serialize(dest, (int)value.verticalOverflow, offset);

            offset += xde_types.xde_bool.serialize(dest, value.resizeTextForBestFit, offset);
            offset += xde_types.xde_bool.serialize(dest, value.raycastTarget, offset);

            offset += ColorSerializer.Serialize(dest, value.color, offset);
            offset += MaterialSerializer.Serialize(dest, value.material, offset);
            
            // Returns the number of bytes written, matching the total from Size when both see the
            // same component state.
            return offset - beginOffset;
        }

        public override int Deserialize (byte[] src, Text value, int offset)
        {
	        int beginOffset = offset;
	        
	        int numFields = 0;
			// The header count is consumed only to reach the version; the fields are read in the
			// fixed V0 order.
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref numFields);
			
	        int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            
			if(version == 0)
		    {
			    offset += DeserializeV0(src, value, offset);
		    }
		    else
		    {
			    Debug.LogError("Cannot deserialize Text : version " + version + " not supported");
		    }
            
            return offset - beginOffset;
        }
        
        static int DeserializeV0(byte[] src, Text comp, int offset)
        {
	        int beginOffset = offset;
	        
            string refText = "";
            offset += xde_types.xde_string.deserialize(src, ref refText, offset);
            comp.text = refText;

            bool usePerso = false;
            int fontStyle = -1;
            int fontSize = -1;

            // Style and size are always read to keep the position in step, even when the flag says
            // they should be ignored.
            offset += xde_types.xde_bool.deserialize(src, ref usePerso, offset);
            offset += xde_types.xde_int.deserialize(src, ref fontStyle, offset);
            offset += xde_types.xde_int.deserialize(src, ref fontSize, offset);

            // The font is replaced by the built-in Arial whatever was serialized. For a Text saved
            // without a font, usePerso is false, so the stored 0 and 1 are dropped and the
            // component keeps its current size and style, now with Arial.
            comp.font = Resources.GetBuiltinResource (typeof(Font), "Arial.ttf") as Font;
            if(usePerso)
            {
                comp.fontSize = fontSize;
                comp.fontStyle = (FontStyle)fontStyle;
            }
            
            float lineSpacing = -1.0f;
            bool supportRichText = false;

            offset += xde_types.xde_float.deserialize(src, ref lineSpacing, offset);
            offset += xde_types.xde_bool.deserialize(src, ref supportRichText, offset);

            // Line spacing and the rich-text flag are applied as read, with no range check.
            comp.lineSpacing = lineSpacing;
            comp.supportRichText = supportRichText;
            
            int alignment = -1;
            bool alignByGeometry = false;

            offset += xde_types.xde_int.deserialize(src, ref alignment, offset);
            offset += xde_types.xde_bool.deserialize(src, ref alignByGeometry, offset);

            // The stored integers are cast straight back to the enums, so writer and reader must
            // agree on the enum values.
            comp.alignment = (TextAnchor) alignment;
            comp.alignByGeometry = alignByGeometry;
            
            
            int excessVerticalHorizontal = -1;
            int excessVerticalOverflow = -1;

            offset += xde_types.xde_int.deserialize(src, ref excessVerticalHorizontal, offset);
            offset += xde_types.xde_int.deserialize(src, ref excessVerticalOverflow, offset);

            // The overflow modes are restored in the same horizontal-then-vertical order in which
            // they were written.
            comp.horizontalOverflow = (HorizontalWrapMode) excessVerticalHorizontal;
            comp.verticalOverflow = (VerticalWrapMode) excessVerticalOverflow;

            bool resizeTextForBestFit = false;
            bool raycastTarget = false;

            offset += xde_types.xde_bool.deserialize(src, ref resizeTextForBestFit, offset);
            offset += xde_types.xde_bool.deserialize(src, ref raycastTarget, offset);
            // Both flags are assigned only after both have been read, keeping the reads
            // contiguous.
            comp.resizeTextForBestFit = resizeTextForBestFit;
            comp.raycastTarget = raycastTarget;
            
            Color color = Color.white;
            offset += ColorSerializer.Deserialize(src, ref color, offset);
            comp.color = color;

            Material mat = null;
            offset += MaterialSerializer.Deserialize(src, ref mat, offset);
            // The material is assigned as MaterialSerializer yields it, including null; reading it
            // finishes the array.
            comp.material = mat;
            
            return offset - beginOffset;
        }
    }
}
