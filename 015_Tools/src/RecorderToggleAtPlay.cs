/*
 * Turns a serialized set of components and GameObjects off with one call and back on with the
 * other, skipping null entries.
 */
using System.Threading.Tasks;
using UnityEngine;

public class RecorderToggleAtPlay : MonoBehaviour
{
    [SerializeField] private MonoBehaviour[] m_componentsToToggle;
    [SerializeField] private GameObject[] m_gameObjectsToToggle;

    /// <summary>
    /// All work finishes synchronously, so the returned task is already complete.
    /// </summary>
    public virtual Task ApplyStateAtPlayStart()
    {
        foreach (var c in m_componentsToToggle) if (c != null) c.enabled = false;
        foreach (var go in m_gameObjectsToToggle) if (go != null) go.SetActive(false);

        return Task.CompletedTask;
    }

    public virtual Task RevertStateAtPlayStop()
    {
        // Every listed entry is switched on, whatever its state was before the apply call.
        foreach (var c in m_componentsToToggle) if (c != null) c.enabled = true;
        foreach (var go in m_gameObjectsToToggle) if (go != null) go.SetActive(true);
        return Task.CompletedTask;
    }
}
