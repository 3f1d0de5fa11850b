// Interact's own code, missing from the first commit: the scene's physics-interaction manager as
// XRTwin uses it, with its screenshot tool (folder and saved event), its painter and its ruler.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Interact.Simulation
{
    /// <summary>One per scene (Instance); its tools are cleaned when a simulation or a replay ends.</summary>
    public class InteractPhysicsManager : MonoBehaviour
    {
        public static InteractPhysicsManager Instance { get; private set; }

        public Screener Screener { get; } = new Screener();
        public Painter Painter { get; } = new Painter();
        public Ruler Ruler { get; } = new Ruler();

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }
    }

    /// <summary>Takes screenshots into FolderPath; ScreenshotSaved gives the saved file's path.</summary>
    public class Screener
    {
        public string FolderPath { get; set; }
        public event Action<string> ScreenshotSaved;
    }

    /// <summary>The paint strokes drawn on objects during a simulation.</summary>
    public class Painter
    {
        public List<GameObject> Paintings { get; } = new List<GameObject>();

        public void CleanAllPaintings()
        {
            foreach (GameObject l_painting in Paintings)
                if (l_painting != null)
                    UnityEngine.Object.Destroy(l_painting);
            Paintings.Clear();
        }
    }

    /// <summary>The measures taken during a simulation.</summary>
    public class Ruler
    {
        public List<GameObject> Measures { get; } = new List<GameObject>();

        public void DeleteAllMeasures()
        {
            foreach (GameObject l_measure in Measures)
                if (l_measure != null)
                    UnityEngine.Object.Destroy(l_measure);
            Measures.Clear();
        }
    }
}
