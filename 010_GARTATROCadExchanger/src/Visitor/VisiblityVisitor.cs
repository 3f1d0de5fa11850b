/*
 * Records, for each part, whether any instance referencing it is visible, based on the instances'
 * hidden-element property. A stack of entered instances tracks the innermost one. On leave,
 * visibility is recomputed from the new top, or reset to visible when the stack is empty. Parts
 * met with no enclosing instance are not recorded. Only the innermost instance counts, so a hidden
 * outer instance does not hide parts under a visible inner one.
 */
using System.Collections.Generic;
using cadex;

namespace GARTATRO.CadExchanger.Visitor
{
	public class VisiblityVisitor : ModelData_Model.VoidElementVisitor
	{
		public IReadOnlyDictionary<ModelData_Part, bool> PartVisiblityStates { get => m_partVisiblityStates; }

		public VisiblityVisitor() : base()
		{
			m_instances             = new Stack<ModelData_Instance>();
			m_partVisiblityStates   = new Dictionary<ModelData_Part, bool>();

			m_current               = null;
			m_isCurrentVisible      = true;
		}

		public override bool VisitEnter(ModelData_Instance p_instance)
		{
			m_current          = p_instance;
			m_isCurrentVisible = GetVisibilityState(m_current);
			m_instances.Push(p_instance);
			return true;
		}

		public override void VisitLeave(ModelData_Instance p_instance)
		{
			m_instances.Pop();
			m_current          = m_instances.Count > 0 ? m_instances.Peek() : null;
			m_isCurrentVisible = m_current == null || GetVisibilityState(m_current);
		}

		public override void Apply(ModelData_Part p_part)
		{
			if (m_current != null)
			{
				if (m_partVisiblityStates.ContainsKey(p_part))
				{
					// The OR makes a part visible if at least one referencing instance is visible:
					// hidden and then visible yields true, and it stays true.
					m_partVisiblityStates[p_part] |= m_isCurrentVisible;
				}
				else
				{
					m_partVisiblityStates[p_part] = m_isCurrentVisible;
				}
			}
		}

		private bool GetVisibilityState(ModelData_Instance p_instance)
		{
			ModelData_PropertyTable? properties = p_instance.Properties();
			bool isVisible = true;
			if (properties is not null)
			{
				int triState = 0;
				// A found value of 0 means visible and any nonzero value means hidden. A missing
				// property or table keeps the default of visible.
				if (properties.FindProperty(new Base_UTF16String(ModelData_PropertyTable.IsHiddenElementPropertyName()), ref triState))
				{
					isVisible = triState == 0;
				}
			}
			return isVisible;
		}

		private readonly Stack<ModelData_Instance>           m_instances;             // The stack of visited assemblies and instances.
		private readonly Dictionary<ModelData_Part, bool>    m_partVisiblityStates;   // Visibility states for parts.
		private          ModelData_Instance?                 m_current;
		private          bool                                m_isCurrentVisible;
	}
}
