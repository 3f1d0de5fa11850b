using System;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using XRTwin.Data;
using XRTwin.Pcl.UI;

namespace XRTwin
{
	/// <summary> An inspector component to edit a <see cref="PointCloudHandler"/> </summary>
	/// <remarks> Attach to a game object with lsxr_component_pointcloud component </remarks>
	public class PointCloudComponent : UI.Inspector.InspectorEditor
	{
		[SerializeField] private XRApplication m_application;
		[SerializeField] private TextMeshProUGUI m_numberPointField;
		[SerializeField] private RangeEditor m_rangeEditor;
		[SerializeField] private Button m_openContextMenu;
		[SerializeField] private XRButton m_centerOnOrigin;
		[SerializeField] private ComponentBehaviour m_componentBehaviour;

		private bool m_isAutomaticSize;
		private string m_pointBudget;
		private PointCloudHandler[] m_pointCloudHandlers;
		
		private PointCloudEntity[] m_entities;

		private void Start()
		{
			m_centerOnOrigin.onClick.AddListener(CenterOrigin);
			
			m_application.ApplyUiAppearance(transform);
		}
		
		/// <summary> Activate the Component </summary>
		/// <param name="p_entities"> Target entities for the component</param>
		/// <param name="p_index"> Index of the component</param>
		protected override void OnActivation(System.Collections.Generic.IEnumerable<SceneEntity> p_entities, int p_index)
		{
			// Non point cloud entities are dropped, so handlers and entities stay index-aligned
			// with each other.
			m_entities = p_entities.OfType<PointCloudEntity>().ToArray();
			if (m_entities.Length == 0)
			{
				return;
			}

			m_pointCloudHandlers = m_entities.Select(p_pointCloudEntity => p_pointCloudEntity.PointCloudHandler)
				.ToArray();

			m_application.DataModel.Managers.PointClouds.EntitiesDataUpdated += OnPointCloudPasted;

			m_rangeEditor.Init(m_pointCloudHandlers, m_pointCloudHandlers,
				Battlehub.Utils.Strong.MemberInfo<PointCloudHandler, float>(p_x => p_x.PointBudget), null,
				string.Empty, null, null, UpdateUI);
			
			// The point count text is only meaningful for one cloud; several clouds show a dash.
			if (m_pointCloudHandlers.Length == 1)
			{
				m_numberPointField.text = m_pointCloudHandlers[0].PointCount ?? "";
			}
			else
			{
				m_numberPointField.text = "-";
			}
			
			Init();
			new ComponentOption(m_application, Feature.POINTCLOUD, m_openContextMenu);
			m_componentBehaviour.SetMode(true, Theme.Default);
			UpdateUI();
		}

		/// <summary> Deactivate the Component </summary>
		protected override void OnDeactivation()
		{
			// Matches the early return in OnActivation: the event was subscribed only when there
			// were entities.
			if (m_entities.Length != 0)
			{
				m_entities = null;
				m_application.DataModel.Managers.PointClouds.EntitiesDataUpdated -= OnPointCloudPasted;
			}
			m_componentBehaviour.SetMode(false, Theme.Disabled);
		}
		
		protected override void OnRestrictionChanged(bool p_isRestricted)
		{
			var theme = p_isRestricted ? Theme.Disabled : Theme.Default;
			m_componentBehaviour.SetMode(!p_isRestricted, theme);
			m_centerOnOrigin.SetInteractable(!p_isRestricted);
		}

		/// <summary> Callback when point cloud data updated </summary>
		/// <param name="p_entity"> Related entity </param>
		private void OnPointCloudPasted(SceneEntity p_entity)
		{
			UpdateUI();
		}

		/// <summary> Callback to Clean resources and callbacks </summary>
		private void OnDestroy()
		{
			m_centerOnOrigin.onClick.RemoveAllListeners();
		}

		/// <summary> Callback to center origin </summary>
		private void CenterOrigin()
		{
			foreach (var pointCloud in m_pointCloudHandlers)
			{
				// Centring comes before floor alignment for each cloud, and transform handlers are
				// refreshed only after every cloud has moved.
				pointCloud.OctopclTreeServer.CenterOrigin();
				pointCloud.OctopclTreeServer.AlignFloor();
			}

			foreach (var entity in m_entities)
			{
				entity.RefreshTransformHandler();
			}
		}

		/// <summary> Init point budget </summary>
		private void Init()
		{
			// The slider cannot exceed either the first cloud's point count or the hardware
			// budget, whichever is smaller.
			var rangeMax = Math.Min(m_pointCloudHandlers.First().PointCountValue, HardwareDependentPointBudget.Budget);
			m_rangeEditor.m_max = rangeMax;
		}

		/// <summary> Update UI </summary>
		private void UpdateUI()
		{
			foreach (var pointCloud in m_pointCloudHandlers)
			{
				float max = Math.Min(pointCloud.PointCountValue, HardwareDependentPointBudget.Budget);
				if (m_application.DataModel.Selection.Entities.Count() == 1)
				{
					max = Math.Min(pointCloud.PointCountValue, HardwareDependentPointBudget.Budget);
					// The slider is capped at the smaller of the point count and the hardware budget.
					m_rangeEditor.m_max = max;
				}
				else if (m_rangeEditor.HasMixedValues())
				{
					max = Math.Min(m_pointCloudHandlers.Max(p_p => p_p.PointBudget), HardwareDependentPointBudget.Budget);
					m_rangeEditor.m_max = m_pointCloudHandlers.Max(p_p => float.Parse(p_p.PointCount));
				}
				else
				{
					m_rangeEditor.m_max = float.Parse(pointCloud.PointCount);
				}
				// Maps budget to a projected size from 1 to 101: a budget equal to max gives 1,
				// half of max gives 51, zero gives 101.
				var projectedSize = (uint) ((Mathf.Clamp(1 - pointCloud.PointBudget / max, 0f, 1f) * 100) + 1);
				pointCloud.UpdateminProjectedSize(projectedSize);
			}
		}
	}
}
