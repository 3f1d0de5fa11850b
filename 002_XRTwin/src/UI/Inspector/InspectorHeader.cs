/*
 * Inspector header for the selected entities: visibility toggle, name editor and type icon.
 * OnActivation binds the controls to the targets and picks an icon with GetIcon, which also caches
 * the chosen icon pair in m_currentIcon. OnDeactivation and restricted mode then reuse that cached
 * pair's disabled sprite. Flipping the toggle sets visibility on every target.
 */
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin.UI.Inspector
{
	public class InspectorHeader : InspectorEditor
	{
		[SerializeField] private XRToggle m_isActiveEditor;
		[SerializeField] private StringEditor m_stringEditor;
		[SerializeField] private Image m_icon;
		[SerializeField] private IconLibrary m_library;

		[SerializeField] private ComponentBehaviour m_baseBehaviour;
		[SerializeField] private ComponentBehaviour m_combinedBehaviour;

		private Battlehub.RTCommon.IRTE m_editor;

		private InspectorSprite m_currentIcon;

		private Entity[] m_targets;

		private void Awake()
		{
			m_editor = Battlehub.RTCommon.IOC.Resolve<Battlehub.RTCommon.IRTE>();
			m_editor.Object.ComponentAdded += OnComponentAdded;
			m_isActiveEditor.onValueChanged.AddListener(OnVisibilityValueChange);
		}

		private void OnDestroy()
		{
			if (m_editor?.Object != null) m_editor.Object.ComponentAdded -= OnComponentAdded;
		}

		protected override void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index = 0)
		{
			// An array argument is used as is, and any other sequence is copied. An empty
			// selection only clears the icon and returns, leaving the toggle and name editor
			// untouched.
			m_targets = p_entities as Entity[] ?? p_entities.ToArray();
			if (m_targets.Length == 0)
			{
				m_currentIcon = null;
				m_icon.sprite = null;
				return;
			}

			var l_targets = m_targets.OfType<object>().ToArray();

			if (m_targets is {Length: not 0})
			{
				// The toggle can be used only if every target's parent is visible. A target with
				// no parent counts as visible.
				m_isActiveEditor.interactable = m_targets.All(p_entity => p_entity.Parent?.IsVisible ?? true);
			}

			// Without notify, so showing the current state does not call OnVisibilityValueChange
			// and write visibility back to the entities.
			m_isActiveEditor.SetOnWithoutNotify(m_targets.All(p_entity => p_entity.IsVisible));
			m_stringEditor.enabled = true;
			m_stringEditor.SetState(true);
			// The name editor edits the Name member of all targets at once, using the object array
			// built above.
			m_stringEditor.Init(l_targets,
				Battlehub.Utils.Strong.MemberInfo<SceneEntity, string>(p_entity => p_entity.Name), string.Empty);
			m_icon.sprite = GetIcon(m_targets);
		}

		private bool CheckCanRename(Entity[] p_entities)
		{
			return p_entities.All(p_entity => p_entity.InspectorConfiguration.canRename);
		}

		private bool CheckCanHide(Entity[] p_entities)
		{
			return p_entities.All(p_entity => p_entity.InspectorConfiguration.canHide);
		}

		protected override void OnDeactivation()
		{
			if (m_currentIcon != null) m_icon.sprite = m_currentIcon.disabled;
			m_stringEditor.enabled = false;
			m_stringEditor.SetState(false);
		}

		protected override void OnRestrictionChanged(bool p_isRestricted)
		{
			var l_theme = p_isRestricted ? GARTATRO.RuntimeEditor.Theme.DarkTheme : GARTATRO.RuntimeEditor.Theme.DefaultTheme;
			// If any target is combined, the combined behaviour is always locked with the dark
			// theme, whatever the restriction.
			if (m_targets.Any(p_entity => p_entity.IsCombined))
				m_combinedBehaviour.SetMode(false, GARTATRO.RuntimeEditor.Theme.DarkTheme);
			else
				m_baseBehaviour.SetMode(!p_isRestricted, l_theme);
			m_stringEditor.SetState(!p_isRestricted && CheckCanRename(m_targets));
			// In restricted mode the toggle is always shown. Otherwise it is shown only if every
			// target allows hiding.
			m_isActiveEditor.gameObject.SetActive(p_isRestricted || CheckCanHide(m_targets));
			m_icon.sprite = m_targets.Length == 0 ? null : p_isRestricted ? m_currentIcon.disabled : GetIcon(m_targets);
		}

		private void OnVisibilityValueChange(bool p_value)
		{
			foreach (var l_entity in m_targets) l_entity.SetVisibility(p_value);
		}

		private Sprite GetIcon(Entity[] p_entities)
		{
			var l_first = p_entities[0];
			// Targets that share one EntityType use the first one's icon, and mixed types fall
			// back to "Node". In both cases the first target's visibility picks the sprite, so a
			// hidden first entity gives the disabled variant.
			if (p_entities.All(p_entity => p_entity.EntityType == l_first.EntityType))
			{
				m_currentIcon = m_library.FetchInspector(l_first.Icon);
				if (!l_first.IsVisible) return m_currentIcon.disabled;
				return m_currentIcon.enabled;
			}

			m_currentIcon = m_library.FetchInspector("Node");
			if (!l_first.IsVisible) return m_currentIcon.disabled;
			return m_currentIcon.enabled;
		}

		private void OnComponentAdded(Battlehub.RTCommon.ExposeToEditor p_obj, Component p_component)
		{
		}
	}
}
