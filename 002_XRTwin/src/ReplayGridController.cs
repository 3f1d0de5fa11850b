/*
 * Grid view of replay items that forwards its model's item deletions through its own ItemDeleted
 * event.
 */
using System;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.NetworkData.Annotation;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin
{
    public class ReplayGridController : BaseGridViewController<ReplayItemData>
    {
        #region EVENTS

        #endregion

        /// <summary>
        /// Each enable builds a fresh model and subscribes to it, and assigns it before
        /// base.OnEnable runs so the base class works on this model.
        /// </summary>
        protected override void OnEnable()
        {
            ReplayGridItemModel l_model = new ReplayGridItemModel();
            l_model.ItemDeleted += OnItemDeleted;
            this.Model = l_model;
            base.OnEnable();
        }

        #region PUBLIC_METHODS
        #endregion

        #region PRIVATE_METHODS


        #endregion

        #region EVENT_HANDLERS
        public event Action ItemDeleted;
        private void OnItemDeleted()
        {
            ItemDeleted?.Invoke();
        }
        #endregion
    }
}
