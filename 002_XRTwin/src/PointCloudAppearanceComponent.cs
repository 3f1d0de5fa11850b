/*
 * Edits the appearance of the selected point clouds: shape, automatic size, splat size, colour
 * source and colour gradient. On activation every entity is cast to a point cloud and its
 * appearance handler is collected. Four editors are bound to these handlers, and the first handler
 * stands in for the whole selection when values are read. OnAppearanceChanged and UpdateColorUI
 * show or hide the size and gradient rows depending on whether one or several entities are
 * selected and whether an editor holds mixed values. Both methods run again when point cloud data
 * is updated elsewhere. The gradient button opens a picker, and each gradient it reports is
 * written to every selected handler.
 */
using Battlehub.RTEditor;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;
using Gradient = UnityEngine.Gradient;
using LayoutRebuilder = UnityEngine.UI.LayoutRebuilder;
using MainWindow = GARTATRO.RuntimeEditor.MainWindow;

namespace XRTwin
{
	/// <summary> An inspector component to edit a <see cref="PCAppearanceHandler"/> </summary>
	/// <remarks> Attach to a game object with lsxr_component_appearance component </remarks>
	public class PointCloudAppearanceComponent : UI.Inspector.InspectorEditor
	{
		/// <summary>
		/// Command names given to the dialog factories for the gradient dialog and the colour
		/// selection dialog.
		/// </summary>
		private const string GRADIENT_COLOR_CMD = "gradientcolor";
		private const string CMD = "selectcolor";

		[SerializeField] private XRApplication m_application;
		[SerializeField] private EnumEditor m_shapeEditor;
		[SerializeField] private GARTATRO.RuntimeEditor.BoolEditor m_automaticSizeEditor;
		[SerializeField] private FloatEditor m_splatSize;
		[SerializeField] private EnumEditor m_colorSourceEditor;
		[SerializeField] private GameObject m_automaticSize;
		[SerializeField] private GameObject m_splatSizeGb;
		[SerializeField] private GameObject m_colorType;
		[SerializeField] private RawImage m_gradientImage;
		[SerializeField] private Button m_activateGradient;
		[SerializeField] private UnityEngine.Gradient m_defaultGradient;
		[SerializeField] private UnityEngine.Gradient m_mixedGradient;
		[SerializeField] private Button m_openContextMenu;
		[SerializeField] private ComponentBehaviour m_componentBehaviour;
	  
		private MainWindow m_editor;
		/// <summary>
		/// True when the selected handlers do not all share the first handler's gradient. It is set
		/// in UpdateColorUI and read when seeding the gradient picker.
		/// </summary>
		private bool m_mixedGradientValue;
		private PCAppearanceHandler[] m_pointCloudEntities;
		/// <summary>
		/// The first selected handler; its values drive the visibility rules and the gradient
		/// preview.
		/// </summary>
		private PCAppearanceHandler m_pcAppearanceHandler;
		private XRTwin.Data.Entity[] m_targets;

		/// <summary>Callback when component is activate </summary>
		/// <param name="p_entities"> Entities related to the component</param>
		/// <param name="p_index"> Index of component in the entity</param>
		protected override void OnActivation(System.Collections.Generic.IEnumerable<SceneEntity> p_entities, int p_index)
		{
			// Used only to create the colour selection dialog.
			m_editor = Battlehub.RTCommon.IOC.Resolve<MainWindow>();
			m_targets = p_entities as Entity[] ?? p_entities.ToArray();
    
			if (m_targets.Length == 0)
			{
				return;
			}

			// Every target must be a PointCloudEntity, because Cast throws on any other type.
			var pointClouds = m_targets.Cast<PointCloudEntity>().ToArray();
			m_pointCloudEntities = pointClouds.Select(p_pointCloud => p_pointCloud.PCAppearanceHandler).ToArray();
			m_pcAppearanceHandler = m_pointCloudEntities.First();

			// Changes to shape and automatic size call OnAppearanceChanged, so the size rows
			// follow the new values.
			m_shapeEditor.Init(m_pointCloudEntities, m_pointCloudEntities,
				Battlehub.Utils.Strong.MemberInfo<PCAppearanceHandler, PCAppearanceHandler.Appearance>(p_x => p_x.Shape),
				null, string.Empty, null, null, OnAppearanceChanged);

			m_automaticSizeEditor.Init(m_pointCloudEntities, m_pointCloudEntities,
				Battlehub.Utils.Strong.MemberInfo<PCAppearanceHandler, bool>(p_x => p_x.IsAutomaticSize), null,
				"Automatic size", null, null, OnAppearanceChanged);

			m_splatSize.Init(m_pointCloudEntities,
				Battlehub.Utils.Strong.MemberInfo<PCAppearanceHandler, float>(p_x => p_x.SplatSize), string.Empty,
				true);

			// A change of colour source calls UpdateColorUI to show or hide the gradient row.
			m_colorSourceEditor.Init(m_pointCloudEntities, m_pointCloudEntities,
				Battlehub.Utils.Strong
					.MemberInfo<PCAppearanceHandler, PCAppearanceHandler.ColorType>(p_x => p_x.Colors), null,
				string.Empty, null, null, UpdateColorUI);
			OnAppearanceChanged();
			UpdateColorUI();
			new ComponentOption(m_application, Feature.APPEARANCE, m_openContextMenu);
			// Subscribed only after the empty check, matching the guarded unsubscribe in
			// OnDeactivation.
			m_application.DataModel.Managers.PointClouds.EntitiesDataUpdated += OnAppearancePasted;
			m_componentBehaviour.SetMode(true, Theme.Default);
			// Added on each activation and removed in OnDeactivation, so repeated activations
			// leave the button with a single handler.
			m_activateGradient.onClick.AddListener(OpenColorGradient);
		}

		/// <summary>Callback when component is deactivate </summary>
		protected override void OnDeactivation()
		{
			// When activation returned early for an empty selection, nothing was subscribed, so
			// nothing is removed.
			if (m_targets.Length != 0)
			{
				m_targets = null;
				m_application.DataModel.Managers.PointClouds.EntitiesDataUpdated -= OnAppearancePasted;
			}
   
			m_activateGradient.onClick.RemoveAllListeners();
			m_componentBehaviour.SetMode(false, Theme.Disabled);
		}
		
		/// <summary>Callback when restriction changed </summary>
		/// <param name="p_isRestricted"> Restriction state </param>
		protected override void OnRestrictionChanged(bool p_isRestricted)
		{
			if (p_isRestricted)
			{
				m_componentBehaviour.SetMode(false, Theme.Disabled);
				return;
			}
			m_componentBehaviour.SetMode(true, Theme.Default);
		}

		/// <summary> Callback when appearance pasted </summary>
		/// <param name="p_entity"> Related entity </param>
		private void OnAppearancePasted(SceneEntity p_entity)
		{
			// Fires for any point cloud data update; p_entity is not checked, and both visibility
			// passes simply run again.
			OnAppearanceChanged();
			UpdateColorUI();
		}

		/// <summary> Open gradient color dialog </summary>
		private void OpenColorGradient()
		{
			var dialog =
				m_application.WindowManager.CreateDialogWindow(GRADIENT_COLOR_CMD);
			dialog.HeaderText = "Gradient Color";
			var gradientPicker = dialog.GetDialogContent<GradientPicker>().FirstOrDefault();
			// Seeds the picker with a gradient. A single selection uses the handler's gradient, or
			// m_defaultGradient if it equals a freshly built Gradient. A multiple selection with
			// differing gradients uses m_mixedGradient and otherwise follows the same rule.
			// m_mixedGradientValue is the value from the last UpdateColorUI pass.
			gradientPicker.Init(m_application.DataModel.Selection.Entities.Count() == 1
				? m_pcAppearanceHandler.Gradient.Equals(new Gradient())
					? m_defaultGradient
					: m_pcAppearanceHandler.Gradient
				: m_mixedGradientValue
					? m_mixedGradient
					: m_pcAppearanceHandler.Gradient.Equals(new Gradient())
						? m_defaultGradient
						: m_pcAppearanceHandler.Gradient, false);

			// Both events write the gradient to every selected handler, so edits apply to the
			// whole selection.
			gradientPicker.CurrentGradientChanged += OnCurrentGradientChanged;
			gradientPicker.GradientChanged += OnGradientChanged;
			// The picker's colour editor then opens its colour dialog through
			// CreateSelectColorDialog.
			gradientPicker.ColorEditor.Dialog = CreateSelectColorDialog;
		}

		/// <summary> Callback to create select color dialog </summary>
		/// <param name="p_content"> Content of the dialog </param>
		/// <returns> Select color dialog </returns>
		private Dialog CreateSelectColorDialog(out IColorDialog p_content)
		{
			var dialog = m_editor.CreateDialogWindow(CMD);
			dialog.HeaderText = "Select Color";
			p_content = dialog.Content.GetComponentInChildren<IColorDialog>();
			return dialog;
		}

		/// <summary>Callback when appearence changed </summary>
		private void OnAppearanceChanged()
		{
			// Update UI
			if (m_application.DataModel.Selection.Entities.Count() == 1)
			{
				// Single selection: the elliptical weighted shape hides both size rows, automatic
				// size shows only its toggle, and otherwise both rows are shown.
				if (m_pcAppearanceHandler.Shape == PCAppearanceHandler.Appearance.ELLIPTICAL_WEIGHTED)
				{
					m_automaticSize.SetActive(false);   
					m_splatSizeGb.SetActive(false);       
				}
				else if (m_pcAppearanceHandler.IsAutomaticSize)
				{
					m_automaticSize.SetActive(true);    
					m_splatSizeGb.SetActive(false);     
				}
				else
				{
					m_automaticSize.SetActive(true);    
					m_splatSizeGb.SetActive(true);
				}
			}	
			else if (m_shapeEditor.HasMixedValues())
			{
				// Several clouds with different shapes: both size rows are hidden.
				m_automaticSize.SetActive(false);      
				m_splatSizeGb.SetActive(false);  
			}
			else if (m_pcAppearanceHandler.Shape == PCAppearanceHandler.Appearance.ELLIPTICAL_WEIGHTED)
			{
				m_automaticSize.SetActive(false);      
				m_splatSizeGb.SetActive(false);         
			}
			else if (m_automaticSizeEditor.HasMixedValues())
			{
				// Shape agrees but automatic size differs across the selection, so both rows are
				// hidden.
				m_automaticSize.SetActive(false);      
				m_splatSizeGb.SetActive(false);         
			}
			else
			{
				m_automaticSize.SetActive(true);     
				// All values agree: splat size is editable only while automatic size is off.
				m_splatSizeGb.SetActive(!m_pcAppearanceHandler.IsAutomaticSize);
			}
			// Rebuilds the layout immediately, so the panel height matches the rows just shown or
			// hidden.
			LayoutRebuilder.ForceRebuildLayoutImmediate(transform.GetComponent<RectTransform>());
		}

		/// <summary>Callback when color UI updated </summary>
		private void UpdateColorUI()
		{
			if (m_application.DataModel.Selection.Entities.Count() == 1)
			{
				// The gradient row appears only when the colour source is a gradient.
				m_colorType.SetActive(m_pcAppearanceHandler.Colors == PCAppearanceHandler.ColorType.GRADIENT);
				if (m_pcAppearanceHandler.Colors == PCAppearanceHandler.ColorType.GRADIENT)
				{
					if (m_pcAppearanceHandler.Gradient.Equals(new UnityEngine.Gradient()))
					{
						// An unset gradient is replaced by the default on the handler itself, so
						// refreshing the UI also changes the data.
						m_pcAppearanceHandler.Gradient = m_defaultGradient;
						m_gradientImage.texture = m_pcAppearanceHandler.GradientTx;
						return;
					}
					
					m_gradientImage.texture = m_pcAppearanceHandler.GradientTx;
					
				}
			}
			else
			{
				if (m_colorSourceEditor.HasMixedValues())
				{
					// Colour sources differ across the selection, so no single gradient row can be
					// shown.
					m_colorType.SetActive(false);
				}
				else if (m_pcAppearanceHandler.Colors == PCAppearanceHandler.ColorType.AQUISITION_COLOR)
				{
					m_colorType.SetActive(false);
				}
				else
				{
					m_colorType.SetActive(true);
					// Mixed when any handler's gradient differs from the first handler's; the
					// preview then shows a texture built from m_mixedGradient.
					m_mixedGradientValue = !m_pointCloudEntities.All(p_p => p_p.Gradient.Equals(m_pcAppearanceHandler.Gradient));
					m_gradientImage.texture = m_mixedGradientValue ? GradientPicker.CalculateTexture(m_mixedGradient) : m_pcAppearanceHandler.GradientTx;
				}
			}
		}

		/// <summary> Callback when current gradient changed </summary>
		/// <param name="p_texture"> <see cref="Texture2D"/> of the gradient </param>
		/// <param name="p_gradient"> <see cref="Gradient"/> of the gradient </param>
		private void OnCurrentGradientChanged(Texture2D p_texture, UnityEngine.Gradient p_gradient)
		{
			foreach (var t in m_pointCloudEntities)
			{
				t.Gradient = p_gradient;
			}
			// The preview is read from the first handler's texture rather than from p_texture.
			m_gradientImage.texture = m_pcAppearanceHandler.GradientTx;
		}

		/// <summary> Callback when gradient changed </summary>
		/// <param name="p_texture"> <see cref="Texture2D"/> of the gradient </param>
		/// <param name="p_gradient"> <see cref="Gradient"/> of the gradient </param>
		private void OnGradientChanged(Texture2D p_texture, UnityEngine.Gradient p_gradient)
		{
			foreach (var t in m_pointCloudEntities)
			{
				t.Gradient = p_gradient;
			}
			m_gradientImage.texture = m_pcAppearanceHandler.GradientTx;
		}
	}
}
