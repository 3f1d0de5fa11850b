/*
 * Renders the assigned camera, or else the Camera on the same GameObject, once into a temporary
 * m_width by m_height render texture, then copies the result into a texture, writes it as a PNG to
 * p_path (creating the folder first) and destroys both textures.
 */
using System.IO;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Renders its camera into a texture and saves it as the project's PNG thumbnail.</summary>
    public class CameraCaptureThumbnailController : MonoBehaviour
    {
        [SerializeField] private Camera m_camera = null;
        [SerializeField] private int m_width = 256;
        [SerializeField] private int m_height = 256;

        public void CaptureThumbnail(string p_path)
        {
            Camera camera = m_camera != null ? m_camera : GetComponent<Camera>();
            var target = new RenderTexture(m_width, m_height, 24);
            RenderTexture previousTarget = camera.targetTexture;
            RenderTexture previousActive = RenderTexture.active;
            camera.targetTexture = target;
            camera.Render();
            // ReadPixels reads from RenderTexture.active, so the target must be made active first.
            // Both earlier targets are put back afterwards, so the camera and later reads behave
            // as before.
            RenderTexture.active = target;
            var image = new Texture2D(m_width, m_height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, m_width, m_height), 0, 0);
            image.Apply();
            camera.targetTexture = previousTarget;
            RenderTexture.active = previousActive;
            Directory.CreateDirectory(Path.GetDirectoryName(p_path));
            File.WriteAllBytes(p_path, image.EncodeToPNG());
            Destroy(target);
            Destroy(image);
        }
    }
}
