/*
 * Saves and loads the objects under sceneObjects through the scene serializer base, pointing the
 * base's scenePart at sceneObjects before each call.
 */
using UnityEngine;
using System.Threading.Tasks;
namespace RalmeTor.Studio
{
    public
    class SceneLoader : SceneSerializer
    {
        public GameObject sceneObjects;

        /// <summary>
        /// The only check is that sceneObjects is set. If it is not, each operation logs and
        /// returns false without calling the serializer.
        /// </summary>
        bool CheckSceneLoader()
        {
            if (sceneObjects == null)
            {
                Debug.Log("Scene Loader scene is not correct.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fire-and-forget wrapper; the boolean result is thrown away.
        /// </summary>
        public async void SaveSceneObjects()
        {
            await SaveSceneObjectsAsync();
        }

        /// <summary>
        /// Save the XsmPart to a file using the export SDK service
        /// </summary>
        public async Task<bool> SaveSceneObjectsAsync()
        {

            if (CheckSceneLoader() == false) return false;

            scenePart = sceneObjects;
            return await SaveSceneInFileAsync();
        }

        public async void LoadSceneObjects()
        {
            await LoadSceneObjectsAsync();
        }

        /// <summary>
        /// Load the XsmPart in the xsa file using the import SDK service.
        /// </summary>
        public async Task<bool> LoadSceneObjectsAsync()
        {

            if (CheckSceneLoader() == false) return false;

            // Loading targets the existing sceneObjects directly, unlike LibraryLoader, which
            // loads into a new object.
            scenePart = sceneObjects;
            return await LoadSceneAsync();
        }

        public async void LoadSceneObjectsFromWeb()
        {
            await LoadSceneObjectsFromWebAsync();
        }

        public async Task<bool> LoadSceneObjectsFromWebAsync()
        {
            if (CheckSceneLoader() == false) return false;

            scenePart = sceneObjects;
            return await LoadSceneFromWebAsync();
        }
    }
}
