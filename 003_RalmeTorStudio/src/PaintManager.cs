/*
 * A Unity component that, on Awake, finds the scene's XdeScene and subscribes to its simulation
 * state change event, and that offers static helpers taking a Transform for paint nozzles and
 * paint textures.
 */
using UnityEngine;

namespace RalmeTor.Studio
{
    public class PaintManager : MonoBehaviour
{
    public Material paintMaterial;
    public Color paintColor;

    RalmeTor.Core.XdeScene xdeScene;

    void Awake()
    {
        // FindObjectOfType returns null if no XdeScene is active, so one must exist before this
        // Awake runs.
        xdeScene = FindObjectOfType<RalmeTor.Core.XdeScene>();
        xdeScene.SimulationStateChangedEvent += SimulationStateChangedEvent;
    }
    

    /// <summary>
    /// Registered in Awake, and receives each new simulation state raised by XdeScene.
    /// </summary>
    void SimulationStateChangedEvent(RalmeTor.Core.SIMULATION_STATE state)
    {
    }

    public static bool IsPaintNozzle(Transform target)
    {
        return false;
    }

    public static bool IsPaintTexture(Transform target)
    {
        return false;
    }

    public static void AddPaintNozzle(Transform target)
    {
        
    }

    public static void RemovePainNozzle(Transform target)
    {
        
    }

    public void AddPaintTexture(Transform target)
    {
    }

    public static void RemovePaintTexture(Transform target)
    {

    }

    public static bool IsTextureMobile(Transform target)
    {
        return false;
    }

    public static void SetTextureMobile(Transform target, bool isMobile)
    {

    }

}
}
