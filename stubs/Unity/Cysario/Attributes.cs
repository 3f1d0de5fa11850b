// Stand-in for UnityEngine's serialization attributes used by the combined mesh (cysario 001) and
// the octopcl components; they only mark fields for the editor.
using System;

namespace UnityEngine
{
    public partial class SerializeField : Attribute
    {
    }

    public partial class HideInInspector : Attribute
    {
    }
}
