/*
 * Asset that stores three layer numbers and moves a GameObject and all its descendants between
 * them. Select and Unselect swap only objects already on the matching layer, so objects on other
 * layers are left alone. IgnoreSelection overwrites every layer, and RestoreSelection then returns
 * those objects to the default layer, not to their earlier layer.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "LayerLayout", menuName = "GARTATRO/Layer Layout", order = 3)]
public class LayerLayout :ScriptableObject
{
    [SerializeField] private int m_default;
    [SerializeField] int m_ignoreSelection;
    [SerializeField] int m_selectable;

    public int DefaultLayer => m_default; 
    public int IgnoreSelectionLayer => m_ignoreSelection; 
    public int SelectableLayer => m_selectable; 

    public void Select(GameObject p_root)
    {
        // Passing true also visits inactive descendants, and the returned array includes the
        // root's own Transform.
        Transform[] list = p_root.GetComponentsInChildren<Transform>(true);
        foreach (Transform t in list)
            if(t.gameObject.layer == m_default)
                t.gameObject.layer = m_selectable;
    }
    public void Unselect(GameObject p_root)
    {
        Transform[] list = p_root.GetComponentsInChildren<Transform>(true);
        foreach (Transform t in list)
            if (t.gameObject.layer == m_selectable)
                t.gameObject.layer = m_default;
    }

    public void IgnoreSelection(GameObject p_root)
    {
        Transform[] list = p_root.GetComponentsInChildren<Transform>(true);
        foreach (Transform t in list)
                t.gameObject.layer = m_ignoreSelection;
    }
    public void RestoreSelection(GameObject p_root)
    {
        Transform[] list = p_root.GetComponentsInChildren<Transform>(true);
        foreach (Transform t in list)
            if (t.gameObject.layer == m_ignoreSelection)
                t.gameObject.layer = m_default;
    }
    public void ForceDefault(GameObject p_root)
    {
        Transform[] list = p_root.GetComponentsInChildren<Transform>(true);
        foreach (Transform t in list)
            t.gameObject.layer = m_default;
    }
}
