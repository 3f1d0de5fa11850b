using UnityEngine;

namespace RalmeTor.Studio
{
    /// <summary>
    /// 剔除装配件，用来在装配进度中隐藏或显示装配部件
    /// </summary>
    public class AssemblyCuller : MonoBehaviour
    {
    }
}
