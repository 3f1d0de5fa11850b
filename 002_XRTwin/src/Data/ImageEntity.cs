/*
 * Scene entity of type IMAGE. It guarantees a MEDIA feature, keeps its media path in the
 * MediaBehaviour and takes the MediaPlayer component from its scene object when the scene part is
 * configured.
 */
using UnityEngine;

namespace XRTwin.Data
{
    public class ImageEntity : SceneEntity
    {
        public MediaPlayer MediaPlayer;

        public override EntityType EntityType => EntityType.IMAGE;

        /// <summary>
        /// Hides Entity.Path: through an ImageEntity reference it reads the media path, and through
        /// an Entity reference it reads the hierarchy path.
        /// </summary>
        public string Path
        {
            get
            {
                TryGetBehaviour(Feature.MEDIA, out MediaBehaviour l_mediaBehaviour);
                return l_mediaBehaviour.path;
            }
            set
            {
                TryGetBehaviour(Feature.MEDIA, out MediaBehaviour l_mediaBehaviour);
                l_mediaBehaviour.path = value;
            }
        }
        internal ImageEntity(IEntityManagerInternal p_manager)
            : base(p_manager)
        { }

        internal ImageEntity(IEntityManagerInternal p_manager, int p_id)
            : base(p_manager, p_id)
        { }

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            if (!HasFeature(Feature.MEDIA))
            {
                AddFeature(Feature.MEDIA);
            }
        }

        protected override void ConfigureScenePart(GameObject p_scenePart)
        {
            MediaPlayer = p_scenePart.GetComponent<MediaPlayer>();
        }
    }
}
