using UnityEngine;
namespace RalmeTor.Studio
{

  // define here your custom components.
  // Note that gameobjects can not carry more than 1 instance of a script type
  public class CustomComponent : MonoBehaviour
  {
    /// <summary>
    /// Copied to the renderer every frame in Update. It is not part of either serializer.
    /// </summary>
    public bool showMesh = true;
    public int intParam = 3;
    public float floatParam = 1.2f;
    public string stringParam = "hello";
    public bool boolParam = true;
    public Color colorParam = Color.red;
    /// <summary>
    /// colorParam is saved with the scene, while colorValue is what the frame recorder syncs and
    /// what is drawn.
    /// </summary>
    public Color colorValue = Color.red;
    private MeshRenderer meshRenderer;

    /// <summary>
    /// The MeshRenderer is looked up once here. Update assumes one exists on the same GameObject.
    /// </summary>
    void Awake()
    {
      meshRenderer = GetComponent<MeshRenderer>();
    }

    void Update()
    {
      meshRenderer.enabled = showMesh;
      // Reading .material makes a per-object instance of the material, so the color change does
      // not spread to other objects.
      meshRenderer.material.color = colorValue;
    }

  }

  // an example of custom Singleton (can ony have 1 instance) but can be duplicated across scene games objects
  public class CustomSingleton : MonoBehaviour
  {
    /// <summary>
    /// frameId is sent per frame by CustomFrameSingletonRecorder, recordId once by
    /// CustomSingletonRecorder, and sceneName by the scene serializer.
    /// </summary>
    public int frameId;
    public string sceneName = "SceneName";
    public string recordId = "RecordId";
  }

}
