/*
 * Shows how to drive two WidgetToggle components. On start, the transform toggle is set to index 2
 * through the no-notify setter, and the POV toggle is activated, subscribed to and set to index 0.
 * The subscription made in Start is removed in OnDestroy.
 */
using System.Collections;
using GARTATRO.RuntimeEditor;
using UnityEngine;

public class ExampleToggleUse : MonoBehaviour
{
    [SerializeField]WidgetToggle m_toggleTransform;
    [SerializeField]WidgetToggle m_togglePOV;
    
    void Start()
    {
        // Example 1
        m_toggleTransform.SetCurrentToggleWhitoutNotify(2);
        // Example 2
        m_togglePOV.gameObject.SetActive(true);
        ListenPOV(true);
        m_togglePOV.SetCurrentToggleWhitoutNotify(0);
    }

    /// <summary>
    /// Undoes the subscription made in Start so the widget keeps no handler pointing at this
    /// destroyed component.
    /// </summary>
    void OnDestroy() => ListenPOV(false);
    

    void ListenPOV(bool isListening)
    {
        if (isListening)
            m_togglePOV.ToggleItemChanged += OnChanged;
        else 
            m_togglePOV.ToggleItemChanged -= OnChanged;
    }

    void OnChanged(int p_index)
    {
        Debug.Log($"<color=yellow>Test Widget</color> Toggle value changed to {p_index}");
    }
    /// <summary>
    /// Waits five seconds, selects index 1 through the notifying setter, then makes index 2
    /// non-interactable.
    /// </summary>
    IEnumerator ChangeWithNotify()
    {
        yield return new WaitForSeconds(5);
        m_toggleTransform.SetCurrentToggle(1);
        m_toggleTransform.SetInteractableToggle(2, false);
    }
}
