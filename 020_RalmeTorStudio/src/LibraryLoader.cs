/*
 * Saves and loads a single part, held in libraryTarget, through the scene serializer base in part
 * mode. Each operation points the base's scenePart at the right object before delegating. Saving
 * uses libraryTarget itself. Loading builds a fresh empty object and loads into it, then deletes
 * the old target on success or the new object on failure. When a target exists, its world pose is
 * recorded before loading and applied to the loaded part once LoadingEnded fires.
 */
using UnityEngine;
using cysario.unity.math;
using System.Threading.Tasks;

namespace RalmeTor.Studio
{
    public
    class LibraryLoader : SceneSerializer
    {
        #region Variables
        public GameObject libraryTarget;

        /// <summary>
        /// If libraryTarget carries this tag, every operation stops and returns false.
        /// </summary>
        public string libraryFilterTag = "library_filter";

        private Displacement targetPosition;
        private bool useTargetPosition;

        #endregion Variables
        protected
        override SerializationMode SerializerMode
        {
            get { return SerializationMode.PART; }
        }

        void Awake()
        {
            // Paired with the removal in OnDestroy, so the handler does not outlive this
            // component.
            LoadingEnded += RefreshPartPosition;
        }

        void OnDestroy()
        {
            LoadingEnded -= RefreshPartPosition;
        }

        bool CheckLibraryLoader()
        {
            if (libraryTarget != null && libraryTarget.CompareTag(libraryFilterTag))
            {
                Debug.Log("Library target is not correct.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fire-and-forget wrapper, for example for buttons; the task's result is thrown away.
        /// </summary>
        public async void SaveLibraryPart()
        {
            await SaveLibraryPartAsync();
        }

        /// <summary>
        /// Save the XsmPart to a file using the export SDK service
        /// </summary>
        public async Task<bool> SaveLibraryPartAsync()
        {
            if (CheckLibraryLoader() == false || libraryTarget == null) return false;

            scenePart = libraryTarget;
            return await SaveSceneInFileAsync();
        }

        public async void LoadLibraryPart()
        {
            await LoadLibraryPartAsync();
        }

        /// <summary>
        /// Load the XsmPart in the xsa file using the import SDK service.
        /// </summary>
        public async Task<bool> LoadLibraryPartAsync()
        {
            if (CheckLibraryLoader() == false) return false;
            PreLoadLibraryPart();

            bool success = await LoadSceneAsync();

            PostLoadLibraryPart(success);

            return success;
        }

        public async void LoadLibraryPartFromWeb()
        {
            await LoadLibraryPartFromWebAsync();
        }

        public async Task<bool> LoadLibraryPartFromWebAsync()
        {
            if (CheckLibraryLoader() == false) return false;
            PreLoadLibraryPart();

            bool success = await LoadSceneFromWebAsync();

            PostLoadLibraryPart(success);

            return success;
        }

        private void PreLoadLibraryPart()
        {
            if (libraryTarget != null)
            {
                // The new object gets the old target's parent, so the loaded part lands in the
                // same place in the hierarchy.
                GameObject temporaryGameObject = new GameObject();
                temporaryGameObject.transform.parent = libraryTarget.transform.parent;

                targetPosition = Displacement.FromTransformWorld(libraryTarget.transform);
                useTargetPosition = true;
                scenePart = temporaryGameObject;
            }
            else
            {
                GameObject sceneLoaderObject = new GameObject();
                // Without a target, a SceneLoader must exist in the scene, and its sceneObjects
                // receives the part.
                var sceneLoader = FindObjectOfType<SceneLoader>();
                sceneLoaderObject.transform.parent = sceneLoader.sceneObjects.transform;

                useTargetPosition = false;
                scenePart = sceneLoaderObject;
            }
        }

        private void PostLoadLibraryPart(bool success)
        {
            if (success == true)
            {
                //Clear old library part
                if (libraryTarget != null)
                    DestroyImmediate(libraryTarget);
            }
            else //Revert
            {
                // Removes the object created in PreLoadLibraryPart, along with anything loaded
                // into it.
                DestroyImmediate(scenePart);
            }
        }

        private void RefreshPartPosition(bool success)
        {
            if (useTargetPosition)
            {
                // The success flag is not checked here; the recorded pose is applied whenever a
                // target existed at load time.
                scenePart.transform.SetPositionAndRotation(targetPosition.position, targetPosition.rotation);
            }
        }
    }
}
