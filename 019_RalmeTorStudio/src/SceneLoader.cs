/*
 * Binds the GameObject set in sceneObjects to the inherited scenePart before each save or load, so
 * the SceneSerializer base works on that object. Each operation is offered both as an awaitable
 * Task<bool> and as an async void wrapper that discards the result.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

using xde_transform;
using RalmeTor.Studio;

namespace RalmeTor.Studio {
    public class SceneLoader : SceneSerializer {
        public GameObject sceneObjects = null;
        /// <summary>
        /// Every public operation calls this first; with sceneObjects unset it logs and returns
        /// false without touching scenePart.
        /// </summary>
        private bool CheckSceneLoader() {
            if (sceneObjects == null) {
                Debug.Log("Scene Loader scene is not correct.");
                return false;
            }
            return true;
        }
        public async void SaveSceneObjects() {
            await SaveSceneObjectsAsync();
        }
        public async Task<bool> SaveSceneObjectsAsync() {
            if (!CheckSceneLoader()) {
                return false;
            }
            // Assigned right before the call so the inherited save reads this object.
            scenePart = sceneObjects;
            return await SaveSceneInFileAsync();
        }
        public async void LoadSceneObjects() {
            await LoadSceneObjectsAsync();
        }
        public async Task<bool> LoadSceneObjectsAsync() {
            if (!CheckSceneLoader()) {
                return false;
            }
            scenePart = sceneObjects;
            return await LoadSceneAsync();
        }
        public async void LoadSceneObjectsFromWeb() {
            await LoadSceneObjectsFromWebAsync();
        }
        public async Task<bool> LoadSceneObjectsFromWebAsync() {
            if (!CheckSceneLoader()) {
                return false;
            }
            scenePart = sceneObjects;
            return await LoadSceneFromWebAsync();
        }
    }
}
