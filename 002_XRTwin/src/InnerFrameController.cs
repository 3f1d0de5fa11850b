/*
 * Shows either the full view or its preview icon, never both at once.
 */
using UnityEngine;

public class InnerFrameController : MonoBehaviour
{
	[SerializeField]
	private GameObject m_view = default;

	[SerializeField]
	private GameObject m_previewIcon = default;

	public void OnDisplay(bool isPreview)
	{
		m_view.SetActive(!isPreview);
		m_previewIcon.SetActive(isPreview);
	}
}
