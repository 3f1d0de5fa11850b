/*
 * Prepends the application's plugin directories to the process PATH outside the Windows editor,
 * and skips the change when that exact prefix is already present.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GARTATRO.CadExchanger.Importer
{
    public class RuntimeInitializer : IInitializationStrategy
    {
        public void Initialize()
        {
            if (Application.platform == RuntimePlatform.WindowsEditor)
                return;

            var pathsToAdd = new List<string>
            {
                "/Plugins",
                "/Plugins/x86_64/CadEx"
            };

            // Each entry becomes dataPath plus the relative path plus ';'. For example, dataPath
            // 'C:/Game_Data' gives 'C:/Game_Data/Plugins;C:/Game_Data/Plugins/x86_64/CadEx;'.
            var pathBuilder = new StringBuilder();
            foreach (var path in pathsToAdd)
            {
                pathBuilder.Append(Application.dataPath);
                pathBuilder.Append(path);
                pathBuilder.Append(';');
            }
            var envPathToAdd = pathBuilder.ToString();

            var currentEnvPath = Environment.ExpandEnvironmentVariables("%PATH%");
            // The whole joined string is matched, so repeated calls do not prepend it twice.
            if (currentEnvPath.Contains(envPathToAdd))
                return;

            Debug.LogWarning("[CadEx] Set Environment : " + envPathToAdd);
            Environment.SetEnvironmentVariable("PATH", envPathToAdd + currentEnvPath);
        }
    }
}
