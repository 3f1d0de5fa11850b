/*
 * Turns imported video files into entities that are backed by a player object instantiated from a
 * prefab. A registered loader raises FileLoaded. OnVideoLoaded then builds the player, wraps it as
 * an entity, selects it inside a multi-creation operation and cleans up the loader. When entities
 * are rebuilt from data, each media path is rewritten to point into AssetPath. Cloning reconnects
 * the MediaPlayer to the clone's own VideoPlayer. VideoReaderPrefab must be set before any player
 * is created.
 */
using LS.IO;
using LS.Media;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.DesignSystem;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;
using XRTwin.NetworkSynchronizer;

namespace XRTwin.Data
{
    public class VideoEntityManager : EntityManager<VideoEntity>
    {
        public GameObject VideoReaderPrefab { get; set; }

        public VideoEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName, p_xrModelConfiguration, 500)
        {
        }

        /// <summary>
        /// Takes the first MEDIA behaviour and keeps only its file name under AssetPath. For
        /// example, "/old/dir/clip.mp4" becomes Path.Combine(AssetPath, "clip.mp4"). This edits the
        /// behaviour object in the list itself, before its features are copied.
        /// </summary>
        protected override VideoEntity CreateEntityFromData(System.Collections.Generic.List<Behaviour> p_data)
        {
            MediaBehaviour l_template = p_data.FirstOrDefault(p_behaviour => p_behaviour.Feature == Feature.MEDIA) as MediaBehaviour;
            l_template.path = Path.Combine(AssetPath, Path.GetFileName(l_template.path));

            var l_entity = new VideoEntity(this);
            l_entity.CopyFeature(p_data);
            return l_entity;
        }

        protected override VideoEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            VideoEntity l_entity = new VideoEntity(this);
            l_entity.BindScenePart(p_scenePart);

            return l_entity;
        }

        /// <summary>
        /// Uses the same AssetPath rewrite as CreateEntityFromData and keeps the given id.
        /// </summary>
        protected override VideoEntity CreateEntityForceId(System.Collections.Generic.List<Behaviour> p_data, int p_id)
        {
            MediaBehaviour l_template = p_data.FirstOrDefault(p_behaviour => p_behaviour.Feature == Feature.MEDIA) as MediaBehaviour;
            l_template.path = Path.Combine(AssetPath, Path.GetFileName(l_template.path));

            VideoEntity l_entity = new VideoEntity(this, p_id);
            l_entity.CopyFeature(p_data);
           
            return l_entity;
        }

        /// <summary>
        /// After the base copy, the clone's MediaPlayer is pointed at the VideoPlayer on the clone.
        /// Both components must be on the clone's root object.
        /// </summary>
        protected override GameObject CloneScenePart(GameObject p_scenePart)
        {
            GameObject l_gameObject = base.CloneScenePart(p_scenePart);
            MediaPlayer l_mediaPlayer = l_gameObject.GetComponent<MediaPlayer>();
            VideoPlayer l_videoPlayer = l_gameObject.GetComponent<VideoPlayer>();
            l_mediaPlayer.VideoPlayer = l_videoPlayer;

            return l_gameObject;
        }

        /// <summary>
        /// Ignores loaders that are not VideoLoader. The new entity is added to the selection
        /// inside the MULTI_CREATION bracket, and the loader is cleaned up only after the operation
        /// has ended.
        /// </summary>
        private void OnVideoLoaded(IResourceLoader p_resourceLoader)
        {
            if (p_resourceLoader is not VideoLoader l_loader)
            {
                return;
            }

            BeginOperation(EntityOperation.MULTI_CREATION);
            m_creation.Selected.Add(CreateVideoEntity(l_loader));

            EndOperation();
            l_loader.CleanUp();
        }

        /// <summary>
        /// Path is set to the loader's imported path as given, while the player's url uses the
        /// AssetPath-combined form.
        /// </summary>
        private VideoEntity CreateVideoEntity(VideoLoader p_videoLoader)
        {
            GameObject l_gameObject = CreateVideoPlayer(p_videoLoader.ImportedFilePath);
            VideoEntity l_entity = CreateEntity(l_gameObject) as VideoEntity;
            l_entity.MediaPlayer = l_gameObject.GetComponentInChildren<MediaPlayer>();
            l_entity.Path = p_videoLoader.ImportedFilePath;

            return l_entity;
        }

        /// <summary>
        /// The player reads from AssetPath plus the file name, not from p_path itself. It renders
        /// into the screen renderer's emission map. With a black base colour and white emission,
        /// only the video frame shows. Prepare starts loading while playOnAwake stays false.
        /// </summary>
        public GameObject CreateVideoPlayer(string p_path)
        {
            string l_path = Path.Combine(AssetPath, Path.GetFileName(p_path));

            // MediaPlayer is fetched from the same object that receives the VideoPlayer, so it
            // must sit on the prefab's root object.
            GameObject l_gameObject = UnityEngine.Object.Instantiate(VideoReaderPrefab, Source);

            l_gameObject.name = $"Video {Path.GetFileNameWithoutExtension(p_path)}";
            VideoPlayer l_videoPlayer = l_gameObject.AddComponent<VideoPlayer>();
            MediaPlayer l_mediaPlayer = l_videoPlayer.GetComponent<MediaPlayer>();
            l_mediaPlayer.VideoPlayer = l_videoPlayer;

            l_videoPlayer.playOnAwake = false;
            l_videoPlayer.renderMode = VideoRenderMode.MaterialOverride;
            l_videoPlayer.targetMaterialRenderer = l_mediaPlayer.ScreenMeshRenderer;
            l_videoPlayer.targetMaterialProperty = "_EmissionMap";
            l_videoPlayer.url = l_path;
            l_videoPlayer.Prepare();

            Material l_videoMaterial = l_mediaPlayer.ScreenMeshRenderer.material;
            l_videoMaterial.color = Color.black;
            l_videoMaterial.EnableKeyword("_EMISSION");
            l_videoMaterial.SetColor("_EmissionColor", Color.white);

            // Only the x scale is stretched, by 1920/1080, so a screen scaled 1 by 1 becomes about
            // 1.78 by 1, a 16:9 shape.
            l_mediaPlayer.Screen.transform.localScale = new Vector3(l_mediaPlayer.Screen.transform.localScale.x * 1920 / 1080,
                                                                          l_mediaPlayer.Screen.transform.localScale.y,
                                                                          l_mediaPlayer.Screen.transform.localScale.z);
            return l_gameObject;
        }

        /// <summary>
        /// Play and Stop expect a VideoEntity. They use an "as" cast with no check.
        /// </summary>
        public void Play(Entity p_entity)
        {
            (p_entity as VideoEntity).MediaPlayer.Play();
        }

        public void Stop(Entity p_entity)
        {
            (p_entity as VideoEntity).MediaPlayer.Stop();
        }

        /// <summary>
        /// Each registration adds one handler, so registering the same loader twice makes
        /// OnVideoLoaded run twice per file. UnregisterLoader must be called with the same loader
        /// to detach it.
        /// </summary>
        public override void RegisterLoader(IResourceLoader p_resourceLoader)
        {
            p_resourceLoader.FileLoaded += OnVideoLoaded;
        }

        public override void UnregisterLoader(IResourceLoader p_resourceLoader)
        {
            p_resourceLoader.FileLoaded -= OnVideoLoaded;
        }
    }
}
