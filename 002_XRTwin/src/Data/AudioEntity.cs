/*
 * Represents a sound entity that makes sure a media feature is present and exposes that feature's
 * path through a property. When the scene part is configured, it keeps the MediaPlayer component
 * found on the part's game object for later use.
 */
using UnityEngine;
using XRTwin.Data;
using XRTwin.Data.Extensions;

namespace XRTwin.Data
{
    /// <summary>
    /// Represents an in-scene audio.
    /// </summary>
    public class AudioEntity : SceneEntity
    {
        public MediaPlayer MediaPlayer;

        #region ISceneEntity 
        public override EntityType EntityType => EntityType.SOUND;
        #endregion

        public string Path
        {
            get
            {
                // Reads and writes the path held by the media behaviour that ConfigureFeatures
                // ensures exists.
                this.TryGetBehaviour(Feature.MEDIA, out MediaBehaviour pb);
                return pb.path!;
            }
            set
            {
                this.TryGetBehaviour(Feature.MEDIA, out MediaBehaviour pb);
                pb.path = value;
            }
        }

        #region Constructor
        internal AudioEntity(IEntityManagerInternal p_manager) : base(p_manager) { }

        internal AudioEntity(IEntityManagerInternal p_manager, int p_id) : base(p_manager, p_id) { }
        #endregion

        #region ISceneEntity 
        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            // Adds the media feature only when it is absent, after the base features are in place.
            if (!this.HasFeature(Feature.MEDIA))
            {
                this.AddFeature(Feature.MEDIA);
            }
        }

        protected override void ConfigureScenePart(GameObject p_scenePart)
        {
            // Unity's GetComponent gives null when the part has no MediaPlayer, leaving this field
            // null.
            MediaPlayer = p_scenePart.GetComponent<MediaPlayer>();
        }
        #endregion
    }
}
