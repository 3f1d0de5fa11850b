/*
 * Converts a UI Button's interactable flag, colour multiplier, normal, pressed and highlighted
 * colours and target graphic to and from a msgpack array of seven elements, with a format version
 * written first. Size adds up, step for step, the byte length that Serialize writes, so the two
 * methods must be changed together. Deserialize reads the array header and the version, then hands
 * the rest to DeserializeV0, which reads the fields back in the written order and applies them to
 * an existing Button.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.SerializerV8
{
    public class ButtonSerializer : ComponentSerializer<Button>
    {
        // v8
        private static int version = 0;

        public override int Size(Button value)
        {
            int s = 0;

            // Seven elements: version, interactable, multiplier, three colours and the target
            // graphic reference. The count must match what Serialize writes.
            s += xsm.serialization.msgpack.xsm_headers.headerSize3(7);
            s += xde_types.xde_int.size(ref version);
            
            
            var interact = value.interactable;
            s += xde_types.xde_bool.size(ref interact);

            var colorBlock = value.colors.colorMultiplier;
            s += xde_types.xde_float.size(ref colorBlock);
            s += ColorSerializer.Size(value.colors.normalColor);
            s += ColorSerializer.Size(value.colors.pressedColor);
            s += ColorSerializer.Size(value.colors.highlightedColor);

            s += ComponentIdSerializer.Size(value.targetGraphic);
            
            return s;
        }

        public override int Serialize(byte[] dest, Button value, int offset)
        {
            int beginOffset = offset;

			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 7, offset);
			
            offset += xde_types.xde_int.serialize(dest, version, offset);

            bool interact = value.interactable;
            offset += xde_types.xde_bool.serialize(dest, interact, offset);

            float colorMultiplier = value.colors.colorMultiplier;
            offset += xde_types.xde_float.serialize(dest, colorMultiplier, offset);

            offset += ColorSerializer.Serialize(dest, value.colors.normalColor, offset);
            offset += ColorSerializer.Serialize(dest, value.colors.pressedColor, offset);
            offset += ColorSerializer.Serialize(dest, value.colors.highlightedColor, offset);

            offset += ComponentIdSerializer.Serialize(dest, value.targetGraphic, offset);

            // Returns the number of bytes written, not the end offset: writing 40 bytes starting
            // at offset 100 returns 40.
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, Button value, int offset)
        {
            int beginOffset = offset;

	        int numFields = 0;
			// The element count is read only to move past the header; the reads below follow the
			// fixed V0 order rather than this count.
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref numFields);
			  
	        int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            
            // Only version 0 is understood. For any other value an error is logged and no property
            // of the button is assigned.
            if(version == 0)
		    {
		        offset += DeserializeV0(src, value, offset);
		    }
		    else
		    {
		        Debug.LogError("Cannot deserialize Button : version " + version + " not supported");
		    }
            
            return offset - beginOffset;
        }
        
        static int DeserializeV0(byte[] src, Button comp, int offset)
        {
            int beginOffset = offset;

            bool interact = false;
            offset += xde_types.xde_bool.deserialize(src, ref interact, offset);
            comp.interactable = interact;

            // The block starts from the button's current ColorBlock, so any field not read here
            // keeps the button's current value.
            ColorBlock colorBlock = comp.colors;
            float colorMultiplier = 0.0f;
            Color normal = Color.white;
            Color pressed = Color.white;
            Color highlighted = Color.white;
            Graphic target = null;

            offset += xde_types.xde_float.deserialize(src, ref colorMultiplier, offset);
            // The multiplier goes into the local copy only; it reaches the button with the colours
            // when the whole block is assigned at the end.
            colorBlock.colorMultiplier = colorMultiplier;
            offset += ColorSerializer.Deserialize(src, ref normal, offset);
            offset += ColorSerializer.Deserialize(src, ref pressed, offset);
            offset += ColorSerializer.Deserialize(src, ref highlighted, offset);


            // The serialized reference is resolved through ComponentIdSerializer, and whatever it
            // yields, null included, becomes the target graphic.
            offset += ComponentIdSerializer.Deserialize(src, ref target, offset, null);
            comp.targetGraphic = target;

            colorBlock.normalColor = normal;
            colorBlock.pressedColor = pressed;
            colorBlock.highlightedColor = highlighted;
            // ColorBlock is a struct, so none of the changes above take effect until this modified
            // copy is assigned back to colors.
            comp.colors = colorBlock;
            
            return offset - beginOffset;
        }
    }
}
