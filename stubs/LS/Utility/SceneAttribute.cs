// Stand-in for the maker's LS.Utility.Data library: the attribute that marks a string field as
// holding a scene name (the editor shows a scene picker for it).
using UnityEngine;

namespace LS.Utility.Data
{
    public class SceneAttribute : PropertyAttribute
    {
    }
}
