/*
 * Recolors UI graphics on a GameObject. A private helper gathers every MaskableGraphic on the
 * object itself and on its direct children. A second helper optionally keeps only those whose
 * exact type is listed, and the public extension methods assign one color to each result. Deeper
 * descendants are never visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

namespace LicenseManager.Utilities
{
    public static class GameobjectExtentions
    {
        private static List<MaskableGraphic> GetMaskableGraphic(GameObject p_gameobject)
        {
            List<MaskableGraphic> l_graphics = new List<MaskableGraphic>();

            MaskableGraphic[] l_tmpGraphics = p_gameobject.GetComponents<MaskableGraphic>();
            if (l_tmpGraphics != null)
                l_graphics.AddRange(l_tmpGraphics.ToList());

            // Enumerating a Transform yields only its immediate children, so grandchildren are
            // left out.
            foreach (Transform l_child in p_gameobject.transform)
            {
                l_tmpGraphics = l_child.GetComponents<MaskableGraphic>();
                if (l_tmpGraphics != null)
                    l_graphics.AddRange(l_tmpGraphics.ToList());
            }

            return l_graphics;
        }

        private static List<MaskableGraphic> GetMaskableGraphicFilteredBy(GameObject p_gameobject, Type[] p_componentType)
        {
            List<MaskableGraphic> l_graphics = GetMaskableGraphic(p_gameobject);
            List<MaskableGraphic> filteredGraphics = new List<MaskableGraphic>();

            foreach (MaskableGraphic l_graphic in l_graphics)
            {
                // Matches the runtime type exactly, so a subclass of a listed type is not
                // included.
                if (p_componentType.Contains(l_graphic.GetType()))
                {
                    filteredGraphics.Add(l_graphic);
                }
            }
            return filteredGraphics;
        }

        public static void Color(this GameObject p_gameobject, Color p_color)
        {
            // Unity's overloaded == also treats a destroyed GameObject as null here.
            if (p_gameobject == null)
                throw new ArgumentNullException("p_gameobject");

            List<MaskableGraphic> l_graphics = GetMaskableGraphic(p_gameobject);
            foreach (MaskableGraphic l_graphic in l_graphics)
            {
                l_graphic.color = p_color;
            }
        }

        public static void ColorFilteredBy(this GameObject p_gameobject, Color p_color, Type[] p_componentType)
        {
            if (p_gameobject == null)
                throw new ArgumentNullException("p_gameobject");

            if (p_componentType == null)
                throw new ArgumentNullException("p_componentType");

            List<MaskableGraphic> l_graphics = GetMaskableGraphicFilteredBy(p_gameobject, p_componentType);
            foreach (MaskableGraphic l_graph in l_graphics)
            {
                l_graph.color = p_color;
            }
        }
    }
}
