using System.Collections.Generic;
using UnityEngine;

namespace RalmeTor.Studio
{
    /// <summary>The script, computing whether or not a target is touching any collider in the safety area</summary>
    /// <seealso cref="UnityEngine.MonoBehaviour"/>
    public class SafetyZone : MonoBehaviour
    {
        /// <summary>An instance of a zone defining a safety level</summary>
        [System.Serializable]
        public class SafetyLevel
        {
            /// <summary>The level index</summary>
            public int level;


            /// <summary>The collider of the safety area</summary>
            public GameObject safetyArea;


            /// <summary>
            /// Empty until an area is set, so a level with no area never reports a collision.
            /// </summary>
            private Collider[] safetyAreaColliders = new Collider[0];


            /// <summary>The objets to check against this safety area</summary>
            public List<GameObject> targets = new List<GameObject>();


            /// <summary>The objects currently intersecting the collider of this safety area</summary>
            public List<GameObject> collisions = new List<GameObject>();


            /// <summary>Set the collider for the safety area</summary>
            /// <param name="area">The new collider</param>
            public void SetSafetyArea (GameObject area)
            {
                // The area must be set before the refresh, which reads the children of the new
                // area.
                safetyArea = area;
                RefreshColliders ();
            }


            /// <summary>Get all child colliders of the safety area</summary>
            public void RefreshColliders ()
            {
                // Takes colliders from the area and all its children, so an aggregate object with
                // several named colliders acts as one zone. A null area throws here.
                safetyAreaColliders = safetyArea.GetComponentsInChildren<Collider>();
            }


            /// <summary>
            /// Turns the area colliders on or off. A collider stays enabled while any mesh under it
            /// still renders, so disabling only happens on hidden parts.
            /// </summary>
            public void Enable (bool enable)
            {
                // Re-reads the colliders first, so children added to the area since it was set are
                // included.
                RefreshColliders();
                for (int i = 0; i < safetyAreaColliders.Length; i++) safetyAreaColliders[i].enabled = enable || IsObjectVisible(safetyAreaColliders[i].transform);
            }


            /// <summary>Compute which target are colliding with the safety area</summary>
            public void ComputeCollisions ()
            {
                // Rebuilt from scratch each call, so a target that left the zone drops out on the
                // next frame.
                collisions.Clear();
                for (int i = 0; i < targets.Count; i++)
                {
                    bool collide = false;
                    Collider targetCollider = targets[i].GetComponent<Collider> ();
                    if (targetCollider == null) continue;
                    for (int k = 0; k < safetyAreaColliders.Length; k++)
                    {
                        // Compares world-space bounding boxes, not exact shapes, so a target can
                        // count as inside while only near a corner. A target without a Collider on
                        // its own object is skipped.
                        if (targetCollider.bounds.Intersects (safetyAreaColliders[k].bounds))
                        {
                            collide = true;
                            break;
                        }
                    }

                    // Each target is added at most once per level, even if it overlaps several
                    // area colliders.
                    if (collide) collisions.Add(targets[i]);
                }
            }
        }


        /// <summary>All target gameobjects used to check collisions</summary>
        public List<GameObject> targets = new List<GameObject>();

        /// <summary>The dictionnary of safety levels and there associated zones</summary>
        public Dictionary<int, SafetyLevel> levels = new Dictionary<int, SafetyLevel>();

        /// <summary>
        /// Zone objects that were made visible only to show their outline, so they can be hidden
        /// again when outlines are cleared.
        /// </summary>
        private List<GameObject> hiddenState = new List<GameObject>();

        /// <summary>
        /// Set by StartComputing; while false, Update does nothing and outlines stay as they are.
        /// </summary>
        private bool compute;


        /// <summary>MonoBehaviour overide, deleting a safety levels</summary>
        private void OnDestroy() => RemoveAllLevels();


        /// <summary>MonoBehaviour override, updates the safety area outlines</summary>
        void Update ()
        {
            if (!compute) return;

            // Outlines are removed and rebuilt every frame, so an object that stops colliding
            // loses its red outline.
            ClearOutlines();

            // The inner check repeats the guard above and is always true here.
            if (compute) foreach (SafetyLevel level in levels.Values) level.ComputeCollisions();

            foreach (SafetyLevel level in levels.Values)
            {
                // The zone outline is added once per colliding target. Repeating it is harmless
                // because the same Outline component is reused.
                for (int i = 0; i < level.collisions.Count; i++)
                {
                    // Add triggerd safety zone outline
                    AddOutlines (level.safetyArea.gameObject, Color.red, true);

                    // Add collision tareget outline
                    AddOutlines(level.collisions[i].gameObject, Color.red);
                }
            }
        }


        /// <summary>
        /// Playing hides the zone meshes and enables collision; stopping shows them again and
        /// clears outlines. The outlines are cleared before the meshes are shown, so zones that
        /// were revealed for an outline end up visible.
        /// </summary>
        public void StartComputing (bool startComputing)
        {
            compute = startComputing;
            if (!compute) ClearOutlines();
            ShowLevels (!startComputing);
            EnableLevels (startComputing);
        }


        /**
         * Level settings
         * Each sensor can have multple safety level
         * Each level can have its own shape
         */


        #region Safety Zone

        /// <summary>Add a safety level</summary>
        /// <param name="levelId">The safety level index</param>
        public void AddLevel (int levelId)
        {
            // Level ids are unique per zone; a duplicate is logged and ignored.
            if (levels.ContainsKey(levelId)) { Debug.Log("Cannot add existing level " + levelId + " on " + name); return; }

            SafetyLevel safetyLevel = new SafetyLevel();
            safetyLevel.level = levelId;
            // Shares the zone's own target list instead of copying it, so target changes reach
            // every level.
            safetyLevel.targets = targets;
            safetyLevel.SetSafetyArea (GameObject.CreatePrimitive (PrimitiveType.Cube));
            // The name is one-based, for example id 0 gives "Safety Level 1".
            safetyLevel.safetyArea.name = "Safety Level " + (levelId + 1);
            safetyLevel.safetyArea.transform.localScale = new Vector3 (0.5f, 0.5f, 0.5f);
            safetyLevel.safetyArea.transform.parent = transform;
            // Half-size cube raised by 0.5 above the owner's pivot; the scale is relative to the
            // owner since it is set before parenting.
            safetyLevel.safetyArea.transform.localPosition = new Vector3 (0f, 0.5f, 0f);

            MeshRenderer meshRenderer = safetyLevel.safetyArea.GetComponent<MeshRenderer>();
            meshRenderer.material = new Material(Shader.Find("Transparent/Diffuse"));

            // Alpha 0.3 keeps the zone see-through. Ids 0 and any unlisted id get yellow, 1
            // orange, 2 red.
            switch (levelId)
            {
                case 0:
                default: meshRenderer.material.color = new Color (1f, 1f, 0f, 0.3f); break;
                case 1: meshRenderer.material.color = new Color (1f, 0.5f, 0, 0.3f); break;
                case 2: meshRenderer.material.color = new Color (1f, 0f, 0f, 0.3f); break;
            }

            levels.Add(levelId, safetyLevel);
        }


        /// <summary>Add a safety level with a defined gameobject</summary>
        /// <param name="levelId">The safety level index</param>
        /// <param name="area">The area that is defining the safety zone, named colliders if in multiple</param>
        public void AddLevel (int levelId, GameObject area)
        {
            // The given area is used as is: it is not reparented, renamed or recoloured.
            if (levels.ContainsKey(levelId)) { Debug.Log("Cannot add existing level " + levelId + " on " + name); return; }

            SafetyLevel safetyLevel = new SafetyLevel();
            safetyLevel.level = levelId;
            safetyLevel.targets = targets;
            safetyLevel.SetSafetyArea(area);

            levels.Add(levelId, safetyLevel);
        }


        /// <summary>Set a safety zone collider</summary>
        /// <param name="levelId">The safety level id</param>
        /// <param name="area">The new area defining the safety zone, named colliders if in multiple</param>
        public void SetLevelArea (int levelId, GameObject area)
        {
            // Only existing levels can change area; a null area is refused so RefreshColliders
            // cannot fail.
            if (!levels.ContainsKey(levelId)) { Debug.Log("Cannot set non-existing level " + levelId + " area on " + name); return; }
            if (area == null) { Debug.Log("Cannot set null area for level " + levelId + " on " + name); return; }

            levels[levelId].SetSafetyArea(area);
        }


        /// <summary>Gets the level area's name</summary>
        /// <param name="levelId">The level area's id</param>
        public string GetLevelAreaName(int levelId)
        {
            // Returns an empty name for an unknown level or one whose area was destroyed.
            if (!levels.ContainsKey(levelId) || levels[levelId].safetyArea == null) return "";
            return levels[levelId].safetyArea.name;
        }


        /// <summary>Gets a defined level area</summary>
        /// <param name="levelId">The level id</param>
        /// <returns>The game object defining the safety area, null if no area exists for this id</returns>
        public GameObject GetLevelArea(int levelId)
        {
            if (!levels.ContainsKey(levelId) || levels[levelId].safetyArea == null) return null;
            return levels[levelId].safetyArea;
        }


        /// <summary>Remove the safety zone collider</summary>
        /// <param name="levelId">The id of the safety level</param>
        public void RemoveLevel(int levelId)
        {
            // Removes only the entry; the area GameObject is not destroyed.
            if (!levels.ContainsKey(levelId)) return;
            levels.Remove(levelId);
        }


        /// <summary>Remove all safety levels form the sensor</summary>
        public void RemoveAllLevels() => levels.Clear();

        #endregion


        /**
         * Target Settings
         * A sensor can have multy target to check collisions with
         */


        #region Target Function

        /// <summary>Add a target to check collisions with</summary>
        /// <param name="target">The target's transform</param>
        /// <param name="addChildren">Should its children be added too</param>
        public void AddTarget (Transform target, bool addChildren)
        {
            if (addChildren)
            {
                // Passing the Transform as the includeInactive flag converts it to true when the
                // object exists, so inactive children are added too. Only objects carrying a
                // Collider are collected.
                Collider[] colliders = target.GetComponentsInChildren<Collider>(target);
                // Skips duplicates so one object is not checked twice.
                for (int i = 0; i < colliders.Length; i++) if (!targets.Contains(colliders[i].gameObject)) targets.Add(colliders[i].gameObject);
            }
            else targets.Add(target.gameObject);
            
            // Points every level back at the shared list, in case a level still held another list.
            foreach (SafetyLevel level in levels.Values) level.targets = targets;
        }


        /// <summary>Remove a target from our target list</summary>
        /// <param name="target">The target's transform</param>
        /// <param name="removeChildren">Should its children be removed too</param>
        public void RemoveTarget (Transform target, bool removeChildren)
        {
            if (removeChildren)
            {
                // Same child lookup as AddTarget, so what was added with children can be removed
                // the same way.
                Collider[] colliders = target.GetComponentsInChildren<Collider>(target);
                for (int i = 0; i < colliders.Length; i++) if (targets.Contains(colliders[i].gameObject)) targets.Remove(colliders[i].gameObject);
            }
            else targets.Remove(target.gameObject);

            foreach (SafetyLevel level in levels.Values) level.targets = targets;
        }


        /// <summary>Clear and refresh the entire target list</summary>
        public void ClearAllTargets()
        {
            targets.Clear();
            // Every level already holds the same list, so this second clear has nothing left to
            // remove.
            foreach (SafetyLevel level in levels.Values) level.targets.Clear();
        }


        /// <summary>Remove all null targets</summary>
        public void CheckTargets()
        {
            // Iterates backwards so RemoveAt does not skip the next element. The comparison uses
            // Unity's null check, which catches destroyed objects.
            for (int i = targets.Count - 1; i >= 0; i--) if (targets[i] == null) targets.RemoveAt(i);
            foreach (SafetyLevel level in levels.Values) level.targets = targets;
        }

        #endregion


        #region Level Function

        /// <summary>Check if levels don't have null safety zones, remove if true</summary>
        public void CheckLevels()
        {
            List<int> levelToRemove = new List<int>();
            // Ids are collected first because the dictionary cannot be changed while it is
            // enumerated.
            foreach (KeyValuePair<int, SafetyLevel> safetyLevel in levels) if (safetyLevel.Value.safetyArea == null) levelToRemove.Add(safetyLevel.Key);
            for (int i = 0; i < levelToRemove.Count; i++) RemoveLevel(levelToRemove[i]);
        }

        #endregion


        #region Outlines

        /// <summary>Put an outline around all parts recursivly</summary>
        /// <param name="target">The part to outline</param>
        /// <param name="color">The outline color</param>
        /// <param name="showIfHidden">Should the part be shown if currently hidden</param>
        void AddOutlines (GameObject target, Color color, bool showIfHidden = false)
        {
            if (target == null) return;

            // The outline is added to each renderer, not the root, so every visible part of a
            // compound object is highlighted.
            var renderers = target.transform.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                QuickOutline.Outline outline = renderers[i].GetComponent<QuickOutline.Outline>();
                // Reuses an existing outline so repeated calls do not stack components.
                if (outline == null) outline = renderers[i].gameObject.AddComponent<QuickOutline.Outline>();
                outline.OutlineColor = color;
            }

            // Only zone areas are shown when hidden, since playing hides them; they are remembered
            // so they can be hidden again.
            if (showIfHidden && !IsObjectVisible(target.transform))
            {
                ShowTarget(target.transform, true);
                if (!hiddenState.Contains(target)) hiddenState.Add(target);
            }
        }


        /// <summary>Remove the outline of a single target</summary>
        /// <param name="target">The target to remove the outline from</param>
        void ClearOutlines (GameObject target)
        {
            if (target == null) return;

            // DestroyImmediate takes effect this frame, so the outlines added later in the same
            // Update are not removed by it.
            foreach (QuickOutline.Outline outline in target.transform.GetComponentsInChildren<QuickOutline.Outline>()) DestroyImmediate(outline);
            if (hiddenState.Contains(target))
            {
                // Only objects this script revealed are hidden again, so objects the user hid stay
                // hidden.
                ShowTarget(target.transform, false);
                hiddenState.Remove(target);
            }
        }


        /// <summary>Remove all outlines from safety zones and targets</summary>
        void ClearOutlines ()
        {
            // A destroyed target would throw here until CheckTargets removes it.
            for (int i = 0; i < targets.Count; i++) ClearOutlines (targets[i].gameObject);
            foreach (SafetyLevel level in levels.Values) ClearOutlines (level.safetyArea.gameObject);
        }

        #endregion


        #region Visual

        /// <summary>Set the visibility of a part recursivly</summary>
        /// <param name="target">The part to set</param>
        /// <param name="show">Should the part be shown</param>
        void ShowTarget (Transform target, bool show)
        {
            if (target == null) return;

            // Only MeshRenderers are toggled; other renderers keep their state.
            foreach (MeshRenderer child in target.GetComponentsInChildren<MeshRenderer>()) child.enabled = show;
        }


        /// <summary>Show or Hide safety level visible shapes</summary>
        /// <param name="show">Should them safety zones be shown</param>
        public void ShowLevels (bool show)
        {
            foreach (SafetyLevel level in levels.Values) ShowTarget (level.safetyArea.transform, show);
        }


        public void EnableLevels (bool enable)
        {
            foreach (SafetyLevel level in levels.Values) level.Enable(enable);
        }


        /// <summary>Check if any part in a transform is active</summary>
        /// <param name="target">The transform to check</param>
        /// <returns>true if any part is visible</returns>
        static bool IsObjectVisible (Transform target)
        {
            if (target == null) return false;

            // An object with no MeshRenderer counts as not visible.
            MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>();
            if (renderers.Length == 0) return false;

            foreach (MeshRenderer renderer in renderers) if (renderer.enabled) return true;
            return false;
        }
        #endregion
    }
}
