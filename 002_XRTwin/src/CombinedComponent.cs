using TMPro;
using UnityEngine;
using xde.csm.model;

/// <summary>
/// Displays the information of an object that is part of a merged group.
/// </summary>
public class CombinedComponent : MonoBehaviour
{

	[SerializeField]
	private TextMeshProUGUI m_textDescription;

	[SerializeField]
	private TextMeshProUGUI m_textName;

	/// <summary>
	/// Only the name varies; the description is always the same unmerge notice.
	/// </summary>
	public void SetTextSingleNodeName(string p_name)
	{

		m_textDescription.text = "This object is part of a merged group.\n To edit these properties, please unmerge";
		m_textName.text = p_name;
	}

}
