/*
 * Saves a list of tool GameObjects, each to its own file, one after another, using the inherited
 * scene serializer in PART mode. SaveTools resets the index and starts the chain. SaveTool
 * validates the current entry, points scenePart and scenePath at it and starts a save. The
 * SavingEnded event, hooked in Awake, calls SaveNextTool to advance. Invalid entries are skipped,
 * and isToolsSaving blocks overlapping runs until the index passes the end of the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using mp_serialisation;
using xsim_core_sdk_cs;
using System.Linq;
using RalmeTor.Core;
using xsim_sdk_cs;
using RalmeTor.Robots;

namespace RalmeTor.Studio
{
    public class ToolsLoader : SceneSerializer
    {
        [Serializable]
        public class ToolFile
        {
            public GameObject tool;
            public string file;
        }

        protected override SerializationMode SerializerMode
        {
            get
            {
                return SerializationMode.PART;
            }
        }

        [HideInInspector]
        public List<ToolFile> tools = new List<ToolFile>();
        private int currentTool;
        private bool isToolsSaving = false;

        /// <summary>
        /// An entry passes only if the serializer check returns OK, the tool exists and is active
        /// in the hierarchy, and the file path is non-empty and already exists on disk.
        /// </summary>
        private async Task<bool> CheckToolsLoader(int toolId)
        {
            if (await CheckSceneSerializerAsync(false) != StateError.OK)
            {
                return false;
            }

            if (tools[toolId].tool == null || !tools[toolId].tool.activeInHierarchy)
            {
                Debug.Log("Tools Loader tool id " + toolId + " part is not correct.");
                return false;
            }
            if (tools[toolId].file.Length == 0 || !File.Exists(tools[toolId].file))
            {
                Debug.Log("Tools Loader tool id " + toolId + " file is not correct.");
                return false;
            }
            return true;
        }

        private void Awake()
        {
            // Link the internal event to the optional serialization handler.
            SavingEnded += delegate { SaveNextTool(); };
        }

        public void SaveTools()
        {
            if (isToolsSaving)
            {
                Debug.Log("Tools are already being saved.");
                return;
            }

            isToolsSaving = true;
            currentTool = 0;
            SaveTool();
        }

        /// <summary>
        /// With an empty list, the first call clears isToolsSaving and returns immediately.
        /// </summary>
        private async void SaveTool()
        {
            if (currentTool >= tools.Count)
            {
                isToolsSaving = false;
                return;
            }
            if (! await CheckToolsLoader(currentTool))
            {
                SaveNextTool();
                return;
            }

            scenePart = tools[currentTool].tool;
            scenePath = tools[currentTool].file;

            // The chain moves on only when SavingEnded fires after this save.
            SaveSceneInFile();
        }

        /// <summary>
        /// Ignored outside a SaveTools run, so SavingEnded raised by other saves does not advance
        /// the index.
        /// </summary>
        public void SaveNextTool()
        {
            if (!isToolsSaving)
                return;
            currentTool++;
            SaveTool();
        }
    }

}
