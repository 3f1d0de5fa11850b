/*
 * Extension helpers for Unity scene objects: a reflection-based copy of a GameObject, an in-place
 * merge of mesh submeshes that share a material, bounds queries in world, mesh-local and screen
 * space, regex searches over a transform's direct children, and get-or-add for components.
 * GetScreenBounds builds on GetWorldBounds and uses the Rect.Encapsulate and axis helpers from
 * MathExtensions. No method keeps state between calls, but MergeByMaterial edits shared meshes and
 * renderers directly.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GARTATRO.Tools
{
    public static class GameObjectExtensions
    {
        public static GameObject Clone(this GameObject p_target)
        {
            // The copy is a new root object with no parent or children. Only position, rotation
            // and scale come from the source transform, and these are world-space values, so the
            // clone takes the same world pose.
            var clone = new GameObject();
            clone.transform.position = p_target.transform.position;
            clone.transform.rotation = p_target.transform.rotation;
            clone.transform.localScale = p_target.transform.localScale;
            clone.name = p_target.name;

            foreach (var component in p_target.GetComponents<Component>())
            {
                // The Transform is skipped because the new GameObject already has one.
                if (component.GetType() == typeof(Transform))
                    continue;

                var newComponent = clone.AddComponent(component.GetType());
                // Field values are assigned straight across, so reference-type fields end up
                // pointing at the same objects as the source component. Properties are not copied.
                foreach (var field in component.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    // Constant fields are skipped because they have no per-instance storage to
                    // set.
                    if (field.IsLiteral && !field.IsInitOnly)
                        continue;

                    field.SetValue(newComponent, field.GetValue(component));
                }
            }

            return clone;
        }

        /// <summary>
        /// Rewrites each mesh under the target so that each distinct material owns one submesh. For
        /// example, submeshes 0, 1 and 2 drawn with materials A, B and A become two submeshes: A
        /// holds the triangles of 0 and 2, B holds those of 1, and each renderer's material list
        /// becomes [A, B]. The mesh is edited in place, so every other user of it sees the change.
        /// </summary>
        public static void MergeByMaterial(this GameObject p_target)
        {
            var filters = p_target.GetComponentsInChildren<MeshFilter>();
            // Grouping by sharedMesh means each mesh is processed once, even when several filters
            // use it. The renderer is looked up on the filter's own object and is null where there
            // is none.
            var groupedByMesh = filters.ToLookup(p_filter => p_filter.sharedMesh, p_filter => p_filter.GetComponent<MeshRenderer>());

            foreach (var meshGroup in groupedByMesh)
            {
                var sharedMesh = meshGroup.Key;

                // A mesh with zero or one submesh has nothing to merge.
                if (sharedMesh.subMeshCount < 2)
                    continue;

                var firstValidRenderer = meshGroup.FirstOrDefault(p_renderer => p_renderer != null);
                // The material list of the first renderer in the group decides the merge for every
                // renderer that shares this mesh.
                var materials = firstValidRenderer.sharedMaterials;

                var materialToTriangles = new System.Collections.Generic.Dictionary<Material, System.Collections.Generic.List<int>>();
                // Submeshes past the end of the material list are not collected, and the later
                // subMeshCount assignment drops them.
                var count = Mathf.Min(sharedMesh.subMeshCount, materials.Length);
                for (int i = 0; i < count; i++)
                {
                    var material = materials[i];
                    var triangles = sharedMesh.GetTriangles(i);
                    if (materialToTriangles.ContainsKey(material))
                        materialToTriangles[material].AddRange(triangles);
                    else
                        materialToTriangles.Add(material, new System.Collections.Generic.List<int>(triangles));
                }

                // j serves as both the new submesh index and the final submesh count.
                int j = 0;
                var newMaterials = new Material[materialToTriangles.Count];
                foreach (var pair in materialToTriangles)
                {
                    sharedMesh.SetTriangles(pair.Value, j);
                    newMaterials[j] = pair.Key;

                    j++;
                }

                // Shrinking the count removes the leftover submesh slots beyond the merged ones.
                sharedMesh.subMeshCount = j;

                foreach (var renderer in meshGroup)
                {
                    if (renderer == null)
                        continue;

                    renderer.sharedMaterials = newMaterials;
                }
            }
        }

        /// <summary>
        /// Unions the world-space bounds of the active MeshRenderers on the object and its
        /// descendants. It starts from the first renderer's box rather than from the origin, so the
        /// result is not stretched to (0,0,0). With no renderers it returns an empty Bounds at the
        /// origin.
        /// </summary>
        public static Bounds GetWorldBounds(this GameObject obj)
        {
            var renderers = obj.GetComponentsInChildren<MeshRenderer>(false);
            if (renderers.Length > 0)
            {
                var bounds = renderers[0].bounds;  
                for (int i = 1; i < renderers.Length; i++)
                {
                    var renderer = renderers[i];
                    bounds.Encapsulate(renderer.bounds);
                }
                return bounds;
            }

            return new Bounds();
        }
        
        /// <summary>
        /// Unions the sharedMesh bounds of the active MeshFilters found, each in its mesh's own
        /// space with no transform applied. The box therefore describes the object only when the
        /// meshes share one frame. With no filters it returns an empty Bounds at the origin.
        /// </summary>
        public static Bounds GetLocalBounds(this GameObject obj)
        {
            var filters = obj.GetComponentsInChildren<MeshFilter>();
            if (filters.Length > 0)
            {
                var bounds = filters[0].sharedMesh.bounds;  
                for (int i = 1; i < filters.Length; i++)
                {
                    var f = filters[i];
                    bounds.Encapsulate(f.sharedMesh.bounds);
                }
                return bounds;
            }

            return new Bounds();
        }
        
        /// <summary>
        /// Projects the eight corners of the world bounds through the camera and returns the
        /// screen-space rectangle around them. dist receives the mean camera depth of the corners.
        /// </summary>
        public static Rect GetScreenBounds(this GameObject obj, Camera cam, out float dist)
        {
            var bounds = obj.GetWorldBounds();
            // Each corner is the center plus or minus each extent axis, and the x(), y() and z()
            // helpers pick out the axes.
            var points = new[]
            {
                cam.WorldToScreenPoint(bounds.center - bounds.extents.x() - bounds.extents.y() - bounds.extents.z()),
                cam.WorldToScreenPoint(bounds.center + bounds.extents.x() - bounds.extents.y() - bounds.extents.z()),
                cam.WorldToScreenPoint(bounds.center - bounds.extents.x() - bounds.extents.y() + bounds.extents.z()),
                cam.WorldToScreenPoint(bounds.center + bounds.extents.x() - bounds.extents.y() + bounds.extents.z()),
                cam.WorldToScreenPoint(bounds.center - bounds.extents.x() + bounds.extents.y() - bounds.extents.z()),
                cam.WorldToScreenPoint(bounds.center + bounds.extents.x() + bounds.extents.y() - bounds.extents.z()),
                cam.WorldToScreenPoint(bounds.center - bounds.extents.x() + bounds.extents.y() + bounds.extents.z()),
                cam.WorldToScreenPoint(bounds.center + bounds.extents.x() + bounds.extents.y() + bounds.extents.z()),
            };

            // The Vector3 points convert implicitly to Vector2, which drops depth. The rect starts
            // as a zero-size box at the first corner and grows to cover the rest.
            var rect = new Rect(points[0], Vector2.zero);
            dist = points.Sum(p => p.z) / points.Length;
            for (int i = 1; i < points.Length; i++)
            {
                rect = rect.Encapsulate(points[i]);
            }

            return rect;
        }

        /// <summary>
        /// Returns the direct children, not deeper descendants, whose names match any of the
        /// patterns, in child order. Patterns are unanchored regexes, so "Door" also matches
        /// "BackDoor2". The break keeps a child from being added twice when several patterns match.
        /// </summary>
        public static Transform[] FindAll(this Transform self, params string[] parts)
        {
            var children = new System.Collections.Generic.List<Transform>();
            for (int i = 0; i < self.childCount; i++)
            {
                var child = self.GetChild(i);
                foreach (var part in parts)
                {
                    if (Regex.IsMatch(child.name, part))
                    {
                        children.Add(child);
                        break;
                    }
                }
            }

            return children.ToArray();
        }

        public static Transform[] FindAllEnumerate(this Transform self, string baseName)
        {
            var children = new System.Collections.Generic.List<Transform>();
            // baseName must sit at the start of the name or after text that holds a digit, and at
            // the end of the name or before text that holds a digit. With "Wheel", the names
            // "Wheel", "Wheel1" and "Wheel_02" match, but "WheelFront" does not. baseName goes
            // into the pattern unescaped, so any regex characters in it keep their regex meaning.
            var regex = new Regex("([^0-9]*[0-9]+[^0-9]*|^)" + baseName + "([^0-9]*[0-9]+[^0-9]*|$)");
            for (var i = 0; i < self.childCount; ++i)
            {
                var match = regex.Match(self.GetChild(i).name);
                if (match.Success)
                {
                    children.Add(self.GetChild(i));
                }
            }

            return children.ToArray();
        }
            
        /// <summary>
        /// Returns the existing component of type T if there is one and adds one otherwise, so
        /// repeated calls do not stack duplicates.
        /// </summary>
        public static T AddUniqueComponent<T>(this GameObject self) where T : Component
        {
            T c = self.GetComponent<T>();
            if (c == null)
                c = self.AddComponent<T>();
            return c;
        }
    }
}
