// Stands in for Unity Input System's DisplayStringFormatAttribute (UnityEngine.InputSystem.Layouts):
// the format of a binding composite's display string.
using System;

namespace UnityEngine.InputSystem.Layouts
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed partial class DisplayStringFormatAttribute : Attribute
    {
        public DisplayStringFormatAttribute(string formatString) { this.formatString = formatString; }
        public string formatString { get; set; }
    }
}
