// Stands in for UnityEngine.Animator's parameter setter by hashed id (Animator.StringToHash):
// the value is kept beside those set by name.
namespace UnityEngine
{
    public partial class Animator
    {
        public void SetBool(int id, bool value) => m_Params["#" + id] = value;
    }
}
