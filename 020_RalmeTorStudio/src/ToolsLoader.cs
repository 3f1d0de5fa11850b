/*
 * Saves a list of tool GameObjects, each to its own file, one after another. SaveTools starts at
 * the first entry, SaveTool sets the base class's scenePart and scenePath and starts a save, and
 * the SavingEnded handler moves on to the next entry until the list runs out. Entries that fail
 * the checks are skipped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using UnityEngine;
using RalmeTor.Studio.Assets.Utils.Serialisation;
using Zenject;

namespace RalmeTor.Studio {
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
            get { return SerializationMode.PART; }
        }

        [HideInInspector]
        public List<ToolFile> tools = new List<ToolFile>();

        private int currentTool;
        private bool isToolsSaving;

        private async Task<bool> CheckToolsLoader(int toolId)
        {
            if ((await CheckSceneSerializerAsync(false, false, false, false)) != SerializerState.READY) { return false; }
            // A tool must exist and be active in the hierarchy, and its file must already exist;
            // failing either test skips the entry.
            if ((tools[toolId].tool == null) || (!tools[toolId].tool.activeInHierarchy))
            { Debug.Log("Tools Loader tool id " + toolId + " part is not correct."); return false; }
            if (tools[toolId].file.Length == 0 || !File.Exists(tools[toolId].file))
            { Debug.Log("Tools Loader tool id " + toolId + " file is not correct."); return false; }
            return true;
        }

        private void Awake()
        {
            // Ignores the save result, so a failed save still moves on to the next tool.
            SavingEnded += (bool v) => { SaveNextTool(); };
        }

        public void SaveTools()
        {
            // Rejects a second run while one is still in progress.
            if (isToolsSaving) { Debug.Log("Tools are already being saved."); return; }
            isToolsSaving = true;
            currentTool = 0;
            SaveTool();
        }

        private async void SaveTool()
        {
            // Past the last entry, clears the flag so that SaveNextTool stops and SaveTools can
            // run again.
            if (currentTool >= tools.Count) { isToolsSaving = false; return; }
            if (!(await CheckToolsLoader(currentTool))) { SaveNextTool(); return; }
            scenePart = tools[currentTool].tool;
            scenePath = tools[currentTool].file;
            SaveSceneInFile();
        }

        public void SaveNextTool()
        {
            // Saves not started by SaveTools also raise SavingEnded; this guard keeps them from
            // advancing the index.
            if (!isToolsSaving) { return; }
            currentTool++;
            SaveTool();
        }
    }

}
