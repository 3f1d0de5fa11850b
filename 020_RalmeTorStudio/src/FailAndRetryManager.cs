/*
 * Keeps an indexed list of XdeAsbFailAndRetry components found under sceneObjects and edits their
 * manipulated-part and do-not-touch-body arrays by position. Callers name a scenario by its index
 * in failAndRetries and an entry by its index in the array. Every method ignores an out-of-range
 * scenario index, and the getters return null instead of throwing. Arrays grow by copying into a
 * list and back, so each Add swaps in an array one slot longer. UpdateFailAndRetries and
 * RefreshFailAndRetryrCount both rebuild the list from the hierarchy in the same way.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Assembly;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    public
    class FailAndRetryManager : MonoBehaviour
    {
        #region Prefabs
        public static GameObject GetContactPointGO()
        {
            // Loads the ContactPointArrow resource on each call; the result is null if that
            // resource is missing or is not a GameObject.
            return Resources.Load("ContactPointArrow") as GameObject;
        }

        #endregion Prefabs

        /// <summary>
        /// Indices follow the order in which scenarios were found or created, and they shift down
        /// by one after DestroyFailAndRetry.
        /// </summary>
        public List<XdeAsbFailAndRetry> failAndRetries = new List<XdeAsbFailAndRetry>();

        public GameObject sceneObjects;

        #region Fail and retries methods

        public void UpdateFailAndRetries()
        {
            // By default Unity's GetComponentsInChildren skips inactive objects, so disabled
            // scenarios drop out of the list.
            var scenarios = sceneObjects.GetComponentsInChildren<XdeAsbFailAndRetry>();
            failAndRetries = new List<XdeAsbFailAndRetry>(scenarios);
        }

        public void CreateFailAndRetry()
        {
            // The number is the current count plus one: with two scenarios the new one is "Fail
            // And Retry 3". After a removal, a name can repeat.
            var failretryGO = new GameObject("Fail And Retry " + (failAndRetries.Count + 1).ToString());
            var failretryXAF = failretryGO.AddComponent<XdeAsbFailAndRetry>();
            failretryXAF.contactPointRef = GetContactPointGO();

            failAndRetries.Add(failretryXAF);

            failretryGO.transform.parent = sceneObjects.transform;
        }

        public void DestroyFailAndRetry(int failAndRetryId)
        {
            if (0 <= failAndRetryId && failAndRetryId < failAndRetries.Count)
            {
                // Destroy takes effect at the end of the frame, but the list entry is removed at
                // once, so a rescan in the same frame could still find this component.
                Destroy(failAndRetries[failAndRetryId].gameObject);
                failAndRetries.RemoveAt(failAndRetryId);
            }
        }

        public void RefreshFailAndRetryrCount()
        {
            failAndRetries = new List<XdeAsbFailAndRetry>();

            var instanceList = sceneObjects.GetComponentsInChildren<XdeAsbFailAndRetry>();
            for (int i = 0; i < instanceList.Length; i++)
            {
                failAndRetries.Add(instanceList[i]);
            }
        }

        public void AddManipulatedPart(int failAndRetryId, XdeAsbPart part)
        {
            if (0 <= failAndRetryId && failAndRetryId < failAndRetries.Count)
            {
                // A null array becomes a one-element array that holds part.
                if (failAndRetries[failAndRetryId].manipulatedParts == null)
                {
                    failAndRetries[failAndRetryId].manipulatedParts = new XdeAsbPart[1];
                    failAndRetries[failAndRetryId].manipulatedParts[0] = part;
                }
                else
                {
                    // For example, an array of 2 parts becomes 3, with part at index 2.
                    var tempList = new List<XdeAsbPart>(failAndRetries[failAndRetryId].manipulatedParts);
                    tempList.Add(part);
                    failAndRetries[failAndRetryId].manipulatedParts = tempList.ToArray();
                }
            }
        }

        public void SetManipulatedPart(int failAndRetryId, int partId, XdeAsbPart part)
        {
            if (0 <= failAndRetryId && failAndRetryId < failAndRetries.Count)
            {
                // Set only overwrites existing slots. With no array yet, index 0 is handed to Add
                // and any other index is ignored.
                if (failAndRetries[failAndRetryId].manipulatedParts != null)
                {
                    if (0 <= partId && partId < failAndRetries[failAndRetryId].manipulatedParts.Length)
                    {
                        failAndRetries[failAndRetryId].manipulatedParts[partId] = part;
                    }
                }
                else if (partId == 0)
                {
                    AddManipulatedPart(failAndRetryId, part);
                }
            }
        }

        public XdeAsbPart GetManipulatedPart(int failAndRetryId, int partId = 0)
        {
            if (0 <= failAndRetryId && failAndRetryId < failAndRetries.Count)
            {
                // Like Set, this checks manipulatedParts for null before reading its
                // length.
                if (failAndRetries[failAndRetryId].manipulatedParts != null && 0 <= partId && partId < failAndRetries[failAndRetryId].manipulatedParts.Length)
                {
                    return failAndRetries[failAndRetryId].manipulatedParts[partId];
                }

                return null;
            }

            return null;
        }

        #endregion Fail and retries methods

        #region DoNotTouch bodies methods

        /// <summary>
        /// bodyId defaults to the first entry, matching GetManipulatedPart.
        /// </summary>
        public XdeRigidBody GetDoNotTouchBody(int failAndRetryId, int bodyId = 0)
        {
            if (0 <= failAndRetryId && failAndRetryId < failAndRetries.Count)
            {
                // Same as GetManipulatedPart, doNotTouchBodies is checked for null before it is read.
                if (failAndRetries[failAndRetryId].doNotTouchBodies != null && 0 <= bodyId && bodyId < failAndRetries[failAndRetryId].doNotTouchBodies.Length)
                {
                    return failAndRetries[failAndRetryId].doNotTouchBodies[bodyId];
                }

                return null;
            }

            return null;
        }

        public void AddDoNotTouchBody(int failAndRetryId, XdeRigidBody body)
        {
            if (0 <= failAndRetryId && failAndRetryId < failAndRetries.Count)
            {
                if (failAndRetries[failAndRetryId].doNotTouchBodies == null)
                {
                    failAndRetries[failAndRetryId].doNotTouchBodies = new XdeRigidBody[1];
                    failAndRetries[failAndRetryId].doNotTouchBodies[0] = body;
                }
                else
                {
                    var tempList = new List<XdeRigidBody>(failAndRetries[failAndRetryId].doNotTouchBodies);
                    tempList.Add(body);
                    failAndRetries[failAndRetryId].doNotTouchBodies = tempList.ToArray();
                }
            }
        }

        public void SetDoNotTouchBody(int failAndRetryId, int bodyId, XdeRigidBody body)
        {
            if (0 <= failAndRetryId && failAndRetryId < failAndRetries.Count)
            {
                // Same rule as SetManipulatedPart: existing slots are overwritten, a null array
                // with index 0 goes to Add, and anything else is ignored.
                if (failAndRetries[failAndRetryId].doNotTouchBodies != null)
                {
                    if (0 <= bodyId && bodyId < failAndRetries[failAndRetryId].doNotTouchBodies.Length)
                    {
                        failAndRetries[failAndRetryId].doNotTouchBodies[bodyId] = body;
                    }
                }
                else if (bodyId == 0)
                {
                    AddDoNotTouchBody(failAndRetryId, body);
                }
            }
        }

        #endregion DoNotTouch bodies methods
    }
}
