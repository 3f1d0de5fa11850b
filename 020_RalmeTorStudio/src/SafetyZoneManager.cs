using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    /// <summary>The script, managing SafetyZone and their associated rule</summary>
    /// <seealso cref="UnityEngine.MonoBehaviour" />
    public class SafetyZoneManager : MonoBehaviour
    {
        /// <summary>
        /// Holds the scene found in Awake to subscribe to simulation state changes.
        /// </summary>
        private XdeScene xdeScene;


        /// <summary>MonoBehaviour override, hooking into the object checking events and other functionnalities</summary>
        private void Awake()
        {
            // Zones are re-validated whenever the kinematics system reports objects added or
            // removed.
            KinematicsManager.ObjectsChecked += CheckObjects;

            // Assumes an XdeScene exists when this starts; if none is found, the subscription
            // below throws.
            xdeScene = FindObjectOfType<XdeScene>();
            xdeScene.SimulationStateChangedEvent += SimulationStateChanged;
        }

        private void OnDestroy()
        {
            KinematicsManager.ObjectsChecked -= CheckObjects;
        }


        public void SimulationStateChanged (SIMULATION_STATE state)
        {
            // Only the Play state starts collision checks; every other state stops them.
            StartComputing (state == SIMULATION_STATE.Play);
        }


        public void StartComputing (bool compute)
        {
            // Reaches every active SafetyZone in the scene, so zones created later follow the next
            // state change.
            SafetyZone[] safetyZones = FindObjectsOfType<SafetyZone>();
            for (int i = 0; i < safetyZones.Length; i++) safetyZones[i].StartComputing(compute);
        }


        #region Sensor

        /// <summary>Create a safety zone for the selected object</summary>
        /// <param name="target">The parts' transform</param>
        /// <returns>The new safety zone</returns>
        public SafetyZone CreateSafetyZone (Transform target)
        {
            // Returns null when the part already holds a valid safety zone, so each part gets at
            // most one.
            if (target == null || IsPartSafetyZoneValid(target)) return null;
            // The zone starts with no levels and no targets, and does not compute until the next
            // Play.
            return target.gameObject.AddComponent<SafetyZone>();
        }


        /// <summary>Remove the safety zone for the selected object</summary>
        /// <param name="target">The parts' transform</param>
        public void RemoveSafetyZone (Transform target)
        {
            if (target == null || !IsPartSafetyZoneValid(target)) return;
            // Destroying the component triggers its OnDestroy, which clears all levels.
            DestroyImmediate(target.GetComponent<SafetyZone>());
        }

        #endregion


        #region Safety Zone

        /// <summary>Add a safety level</summary>
        /// <param name="sensor">The safety zone</param>
        /// <param name="levelId">The index of the safety level</param>
        public void AddSafetyLevel (SafetyZone sensor, int levelId) => sensor.AddLevel(levelId);


        /// <summary>Remove a safety level</summary>
        /// <param name="sensor">The safety zone</param>
        /// <param name="levelId">The index of the safety level</param>
        public void RemoveSafetyLevel(SafetyZone sensor, int levelId) => sensor.RemoveLevel(levelId);


        /// <summary>Set the safety zone collider of a safety level</summary>
        /// <param name="sensor">The safety zone</param>
        /// <param name="levelId">The index of the safety level</param>
        /// <param name="area">The game object defining the area or the aggregate of game objects</param>
        public void SetSafetyLevelArea(SafetyZone sensor, int levelId, GameObject area) => sensor.SetLevelArea(levelId, area);

        #endregion


        #region Target

        /// <summary>Add a target to check collisions with</summary>
        /// <param name="sensor">The safety zone</param>
        /// <param name="target">The target transform</param>
        public void AddSensorTarget (SafetyZone sensor, Transform target)
        {
            if (target == null) return;
            // Children are always included, so every collider below the target is watched.
            sensor.AddTarget(target, true);
        }

        /// <summary>Remove a target from our target list</summary>
        /// <param name="sensor">The safety zone</param>
        /// <param name="target">The target's transform</param>
        public void RemoveSensorTarget (SafetyZone sensor, Transform target)
        {
            if (target == null) return;
            // Removes the target and all its child colliders, matching how they were added.
            sensor.RemoveTarget(target, true);
        }


        /// <summary>Clear the sensor target list</summary>
        /// <param name="sensor">The safety zone</param>
        public void ClearTargets (SafetyZone sensor) => sensor.ClearAllTargets();

        #endregion


        #region Events

        /// <summary>Called when objects are added or removed to the scene</summary>
        public void CheckObjects()
        {
            // Targets are purged before levels, so stale references are gone before the next
            // Update outlines them.
            SafetyZone[] zones = FindObjectsOfType<SafetyZone>();
            for (int i = 0; i < zones.Length; i++)
            {
                zones[i].CheckTargets();
                zones[i].CheckLevels();
            }
        }
        #endregion


        #region Validity Check

        /// <summary>Check the safety zone validity of a target</summary>
        /// <param name="target">The target's transform</param>
        /// <returns>The validity of the target</returns>
        public static bool IsPartSafetyZoneValid(Transform target) => KinematicsManager.IsPartValid<SafetyZone>(target);

        #endregion
    }
}
