// Stands in for Unity's Texture2D.SetPixelData from a NativeArray.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Texture2D
    {
        /// <summary>
        /// mipLevel is ignored here, where Unity writes that mip level.
        /// </summary>
        public unsafe void SetPixelData(NativeArray<byte> data, int mipLevel, int sourceDataStartIndex = 0)
        {
            var bytes = new byte[data.Length - sourceDataStartIndex];
            Marshal.Copy(data.m_Buffer + sourceDataStartIndex, bytes, 0, bytes.Length);
            LoadRawTextureData(bytes);
        }
    }
}
