// Stand-in for Battlehub.RTHandles.BaseHandle (Battlehub Runtime Editor): the base of the
// transform gizmos; the suite only passes it along in events.
using UnityEngine;

namespace Battlehub.RTHandles
{
    public class BaseHandle : MonoBehaviour
    {
        public Transform[] Targets { get; set; } = new Transform[0];
    }
}
