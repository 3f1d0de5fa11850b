/*
 * Describes scene cameras and keeps them in an inventory whose changes drive render settings.
 * CameraData ties a Camera and its body object to a view type, mode flags and a role;
 * CameraDataFactory builds the preset combinations, creating a new GameObject when none is passed
 * in. CameraInventory accepts one entry per Camera and raises events after entries are added or
 * removed. CameraRenderSettings subscribes to those events in its constructor, so each camera
 * added later gets the current shadow and background settings plus one command buffer per
 * registered configuration, and each removed camera has those buffers destroyed. Every change to a
 * setting is pushed at once to every camera in the inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace XRTwin.AppLogic.Scene.Cameras
{
    /// <summary>
    /// As a struct, its default value has a null camera and body and so fails IsValid. Inventory
    /// lookups rely on this, because List.Find returns the default value when nothing matches.
    /// </summary>
    public struct CameraData
    {
        #region Fields

        private GameObject m_body;
        private Camera m_camera;

        private ViewType m_viewType;
        private Mode m_mode;
        private Role m_role;

        #endregion Fields

        #region Properties
        public ViewType ViewType { get => m_viewType; }
        public Mode Mode { get => m_mode; }
        public Role Role { get => m_role; }

        public Camera Camera { get => m_camera; }
        public GameObject Body { get => m_body; }

        #endregion Properties

        #region Life Cycle

        /// <summary>
        /// With no separate body given, the camera's own GameObject is used as the body.
        /// </summary>
        internal CameraData(Camera p_camera, ViewType p_viewType, Mode p_mode, Role p_role)
        {
            if (p_camera == null) throw new System.ArgumentNullException("p_camera");

            this.m_body = p_camera.gameObject;
            this.m_camera = p_camera;

            m_viewType = p_viewType;
            m_mode = p_mode;
            m_role = p_role;
        }

        internal CameraData(GameObject p_body, Camera p_camera, ViewType p_viewType, Mode p_mode, Role p_role)
        {
            // Both Unity objects are required; a null body or camera throws before any field is
            // set.
            if (p_body == null) throw new System.ArgumentException("p_body");
            if (p_camera == null) throw new System.ArgumentNullException("p_camera");

            this.m_body = p_body;
            this.m_camera = p_camera;

            m_viewType = p_viewType;
            m_mode = p_mode;
            m_role = p_role;
        }

        #endregion Life Cycle

        #region Methods

        /// <summary>
        /// Fails for a default value. It also fails once either Unity object has been destroyed,
        /// because Unity's == treats destroyed objects as null.
        /// </summary>
        public bool IsValid()
        {
            return m_body != null && m_camera != null;
        }

        /// <summary>
        /// Identity is the Camera alone; view type, mode, role and body are ignored. The inventory
        /// uses this to reject a second entry for a camera.
        /// </summary>
        public bool IsSameCamera(CameraData p_cameraData)
        {
            if (this.m_camera != p_cameraData.m_camera) return false;

            return true;
        }

        /// <summary>
        /// Needs all five fields to match, including mode as an exact value rather than a flag
        /// subset.
        /// </summary>
        public bool Equals(CameraData p_cameraData)
        {
            return m_viewType == p_cameraData.m_viewType
                && m_mode == p_cameraData.m_mode
                && m_role == p_cameraData.m_role
                && this.m_camera == p_cameraData.m_camera
                && this.m_body == p_cameraData.m_body
                ;
        }

        public override string ToString()
        {
            if (!IsValid()) return "CAMERA DATA is not valid";

            return $"CAMERA DATA : {m_camera.name}\n"
                + $"Body : {m_body}\n" + $"Camera : {m_camera}\n" + $"Parent : {m_camera.transform.parent}\n"
                + $"Is active : {m_camera.isActiveAndEnabled}\n" + $"ViewType : {m_viewType.ToString()}\n"
                + $"Mode : {m_mode.ToString()}\n" + $"Role : {m_role.ToString()}\n";
        }

        /// <summary>
        /// Writes a header with the count, then each entry's description; invalid entries appear as
        /// the not-valid line. The sequence is enumerated twice, once for the count and once for
        /// the entries.
        /// </summary>
        public static string ToString(string p_name, IEnumerable<CameraData> p_list)
        {
            string l_data = $"{p_name} : {p_list.Count()}\n\n";
            foreach (var l_cameraData in p_list)
            {
                l_data += l_cameraData.ToString() + "\n\n";
            }
            return l_data;
        }

        /// <summary>
        /// Compares by Camera only, ignoring order and all other fields. Counts must match, and
        /// each camera in either list must appear in the other. Duplicates are not tallied: [A, A,
        /// B] and [A, B, B] both have count 3 and share the same cameras, so they compare equal.
        /// </summary>
        public static bool AreListEqual(IEnumerable<CameraData> p_list1, IEnumerable<CameraData> p_list2)
        {
            if (p_list1.Count() != p_list2.Count()) return false;
            var l_testItems1not2 = p_list1.Where(l_cameraData1 => !p_list2.Any(l_cameraData2 => l_cameraData2.Camera == l_cameraData1.Camera)).Any();
            if (l_testItems1not2) return false;
            var l_testItems2not1 = p_list2.Where(l_cameraData2 => !p_list1.Any(l_cameraData1 => l_cameraData1.Camera == l_cameraData2.Camera)).Any();
            if (l_testItems2not1) return false;
            return true;
        }

        #endregion Methods
    }

    /// <summary>
    /// Parameterless overloads create a new GameObject named after the preset, add a Camera to it,
    /// and use that object as the body. Viewer and system presets carry both EDITOR and PLAY, so
    /// filters asking for either flag or both match them. Actor presets carry a single mode.
    /// </summary>
    public class CameraDataFactory
    {
        #region Methodes

        public CameraData CreateActorDesktopEditor()
        {
            var l_go = new GameObject("ActorDesktopEditor");
            var l_camera = l_go.AddComponent<Camera>();

            return CreateActorDesktopEditor(l_go, l_camera);
        }

        public CameraData CreateActorDesktopEditor(Camera p_camera)
        {
            return new CameraData(p_camera, ViewType.DESKTOP, Mode.EDITOR, Role.ACTOR);
        }

        public CameraData CreateActorDesktopEditor(GameObject p_body, Camera p_camera)
        {
            return new CameraData(p_body, p_camera, ViewType.DESKTOP, Mode.EDITOR, Role.ACTOR);
        }

        public CameraData CreateActorDesktopPlay()
        {
            var l_go = new GameObject("ActorDesktopPlay");
            var l_camera = l_go.AddComponent<Camera>();

            return CreateActorDesktopPlay(l_go, l_camera);
        }

        public CameraData CreateActorDesktopPlay(GameObject p_body, Camera p_camera)
        {
            return new CameraData(p_body, p_camera, ViewType.DESKTOP, Mode.PLAY, Role.ACTOR);
        }

        public CameraData CreateActorVRPlay()
        {
            var l_go = new GameObject("ActorVRPlay");
            var l_camera = l_go.AddComponent<Camera>();

            return CreateActorVRPlay(l_go, l_camera);
        }

        public CameraData CreateActorVRPlay(GameObject p_body, Camera p_camera)
        {
            return new CameraData(p_body, p_camera, ViewType.VR, Mode.PLAY, Role.ACTOR);
        }

        public CameraData CreateViewerDesktop()
        {
            var l_go = new GameObject("ViewerDesktop");
            var l_camera = l_go.AddComponent<Camera>();

            return CreateViewerDesktop(l_go, l_camera);
        }

        public CameraData CreateViewerDesktop(GameObject p_body, Camera p_camera)
        {
            var l_mode = Mode.EDITOR | Mode.PLAY;
            return new CameraData(p_body, p_camera, ViewType.DESKTOP, l_mode, Role.VIEWER);
        }

        public CameraData CreateViewerVR()
        {
            var l_go = new GameObject("ViewerVR");
            var l_camera = l_go.AddComponent<Camera>();

            return CreateViewerVR(l_go, l_camera);
        }

        public CameraData CreateViewerVR(GameObject p_body, Camera p_camera)
        {
            var l_mode = Mode.EDITOR | Mode.PLAY;
            return new CameraData(p_body, p_camera, ViewType.VR, l_mode, Role.VIEWER);
        }

        public CameraData CreateSystemCamera()
        {
            // Only the Camera is kept, so the body becomes the camera's own GameObject.
            var l_camera = new GameObject("SystemCamera").AddComponent<Camera>();

            return CreateSystemCamera(l_camera);
        }

        public CameraData CreateSystemCamera(Camera p_camera)
        {
            var l_mode = Mode.EDITOR | Mode.PLAY;
            return new CameraData(p_camera, ViewType.DESKTOP, l_mode, Role.SYSTEM);
        }

        #endregion Methodes
    }

    /// <summary>
    /// Holds the registered cameras in insertion order. It raises CameraDataAdded and
    /// CameraDataRemoved with the affected entries after the list has changed.
    /// </summary>
    public class CameraInventory
    {
        #region Events

        public delegate void CameraInventoryEdition(IReadOnlyList<CameraData> p_cameraDatas);
        public event CameraInventoryEdition CameraDataAdded;
        public event CameraInventoryEdition CameraDataRemoved;

        #endregion Events

        #region Fields

        private readonly List<CameraData> m_inventory;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Each read returns a fresh copy, so callers can iterate it while entries are added or
        /// removed, at the cost of a copy per access.
        /// </summary>
        public IReadOnlyList<CameraData> Inventory { get => m_inventory.ToList(); }

        #endregion Properties

        #region Life Cycle

        public CameraInventory()
        {
            m_inventory = new List<CameraData>();
        }

        #endregion Life Cycle

        #region Methods

        public Camera GetCamera(Role p_role, Mode p_mode, ViewType p_viewType)
        {
            // Returns the first entry in insertion order that has the same role and view type and
            // carries every flag of p_mode. When nothing matches, Find yields a default
            // CameraData, which fails IsValid, so null is returned; null is also returned if the
            // matched camera was destroyed.
            var item = m_inventory.Find((l_item) => l_item.Role == p_role && (l_item.Mode & p_mode) == p_mode && l_item.ViewType == p_viewType);
            if (!item.IsValid()) return null;
            return item.Camera;
        }

        public bool Contains(CameraData p_cameraData)
        {
            // Unlike GetCamera, this needs an exact mode match; the body is not compared.
            return m_inventory.Exists((l_item) => l_item.Camera == p_cameraData.Camera && l_item.Role == p_cameraData.Role && l_item.Mode == p_cameraData.Mode && l_item.ViewType == p_cameraData.ViewType);
        }

        public bool AddCameraData(CameraData p_cameraData)
        {
            // A null camera, or any entry already using the same Camera regardless of its role or
            // mode, throws the same exception. Otherwise the method always returns true.
            if (p_cameraData.Camera == null || m_inventory.Any(l_data => l_data.IsSameCamera(p_cameraData)))
            {
                throw new Exception($"{GetType().Name} : Error when adding data. Camera data already exists! \n{p_cameraData.ToString()}");
            }

            this.m_inventory.Add(p_cameraData);
            // The event is raised after the list has been updated, so handlers that read Inventory
            // already see the new entry.
            OnCameraDataAdded(new CameraData[] { p_cameraData });
            return true;
        }

        public bool RemoveCameraData(Camera p_camera)
        {
            // When no entry uses this camera, Find returns a default CameraData, which fails
            // IsValid and leads to the exception.
            var l_cameraData = m_inventory.Find(l_data => l_data.Camera == p_camera);

            if (!l_cameraData.IsValid())
            {
                throw new System.Exception($"{GetType().Name} : Error when removing data. Camera data doesn't exists in list! \n{p_camera.name}");
            }

            // List.Remove uses field-wise struct equality, so it removes the first entry equal to
            // the one just found.
            this.m_inventory.Remove(l_cameraData);

            OnCameraDataRemoved(new CameraData[] { l_cameraData });
            return true;
        }

        public void Clear()
        {
            // The entries are copied before clearing so the removed event can report all of them
            // in one batch. The event is raised even when the inventory was already empty.
            var l_clone = new CameraData[m_inventory.Count];
            m_inventory.CopyTo(l_clone);
            m_inventory.Clear();
            OnCameraDataRemoved(l_clone);
        }

        private void OnCameraDataRemoved(IReadOnlyList<CameraData> p_cameraDatas)
        {
            CameraDataRemoved?.Invoke(p_cameraDatas);
        }

        private void OnCameraDataAdded(IReadOnlyList<CameraData> p_cameraDatas)
        {
            CameraDataAdded?.Invoke(p_cameraDatas);
        }

        #endregion Methods
    }

    /// <summary>
    /// Holds render options shared by all inventory cameras and a list of command buffer
    /// configurations applied to each of them. Each property setter stores its value and
    /// immediately reapplies the settings to every camera.
    /// </summary>
    public class CameraRenderSettings
    {
        #region Properties

        public bool ShadowsEnabled
        {
            get
            {
                return m_settings.shadowsEnabled;
            }
            set
            {
                m_settings.shadowsEnabled = value;
                SettingsChanged();
            }
        }

        public bool SkyboxEnabled
        {
            get
            {
                return m_settings.skyboxEnabled;
            }
            set
            {
                // The first assignment marks the skybox as configured. From then on,
                // ApplySettingsToCamera follows skyboxEnabled instead of the default solid
                // background.
                m_settings.skyboxLoaded = true;
                m_settings.skyboxEnabled = value;
                SettingsChanged();
            }
        }

        public Color BackgroundColor
        {
            get
            {
                return m_settings.backgroundColor;
            }
            set
            {
                m_settings.backgroundColor = value;
                SettingsChanged();
            }
        }
        #endregion Properties

        #region W/B BG Features

        #region WBFeatureStructs
        /// <summary>
        /// Pairs the delegate that creates a camera's command buffer with the one that disposes of
        /// it. Equality compares both delegates, which lets RemoveCommandBufferConfiguration find a
        /// configuration by value.
        /// </summary>
        public struct CommandBufferConfig
        {
            public CommandBufferCreatorDelegate creator;
            public CommandBufferDestructorDelegate destructor;

            public override bool Equals(object p_other)
            {
                if (p_other == null || !(p_other is CommandBufferConfig)) return false;
                CommandBufferConfig l_otherConfig = (CommandBufferConfig)p_other;
                return creator == l_otherConfig.creator && destructor == l_otherConfig.destructor;
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(creator, destructor);
            }
        }
        #endregion WBFeatureStructs

        /// <summary>
        /// Called every time settings are applied to a camera, in both the skybox and solid-color
        /// cases, so it has to be set before any camera is added or any setting changes.
        /// </summary>
        public System.Func<Color> GetDefaultBackgroundColor;

        private readonly CameraInventory m_inventory;
        private readonly List<CommandBufferConfig> m_commandBufferConfigs;
        /// <summary>
        /// Parallel to m_commandBufferConfigs: entry i maps each camera to the buffer created by
        /// configuration i, so both lists must be added to and removed from at the same index.
        /// </summary>
        private readonly List<Dictionary<Camera, UnityEngine.Rendering.CommandBuffer>> m_buffers;
        public delegate UnityEngine.Rendering.CommandBuffer CommandBufferCreatorDelegate(Camera p_camera);
        public delegate void CommandBufferDestructorDelegate(Camera p_camera, UnityEngine.Rendering.CommandBuffer p_buffer);
        #endregion W/B BG Features

        private struct Settings
        {
            public bool shadowsEnabled;
            public bool skyboxLoaded;
            public bool skyboxEnabled;
            public Color backgroundColor;

            /// <summary>
            /// Defaults are shadows off, skybox enabled but not yet configured, and a zero Color as
            /// background.
            /// </summary>
            public static Settings CreateDefault()
            {
                var l_settings = new Settings();
                l_settings.shadowsEnabled = false;
                l_settings.skyboxLoaded = false;
                l_settings.skyboxEnabled = true;
                l_settings.backgroundColor = new Color();
                return l_settings;
            }
        }

        private Settings m_settings = Settings.CreateDefault();

        /// <summary>
        /// Only cameras added after this subscription get settings and buffers through the events.
        /// Cameras already present get settings on the next property change and buffers only from
        /// configurations added later.
        /// </summary>
        public CameraRenderSettings(CameraInventory p_inventory)
        {
            m_inventory = p_inventory;
            p_inventory.CameraDataAdded += OnCameraAdded;
            p_inventory.CameraDataRemoved += OnCameraRemoved;

            m_commandBufferConfigs = new List<CommandBufferConfig>();
            m_buffers = new List<Dictionary<Camera, UnityEngine.Rendering.CommandBuffer>>();
        }

        #region WBFeatures
        /// <summary>
        /// Creates one buffer for every camera currently in the inventory. Cameras added later get
        /// theirs in OnCameraAdded.
        /// </summary>
        public void AddCommandBufferConfiguration(CommandBufferConfig p_config) // When a command buffer is added, it's applied to every candidate cameras
        {
            m_commandBufferConfigs.Add(p_config);

            var l_bufferList = new Dictionary<Camera, UnityEngine.Rendering.CommandBuffer>();
            foreach (var l_data in m_inventory.Inventory)
            {
                var l_buffer = p_config.creator(l_data.Camera);
                l_bufferList.Add(l_data.Camera, l_buffer);
            }

            m_buffers.Add(l_bufferList);
        }

        public bool RemoveCommandBufferConfiguration(CommandBufferConfig p_config) // And when it's removed, it's removed from the cameras too.
        {
            // IndexOf relies on the Equals override; if the same pair was added twice, the first
            // one is removed.
            int l_index = m_commandBufferConfigs.IndexOf(p_config);
            if (l_index == -1) return false;

            // Each current camera's buffer for this configuration is handed to its destructor
            // before both parallel entries are dropped.
            foreach (var l_data in m_inventory.Inventory)
            {
                var l_buffer = m_buffers[l_index][l_data.Camera];
                p_config.destructor(l_data.Camera, l_buffer);
            }

            m_commandBufferConfigs.RemoveAt(l_index);
            m_buffers.RemoveAt(l_index);
            return true;
        }
        #endregion WBFeatures

        /// <summary>
        /// Only the stored values are reset. Cameras keep their current state until a setting is
        /// changed or they are added again.
        /// </summary>
        public void Reset()
        {
            m_settings = Settings.CreateDefault();
        }

        private void OnCameraAdded(IReadOnlyList<CameraData> p_datas)
        {
            foreach (var l_data in p_datas)
            {
                var l_camera = l_data.Camera;
                // Settings are applied before any buffers are created for the new camera.
                ApplySettingsToCamera(l_camera);

                for (int l_index = 0; l_index < m_commandBufferConfigs.Count; l_index++) // We then grab new command buffers
                {
                    var l_config = m_commandBufferConfigs[l_index];
                    var l_bufferList = m_buffers[l_index];
                    var l_buffer = l_config.creator(l_camera);
                    l_bufferList.Add(l_camera, l_buffer);
                }
            }
        }

        private void OnCameraRemoved(IReadOnlyList<CameraData> p_datas)
        {
            foreach (var l_data in p_datas)
            {
                var l_camera = l_data.Camera;
                for (int l_index = 0; l_index < m_commandBufferConfigs.Count; l_index++)
                {
                    var l_config = m_commandBufferConfigs[l_index];
                    var l_bufferList = m_buffers[l_index];
                    // The buffer is passed to the destructor before its dictionary entry is
                    // removed.
                    var l_buffer = m_buffers[l_index][l_camera];

                    l_config.destructor(l_camera, l_buffer);
                    l_bufferList.Remove(l_camera);
                }
            }
        }

        private void SettingsChanged()
        {
            foreach (var l_data in m_inventory.Inventory)
            {
                var l_camera = l_data.Camera;
                ApplySettingsToCamera(l_camera);
            }
        }

        private void ApplySettingsToCamera(Camera p_camera)
        {
            // The ambient occlusion effect follows the shadows flag; cameras without that
            // component skip this step.
            if (p_camera.TryGetComponent<AmplifyOcclusion.AmplifyOcclusionEffect>(out var AOEComponent))
            {
                AOEComponent.enabled = m_settings.shadowsEnabled;
            }

            if (!m_settings.skyboxLoaded) // Case where we never changed any settings about skybox
            {
                // Until the skybox setter has been used, every camera gets a solid default color,
                // even though skyboxEnabled defaults to true.
                p_camera.clearFlags = CameraClearFlags.SolidColor;
                p_camera.backgroundColor = GetDefaultBackgroundColor();
                return;
            }

            // Skybox on gives Skybox clearing with the default color; skybox off gives SolidColor
            // clearing with the custom BackgroundColor.
            p_camera.clearFlags = m_settings.skyboxEnabled ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
            p_camera.backgroundColor = m_settings.skyboxEnabled ? GetDefaultBackgroundColor() : m_settings.backgroundColor;
        }
    }
}
