/*
 * Turns image files into image entities, either from saved behaviour data or from files reported
 * by an image loader. For saved data, the media path is rebased onto AssetPath, keeping only the
 * file name. A loader attached through RegisterLoader triggers OnImageLoaded when a file arrives.
 * That handler opens a multi-creation operation, builds a player object from ImageReaderPrefab
 * under Source, adds the entity to the creation selection, and then cleans up the loader.
 * ImageReaderPrefab must be assigned before any image is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.Video;
using Action = System.Action;
using Object = UnityEngine.Object;

namespace XRTwin.Data
{
    public class ImageEntityManager : EntityManager<ImageEntity>
    {
        /// <summary>
        /// Instantiated once per image; it must be set before CreateImagePlayer runs.
        /// </summary>
        public GameObject ImageReaderPrefab { get; set; }


        public ImageEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration)
            : base(p_iconName, p_xrModelConfiguration, props: 500)
        {
        }

        protected override ImageEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            // Takes the first MEDIA behaviour; the as-cast yields null if that behaviour is not a
            // MediaBehaviour.
            MediaBehaviour mediaBehaviour =
                p_data.FirstOrDefault(p_behaviour => p_behaviour.Feature == Feature.MEDIA) as MediaBehaviour;
            // Rebasing example: a stored "old/dir/photo.png" becomes Path.Combine(AssetPath,
            // "photo.png"), so the file is looked up in the current asset folder.
            mediaBehaviour.path = Path.Combine(AssetPath, Path.GetFileName(mediaBehaviour.path));

            ImageEntity entity = new ImageEntity(this);
            entity.CopyFeature(p_data);
            return entity;
        }

        protected override ImageEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            ImageEntity entity = new ImageEntity(this);
            entity.BindScenePart(p_scenePart);
            return entity;
        }

        protected override ImageEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            MediaBehaviour mediaBehaviour =
                p_data.FirstOrDefault(p_behaviour => p_behaviour.Feature == Feature.MEDIA) as MediaBehaviour;
            mediaBehaviour.path = Path.Combine(AssetPath, Path.GetFileName(mediaBehaviour.path));

            ImageEntity entity = new ImageEntity(this, p_id);
            entity.CopyFeature(p_data);
            return entity;
        }

        private void OnImageLoaded(IResourceLoader p_resourceLoader)
        {
            // Loaders of any other type are ignored.
            if (p_resourceLoader is not ImageLoader imageLoader)
            {
                return;
            }

            BeginOperation(EntityOperation.MULTI_CREATION);
            // The new entity joins the selection of the creation operation opened just above,
            // before EndOperation closes it.
            m_creation.Selected.Add(CreateImageEntity(imageLoader.ImportedFilePath));
            EndOperation();
            // Cleanup runs last, after the image has been read into a texture.
            imageLoader.CleanUp();
        }

        private ImageEntity CreateImageEntity(string p_path)
        {
            // Only the file name of the imported path is kept; the image is read from AssetPath.
            string path = Path.Combine(AssetPath, Path.GetFileName(p_path));
            GameObject player = CreateImagePlayer(path);
            ImageEntity entity = CreateEntity(player, null) as ImageEntity;
            // The MediaPlayer is searched for on the object and its children.
            entity.MediaPlayer = player.GetComponentInChildren<MediaPlayer>();
            entity.Path = path;

            return entity;
        }

        public GameObject CreateImagePlayer(string p_path)
        {
            GameObject mediaPlayer = Object.Instantiate(ImageReaderPrefab, Source);
            mediaPlayer.name = "Image " + Path.GetFileNameWithoutExtension(p_path);

            MediaPlayer player = mediaPlayer.GetComponent<MediaPlayer>();
            player.MediaType = MediaPlayer.Media.IMAGE;

            Texture2D tex = LoadImage(p_path);
            Material material = player.ScreenMeshRenderer.material;
            // With a black base colour and white emission, the texture is shown through the
            // emission map rather than through lit albedo.
            material.color = Color.black;
            material.EnableKeyword("_EMISSION");
            material.SetTexture("_EmissionMap", tex);
            material.SetColor("_EmissionColor", Color.white);

            // The width is scaled by the aspect ratio: a 1920x1080 texture makes x about 1.78
            // times its prefab value, while y and z are kept.
            player.Screen.transform.localScale =
                new Vector3(player.Screen.transform.localScale.x * tex.width / tex.height,
                    player.Screen.transform.localScale.y,
                    player.Screen.transform.localScale.z);

            return mediaPlayer;
        }

        private Texture2D LoadImage(string p_path)
        {
            byte[] image = File.ReadAllBytes(p_path);
            // The 1x1 size is a placeholder; LoadImage resizes the texture to the decoded image.
            Texture2D tex = new Texture2D(1, 1);
            tex.LoadImage(image);
            return tex;
        }

        public override void RegisterLoader(IResourceLoader p_resourceLoader)
        {
            // Each RegisterLoader call needs a matching UnregisterLoader on the same loader to
            // detach the handler.
            p_resourceLoader.FileLoaded += OnImageLoaded;
        }

        public override void UnregisterLoader(IResourceLoader p_resourceLoader)
        {
            p_resourceLoader.FileLoaded -= OnImageLoaded;
        }
    }
}
