/*
 * A scene entity of type VIDEO that makes sure it has the MEDIA feature. Its path is read and
 * written through the MediaBehaviour registered for that feature rather than being stored on the
 * entity. When its scene part is configured, it keeps a reference to the MediaPlayer component
 * found there.
 */
using UnityEngine;
using RalmeTor.Assembly;

namespace XRTwin.Data
{
    public class VideoEntity : SceneEntity
    {
        public MediaPlayer MediaPlayer;

        public override EntityType EntityType => EntityType.VIDEO;

        /// <summary>
        /// Location on user's media
        /// </summary>
        public string Path
        {
            get
            {
                // Depends on a MediaBehaviour being registered for MEDIA, the feature that
                // ConfigureFeatures adds when it is missing; the setter below has the same
                // dependency.
                this.TryGetBehaviour(Feature.MEDIA, out MediaBehaviour p_mediaBehaviour);
                return p_mediaBehaviour.path;
            }
            set
            {
                this.TryGetBehaviour(Feature.MEDIA, out MediaBehaviour p_mediaBehaviour);
                p_mediaBehaviour.path = value;
            }
        }

        internal VideoEntity(IEntityManagerInternal p_manager) : base(p_manager)
        {
        }

        internal VideoEntity(IEntityManagerInternal p_manager, int p_id) : base(p_manager, p_id)
        {
        }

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
            // Unity's GetComponent returns null when the scene part has no MediaPlayer, and in
            // that case the field is left null.
            MediaPlayer = p_scenePart.GetComponent<MediaPlayer>();
        }
    }
}
