/*
 * Loads extra content from a folder at runtime and swaps matching prefabs into the running scene.
 * In player builds, LoadAssetBundles loads the folder's .dll files as assemblies, but only on its
 * first call. It then loads every other file as an asset bundle on each call. For each bundle,
 * LoadAssetBundle takes all GameObject assets and replaces, by exact name, the PlayerManager's
 * player templates and the popups of every Menu found. It then unloads the bundle while keeping
 * the loaded assets.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using RalmeTor.Studio.UI;

namespace RalmeTor.Studio
{
    public class BundleManager : MonoBehaviour
    {
        /// <summary>
        /// Set after the first LoadAssetBundles call, also in the editor; every later call skips
        /// assembly loading.
        /// </summary>
        private static bool init = false;

        public static void LoadAssetBundles(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            // Only the top level of the folder is listed; subfolders are not searched.
            string[] files = Directory.GetFiles(folder);

            // Avoid to load several times the same assembly
            if (!Application.isEditor && !init)
            {
                for (int i = 0; i < files.Length; ++i)
                {
                    // These are substring checks, so any name containing .dll anywhere counts as
                    // an assembly, and .meta or .manifest anywhere in a name excludes the file.
                    if (!files[i].Contains(".meta") && !files[i].Contains(".manifest") && files[i].Contains(".dll"))
                    {
                        LoadAssembly(files[i]);
                    }
                }
            }

            // Runs on every call, after any assembly loading. Every file not filtered out is
            // treated as a bundle; a file that fails to load is skipped with a warning.
            for (int i = 0; i < files.Length; ++i)
            {
                if (!files[i].Contains(".meta") && !files[i].Contains(".manifest") && !files[i].Contains(".dll"))
                {
                    LoadAssetBundle(files[i]);
                }
            }

            init = true;
        }

        private static void LoadAssembly(string file)
        {
            // Assembly.LoadFile needs an absolute path. Directory.GetFiles joins the folder
            // argument with the file names, so the path is absolute only if folder was.
            System.Reflection.Assembly.LoadFile(file);
            Debug.Log("Loaded Assembly from " + Path.GetFileNameWithoutExtension(file));
        }

        public static void LoadAssetBundle(string file)
        {
            // A missing path or a file that cannot be loaded only logs a warning and returns.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                Debug.LogWarning("AssetBundle path is not valid.");
                return;
            }

            AssetBundle assetBundle = AssetBundle.LoadFromFile(file);
            if (assetBundle == null)
            {
                Debug.LogWarning("Failed to load AssetBundle.");
                return;
            }

            Debug.Log("Loaded AssetBundle with " + assetBundle.GetAllAssetNames().Length + " assets.");

            // Only GameObject assets are loaded; assets of other types in the bundle are not used
            // here.
            GameObject[] newPrefabs = assetBundle.LoadAllAssets<GameObject>();

            UpdatePlayers(newPrefabs);
            UpdatePopups(newPrefabs);
            
            // Unload(false) frees the bundle but keeps the loaded prefabs, which the templates and
            // new popups still reference; Unload(true) would destroy them.
            assetBundle.Unload(false);
        }

        private static void UpdatePlayers(GameObject[] newPrefabs)
        {
            // With no PlayerManager in the scene there is nothing to update.
            PlayerManager playerManager = FindObjectOfType<PlayerManager>();
            if (playerManager == null)
            {
                return;
            }

            // Each template is replaced by the first bundle prefab with the same name; templates
            // with no match are kept.
            for (int i = 0; i < playerManager.playerTemplates.Count; ++i)
            {
                string prefabName = playerManager.playerTemplates[i].name;
                for (int j = 0; j < newPrefabs.Length; ++j)
                {
                    if (newPrefabs[j].name == prefabName)
                    {
                        playerManager.playerTemplates[i] = newPrefabs[j];
                        break;
                    }
                }
            }
        }

        private static void UpdatePopups(GameObject[] newPrefabs)
        {
            // FindObjectsOfType skips inactive objects, so popups of inactive menus are not
            // replaced.
            Menu[] menus = FindObjectsOfType<Menu>();

            for (int i = 0; i < menus.Length; ++i)
            {
                for (int j = 0; j < menus[i].popups.Count; ++j)
                {
                    // Empty popup slots are skipped.
                    if (menus[i].popups[j] == null)
                    {
                        continue;
                    }

                    string prefabName = menus[i].popups[j].name;
                    for (int k = 0; k < newPrefabs.Length; ++k)
                    {
                        if (newPrefabs[k].name == prefabName)
                        {
                            // The new popup is created under the old popup's parent, then the old
                            // object is destroyed immediately, before the list entry is replaced.
                            GameObject oldMenu = menus[i].popups[j].gameObject;
                            GameObject newMenu = Instantiate(newPrefabs[k], oldMenu.transform.parent);
                            DestroyImmediate(oldMenu);

                            // The menu list holds Popup components, so one is added when the
                            // prefab has none.
                            UI.Popup p = newMenu.GetComponent<UI.Popup>();
                            if (p == null) {
                                p = newMenu.AddComponent<UI.Popup>();
                            }
                            menus[i].popups[j] = p;

                            // Stops at the first prefab whose name matches.
                            break;
                        }
                    }
                }
            }
        }


    }
}
