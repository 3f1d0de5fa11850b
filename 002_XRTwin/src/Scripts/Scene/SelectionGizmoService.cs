/*
 * Chooses the runtime editor's transform-tool pivot mode from the current selection, and keeps a
 * custom pivot on the selection's bounds. OnSelectionChanged compares the new selection with the
 * stored one and replaces the stored set. It then decides the mode, moves TransformHandler.Updated
 * subscriptions, and applies the mode to the editor tools, in that order. Custom is used for point
 * clouds whose bounds lie far from their transform; otherwise a single selection uses Pivot and
 * any other count uses Center. While in Custom, a selected entity's transform update recomputes
 * the pivot position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using XRTwin.Data;

using static Battlehub.RTCommon.RuntimePivotMode;
using static Battlehub.RTCommon.IRTE;

namespace XRTwin.Scripts.Scene
{
    public class SelectionGizmoService
    {
        private Battlehub.RTCommon.IRTE                     m_editor                    = null;
        private HashSet<SceneEntity>                        m_selection                 = null;
        private Battlehub.RTCommon.RuntimePivotMode         m_previousPivotMode         = 0;
        private Battlehub.RTCommon.RuntimePivotMode         m_currentPivotMode          = 0;
        /// <summary>
        /// Distance, in world units, between a lone point cloud's bounds centre and its transform
        /// position beyond which that point cloud gets a Custom pivot.
        /// </summary>
        private static float                                CUSTOM_DISTANCE_THRESHOLD   = 100.0f;
    
        public SelectionGizmoService(Battlehub.RTCommon.IRTE p_editor)
        {
            m_selection = new HashSet<SceneEntity>();
            m_currentPivotMode = Pivot;
            m_previousPivotMode = Pivot;

            m_editor = p_editor;
        }

        public void OnSelectionChanged(IEnumerable<SceneEntity> p_selection)
        {
            // Entities in the new selection that were not in the stored one; this must be computed
            // before m_selection is replaced.
            List<SceneEntity> selected = new List<SceneEntity>(p_selection.Count());
            foreach (SceneEntity entity in p_selection)
            {
                if (!m_selection.Contains(entity))
                    selected.Add(entity);
            }

            List<SceneEntity> unselected = new List<SceneEntity>(m_selection.Count);
            foreach (SceneEntity entity in m_selection)
            {
                // p_selection.Contains runs a LINQ search over the enumerable, so p_selection is
                // enumerated several times here and must yield the same items each time.
                if (!p_selection.Contains(entity))
                    unselected.Add(entity);
            }
            
            m_selection.Clear();
            foreach (SceneEntity entity in p_selection)
            {
                m_selection.Add(entity);
            }

            // Order matters: UpdateListeners reads the previous and current modes set by
            // EvaluatePivotMode and the already replaced m_selection, and ApplyPivotMode uses the
            // new mode.
            EvaluatePivotMode();
            UpdateListeners(selected, unselected);
            ApplyPivotMode();
        }

        private void EvaluatePivotMode()
        {
            // Any point cloud marks the selection as distant. With several entities that alone
            // picks Custom; with exactly one, the bounds test below decides. Example: a lone point
            // cloud with bounds centre (150,0,0) and position at the origin is 150 units off, over
            // 100, so Custom. An empty selection gets Center.
            bool isDistant = m_selection.Any(p_entity => p_entity.EntityType == Data.EntityType.POINTCLOUD);
            if(isDistant && m_selection.Count == 1)
            {
                var entity = m_selection.First();
                var bounds = entity.TransformHandler.GetBounds(entity);
                var position = entity.ScenePart.transform.position;
                isDistant = (bounds.center - position).magnitude > CUSTOM_DISTANCE_THRESHOLD;
            }

            m_previousPivotMode = m_currentPivotMode;
            if(isDistant)
            {
                m_currentPivotMode = Custom;
            }
            else if(m_selection.Count == 1)
            {
                m_currentPivotMode = Pivot;
            }
            else
            {
                m_currentPivotMode = Center;
            }
        }

        /// <summary>
        /// Example: in Custom with {A,B}, then selecting {B,C} while staying in Custom unsubscribes
        /// A, subscribes C and leaves B as it was.
        /// </summary>
        private void UpdateListeners(IEnumerable<SceneEntity> p_selected, IEnumerable<SceneEntity> p_unselected)
        {
            // Entities that left the selection are unsubscribed. Entities that stay keep their
            // handler unless the mode leaves Custom.
            if (m_previousPivotMode == Custom)
            {
                // m_selection already holds the new set here, so leaving Custom goes over the
                // removed entities plus every entity now selected.
                foreach(var entity in m_currentPivotMode == Custom ? p_unselected : p_unselected.Concat(m_selection))
                {
                    entity.TransformHandler.Updated -= OnTransformUpdated;
                }
            }

            // Newly added entities are subscribed, or the whole selection when the mode enters
            // Custom, so each entity holds the handler at most once while it stays selected.
            if(m_currentPivotMode == Custom)
            {
                foreach(var entity in m_previousPivotMode == Custom ? p_selected : m_selection)
                {
                    entity.TransformHandler.Updated += OnTransformUpdated;
                }
            }
        }

        /// <summary>
        /// Returns the centre of the union of all selected entities' bounds. The first entity's
        /// bounds seed the box because encapsulating into the zero-sized starting Bounds would pull
        /// the origin into the result. An empty selection returns the origin.
        /// </summary>
        private Vector3 ComputeCustomPosition()
        {
            if (m_selection.Count == 0)
                return Vector3.zero;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            int i = 0;
            foreach (SceneEntity entity in m_selection)
            {
                if (i == 0)
                {
                    bounds = entity.TransformHandler.GetBounds(entity);
                }
                else
                {
                    bounds.Encapsulate(entity.TransformHandler.GetBounds(entity));
                }
                ++i;
            }
            return bounds.center;
        }

        private void ApplyPivotMode()
        {    
            // CustomPivotPosition is written only in Custom mode; other modes leave it as it was.
            m_editor.Tools.PivotMode = m_currentPivotMode;
            if(m_currentPivotMode == Custom)
            {
                m_editor.Tools.CustomPivotPosition = ComputeCustomPosition();
            }
        }

        /// <summary>
        /// Runs when a subscribed entity's transform changes. It sets Pivot, writes the recomputed
        /// centre, then assigns the current mode again, so the tools receive a mode assignment
        /// after the new position.
        /// </summary>
        private void OnTransformUpdated()
        {
            m_editor.Tools.PivotMode = Pivot;
            m_editor.Tools.CustomPivotPosition = ComputeCustomPosition();
            m_editor.Tools.PivotMode = m_currentPivotMode;
        }
    }
}
