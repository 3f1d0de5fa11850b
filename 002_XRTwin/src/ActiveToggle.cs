using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// set the text of the label based
/// on the value of the checkbox
/// </summary>
public class ActiveToggle : MonoBehaviour
{

    /// <summary>
    /// Set the text of the label based
    /// on the current value of the isOn
    /// property of the toggle
    /// </summary>
    /// <param name="p_t">The toggle.</param>
	public void SetLabel(Toggle p_t)
	{

		// Expects a Text component under the toggle; the label is rewritten on every call.
		p_t.GetComponentInChildren<Text>().text = p_t.isOn ? "ACTIVE" : "INACTIVE";

	}
}
