/*
 * Adapts an OctopclRaycastScene to the IRaycastEngine interface. RaycastAll queries the scene
 * under the scene's own instance ID and turns each hit into a UniversalRaycastHit. Raycast takes
 * the nearest of those hits. The active flag is only stored and exposed through IsActive.
 */
using System.Collections.Generic;
using GARTATRO.RuntimeEditor;
using cysario.unity;
using System.Linq;
using UnityEngine;

namespace XRTwin
{
	/// <summary>
	/// Octopcl raycast handler override, overriding the default one.
	/// </summary>
	public class OctopclRaycastEngine : IRaycastEngine
	{
		private bool m_isActive;

		private int m_uid;

		private OctopclRaycastScene m_octopclRaycastScene;

		public bool IsActive => m_isActive;

		public OctopclRaycastEngine(OctopclRaycastScene p_octopclRaycastScene)
		{
			m_isActive = false;
			m_octopclRaycastScene = p_octopclRaycastScene;
			// The ID is read once here and passed on every query made through this engine.
			m_uid = m_octopclRaycastScene.GetInstanceID();
		}

		public void SetActive(bool p_active)
		{
			m_isActive = p_active;
		}

		public bool Raycast(Vector3 p_origin, Vector3 p_direction, out UniversalRaycastHit p_hit, float p_maxDistance = float.PositiveInfinity)
		{
			// Origin and direction are filled in before the query, so a miss still returns them in
			// p_hit.
			p_hit = new UniversalRaycastHit(){origin =  p_origin , direction = p_direction};

			List<UniversalRaycastHit> l_hits = RaycastAll(p_origin, p_direction, p_maxDistance);
			if (l_hits.Count == 0)
			{
				return false;
			}

			// Nearest hit wins. For example, distances 5, 2 and 9 return the hit at 2.
			p_hit = l_hits.OrderBy(l_hit => l_hit.distance).First();

			return true;
		}

		public List<UniversalRaycastHit> RaycastAll(Vector3 p_origin, Vector3 p_direction, float p_maxDistance = float.PositiveInfinity)
		{
			// Scene hits carry no triangle data, so triangleIndex is set to -1 and the barycentric
			// coordinate to null. The collider is looked up on the hit transform, and it is null
			// when that object has none.
			return m_octopclRaycastScene.Raycast(m_uid, p_origin, p_direction, p_maxDistance)
				.Select(l_hitInfo => new UniversalRaycastHit()
				{
					origin = p_origin,
					direction = p_direction,
					transform =  l_hitInfo.transform,
					point = l_hitInfo.point,
					normal = l_hitInfo.normal,
					distance = l_hitInfo.distance,
					triangleIndex = -1,
					collider = l_hitInfo.transform.GetComponent<Collider>(),
					barycentricCoordinate = null
				})
				.ToList();
		}
	}
} // end of XRTwin namespace
