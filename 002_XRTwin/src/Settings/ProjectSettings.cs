/*
 * Defines a Unity asset type that groups per-project graphics, physics and VR options into three
 * serializable structs. Each struct is exposed through a property that reads or replaces the whole
 * struct. CreateDefault and CreateFromValues build runtime instances: the first uses fixed
 * starting values and the second uses structs given by the caller. A separate metadata class lists
 * named keys with their keyword types for the RalmeTor.Studio metadata manager.
 */
using LS.Common.Physics.DynamicsModule.Descriptors;
using GARTATRO.RuntimeEditor;
using System.Collections.Generic;

using Interact;

using LS.Common.Physics.DynamicsModule.Inspector;
using LS.Common.Physics.DynamicsModules;
using GARTATRO.RuntimeEditor.Models;

using UnityEngine;

using RalmeTor.Studio.Design;
using static RalmeTor.Studio.Metadata;
using RalmeTor.Studio.Model;
using System;

namespace XRTwin.Settings
{
    [CreateAssetMenu(menuName = "XRTwin/Settings/DefaultSettings", order = 2, fileName = "DefaultSettings")]
    public class ProjectSettings : ScriptableObject
    {
        // shading setting
        [Serializable]
        public struct GraphicsSettings
        {
            public bool shadowsEnabled;
            public bool measureDetail;

            public bool snapMeasure;

            public float levelOfDetail;
            public Color backgroundColor;

            public bool fillCuttingPlane;
        }

        [Serializable]
        public struct PhysicsSettings
        {
            public PhysicsEngineSettings.PhysicsEnginePreset preset;
            public bool showContactArrows;
        }

        [Serializable]
        public struct VRSettings
        {
            public LocomotionMode defaultLocomotionMode;
            public float teleportationRange;
            public float moveSpeed;
            public float accelerationFactor;
            public float turnStep;
        }

        /// <summary>
        /// Private serialized fields, so Unity stores the three structs inside the asset and shows
        /// them in the inspector.
        /// </summary>
        [SerializeField] private PhysicsSettings m_physicsSettings;
        [SerializeField] private GraphicsSettings m_graphicsSettings;
        [SerializeField] private VRSettings m_vrSettings;

        /// <summary>
        /// These properties return copies of the structs, so C# rejects writing a single field
        /// through them (for example CurrentVRSettings.moveSpeed = 2f). Read the struct, change the
        /// copy and assign it back.
        /// </summary>
        public PhysicsSettings CurrentPhysicsSettings { get => m_physicsSettings; set => m_physicsSettings = value; }
        public GraphicsSettings CurrentGraphicsSettings { get => m_graphicsSettings; set => m_graphicsSettings = value; }
        public VRSettings CurrentVRSettings { get => m_vrSettings; set => m_vrSettings = value; }

        public static ProjectSettings CreateDefault()
        {
            // CreateInstance makes an in-memory object that is not saved as an asset file. Each
            // assignment through a property below replaces a whole struct.
            ProjectSettings settings = ScriptableObject.CreateInstance<ProjectSettings>();

            // new Color() is (0, 0, 0, 0), so the default background is black with zero alpha.
            settings.CurrentGraphicsSettings = new GraphicsSettings
            {
                shadowsEnabled = false,
                measureDetail = false,
                snapMeasure = false,
                levelOfDetail = 100,
                backgroundColor = new Color(),
                fillCuttingPlane = false
            };

            settings.CurrentPhysicsSettings = new PhysicsSettings
            {
                preset = PhysicsEngineSettings.PhysicsEnginePreset.DEFAULT,
                showContactArrows = false
            };

            settings.CurrentVRSettings = new VRSettings
            {
                defaultLocomotionMode = LocomotionMode.HYBRID,
                teleportationRange = 15.0f,
                moveSpeed = 1f,
                accelerationFactor = 3f,
                turnStep = 30f,
            };

            return settings;
        }

        /// <summary>
        /// The three structs are taken by value, so later changes to the caller's variables do not
        /// reach the new instance.
        /// </summary>
        public static ProjectSettings CreateFromValues(PhysicsSettings p_physicsSettings, GraphicsSettings p_graphicsSettings, VRSettings p_vrSettings)
        {
            ProjectSettings settings = ScriptableObject.CreateInstance<ProjectSettings>();
            settings.CurrentGraphicsSettings = p_graphicsSettings;
            settings.CurrentPhysicsSettings = p_physicsSettings;
            settings.CurrentVRSettings = p_vrSettings;
            return settings;
        }
    }

    public class ProjectSettingsMetaData : RalmeTor.Studio.MetadataManager.CustomMetadata
    {
        /// <summary>
        /// Expression-bodied, so each read builds and returns a new dictionary. Adding to the
        /// returned dictionary does not change what the next read sees.
        /// </summary>
        public override Dictionary<string, MetadataInfo> MetadataInfos => new Dictionary<string, MetadataInfo>()
        {
            //Settings
            { "XRTwinSettings_ShowConsole", new MetadataInfo(true, KeywordType.Bool) },
            { "XRTwinSettings_ShowContactArrows", new MetadataInfo(true, KeywordType.Bool) },
            { "XRTwinSettings_Preset", new MetadataInfo(true, KeywordType.String) },
            { "XRTwinSettings_LOD", new MetadataInfo(true, KeywordType.Int) },
            { "XRTwinSettings_MeasureDetail", new MetadataInfo(true, KeywordType.Bool) },
            { "XRTwinSettings_ShadowsEnabled", new MetadataInfo(true, KeywordType.Bool) },
            { "XRTwinSettings_SnapMeasure", new MetadataInfo(true, KeywordType.Bool) },
            //Activities
            { "XRTwin_Activities_Notes", new MetadataInfo(true, KeywordType.String) },
        };
    }
}
