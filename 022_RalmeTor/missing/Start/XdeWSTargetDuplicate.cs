using System.Collections.Generic;
using UnityEngine;

namespace RalmeTor.Core
{
    /// <summary>
    /// Makes numCopies copies of its weldable part for a web service (WebserviceManager creates
    /// them when the simulation starts and deletes them after). Copy i gets filter id i on its
    /// XdeWSCuller components, so one value of the service picks the copy that follows it.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS Target Duplicate")]
    public class XdeWSTargetDuplicate : MonoBehaviour
    {
        public enum DuplicateMode { COPY }

        public XdeWeldableJoint target;
        public int numCopies;
        public DuplicateMode mode;

        private readonly List<GameObject> copies = new List<GameObject>();

        public void CreateCopies()
        {
            DeleteCopies();
            if (target == null)
                return;
            GameObject source = target.gameObject;
            for (int i = 1; i <= numCopies; i++)
            {
                GameObject copy = Instantiate(source, source.transform.parent);
                copy.name = source.name + "_" + i;
                foreach (var dup in copy.GetComponentsInChildren<XdeWSTargetDuplicate>())
                    DestroyImmediate(dup);
                foreach (var culler in copy.GetComponentsInChildren<XdeWSCuller>())
                    culler.filterId = i;
                copies.Add(copy);
            }
        }

        public void DeleteCopies()
        {
            foreach (GameObject copy in copies)
                if (copy != null)
                    Destroy(copy);
            copies.Clear();
        }
    }
}
