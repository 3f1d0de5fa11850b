/*
 * Builds and plays audio entities, which come from stored behaviour data, from existing scene
 * objects, or from files that a resource loader delivers. When built from data, the MEDIA
 * behaviour's path is first rewritten to point into AssetPath. A file delivered by a loader
 * reaches OnAudioLoaded, which RegisterLoader subscribes to FileLoaded. That callback builds a
 * GameObject holding an AudioSource and a MediaPlayer, whose clip loads in the background through
 * UnityWebRequest. It then records the new entity as selected inside a MULTI_CREATION operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace XRTwin.Data
{
    public class AudioEntityManager : EntityManager<AudioEntity>
    {
        public AudioEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration) : base(p_iconName, p_xrModelConfiguration, 500)
        {
        }

        protected override AudioEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            MediaBehaviour l_behaviour = p_data.FirstOrDefault(p_behaviour => p_behaviour.Feature == Feature.MEDIA) as MediaBehaviour;
            // Only the file name survives and the directory is replaced by AssetPath, so a stored
            // "C:/old/song.wav" becomes AssetPath/song.wav.
            l_behaviour.path = Path.Combine(AssetPath, Path.GetFileName(l_behaviour.path));

            AudioEntity l_e = new AudioEntity(this);
            l_e.CopyFeature(p_data);

            return l_e;
        }

        protected override AudioEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            AudioEntity l_e = new AudioEntity(this);
            l_e.BindScenePart(p_scenePart, false);
            return l_e;
        }

        protected override AudioEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            MediaBehaviour l_mediaBehaviour = p_data.FirstOrDefault(p_behaviour => p_behaviour.Feature == Feature.MEDIA) as MediaBehaviour;
            // Same path rewrite as CreateEntityFromData, so a forced id does not change where the
            // media file is looked up.
            l_mediaBehaviour.path = Path.Combine(AssetPath, Path.GetFileName(l_mediaBehaviour.path));

            AudioEntity l_e = new AudioEntity(this, p_id);
            l_e.CopyFeature(p_data);

            return l_e;
        }

        protected override GameObject CloneScenePart(GameObject p_scenePart)
        {
            // The clone's MediaPlayer is pointed at the AudioSource found on the clone itself, so
            // each copy drives its own source rather than being left with whatever reference the
            // cloning produced.
            var l_cloned = base.CloneScenePart(p_scenePart);
            var l_clonedPlayer = l_cloned.GetComponent<MediaPlayer>();
            var l_clonedSource = l_cloned.GetComponent<AudioSource>();
            l_clonedPlayer.AudioPlayer = l_clonedSource;
            return l_cloned;
        }


        #region Loader Callbacks
        void OnAudioLoaded(IResourceLoader p_resourceLoader)
        {
            // Loaders of any other type share the FileLoaded event but are ignored here.
            if (p_resourceLoader is not AudioLoader l_audioLoader)
                return;

            // The creation sits between BeginOperation and EndOperation so it is grouped as one
            // MULTI_CREATION. The loader is cleaned up only afterwards, because CreateEntity still
            // reads its ImportedFilePath.
            BeginOperation(EntityOperation.MULTI_CREATION);
            m_creation.Selected.Add(CreateEntity(l_audioLoader));
            EndOperation();
            l_audioLoader.CleanUp();
        }
        AudioEntity CreateEntity(AudioLoader p_audioLoader)
        {
            GameObject l_gameObject = CreateAudioPlayer(p_audioLoader.ImportedFilePath);
            // Base CreateEntity with a null parent makes the entity a root, and the result is cast
            // back to AudioEntity.
            AudioEntity l_audioEntity = CreateEntity(l_gameObject, null) as AudioEntity;
            l_audioEntity.MediaPlayer = l_gameObject.GetComponentInChildren<MediaPlayer>();
            l_audioEntity.Path = p_audioLoader.ImportedFilePath;
            return l_audioEntity;
        }
        #endregion Loader Callbacks

        #region Factory



        public GameObject CreateAudioPlayer(string p_path)
        {
            var l_path = Path.Combine(AssetPath, Path.GetFileName(p_path));
            var l_go = new GameObject();
            l_go.name = "Audio " + Path.GetFileNameWithoutExtension(p_path);
            var l_source = l_go.AddComponent<AudioSource>();
            // The load is discarded rather than awaited, so the GameObject is returned at once and
            // the source's clip stays unset until the request finishes.
            _ = GetAudioClip(l_path, l_source);
            l_go.AddComponent<MediaPlayer>().AudioPlayer = l_source;
            return l_go;
        }
        private async Task GetAudioClip(string p_path, AudioSource p_audioSource)
        {
            AudioType l_audioType = AudioType.UNKNOWN;

            // The match is exact and case-sensitive on the extension including its dot, so ".MP3"
            // or any unlisted extension leaves AudioType.UNKNOWN.
            switch (Path.GetExtension(p_path))
            {
                case ".wav":
                    l_audioType = AudioType.WAV;
                    break;
                case ".ogg":
                    l_audioType = AudioType.OGGVORBIS;
                    break;
                case ".aiff":
                    l_audioType = AudioType.AIFF;
                    break;
                case ".acc":
                    l_audioType = AudioType.ACC;
                    break;
                case ".mp3":
                    l_audioType = AudioType.MPEG;
                    break;
                case ".mp2":
                    l_audioType = AudioType.MPEG;
                    break;
            }

            using (UnityWebRequest l_wr = UnityWebRequestMultimedia.GetAudioClip(p_path, l_audioType))
            {
                l_wr.SendWebRequest();
                try
                {
                    while (!l_wr.isDone) await Task.Delay(5);

                    p_audioSource.clip = DownloadHandlerAudioClip.GetContent(l_wr);
                }
                catch (Exception e)
                {
                    Debug.Log($"{e.Message}");
                }
            }


        }

        private AudioSource CreateAudioPlayer(GameObject p_gameObject)
        {
            return p_gameObject.AddComponent<AudioSource>();
        }
        #endregion Factory

        #region Entity



        /// <summary>
        /// The entity must be an AudioEntity, otherwise the cast throws InvalidCastException.
        /// </summary>
        public void Play(Entity p_entity)
        {
            ((AudioEntity)p_entity).MediaPlayer.Play();
        }

        public void Stop(Entity p_entity)
        {
            ((AudioEntity)p_entity).MediaPlayer.Stop();
        }
        #endregion




        /// <summary>
        /// Subscribing and unsubscribing must be paired, otherwise OnAudioLoaded would keep running
        /// for a loader this manager no longer handles.
        /// </summary>
        public override void RegisterLoader(IResourceLoader p_resourceLoader)
        {
            p_resourceLoader.FileLoaded += OnAudioLoaded;
        }

        public override void UnregisterLoader(IResourceLoader p_resourceLoader)
        {
            p_resourceLoader.FileLoaded -= OnAudioLoaded;
        }
    }
}
