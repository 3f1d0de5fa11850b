// Stand-in for the maker's LS.XRTwin.NetworkData library: the attribute that gives a field its
// index in the binary project data.
using System;

namespace LS.XRTwin.NetworkData
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class BinaryFieldAttribute : Attribute
    {
        /// <summary>Index identifying the field in stored data.</summary>
        public int Index { get; }

        public BinaryFieldAttribute(int p_index)
        {
            Index = p_index;
        }
    }
}
