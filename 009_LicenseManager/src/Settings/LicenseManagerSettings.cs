using UnityEngine;

namespace LicenseManager.Settings
{
    /// <summary>
    /// Settings class storing the relative folder for editor DLLs and plugins.
    /// Inherits from ScriptableObject to allow asset-based configuration in the Unity Editor.
    /// </summary>
    [CreateAssetMenu(fileName = "LicenseManagerSettings", menuName = "LicenseManager/Settings")]
    public class LicenseManagerSettings : ScriptableObject
    {
        public const string SETTINGS_ASSET_PATH = "Assets/LicenseManager/LicenseManagerSettings.asset";

        public const string DEFAULT_EDITOR_DLL_PATH = "Packages/com.dalralix.licensemanager/Runtime/Scripts/license-manager-core/Dependencies";
        public const string BUILD_DLL_PATH = "Lic";

        /// <summary>
        /// Product "MotionCapture" maps to LSLicenseMocap.dll; every other product name is appended
        /// directly, so "Foo" gives LSLicenseFoo.dll.
        /// </summary>
        public static string LicenseDllName => Application.productName == "MotionCapture" ? "LSLicenseMocap.dll" : "LSLicense" + Application.productName + ".dll";
        /// <summary>
        /// Points at the Lic folder inside the player's data folder, e.g. "Foo_Data/Lic" for
        /// product "Foo"; the last segment matches BUILD_DLL_PATH.
        /// </summary>
        public static string BuildPath => Application.productName + "_Data" + "/" + "Lic";

        [SerializeField, Tooltip("Relative path to the folder containing license DLLs and plugins used in the Editor.")]
        private string m_editorPath = DEFAULT_EDITOR_DLL_PATH;
        public string EditorPath => m_editorPath;
    }
}
