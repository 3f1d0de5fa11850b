using System;
using UnityEngine;
using UnityEngine.Splines;
#if UNITY_EDITOR
using System.IO;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEditor.Splines;
#endif

namespace Interact
{
    /// <summary>
    ///   <para>Tools wrapping Unity APIs, to write the code once even if it's for player or editor code.</para>
    /// </summary>
    public static class InteractTools
    {
        /// <summary>
        /// Save an asset after editing it.
        /// </summary>
        public static void SaveAsset(UnityEngine.Object p_object)
        {
#if UNITY_EDITOR
            EditorUtility.SetDirty(p_object);
            AssetDatabase.SaveAssetIfDirty(p_object);
#endif
        }

        /// <summary>
        /// Register an undoable action that creates an object.
        /// </summary>
        public static void RegisterCreatedObjectUndo(UnityEngine.Object p_object, string p_name)
        {
#if UNITY_EDITOR
            Undo.RegisterCreatedObjectUndo(p_object, p_name);
#endif
        }

        /// <summary>
        /// Register an undoable action that changes an object.
        /// </summary>
        public static void RegisterObjectUndo(UnityEngine.Object p_object, string p_name)
        {
#if UNITY_EDITOR
            Undo.RegisterCompleteObjectUndo(p_object, p_name);
#endif
        }

        /// <summary>
        /// Add an undoable component.
        /// </summary>
        public static Component UndoableAddComponent(GameObject p_gameObject, Type p_type)
        {
#if UNITY_EDITOR
            return Undo.AddComponent(p_gameObject, p_type);
#else
            return p_gameObject.AddComponent(p_type);
#endif
        }

        /// <summary>
        /// Destroy an undoable object.
        /// </summary>
        public static void UndoableDestroy(UnityEngine.Object p_object)
        {
#if UNITY_EDITOR
            Undo.DestroyObjectImmediate(p_object);
#else
            UnityEngine.Object.Destroy(p_object);
#endif
        }

        /// <summary>
        /// Clear an in-editor task in progress display.
        /// </summary>
        public static void ClearProgressBar()
        {
#if UNITY_EDITOR
            EditorUtility.ClearProgressBar();
#endif
        }

        /// <summary>
        /// Display a simple disaplog in-editor.
        /// </summary>
        public static void DisplayDialog(string p_title, string p_msg, string p_ok)
        {
#if UNITY_EDITOR
            EditorUtility.DisplayDialog(p_title, p_msg, p_ok);
#endif
        }

        /// <summary>
        /// Registers an Action callback for a spline change. Does nothing in runtime.
        /// </summary>
        /// <param name="p_actionToRegister">Action to register.</param>
        public static void RegisterToSplineModification(Action<Spline> p_actionToRegister)
        {
#if UNITY_EDITOR
            EditorSplineUtility.AfterSplineWasModified += p_actionToRegister;
#endif
        }

        /// <summary>
        /// Removes an Action callback for a spline change.
        /// </summary>
        /// <param name="p_actionToUnregister">Action to unregister.</param>
        public static void UnregisterToSplineModification(Action<Spline> p_actionToUnregister)
        {
#if UNITY_EDITOR
            EditorSplineUtility.AfterSplineWasModified -= p_actionToUnregister;
#endif
        }

        /// <summary>
        /// Display a progress bar in-editor.
        /// </summary>
        public static void DisplayProgressBar(float p_value)
        {
#if UNITY_EDITOR
            string _displayText = (int)(p_value * 100) + "% Complete";
            EditorUtility.DisplayProgressBar("Progress...", _displayText, p_value);
#endif
        }

        /// <summary>
        /// Display a 3D GUI label in the scene. Does nothing in play mode.
        /// </summary>
        public static void Label(Vector3 p_position, string p_text, GUIStyle p_style = null)
        {
#if UNITY_EDITOR
            Handles.Label(p_position, p_text, p_style);
#endif
        }

        /// <summary>
        /// Delete an asset in the Asset database.
        /// </summary>
        /// <param name="p_subfolder">Sub folder, starting from Asset (example: OldXMLs).</param>
        /// <param name="p_assetName">Asset name + extension.</param>
        public static bool DeleteAsset(string p_subfolder, string p_assetName)
        {
#if UNITY_EDITOR
            string path = "Assets/" + p_subfolder + "/" + p_assetName;

            if (AssetDatabase.AssetPathExists(path))
            {
                if (AssetDatabase.IsOpenForEdit(path))
                {
                    if (!AssetDatabase.DeleteAsset(path))
                    {
                        File.Delete(path);
                        AssetDatabase.Refresh();
                    }
                }
                else
                {
                    AssetDatabase.DeleteAsset(path);
                }
                return true;
            }

            AssetDatabase.DeleteAsset(Application.dataPath + path);
            return false;
#else
            return false;
#endif
        }

        /// <summary>
        ///   <para>Get the camera used during scene view display, if one exists.</para>
        /// </summary>
        /// <returns>
        ///   <para>The main SceneView camera. Can be null if in Play-Mode.</para>
        /// </returns>
        public static Camera GetSceneViewCamera()
        {
#if UNITY_EDITOR
            return SceneView.lastActiveSceneView == null || SceneView.lastActiveSceneView.camera == null ?
                Camera.current :
                SceneView.lastActiveSceneView.camera;
#else
            return null;
#endif
        }
    }
}
