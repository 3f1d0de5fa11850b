/*
 * Clones a target object a chosen number of times under the same parent and gives each clone its
 * own identity: either a filterId counted up from the target's, or pointer strings with an index
 * suffix. Each copy's rigid body is then added wherever the target's rigid body is already listed:
 * weldable-joint assemblies, grasp manipulators and collider monitors. DeleteCopies reverses this
 * by restoring the target's bare pointers, removing the copies from those lists and destroying
 * them. It therefore relies on the pointers that CreateCopies saved and on targetCopies still
 * holding the copies.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Collision.Monitoring;

namespace RalmeTor.Studio
{
    public class XdeWSTargetDuplicate : MonoBehaviour
    {
        public enum DuplicateMode
        {
            INCREMENT_CULLER, INCREMENT_POINTER
        }

        public XdeWeldableJoint target;
        public int numCopies = 10;
        public DuplicateMode mode = DuplicateMode.INCREMENT_POINTER;

        /// <summary>
        /// Copies created so far; shared by both methods and emptied by DeleteCopies.
        /// </summary>
        [HideInInspector]
        public List<GameObject> targetCopies = new List<GameObject>();

        /// <summary>
        /// The target's pointers as they were before the first CreateCopies, which DeleteCopies
        /// puts back.
        /// </summary>
        private string assemblyPointer = "";
        private string posPointer = "";
        private string colorPointer = "";

        public void CreateCopies()
        {
            if (target == null)
            {
                return;
            }

            // The bare pointers are saved only while no copies exist yet.
            bool saveBarePointers = targetCopies.Count == 0;

            //create copies
            for (int i = 0; i < numCopies; i++)
            {
                // Copies are parented like the target, so they sit beside it in the hierarchy.
                // Instantiate also clones this component, so it is destroyed on the copy to leave
                // copies without a duplicator of their own.
                targetCopies.Add(GameObject.Instantiate(target.gameObject, target.transform.parent));
                GameObject.DestroyImmediate(targetCopies[i].GetComponent<XdeWSTargetDuplicate>());
            }

            //rename copies
            switch (mode)
            {
                // Copy i gets the target's filterId plus i + 1: with filterId 5 and 3 copies, the
                // copies get 6, 7 and 8 while the target keeps 5.
                case DuplicateMode.INCREMENT_CULLER:
                    XdeWSCuller rc = target.GetComponent<XdeWSCuller>();
                    for (int i = 0; i < targetCopies.Count; i++)
                    {
                        XdeWSCuller iwsTargetCopie = targetCopies[i].GetComponent<XdeWSCuller>();
                        if (iwsTargetCopie != null)
                        {
                            iwsTargetCopie.filterId = rc.filterId + i + 1;
                        }
                    }
                    break;
                // Pointer mode, the default: with a bare pointer parts and 3 copies, the target
                // becomes parts[0] and the copies parts[1] to parts[3]. If the pointer were
                // re-read on a second call, it would already end in [0] and the copies would get
                // parts[0][1].
                default:
                    //assembly
                    XdeWSToWeldableJoint rw = target.GetComponent<XdeWSToWeldableJoint>();
                    // The bare pointer is saved so DeleteCopies can restore it, and the target
                    // itself becomes element [0]. A later call keeps the pointer saved first.
                    if (saveBarePointers) { assemblyPointer = rw != null ? rw.partPointer : ""; }
                    for (int i = 0; i < targetCopies.Count; i++)
                    {
                        XdeWSToWeldableJoint iwsTargetCopie = targetCopies[i].GetComponent<XdeWSToWeldableJoint>();
                        if (iwsTargetCopie != null)
                        {
                            iwsTargetCopie.partPointer = assemblyPointer + "[" + (i + 1).ToString() + "]";
                        }
                    }
                    if (rw != null) { rw.partPointer = assemblyPointer + "[0]"; }

                    //pos
                    XdeWSToSetPosition rsp = target.GetComponent<XdeWSToSetPosition>();
                    // Same indexing for the position pointer; if the target lacks the component,
                    // the saved value stays empty.
                    if (saveBarePointers) { posPointer = rsp != null ? rsp.posPointer : ""; }
                    for (int i = 0; i < targetCopies.Count; i++)
                    {
                        XdeWSToSetPosition iwsTargetCopie = targetCopies[i].GetComponent<XdeWSToSetPosition>();
                        if (iwsTargetCopie != null)
                        {
                            iwsTargetCopie.posPointer = posPointer + "[" + (i + 1).ToString() + "]";
                        }
                    }
                    if (rsp != null) { rsp.posPointer = posPointer + "[0]"; }

                    //color
                    XdeWSToSetColor rss = target.GetComponent<XdeWSToSetColor>();
                    if (saveBarePointers) { colorPointer = rss != null ? rss.intPointer : ""; }
                    for (int i = 0; i < targetCopies.Count; i++)
                    {
                        XdeWSToSetColor iwsTargetCopie = targetCopies[i].GetComponent<XdeWSToSetColor>();
                        if (iwsTargetCopie != null)
                        {
                            iwsTargetCopie.intPointer = colorPointer + "[" + (i + 1).ToString() + "]";
                        }
                    }
                    if (rss != null) { rss.intPointer = colorPointer + "[0]"; }
                    break;
            }

            //assign rigidbody copies to same groundsupport
            XdeWSToWeldableJoint[] wss = GameObject.FindObjectsOfType<XdeWSToWeldableJoint>();
            // FindObjectsOfType returns only active objects, so inactive joints, manipulators and
            // monitors aren't updated. A copy is added only where the target's rigid body already
            // appears, and the Contains check keeps a repeated call from adding it twice.
            for (int i = 0; i < wss.Length; i++)
            {
                if (wss[i].assemblyParts.Contains(target.GetComponent<XdeRigidBody>()))
                {
                    for (int j = 0; j < targetCopies.Count; j++)
                    {
                        XdeRigidBody r = targetCopies[j].GetComponent<XdeRigidBody>();
                        if (!wss[i].assemblyParts.Contains(r))
                        {
                            wss[i].assemblyParts.Add(r);
                        }
                    }
                }
            }

            //assign rigidbody copies to same gripper
            XdeWSToGraspManipulator[] wsms = GameObject.FindObjectsOfType<XdeWSToGraspManipulator>();
            for (int i = 0; i < wsms.Length; i++)
            {
                if (wsms[i].gripperParts.Contains(target.GetComponent<XdeRigidBody>()))
                {
                    for (int j = 0; j < targetCopies.Count; j++)
                    {
                        XdeRigidBody r = targetCopies[j].GetComponent<XdeRigidBody>();
                        if (!wsms[i].gripperParts.Contains(r))
                        {
                            wsms[i].gripperParts.Add(r);
                        }
                    }
                }
            }

            //assign rigidbody copies to same collider monitor
            XdeColliderMonitor[] wscms = GameObject.FindObjectsOfType<XdeColliderMonitor>();
            for (int i = 0; i < wscms.Length; i++)
            {
                // The flag follows the list that held the target: true when it was in bodies,
                // false when it was among the other targets. DeleteCopies uses the same pairing
                // when removing.
                XdeRigidBody targetRigid = target.GetComponent<XdeRigidBody>();
                if (wscms[i].bodies.Contains(targetRigid))
                {
                    for (int j = 0; j < targetCopies.Count; j++)
                    {
                        RigidBodyManager.AddBodyTarget(wscms[i], targetCopies[j].transform, true);
                    }
                }
                if (RigidBodyManager.GetOtherTargets(wscms[i]).Contains(targetRigid))
                {
                    for (int j = 0; j < targetCopies.Count; j++)
                    {
                        RigidBodyManager.AddBodyTarget(wscms[i], targetCopies[j].transform, false);
                    }
                }
            }
        }

        /// <summary>
        /// In pointer mode, the target gets back the bare pointers saved by the first CreateCopies.
        /// Culler mode needs nothing restored on the target, because only the copies had their
        /// filterId changed.
        /// </summary>
        public void DeleteCopies()
        {
            //rename target
            if (mode == DuplicateMode.INCREMENT_POINTER)
            {
                XdeWSToWeldableJoint wss = target.GetComponent<XdeWSToWeldableJoint>();
                if (wss != null)
                {
                    wss.partPointer = assemblyPointer;
                }
                XdeWSToSetPosition wsp = target.GetComponent<XdeWSToSetPosition>();
                if (wsp != null)
                {
                    wsp.posPointer = posPointer;
                }
                XdeWSToSetColor wsc = target.GetComponent<XdeWSToSetColor>();
                if (wsc != null)
                {
                    wsc.intPointer = colorPointer;
                }
            }

            //remove ground support
            XdeWSToWeldableJoint[] wss_copie = GameObject.FindObjectsOfType<XdeWSToWeldableJoint>();
            // Copies leave every joint, manipulator and monitor list before they are destroyed,
            // because their rigid bodies must still exist to be looked up and removed.
            for (int j = 0; j < wss_copie.Length; j++)
            {
                for (int k = 0; k < targetCopies.Count; k++)
                {
                    XdeRigidBody r = targetCopies[k].GetComponent<XdeRigidBody>();
                    if (wss_copie[j].assemblyParts.Contains(r))
                    {
                        wss_copie[j].assemblyParts.Remove(r);
                    }
                }
            }

            //remove gripper support
            XdeWSToGraspManipulator[] wms_copie = GameObject.FindObjectsOfType<XdeWSToGraspManipulator>();
            for (int j = 0; j < wms_copie.Length; j++)
            {
                for (int k = 0; k < targetCopies.Count; k++)
                {
                    XdeRigidBody r = targetCopies[k].GetComponent<XdeRigidBody>();
                    if (wms_copie[j].gripperParts.Contains(r))
                    {
                        wms_copie[j].gripperParts.Remove(r);
                    }
                }
            }

            //remove collider monitor
            XdeColliderMonitor[] wscm_copie = GameObject.FindObjectsOfType<XdeColliderMonitor>();
            for (int j = 0; j < wscm_copie.Length; j++)
            {
                for (int k = 0; k < targetCopies.Count; k++)
                {
                    XdeRigidBody r = targetCopies[k].GetComponent<XdeRigidBody>();
                    if (wscm_copie[j].bodies.Contains(r))
                    {
                        RigidBodyManager.RemoveBodyTarget(wscm_copie[j], r.transform, true);
                    }
                    if (RigidBodyManager.GetOtherTargets(wscm_copie[j]).Contains(r))
                    {
                        RigidBodyManager.RemoveBodyTarget(wscm_copie[j], r.transform, false);
                    }
                }
            }

            //destroy copies
            for (int i = 0; i < targetCopies.Count; i++)
            {
                // DestroyImmediate removes each copy at once, also in the editor, rather than at
                // the end of the frame.
                GameObject.DestroyImmediate(targetCopies[i]);
            }

            // Emptying the list lets the next CreateCopies save fresh bare pointers and number the
            // copies from 1 again.
            targetCopies.Clear();
        }
    }
}
