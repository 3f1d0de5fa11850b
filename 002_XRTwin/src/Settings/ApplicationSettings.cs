/*
 * Holds the application-wide options as one value type: a projects root folder, two flags, a
 * navigation choice, a logo flag and an avatar outfit color, each behind a plain get/set property.
 * Default builds the starting values, and the equality members compare contents field by field, so
 * two copies with the same values count as equal.
 */
using System;

using UnityEngine;

namespace XRTwin.Settings
{
    public struct ApplicationSettings : IEquatable<ApplicationSettings>
    {
        public const string ROOT_PROJECT_KEY = "ProjectsRootDirectory";
        public const string COMPUTE_ON_IMPORT_KEY = "ComputeOnImport";
        public const string SHOW_CONSOLE_KEY = "ShowConsole";
        public const string NAVIGATION_KEY = "Navigation";
        public const string COMPANY_LOGO_KEY = "CompanyLogoPath";
        public const string COMPANY_COLOR_KEY = "AvatarOutfitColor";
        /// <summary>
        /// Components are 8-bit values divided by 255, so (100, 138, 213) gives about (0.39, 0.54,
        /// 0.84) with alpha left at 1. It is static readonly because a Color cannot be a
        /// compile-time constant.
        /// </summary>
        public static readonly Color DefaultAvatarOutfitColor = new Color(100f / 255f, 138f / 255f, 213f / 255f);

        private string m_rootProjectFolder;
        private bool m_computeShapeOnImport;
        private bool m_showPhysicsConsole;
        private NavigationSoftware m_navigation;
        private bool m_useUseCompanyLogo;
        private Color m_avatarOutfitColor;

        public string RootProjectFolder
        {
            get => m_rootProjectFolder;
            set => m_rootProjectFolder = value;
        }

        public bool ComputeShapeOnImport
        {
            get => m_computeShapeOnImport;
            set => m_computeShapeOnImport = value;
        }

        public bool ShowPhysicsConsole
        {
            get => m_showPhysicsConsole;
            set => m_showPhysicsConsole = value;
        }

        public NavigationSoftware Navigation
        {
            get => m_navigation;
            set => m_navigation = value;
        }

        public bool UseCompanyLogo
        {
            get => m_useUseCompanyLogo;
            set => m_useUseCompanyLogo = value;
        }

        public Color AvatarOutfitColor
        {
            get => m_avatarOutfitColor;
            set => m_avatarOutfitColor = value;
        }

        /// <summary>
        /// Each read builds a new value. A struct made with new ApplicationSettings() instead has a
        /// null folder, false flags, the enum's zero value and an all-zero color, so use this
        /// property to get the real starting values.
        /// </summary>
        public static ApplicationSettings Default
        {
            get
            {
                return new ApplicationSettings
                {
                    m_rootProjectFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "XRTwin"),
                    m_computeShapeOnImport = false,
                    m_showPhysicsConsole = false,
                    m_navigation = NavigationSoftware.UNITY,
                    m_useUseCompanyLogo = false,
                    m_avatarOutfitColor = DefaultAvatarOutfitColor
                };
            }
        }

        /// <summary>
        /// Compares all six fields: the folder with string value equality and the color with
        /// Unity's Color == operator.
        /// </summary>
        public bool Equals(ApplicationSettings p_other)
        {
            return m_rootProjectFolder == p_other.m_rootProjectFolder
                && m_computeShapeOnImport == p_other.m_computeShapeOnImport
                && m_showPhysicsConsole == p_other.m_showPhysicsConsole
                && m_navigation == p_other.m_navigation
                && m_useUseCompanyLogo == p_other.m_useUseCompanyLogo
                && m_avatarOutfitColor == p_other.m_avatarOutfitColor;
        }

        public override bool Equals(object p_obj)
        {
            return p_obj is ApplicationSettings other && Equals(other);
        }

        /// <summary>
        /// Hashes five fields. The navigation value is compared in Equals but not hashed, so
        /// settings that differ only in navigation share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(
                m_rootProjectFolder,
                m_computeShapeOnImport,
                m_showPhysicsConsole,
                m_useUseCompanyLogo,
                m_avatarOutfitColor
            );
        }

        /// <summary>
        /// Both operators go through Equals(ApplicationSettings), so they compare the stored
        /// values.
        /// </summary>
        public static bool operator ==(ApplicationSettings p_left, ApplicationSettings p_right) => p_left.Equals(p_right);
        public static bool operator !=(ApplicationSettings p_left, ApplicationSettings p_right) => !(p_left == p_right);
    }
}
