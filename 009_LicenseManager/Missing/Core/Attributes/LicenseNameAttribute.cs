using System;

namespace LicenseManager.Core.Attributes
{
    /// <summary>
    /// Names the product licence a LicenseBase class implements; LicenseTools maps the name to
    /// the class (classes without it map by their "License&lt;Name&gt;" class name).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class LicenseNameAttribute : Attribute
    {
        public LicenseBase.LicenseName Name { get; }

        public LicenseNameAttribute(LicenseBase.LicenseName p_name)
        {
            Name = p_name;
        }
    }
}
