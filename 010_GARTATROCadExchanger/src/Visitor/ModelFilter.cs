using System.Collections.Generic;
using cadex;

namespace GARTATRO.CadExchanger.Visitor
{
	/// <summary>
	/// The ModelFilter class contains common functionality for processing parts in an input model
	/// in order to generate a filtered output model.
	/// </summary>
	public abstract class ModelFilter : ModelData_Model.VoidElementVisitor
	{
		/// <summary>
		/// Returns the output model as a collection of root parts.
		/// </summary>
		public IReadOnlyList<ModelData_Part> Roots { get => m_rootParts; }

		/// <summary>
		/// Progress scope used to report filtering progress.
		/// </summary>
		public Base_ProgressScope? ProgressScope { get; set; }

		/// <summary>
		/// Verbosity flag.
		/// </summary>
		public bool IsVerbose { get; set; }

		/// <summary>
		/// Collects filtered parts and rebuilds the hierarchy by pointing each input instance at
		/// its filtered part.
		/// </summary>
		protected ModelFilter()
		{
			m_rootParts      = new List<ModelData_Part>();
			m_instances      = new Stack<ModelData_Instance>();
			m_filteredParts  = new Dictionary<ModelData_Part, ModelData_Part>();
			m_current        = null;
			IsVerbose        = false;
		}

		/// <summary>
		/// Initializes the progress range based on the number of parts in the input model.
		/// </summary>
		public void SetProgressRange(ModelData_Model p_model)
		{
			var counter = new ModelCounter();
			p_model.Accept(counter);
			// One progress unit per visited part, matching the 1f step each Apply call consumes.
			ProgressScope.SetRange(0f, (float)counter.Parts);
		}

		#region ModelData_Model.ElementVisitor
		/// <summary>
		/// Enters the specified instance.
		/// </summary>
		/// <param name="p_instance">The input instance.</param>
		/// <returns>True to process the instance's child element.</returns>
		public override bool VisitEnter(ModelData_Instance p_instance)
		{
			m_current = p_instance;
			m_instances.Push(p_instance);
			return true;
		}

		/// <summary>
		/// Leaves the specified instance.
		/// </summary>
		/// <param name="p_instance">The input instance.</param>
		public override void VisitLeave(ModelData_Instance p_instance)
		{
			m_instances.Pop();
			// Restores the enclosing instance so parts after a nested instance attach to the right
			// parent; null means parts become roots.
			m_current = m_instances.Count > 0 ? m_instances.Peek() : null;
		}
		#endregion

		/// <summary>
		/// Filters the specified part and registers the result
		/// in the output model as a root part or as a child of
		/// the current instance, depending on the current level of nesting.
		/// </summary>
		/// <param name="p_part">The specified part.</param>
		public override void Apply(ModelData_Part p_part)
		{
			using (var progressScope = new Base_ProgressScope(ProgressScope, 1f))
			{
				// A part seen before under an instance reuses its filtered copy, so shared parts
				// are filtered only once.
				if (m_filteredParts.ContainsKey(p_part) && m_current != null)
				{
					m_current.SetReference(m_filteredParts[p_part]);
				}
				else
				{
					ModelData_Part filteredResult = Filter(p_part);
					if (m_current != null)
					{
						// Add throws on a duplicate key, which cannot happen here because the
						// lookup above handled parts already stored.
						m_filteredParts.Add(p_part, filteredResult);
						// Clears the configuration name before setting the new reference.
						m_current.SetReferenceConfigurationName(new Base_UTF16String(""));
						m_current.SetReference(filteredResult);
					}
					else
					{
						// Root parts are not stored in the map, so a part reached again at the
						// root level is filtered again.
						m_rootParts.Add(filteredResult);
					}
				}
			}
		}

		/// <summary>
		/// Processes the specified part.
		/// </summary>
		/// <param name="p_part">The specified part.</param>
		/// <remarks>
		/// You need to clone the specified part prior to modifying its representations.
		/// Otherwise, the changes you make will be applied to a model you have read from.
		/// </remarks>
		protected abstract ModelData_Part Filter(ModelData_Part p_part);

		private readonly List<ModelData_Part>                m_rootParts;         // The output model as a collection of root parts.
		private readonly Stack<ModelData_Instance>           m_instances;         // The stack of input instances.
		private readonly Dictionary<ModelData_Part, ModelData_Part> m_filteredParts;     // The map used to reuse the filtered parts.
		private ModelData_Instance?                               m_current;
	}
}
