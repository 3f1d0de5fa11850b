using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityStandIn;

namespace LicenseManager.Tests
{
    /// <summary>
    /// What the Unity host does for the licence scenes: a player data folder whose
    /// Plugins/x86_64 holds the licence libraries, serialized fields, the main-thread context.
    /// Settings and logs go to a temporary config folder, not the user's.
    /// </summary>
    internal static class Rig
    {
        private static readonly string s_root = Path.Combine(Path.GetTempPath(), "license-tests-" + Guid.NewGuid().ToString("N"));

        static Rig()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(s_root, "config"));
            EventHandler l_clean = (p_sender, p_args) => { try { Directory.Delete(s_root, true); } catch (Exception) { } };
            AppDomain.CurrentDomain.DomainUnload += l_clean;
            AppDomain.CurrentDomain.ProcessExit += l_clean;
        }

        public static void StartPlayer()
        {
            Host.Reset();
            string l_plugins = Path.Combine(s_root, "Data", "Plugins", "x86_64");
            Directory.CreateDirectory(l_plugins);
            foreach (string l_lib in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "libLSLicense*.so"))
                File.Copy(l_lib, Path.Combine(l_plugins, Path.GetFileName(l_lib)), true);
            Host.SetPaths(Path.Combine(s_root, "Data"));
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        }

        public static void Set(object p_target, string p_field, object p_value)
        {
            Type l_type = p_target.GetType();
            FieldInfo l_field = null;
            for (; l_field == null && l_type != null; l_type = l_type.BaseType)
                l_field = l_type.GetField(p_field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            l_field.SetValue(p_target, p_value);
        }

        public static void Call(object p_target, string p_method, params object[] p_args)
        {
            p_target.GetType().GetMethod(p_method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(p_target, p_args);
        }

        /// <summary>
        /// A token library asset holding the given tokens, as the editor would load it.
        /// </summary>
        public static TokenLibrary Tokens(params TokenDisplay[] p_tokens)
        {
            var l_library = ScriptableObject.CreateInstance<TokenLibrary>();
            Set(l_library, "m_data", new System.Collections.Generic.List<TokenDisplay>(p_tokens));
            Call(l_library, "OnEnable");
            return l_library;
        }

        public static T Validator<T>(int p_remainingDays = 30) where T : LicenseValidator
        {
            var l_validator = ScriptableObject.CreateInstance<T>();
            Set(l_validator, "m_tokens", Tokens(new TokenDisplay { Name = "CORE", Mandatory = true }, new TokenDisplay { Name = "EXTRA" }));
            Set(l_validator, "m_remainingDays", p_remainingDays);
            return l_validator;
        }

        /// <summary>
        /// The next StateChanged of the validator, or null after a few seconds.
        /// </summary>
        public static async Task<LicenseStatus?> NextState(LicenseValidator p_validator, Action p_start)
        {
            var l_state = new TaskCompletionSource<LicenseStatus?>();
            p_validator.StateChanged += p_status => l_state.TrySetResult(p_status);
            p_start();
            return await Task.WhenAny(l_state.Task, Task.Delay(5000)) == l_state.Task ? l_state.Task.Result : null;
        }
    }
}
