using UnityEngine;

namespace RalmeTor.Studio
{
	/// <summary>
	/// Base implementation with fixed defaults: thresholds on, 0.1 translation, 5 rotation, 0.1
	/// scale; setters ignore values so subclasses must override both accessors.
	/// </summary>
	public class GizmoManager : MonoBehaviour
	{
		#region Properties
		/// <summary>
		/// Is the gizmo currently transforming the selection ? i.e. it is moving/rotating.
		/// </summary>
		public virtual bool IsGizmoTransforming
		{
			get
			{
				// The base gizmo never reports transforming.
				return false;
			}
		}

		/// <summary>
		/// Is the gizmo in global space ?
		/// </summary>
		public virtual bool IsGizmoGlobal
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		/// <summary>
		/// Are the transform bound enabled ?
		/// </summary>
		public virtual bool GizmoUseThresholds
		{
			get
			{
				return true;
			}
			set
			{
			}
		}

		/// <summary>
		/// The translation lower bound
		/// </summary>
		public virtual float GizmoTranslationThreshold
		{
			get
			{
				return 0.1f;
			}
			set
			{
			}
		}

		/// <summary>
		/// The rotation lower bound
		/// </summary>
		public virtual float GizmoRotationThreshold
		{
			get
			{
				return 5.0f;
			}
			set
			{
			}
		}

		/// <summary>
		/// The scale lower bound
		/// </summary>
		public virtual float GizmoScaleThreshold
		{
			get
			{
				return 0.1f;
			}
			set
			{
			}
		}
		#endregion

		#region API functions
		/// <summary>
		/// When using externalKinematicsManager, call this when the gizmo starts transforming
		/// </summary>
		public virtual void StartGizmoTransforming()
		{
		}

		/// <summary>
		/// When using externalKinematicsManager, call this when the gizmo stops transforming
		/// </summary>
		public virtual void StopGizmoTransforming()
		{
		}
		#endregion
	}
}
