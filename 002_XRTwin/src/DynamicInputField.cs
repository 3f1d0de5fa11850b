using GARTATRO.RuntimeEditor;
using GARTATRO.RuntimeEditor.Inspector;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class to manage dynamic size and scrollable Input field mode.
/// </summary>
public class DynamicInputField : MonoBehaviour
{
	/// <summary>
	/// Enum to determine the input field mode.
	/// </summary>
	enum InputFieldMode
	{
		SCROLLABLE,
		DYNAMIC
	}

	[SerializeField] private MonoBehaviour[] m_dynamicComponents;
	[SerializeField] private TMP_InputField m_inputField;
	[SerializeField] private int m_maxLineAmount;
	[SerializeField] private Scrollbar m_scrollbar;

	private ContentSizeEmitter m_sizeEmitter;

	public void OnEnable()
	{
		m_inputField.onValueChanged.AddListener((string args) =>
		{
			Refresh();
		});
		// Every enable starts in dynamic mode, whatever length the text had.
		ApplyMode(InputFieldMode.DYNAMIC);
	}

	/// <summary>
	/// Determine if the InputField reached the max size.
	/// </summary>
	/// <returns>True : if the size is the max. False : if not.</returns>
	private bool HasReachedMaxSize()
	{
		// A non-positive m_maxLineAmount means no limit, so the field never switches to scrolling.
		if (m_maxLineAmount <= 0)
			return false;

		if (string.IsNullOrEmpty(m_inputField.textComponent.text))
			return false;

		if (m_inputField.textComponent.textInfo == null)
			return false;

		// With a limit of 5, the field switches to scrolling once the text reaches a fifth line.
		return m_inputField.textComponent.textInfo.lineCount >= m_maxLineAmount;
	}

	/// <summary>
	/// Activate the dynamic mode.
	/// </summary>
	/// <param name="p_activate">True : the dynamic mode is used. False : the scrollable mode is used.</param>
	private void ActivateDynamicMode(bool p_activate)
	{
		foreach (var item in m_dynamicComponents)
			item.enabled = p_activate;
		m_scrollbar.gameObject.SetActive(!p_activate);
	}

	/// <summary>
	/// Activate the scrollable mode.
	/// </summary>
	/// <param name="p_activate">True : the scrollable mode is used. False : the dynamic mode is used.</param>
	private void ActivateScrollableMode(bool p_activate)
	{
		// Leaving scroll mode resets the scrollbar to 1 before hiding it.
		if (!p_activate)
			m_scrollbar.value = 1;
		m_scrollbar.gameObject.SetActive(p_activate);
		// In dynamic mode the scrollbar is unhooked from the input field.
		m_inputField.verticalScrollbar = p_activate ? m_scrollbar : null;
	}

	/// <summary>
	/// Apply the mode to the Input Field.
	/// </summary>
	/// <param name="p_mode">If SCROLLABLE : the scrollable mode is used. If DYNAMIC : the dynamic mode is used.</param>
	private void ApplyMode(InputFieldMode p_mode)
	{
		switch (p_mode)
		{
			case InputFieldMode.SCROLLABLE:
				ActivateDynamicMode(false);
				ActivateScrollableMode(true);
				break;

			case InputFieldMode.DYNAMIC:
				// Both calls set the scrollbar's active state; the second call's setting is the
				// one that holds.
				ActivateScrollableMode(false);
				ActivateDynamicMode(true);
				break;
		}
	}

	/// <summary>
	/// Refresh the inpute field : scrollbar value, size, choosing the mode.
	/// </summary>
	private void Refresh()
	{

		// The layout is refreshed first, then the mode is chosen from the line count.
		UIUtils.RefreshContentFitter(m_inputField.GetComponent<RectTransform>());
		m_scrollbar.value = 1;

		if (HasReachedMaxSize())
			ApplyMode(InputFieldMode.SCROLLABLE);
		else
			ApplyMode(InputFieldMode.DYNAMIC);
	}
}
