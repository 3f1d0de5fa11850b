/*
 * Holds a project's settings as twenty private fields: descriptive text, thumbnail options, the
 * physics preset, rendering, measurement and locomotion values. Each field is tagged with a
 * distinct BinaryField index and exposed through a plain get/set property. The constructor is
 * private, so outside code gets an instance from Default(), and Copy overwrites an existing
 * instance field by field. Adding a field means giving it the next unused index and listing it in
 * the constructor, Copy and Default.
 */
using System;
using LS.XRTwin.NetworkData;
using RalmeTor.Studio;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin
{
    public class XRTwinProjectMetadata
    {
        /// <summary>
        /// The number in each BinaryField attribute is unique across the class, running 0 to 19 in
        /// declaration order.
        /// </summary>
        [BinaryField(0)]
        private string m_name;

        [BinaryField(1)]
        private string m_author;

        [BinaryField(2)]
        private string m_description;

        [BinaryField(3)]
        private string m_tags;

        [BinaryField(4)]
        private DateTime m_openingDate;

        [BinaryField(5)]
        private bool m_autoCaptureThumbnail;

        [BinaryField(6)]
        private string m_previewImage;

        [BinaryField(7)]
        private bool m_showContactArrows;

        [BinaryField(8)]
        private PhysicsEngineSettings.PhysicsEnginePreset m_preset;

        [BinaryField(9)]
        private float m_lod;

        [BinaryField(10)]
        private bool m_measureDetailed;

        [BinaryField(11)]
        private bool m_shadowsEnabled;

        [BinaryField(12)]
        private bool m_snapMeasure;

        [BinaryField(13)]
        private Color m_backgroundColor;

        [BinaryField(14)]
        private bool m_fillCuttingPlane;
        
        [BinaryField(15)]
        private Interact.LocomotionMode m_defaultLocomotionMode;

        [BinaryField(16)]
        private float m_teleportationRange;

        [BinaryField(17)]
        private float m_moveSpeed;

        [BinaryField(18)]
        private float m_accelerationFactor;

        [BinaryField(19)]
        private float m_turnStep;


        /// <summary>
        /// The properties read and write the fields directly with no validation, so any value,
        /// including null strings or negative speeds, is stored as given.
        /// </summary>
        public string Name { get { return m_name; } set { m_name = value; } }
        public string Author { get { return m_author; } set { m_author = value; } }
        public string Description { get { return m_description; } set { m_description = value; } }
        public string Tags { get { return m_tags; } set { m_tags = value; } }
        public DateTime OpeningDate { get { return m_openingDate; } set { m_openingDate = value; } }
        public bool AutoCaptureThumbnail { get { return m_autoCaptureThumbnail; } set { m_autoCaptureThumbnail = value; } }
        public string PreviewImage { get { return m_previewImage; } set { m_previewImage = value; } }
        public bool ShowContactArrows { get { return m_showContactArrows; } set { m_showContactArrows = value; } }
        public PhysicsEngineSettings.PhysicsEnginePreset Preset { get { return m_preset; } set { m_preset = value; } }
        public float LOD { get { return m_lod; } set { m_lod = value; } }
        public bool MeasureDetailed { get { return m_measureDetailed; } set { m_measureDetailed = value; } }
        public bool ShadowsEnabled { get { return m_shadowsEnabled; } set { m_shadowsEnabled = value; } }
        public bool SnapMeasure { get { return m_snapMeasure; } set { m_snapMeasure = value; } }
        public Color BackgroundColor { get { return m_backgroundColor; } set { m_backgroundColor = value; } }
        public bool FillCuttingPlane { get { return m_fillCuttingPlane; } set { m_fillCuttingPlane = value; } }
        public Interact.LocomotionMode DefaultLocomotionMode { get { return m_defaultLocomotionMode; } set { m_defaultLocomotionMode = value; } }
        public float TeleportationRange { get { return m_teleportationRange; } set { m_teleportationRange = value; } }
        public float MoveSpeed { get { return m_moveSpeed; } set { m_moveSpeed = value; } }
        public float AccelerationFactor { get { return m_accelerationFactor; } set { m_accelerationFactor = value; } }
        public float TurnStep { get { return m_turnStep; } set { m_turnStep = value; } }


        /// <summary>
        /// Sets zero-like values: null strings, DateTime.MinValue, the DEFAULT preset and
        /// TELEPORTATION locomotion. m_tags is not assigned and keeps its default null.
        /// </summary>
        private XRTwinProjectMetadata()
        {
            m_name = null;
            m_author = null;
            m_description = null;
            m_openingDate = new DateTime();
            m_autoCaptureThumbnail = false;
            m_previewImage = null;
            m_showContactArrows = false;
            m_preset = PhysicsEngineSettings.PhysicsEnginePreset.DEFAULT;
            m_lod = 0.0f;
            m_measureDetailed = false;
            m_shadowsEnabled = false;
            m_snapMeasure = false;
            // new Color() has all four components at zero, so its alpha is zero as well.
            m_backgroundColor = new Color();
            m_fillCuttingPlane = false;
            m_defaultLocomotionMode = Interact.LocomotionMode.TELEPORTATION;
            m_teleportationRange = 0.0f;
            m_moveSpeed = 0.0f;
            m_accelerationFactor = 0.0f;
            m_turnStep = 0.0f;
        }

        /// <summary>
        /// All twenty fields are copied, so the receiver ends up equal to p_metadata while keeping
        /// its own identity for anyone holding a reference to it. Strings are immutable, and
        /// DateTime and Color are value types, so these fields share no mutable state afterwards. A
        /// null argument throws NullReferenceException at the first read.
        /// </summary>
        public void Copy(XRTwinProjectMetadata p_metadata)
        {
            m_name              = p_metadata.m_name;
            m_author            = p_metadata.m_author;
            m_description       = p_metadata.m_description;
            m_tags              = p_metadata.m_tags;
            m_openingDate       = p_metadata.m_openingDate;
            m_autoCaptureThumbnail = p_metadata.m_autoCaptureThumbnail;
            m_previewImage      = p_metadata.m_previewImage;
            m_showContactArrows = p_metadata.m_showContactArrows;
            m_preset            = p_metadata.m_preset;
            m_lod               = p_metadata.m_lod;
            m_measureDetailed   = p_metadata.m_measureDetailed;
            m_shadowsEnabled    = p_metadata.m_shadowsEnabled;
            m_snapMeasure       = p_metadata.m_snapMeasure;
            m_backgroundColor   = p_metadata.m_backgroundColor;
            m_defaultLocomotionMode = p_metadata.m_defaultLocomotionMode;
            m_fillCuttingPlane   = p_metadata.m_fillCuttingPlane;
            m_teleportationRange = p_metadata.m_teleportationRange;
            m_moveSpeed          = p_metadata.m_moveSpeed;
            m_accelerationFactor = p_metadata.m_accelerationFactor;
            m_turnStep           = p_metadata.m_turnStep;
        }

        /// <summary>
        /// The object initializer runs after the private constructor, so any field it names
        /// overrides the constructor's value. m_openingDate is not named and stays
        /// DateTime.MinValue. Strings become "Unknown", "V1.0" or empty rather than null.
        /// </summary>
        public static XRTwinProjectMetadata Default()
        {
            // All five float settings start non-zero: lod 98, teleportation range 15, move speed
            // 1, acceleration factor 3 and turn step 30. Every boolean option starts false.
            return new XRTwinProjectMetadata()
            {
                m_author = "Unknown",
                m_name = "Unknown",
                m_tags = "V1.0",
                m_description = string.Empty,
                m_previewImage = string.Empty,
                m_autoCaptureThumbnail = false,
                m_showContactArrows = false,
                m_preset = PhysicsEngineSettings.PhysicsEnginePreset.DEFAULT,
                m_lod = 98.0f,
                m_measureDetailed = false,
                m_shadowsEnabled = false,
                m_snapMeasure = false,
                m_backgroundColor = new Color(),
                m_fillCuttingPlane = false,
                m_defaultLocomotionMode = Interact.LocomotionMode.TELEPORTATION,
                m_teleportationRange = 15.0f,
                m_moveSpeed = 1.0f,
                m_accelerationFactor = 3.0f,
                m_turnStep = 30.0f
            };
        }
    }
}
