using System;
using UnityEngine;
using UnityEngine.Rendering;
using EvteTix.GeoCore;
using System.Numerics;
using Vector3 = System.Numerics.Vector3;

#nullable enable

namespace EvteTix.Unity
{
    /// <summary>
    /// Converts between EvteTix.GeoMaterial and UnityEngine.Material.
    /// Maps PBR Metallic-Roughness material properties from glTF 2.0 to Unity materials,
    /// with automatic shader detection and fallback.
    /// </summary>
    public static class MaterialConverter
    {
        #region Shader property name defines

        // Built-in Standard Shader
        private const string PROP_BASE_COLOR = "_Color";
        private const string PROP_SMOOTHNESS = "_Glossiness";
        private const string PROP_EMISSION = "_EmissionColor";
        private const string PROP_NORMAL_MAP = "_BumpMap";
        private const string PROP_METALLIC_GLOSS_MAP = "_MetallicGlossMap";
        private const string PROP_EMISSION_MAP = "_EmissionMap";
        private const string PROP_BASE_TEXTURE = "_MainTex";
        private const string PROP_METALLIC = "_Metallic";

        // URP Lit Shader
        private const string PROP_BASE_TEXTURE_URP = "_BaseMap";
        private const string PROP_BASE_COLOR_URP = "_BaseColor";
        private const string PROP_SMOOTHNESS_URP = "_Smoothness";

        // HDRP Lit Shader
        private const string PROP_BASE_COLOR_HDRP = "_BaseColor";
        private const string PROP_BASE_TEXTURE_HDRP = "_BaseColorMap";
        private const string PROP_NORMAL_MAP_HDRP = "_NormalMap";
        private const string PROP_NORMAL_SCALE_HDRP = "_NormalScale";
        private const string PROP_SMOOTHNESS_HDRP = "_Smoothness";
        private const string PROP_EMISSION_HDRP = "_EmissiveColor";
        private const string PROP_EMISSION_MAP_HDRP = "_EmissiveColorMap";
        private const string PROP_MASK_MAP_HDRP = "_MaskMap";

        #endregion

        #region Pipeline and shader type enumeration

        private enum RenderPipelineType
        {
            BuiltIn,
            URP,
            HDRP
        }
        /// <summary>Autodesk Interactive / Autodesk 360 Interactive shader properties</summary>
        private const string PROP_ROUGHNESS_AUTODESK = "_Roughness";


        #endregion

        #region Pipeline detection

        /// <summary>
        /// Detects the active render pipeline by examining GraphicsSettings.
        /// </summary>
        private static RenderPipelineType GetActivePipeline()
        {
            // The current pipeline asset is examined, which prefers the quality level's asset over
            // the default one. With no asset assigned, the built-in pipeline is assumed.
            var activeRenderPipeline = GraphicsSettings.currentRenderPipeline;

            if (activeRenderPipeline == null)
                return RenderPipelineType.BuiltIn;

            // The pipeline is identified by a substring of the asset's type name, so this code
            // needs no compile-time reference to the URP or HDRP packages.
            string pipelineType = activeRenderPipeline.GetType().FullName ?? string.Empty;

            // HDRP is tested before URP, so a type name containing both substrings resolves to
            // HDRP.
            if (pipelineType.Contains("HDRenderPipeline"))
                return RenderPipelineType.HDRP;

            if (pipelineType.Contains("UniversalRenderPipeline"))
                return RenderPipelineType.URP;

            // An unrecognised pipeline asset falls back to the Standard shader.
            return RenderPipelineType.BuiltIn;
        }

        #endregion

        // ── Unity → GeoMaterial ────────────────────────────────────────────────

        /// <summary>
        /// Converts a UnityEngine.Material to an EvteTix.GeoMaterial by extracting PBR metallic-roughness
        /// properties (BaseColor, Metallic, Roughness) along with alpha mode, textures, and emission.
        /// </summary>
        /// <param name="p_unityMaterial">The Unity material to convert.</param>
        /// <param name="p_materialName">Optional material name. If empty, uses material.name.</param>
        /// <returns>An EvteTix.GeoCore.GeoMaterial with PBR properties copied from the Unity material.</returns>
        /// <exception cref="ConversionException">Thrown if material is null or conversion fails.</exception>
        public static GeoMaterial UnityMaterialToGeoMaterial(Material p_unityMaterial, string p_materialName = "")
        {
            if (p_unityMaterial == null)
            {
                throw new ConversionException(
                    "UnityEngine.Material is null",
                    "Cannot convert null material");
            }

            p_materialName = string.IsNullOrEmpty(p_materialName) ? p_unityMaterial.name : p_materialName;

            // Get shader information - will throw if shader is null
            var shader = p_unityMaterial.shader;
            if (shader == null)
            {
                throw new ConversionException(
                    $"Material '{p_materialName}' has no shader assigned",
                    $"Material '{p_materialName}' shader is null. Cannot determine PBR properties.");
            }

            string shaderName = shader.name.ToLowerInvariant();

            // These tests match substrings of the lower-cased shader name, so more than one flag
            // can be true at once. A name containing "urp" is kept out of the built-in branch so
            // its URP property names are used instead.
            bool isStandardBuiltInPipeline = shaderName.Contains("standard") && !shaderName.Contains("urp");
            bool isURP = shaderName.Contains("urp") || shaderName.Contains("universal");
            bool isHDRP = shaderName.Contains("hdrp") || shaderName.Contains("high definition");
            // Autodesk Interactive is checked separately because it stores roughness rather than
            // smoothness, and that choice is made further down.
            bool isAutodeskInteractive = shaderName.Contains("autodesk interactive");

            // Only allow Standard, URP, HDRP, and Autodesk Material.
            if (!isStandardBuiltInPipeline && !isURP && !isHDRP && !isAutodeskInteractive)
            {
                throw new ConversionException(
                    $"Material '{p_materialName}' uses unsupported shader '{shader.name}'",
                    $"Only Standard, URP, HDRP, and Autodesk Interactive shaders are supported. Found: {shader.name}");
            }            // Extract base color (albedo)
            // URP and HDRP both name the base colour "_BaseColor", so the URP constant serves for
            // either pipeline.
            string baseColorProp = (isURP || isHDRP) ? PROP_BASE_COLOR_URP : PROP_BASE_COLOR;
            var baseColor = GetMaterialColor(p_unityMaterial, baseColorProp);

            // Extract metallic factor
            float metallic = GetMaterialFloat(p_unityMaterial, PROP_METALLIC, 0.0f);

            // Extract roughness/smoothness and convert to glTF roughness factor.
            float roughness;
            if (isAutodeskInteractive)
            {
                // Autodesk Interactive stores roughness directly
                roughness = GetMaterialFloat(p_unityMaterial, PROP_ROUGHNESS_AUTODESK, 0.5f);
            }
            else
            {
                // Standard/URP/HDRP store smoothness, so roughness = 1f - smoothness
                string smoothnessProp = isStandardBuiltInPipeline ? PROP_SMOOTHNESS : PROP_SMOOTHNESS_URP;
                float smoothness = GetMaterialFloat(p_unityMaterial, smoothnessProp, 0.5f);
                // The input is not clamped here. A smoothness of 0.3 gives a roughness of 0.7, and
                // an out-of-range smoothness such as 1.2 gives -0.2, which the Clamp01 further
                // down raises to 0.
                roughness = 1f - smoothness;
            }

            // Extract emission
            string emissionProp = isHDRP ? PROP_EMISSION_HDRP : PROP_EMISSION;
            Vector3 emissionColor = GetMaterialVector3(p_unityMaterial, emissionProp);

            // Extract alpha cutoff (for AlphaCutoff mode)
            float alphaCutoff = p_unityMaterial.HasProperty("_Cutoff") 
                ? p_unityMaterial.GetFloat("_Cutoff") 
                : (p_unityMaterial.HasProperty("_AlphaCutoff") 
                    ? p_unityMaterial.GetFloat("_AlphaCutoff") 
                    : 0.5f);

            GeoMaterial geoMaterial = new GeoMaterial
            {
                Name = p_materialName,
                BaseColorFactor = baseColor,
                MetallicFactor = Mathf.Clamp01(metallic),
                RoughnessFactor = Mathf.Clamp01(roughness),
                EmissiveFactor = emissionColor,
                AlphaMode = GetAlphaMode(p_unityMaterial),
                AlphaCutoff = alphaCutoff,
                DoubleSided = IsDoubleSided(p_unityMaterial, isHDRP)
            };

            // Extract textures: Base color/albedo, Normal, Metallic-Roughness (or Mask Map), Emissive
            string baseTexProp = isHDRP ? PROP_BASE_TEXTURE_HDRP : (isURP ? PROP_BASE_TEXTURE_URP : PROP_BASE_TEXTURE);
            string normalProp = isHDRP ? PROP_NORMAL_MAP_HDRP : PROP_NORMAL_MAP;
            string emissionMapProp = isHDRP ? PROP_EMISSION_MAP_HDRP : PROP_EMISSION_MAP;

            geoMaterial.BaseColorTexture = ConvertSimpleTexture(p_unityMaterial, baseTexProp);
            geoMaterial.NormalTexture = ConvertSimpleTexture(p_unityMaterial, normalProp);
            // HDRP keeps metallic and smoothness in its mask map, while the other shaders use a
            // separate metallic-gloss map; both are repacked into the same glTF layout.
            geoMaterial.MetallicRoughnessTexture = isHDRP
                ? ConvertMaskMapTexture(p_unityMaterial)
                : ConvertMetallicRoughnessTexture(p_unityMaterial);
            geoMaterial.EmissiveTexture = ConvertSimpleTexture(p_unityMaterial, emissionMapProp);       

            return geoMaterial;
        }

        // ── GeoMaterial → Unity ────────────────────────────────────────────────

        /// <summary>
        /// Converts an EvteTix.GeoMaterial to a UnityEngine.Material by mapping PBR metallic-roughness
        /// properties to the active Unity render pipeline. Automatically detects Built-In, URP, or HDRP
        /// and applies the appropriate shader and properties.
        /// </summary>
        /// <param name="p_geoMaterial">The GeoMaterial to convert.</param>
        /// <param name="p_materialName">Optional display/asset name for the returned material.</param>
        /// <returns>A UnityEngine.Material with PBR properties set for the detected render pipeline.</returns>
        /// <exception cref="ConversionException">Thrown if GeoMaterial is null or conversion fails.</exception>
        public static Material GeoMaterialToUnityMaterial(GeoMaterial p_geoMaterial, string p_materialName = "")
        {
            if (p_geoMaterial == null)
            {
                throw new ConversionException(
                    "GeoMaterial is null",
                    "Cannot convert null GeoMaterial to UnityEngine.Material");
            }

            try
            {
                // Naming priority is the explicit name first, then the name from GeoMaterial, then
                // the literal "GeoMaterial".
                string materialName = !string.IsNullOrEmpty(p_materialName) 
                    ? p_materialName 
                    : (p_geoMaterial.Name ?? "GeoMaterial");

                RenderPipelineType pipeline = GetActivePipeline();
                Material unityMaterial;

                switch (pipeline)
                {
                    case RenderPipelineType.URP:
                        unityMaterial = CreateURPMaterial(p_geoMaterial, materialName);
                        break;

                    case RenderPipelineType.HDRP:
                        unityMaterial = CreateHDRPMaterial(p_geoMaterial, materialName);
                        break;

                    default:
                        unityMaterial = CreateBuiltInMaterial(p_geoMaterial, materialName);
                        break;
                }

                return unityMaterial;
            }
            catch (ConversionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ConversionException(
                    $"Exception during GeoMaterial to UnityMaterial conversion: {ex.Message}",
                    ex);
            }
        }

        /// <summary>
        /// Creates a material for the Built-In render pipeline using the Standard shader.
        /// </summary>
        private static Material CreateBuiltInMaterial(GeoMaterial p_geoMaterial, string p_materialName)
        {
            var material = new Material(Shader.Find("Standard")) { name = p_materialName};

#pragma warning disable CS0618
            material.enableInstancing = true;
#pragma warning restore CS0618

            // Set PBR properties
            material.SetColor(PROP_BASE_COLOR, new Color(
                p_geoMaterial.BaseColorFactor.X,
                p_geoMaterial.BaseColorFactor.Y,
                p_geoMaterial.BaseColorFactor.Z,
                p_geoMaterial.BaseColorFactor.W));

            material.SetFloat(PROP_METALLIC, p_geoMaterial.MetallicFactor);
            // Roughness is stored as smoothness in the opposite direction; for example a roughness
            // of 0.25 is written as 0.75.
            material.SetFloat(PROP_SMOOTHNESS, 1f - p_geoMaterial.RoughnessFactor);

            // Emission alpha is fixed at 1 because the emissive factor has only three components.
            material.SetColor(PROP_EMISSION, new Color(
                p_geoMaterial.EmissiveFactor.X,
                p_geoMaterial.EmissiveFactor.Y,
                p_geoMaterial.EmissiveFactor.Z,
                1f));

            // The emission keyword is switched on only when something can actually emit, so a
            // black factor with no texture leaves emission off.
            if (p_geoMaterial.EmissiveFactor != Vector3.Zero || p_geoMaterial.EmissiveTexture != null)
            {
                material.EnableKeyword("_EMISSION");
            }

            // Set textures
            ApplyTexture(material, PROP_BASE_TEXTURE, p_geoMaterial.BaseColorTexture);
            ApplyNormalTexture(material, p_geoMaterial.NormalTexture, p_geoMaterial.NormalScale, PROP_NORMAL_MAP, "_BumpScale");
            ApplyMetallicRoughnessTextureBuiltInOrURP(material, p_geoMaterial.MetallicRoughnessTexture);
            ApplyTexture(material, PROP_EMISSION_MAP, p_geoMaterial.EmissiveTexture);

            // Set alpha mode and cutoff
            ApplyAlphaModeBuiltIn(material, p_geoMaterial);

            // Set cull mode for double-sided
            if (p_geoMaterial.DoubleSided)
            {
                material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            }

            return material;
        }

        /// <summary>
        /// Creates a material for the Universal Render Pipeline (URP) using the URP Lit shader.
        /// </summary>
        private static Material CreateURPMaterial(GeoMaterial p_geoMaterial, string p_materialName)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = p_materialName };

#pragma warning disable CS0618
            material.enableInstancing = true;
#pragma warning restore CS0618

            // Set PBR properties
            material.SetColor("_BaseColor", new Color(
                p_geoMaterial.BaseColorFactor.X,
                p_geoMaterial.BaseColorFactor.Y,
                p_geoMaterial.BaseColorFactor.Z,
                p_geoMaterial.BaseColorFactor.W));

            material.SetFloat(PROP_METALLIC, p_geoMaterial.MetallicFactor);
            material.SetFloat("_Smoothness", 1f - p_geoMaterial.RoughnessFactor);

            material.SetColor(PROP_EMISSION, new Color(
                p_geoMaterial.EmissiveFactor.X,
                p_geoMaterial.EmissiveFactor.Y,
                p_geoMaterial.EmissiveFactor.Z,
                1f));

            if (p_geoMaterial.EmissiveFactor != Vector3.Zero || p_geoMaterial.EmissiveTexture != null)
            {
                material.EnableKeyword("_EMISSION");
            }

            // Set textures
            ApplyTexture(material, PROP_BASE_TEXTURE_URP, p_geoMaterial.BaseColorTexture);
            ApplyNormalTexture(material, p_geoMaterial.NormalTexture, p_geoMaterial.NormalScale, PROP_NORMAL_MAP, "_BumpScale");
            ApplyMetallicRoughnessTextureBuiltInOrURP(material, p_geoMaterial.MetallicRoughnessTexture);
            ApplyTexture(material, PROP_EMISSION_MAP, p_geoMaterial.EmissiveTexture);

            // Set alpha mode and cutoff
            ApplyAlphaModeURP(material, p_geoMaterial);

            // Set cull mode for double-sided
            if (p_geoMaterial.DoubleSided)
            {
                material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            }

            return material;
        }

        /// <summary>
        /// Creates a material for the High Definition Render Pipeline (HDRP) using the HDRP Lit shader.
        /// </summary>
        private static Material CreateHDRPMaterial(GeoMaterial p_geoMaterial, string p_materialName)
        {
            var material = new Material(Shader.Find("HDRP/Lit")) { name = p_materialName };

#pragma warning disable CS0618
            material.enableInstancing = true;
#pragma warning restore CS0618

            // Set PBR properties
            material.SetColor("_BaseColor", new Color(
                p_geoMaterial.BaseColorFactor.X,
                p_geoMaterial.BaseColorFactor.Y,
                p_geoMaterial.BaseColorFactor.Z,
                p_geoMaterial.BaseColorFactor.W));

            material.SetFloat(PROP_METALLIC, p_geoMaterial.MetallicFactor);
            material.SetFloat("_Smoothness", 1f - p_geoMaterial.RoughnessFactor);

            material.SetColor(PROP_EMISSION_HDRP, new Color(
                p_geoMaterial.EmissiveFactor.X,
                p_geoMaterial.EmissiveFactor.Y,
                p_geoMaterial.EmissiveFactor.Z,
                1f));

            if (p_geoMaterial.EmissiveFactor != Vector3.Zero || p_geoMaterial.EmissiveTexture != null)
            {
                material.EnableKeyword("_EMISSION");
            }

            // Set textures
            ApplyTexture(material, PROP_BASE_TEXTURE_HDRP, p_geoMaterial.BaseColorTexture);
            // HDRP uses its own normal map and normal scale names instead of the _BumpMap pair.
            ApplyNormalTexture(material, p_geoMaterial.NormalTexture, p_geoMaterial.NormalScale, PROP_NORMAL_MAP_HDRP, PROP_NORMAL_SCALE_HDRP);
            ApplyMaskMapTexture(material, p_geoMaterial.MetallicRoughnessTexture);
            ApplyTexture(material, PROP_EMISSION_MAP_HDRP, p_geoMaterial.EmissiveTexture);

            // Set alpha mode and cutoff
            ApplyAlphaModeHDRP(material, p_geoMaterial);

            // Set cull mode for double-sided
            if (p_geoMaterial.DoubleSided)
            {
                // HDRP names its cull property "_CullMode", not "_Cull", and IsDoubleSided reads
                // the same name back.
                material.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
            }

            return material;
        }

        // ── Texture application helpers ────────────────────────────────────────

        /// <summary>
        /// Applies a texture to a material property. Decodes image data from GeoTexture before applying.
        /// </summary>
        private static void ApplyTexture(Material p_material, string p_propertyName, GeoTexture p_geoTexture)
        {
            // Both null and empty image data are skipped, so the material keeps the shader's
            // default texture.
            if (p_geoTexture?.ImageData == null || p_geoTexture.ImageData.Length == 0)
                return;

            Texture2D tex = DecodeTexture(p_geoTexture);
            if (tex != null)
                p_material.SetTexture(p_propertyName, tex);
        }

        /// <summary>
        /// Applies a normal map texture to the appropriate property for the active pipeline.
        /// </summary>
        private static void ApplyNormalTexture(Material p_material, GeoTexture p_geoTexture, float p_normalScale,
            string p_normalMapProp = "_BumpMap", string p_normalScaleProp = "_BumpScale")
        {
            if (p_geoTexture?.ImageData == null || p_geoTexture.ImageData.Length == 0)
                return;

            Texture2D tex = DecodeTexture(p_geoTexture);
            if (tex == null) return;

            p_material.SetTexture(p_normalMapProp, tex);
            p_material.EnableKeyword("_NORMALMAP");

            // The scale is written only if the shader declares the property, so shaders without it
            // take only the texture.
            if (p_material.HasProperty(p_normalScaleProp))
                p_material.SetFloat(p_normalScaleProp, p_normalScale);
        }

        /// <summary>
        /// Converts a glTF-style metallic-roughness texture (B=metallic, G=roughness)
        /// to Unity Standard/URP format (metallicGlossMap: R=metallic, A=smoothness = 1-roughness).
        /// </summary>
        private static void ApplyMetallicRoughnessTextureBuiltInOrURP(Material p_material, GeoTexture p_geoTexture)
        {
            if (p_geoTexture?.ImageData == null || p_geoTexture.ImageData.Length == 0)
                return;

            Texture2D src = DecodeTexture(p_geoTexture);
            if (src == null) return;

            // The decoded source is readable because LoadImage makes its pixels available on the
            // CPU.
            Color32[] srcPixels = src.GetPixels32();
            Color32[] dstPixels = new Color32[srcPixels.Length];

            for (int i = 0; i < srcPixels.Length; i++)
            {
                byte metallic = srcPixels[i].b;
                // Inverts roughness into smoothness in byte space, so 0 becomes 255 and 255
                // becomes 0, and the value can never leave the 0 to 255 range.
                byte smoothness = (byte)(255 - srcPixels[i].g);
                // Metallic is copied into R, G and B while A holds smoothness; for example a
                // source pixel with b = 200 and g = 64 becomes (200, 200, 200, 191).
                dstPixels[i] = new Color32(metallic, metallic, metallic, smoothness);
            }

            // Mipmaps are turned off, so the repacked map is sampled only at full resolution.
            Texture2D dst = new Texture2D(src.width, src.height, TextureFormat.RGBA32, mipChain: false);
            dst.SetPixels32(dstPixels);
            dst.Apply();
            // The decoded source is only temporary, so it is destroyed once its pixels are copied;
            // the material then owns the new texture.
            UnityEngine.Object.DestroyImmediate(src);

            p_material.SetTexture(PROP_METALLIC_GLOSS_MAP, dst);
            p_material.EnableKeyword("_METALLICGLOSSMAP");
        }

        /// <summary>
        /// Converts a glTF-style metallic-roughness texture (B=metallic, G=roughness)
        /// to HDRP Mask Map format (R=metallic, G=occlusion, A=smoothness).
        /// </summary>
        private static void ApplyMaskMapTexture(Material p_material, GeoTexture p_geoTexture)
        {
            if (p_geoTexture?.ImageData == null || p_geoTexture.ImageData.Length == 0)
                return;

            Texture2D src = DecodeTexture(p_geoTexture);
            if (src == null) return;

            Color32[] srcPixels = src.GetPixels32();
            Color32[] dstPixels = new Color32[srcPixels.Length];

            for (int i = 0; i < srcPixels.Length; i++)
            {
                byte metallic = srcPixels[i].b;
                byte smoothness = (byte)(255 - srcPixels[i].g);
                // G is set to 255 so occlusion stays fully lit and B to 0 because this source has
                // neither channel; for example a source pixel with b = 200 and g = 64 becomes
                // (200, 255, 0, 191).
                dstPixels[i] = new Color32(metallic, 255, 0, smoothness);
            }

            Texture2D dst = new Texture2D(src.width, src.height, TextureFormat.RGBA32, mipChain: false);
            dst.SetPixels32(dstPixels);
            dst.Apply();
            UnityEngine.Object.DestroyImmediate(src);

            p_material.SetTexture(PROP_MASK_MAP_HDRP, dst);
            p_material.EnableKeyword("_MASKMAP");
        }

        // ── Alpha mode helpers ────────────────────────────────────────────────

        /// <summary>
        /// Configures alpha mode properties for Built-In Standard shader.
        /// </summary>
        private static void ApplyAlphaModeBuiltIn(Material p_material, GeoMaterial p_geoMaterial)
        {
            switch (p_geoMaterial.AlphaMode)
            {
                case GeoAlphaMode.Opaque:
                    p_material.SetFloat("_Mode", 0f);
                    p_material.SetOverrideTag("RenderType", "Opaque");
                    // A render queue of -1 tells Unity to use the shader's own default queue.
                    p_material.renderQueue = -1;
                    break;

                case GeoAlphaMode.AlphaCutoff:
                    // In the Standard shader, _Mode 0 means opaque, 1 means cutout and 2 means
                    // fade. Clipping is switched on through the alpha-test keyword.
                    p_material.SetFloat("_Mode", 1f);
                    p_material.SetFloat("_Cutoff", p_geoMaterial.AlphaCutoff);
                    p_material.EnableKeyword("_ALPHATEST_ON");
                    p_material.SetOverrideTag("RenderType", "TransparentCutout");
                    // 2450 is Unity's AlphaTest queue, which sits between opaque geometry at 2000
                    // and transparent geometry at 3000.
                    p_material.renderQueue = 2450;
                    break;

                case GeoAlphaMode.Blend:
                    p_material.SetFloat("_Mode", 2f);
                    p_material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                    p_material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                    p_material.SetFloat("_ZWrite", 0f);
                    p_material.EnableKeyword("_ALPHABLEND_ON");
                    p_material.SetOverrideTag("RenderType", "Transparent");
                    p_material.renderQueue = 3000;
                    break;
            }
        }

        /// <summary>
        /// Configures alpha mode properties for URP shader.
        /// </summary>
        private static void ApplyAlphaModeURP(Material p_material, GeoMaterial p_geoMaterial)
        {
            switch (p_geoMaterial.AlphaMode)
            {
                case GeoAlphaMode.Opaque:
                    p_material.SetFloat("_Surface", 0f);
                    p_material.SetOverrideTag("RenderType", "Opaque");
                    p_material.renderQueue = -1;
                    break;

                case GeoAlphaMode.AlphaCutoff:
                    // Cutout stays an opaque surface in URP, and clipping is switched on through
                    // _AlphaClip and its keyword.
                    p_material.SetFloat("_Surface", 0f);
                    p_material.SetFloat("_AlphaClip", 1f);
                    p_material.SetFloat("_Cutoff", p_geoMaterial.AlphaCutoff);
                    p_material.SetOverrideTag("RenderType", "TransparentCutout");
                    p_material.EnableKeyword("_ALPHATEST_ON");
                    p_material.renderQueue = 2450;
                    break;

                case GeoAlphaMode.Blend:
                    p_material.SetFloat("_Surface", 1f);
                    p_material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                    p_material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                    p_material.SetFloat("_ZWrite", 0f);
                    p_material.SetOverrideTag("RenderType", "Transparent");
                    p_material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    p_material.renderQueue = 3000;
                    break;
            }
        }

        /// <summary>
        /// Configures alpha mode properties for HDRP shader.
        /// </summary>
        private static void ApplyAlphaModeHDRP(Material p_material, GeoMaterial p_geoMaterial)
        {
            switch (p_geoMaterial.AlphaMode)
            {
                case GeoAlphaMode.Opaque:
                    p_material.SetFloat("_SurfaceType", 0f);
                    p_material.SetOverrideTag("RenderType", "Opaque");
                    p_material.renderQueue = -1;
                    break;

                case GeoAlphaMode.AlphaCutoff:
                    // HDRP keeps cutout as an opaque surface type, and clipping is switched on
                    // with _AlphaCutoffEnable.
                    p_material.SetFloat("_SurfaceType", 0f);
                    p_material.SetFloat("_AlphaCutoffEnable", 1f);
                    p_material.SetFloat("_AlphaCutoff", p_geoMaterial.AlphaCutoff);
                    p_material.SetOverrideTag("RenderType", "TransparentCutout");
                    p_material.renderQueue = 2450;
                    break;

                case GeoAlphaMode.Blend:
                    p_material.SetFloat("_SurfaceType", 1f);
                    p_material.SetOverrideTag("RenderType", "Transparent");
                    p_material.renderQueue = 3000;
                    break;
            }
        }

        // ── Texture decoding and property reading helpers ─────────────────────────

        /// <summary>
        /// Decodes PNG/JPEG bytes from a GeoTexture into a runtime <see cref="Texture2D"/>.
        /// </summary>
        private static Texture2D DecodeTexture(GeoTexture p_geoTexture)
        {
            // Size is overwritten by LoadImage — only pixel data matters here.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);

            // LoadImage resizes the texture to the image and returns false for data it cannot
            // decode.
            bool success = tex.LoadImage(p_geoTexture.ImageData);

            if (!success)
            {
                // A failed decode is destroyed immediately so no empty texture object is left
                // behind, and callers treat null as "no texture".
                UnityEngine.Object.DestroyImmediate(tex);
                return null;
            }

            return tex;
        }

        /// <summary>
        /// Gets a Color property from a material as a Vector4. Returns White if property doesn't exist.
        /// </summary>
        private static System.Numerics.Vector4 GetMaterialColor(Material p_material, string p_propertyName)
        {
            // A property access that throws is treated the same as a missing property.
            try
            {
                if (p_material.HasProperty(p_propertyName))
                {
                    Color c = p_material.GetColor(p_propertyName);
                    return new System.Numerics.Vector4(c.r, c.g, c.b, c.a);
                }
            }
            catch { /* property access failed */ }

            // White is used so a missing base colour leaves textures unchanged when multiplied.
            return System.Numerics.Vector4.One; // White default
        }

        /// <summary>
        /// Gets a float property from a material. Returns default value if property doesn't exist.
        /// </summary>
        private static float GetMaterialFloat(Material p_material, string p_propertyName, float p_defaultValue)
        {
            try
            {
                if (p_material.HasProperty(p_propertyName))
                {
                    return p_material.GetFloat(p_propertyName);
                }
            }
            catch { /* property access failed */ }

            return p_defaultValue;
        }

        /// <summary>
        /// Gets a Color property from a material as a Vector3 (ignoring alpha). Returns Zero if property doesn't exist.
        /// </summary>
        private static System.Numerics.Vector3 GetMaterialVector3(Material p_material, string p_propertyName)
        {
            try
            {
                if (p_material.HasProperty(p_propertyName))
                {
                    Color c = p_material.GetColor(p_propertyName);
                    return new System.Numerics.Vector3(c.r, c.g, c.b);
                }
            }
            catch { /* property access failed */ }

            // Black is used so a missing emission property means the material does not emit.
            return System.Numerics.Vector3.Zero; // Black default
        }

        /// <summary>
        /// Determines if a material is double-sided based on cull mode setting.
        /// </summary>
        private static bool IsDoubleSided(Material p_material, bool p_isHDRP)
        {
            string cullProp = p_isHDRP ? "_CullMode" : "_Cull";
            // Unity's CullMode values are Off = 0, Front = 1 and Back = 2, so only a cull value of
            // Off counts as double-sided; a material without the property is treated as
            // single-sided.
            return p_material.HasProperty(cullProp) && p_material.GetFloat(cullProp) < (float)UnityEngine.Rendering.CullMode.Front;
        }

        /// <summary>
        /// Determines the GeoAlphaMode from a Unity Material's RenderType tag.
        /// </summary>
        private static GeoAlphaMode GetAlphaMode(Material p_material)
        {
            // With searchFallbacks set to false, only the material's own override tag is read, and
            // "Opaque" is the default when none is set.
            string renderType = p_material.GetTag("RenderType", false, "Opaque");

            switch (renderType)
            {
                case "Transparent":
                    return GeoAlphaMode.Blend;

                case "TransparentCutout":
                    return GeoAlphaMode.AlphaCutoff;

                default:
                    return GeoAlphaMode.Opaque;
            }
        }

        // ── Unity texture → GeoTexture helpers ─────────────────────────────────
        /// <summary>
        /// Converts a simple single-channel texture (albedo, normal, emissive) to GeoTexture with PNG encoding and sampler info.
        /// </summary>
        private static GeoTexture ConvertSimpleTexture(Material p_material, string p_propertyName)
        {
            if (!p_material.HasProperty(p_propertyName))
                return null;

            // The "as" cast returns null for non-2D textures such as render textures or cubemaps,
            // and those are skipped.
            var tex = p_material.GetTexture(p_propertyName) as Texture2D;
            if (tex == null)
                return null;

            // A texture that cannot be encoded is dropped rather than failing the whole
            // conversion.
            byte[] pngBytes = TryEncodeToPng(tex);
            if (pngBytes == null)
                return null;

            return new GeoTexture
            {
                ImageData = pngBytes,
                MimeType = "image/png",
                Sampler = BuildSampler(tex)
            };
        }

        /// <summary>
        /// Converts a Unity Standard metallic-roughness texture to glTF format.
        /// Unity: R = metallic, A = smoothness; glTF: B = metallic, G = roughness.
        /// </summary>
        private static GeoTexture ConvertMetallicRoughnessTexture(Material p_material)
        {
            if (!p_material.HasProperty(PROP_METALLIC_GLOSS_MAP))
                return null;

            var srcTex = p_material.GetTexture(PROP_METALLIC_GLOSS_MAP) as Texture2D;
            if (srcTex == null)
                return null;

            // Pixels may come from a GPU readback when the texture is not CPU-readable.
            Color32[] srcPixels = TryReadPixels32(srcTex);
            if (srcPixels == null)
                return null;

            var dstPixels = new Color32[srcPixels.Length];

            for (int i = 0; i < srcPixels.Length; i++)
            {
                byte metallic = srcPixels[i].r;
                byte roughness = (byte)(255 - srcPixels[i].a);
                // R stays 0 and A stays 255 because the metallic-roughness layout reads only G and
                // B; for example r = 128 and a = 200 become (0, 55, 128, 255).
                dstPixels[i] = new Color32(0, roughness, metallic, 255); // R=unused, G=Roughness, B=Metallic
            }

            var tempTex = new Texture2D(srcTex.width, srcTex.height, TextureFormat.RGBA32, mipChain: false);
            tempTex.SetPixels32(dstPixels);
            tempTex.Apply();

            // The temporary texture exists only to be encoded, so it is destroyed right after
            // EncodeToPNG.
            byte[] pngBytes = tempTex.EncodeToPNG();
            UnityEngine.Object.DestroyImmediate(tempTex);

            return new GeoTexture
            {
                ImageData = pngBytes,
                MimeType = "image/png",
                Sampler = BuildSampler(srcTex)
            };
        }

        /// <summary>
        /// Converts a HDRP Mask Map to glTF metallic-roughness format.
        /// HDRP: R = metallic, A = smoothness; glTF: B = metallic, G = roughness.
        /// </summary>
        private static GeoTexture ConvertMaskMapTexture(Material p_material)
        {
            if (!p_material.HasProperty(PROP_MASK_MAP_HDRP))
                return null;

            var srcTex = p_material.GetTexture(PROP_MASK_MAP_HDRP) as Texture2D;
            if (srcTex == null)
                return null;

            Color32[] srcPixels = TryReadPixels32(srcTex);
            if (srcPixels == null)
                return null;

            var dstPixels = new Color32[srcPixels.Length];

            for (int i = 0; i < srcPixels.Length; i++)
            {
                byte metallic = srcPixels[i].r;
                byte roughness = (byte)(255 - srcPixels[i].a);
                // This is the same repacking as the Standard gloss map, so the HDRP occlusion and
                // detail channels are dropped; for example r = 128 and a = 200 become (0, 55, 128,
                // 255).
                dstPixels[i] = new Color32(0, roughness, metallic, 255);
            }

            var tempTex = new Texture2D(srcTex.width, srcTex.height, TextureFormat.RGBA32, mipChain: false);
            tempTex.SetPixels32(dstPixels);
            tempTex.Apply();

            byte[] pngBytes = tempTex.EncodeToPNG();
            UnityEngine.Object.DestroyImmediate(tempTex);

            return new GeoTexture
            {
                ImageData = pngBytes,
                MimeType = "image/png",
                Sampler = BuildSampler(srcTex)
            };
        }

        /// <summary>
        /// Encodes a Texture2D to PNG bytes. If the source texture is not readable,
        /// attempts GPU readback via RenderTexture as a fallback.
        /// </summary>
        private static byte[] TryEncodeToPng(Texture2D tex)
        {
            try
            {
                // EncodeToPNG throws on a texture that is not readable or is compressed, and that
                // case is handed to the blit fallback.
                return tex.EncodeToPNG();
            }
            catch
            {
                // Fall through to GPU readback
            }

            Texture2D copy = TryCreateReadableCopy(tex);
            if (copy == null)
                return null;

            try
            {
                return copy.EncodeToPNG();
            }
            catch
            {
                return null;
            }
            finally
            {
                // The readable copy belongs to this method and is destroyed on every path once it
                // has been encoded.
                UnityEngine.Object.DestroyImmediate(copy);
            }
        }

        /// <summary>
        /// Reads Color32 pixels from a Texture2D. If the source texture is not readable,
        /// attempts GPU readback via RenderTexture as a fallback.
        /// </summary>
        private static Color32[] TryReadPixels32(Texture2D tex)
        {
            try
            {
                return tex.GetPixels32();
            }
            catch
            {
                // Fall through to GPU readback
            }

            Texture2D copy = TryCreateReadableCopy(tex);
            if (copy == null)
                return null;

            try
            {
                return copy.GetPixels32();
            }
            catch
            {
                return null;
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(copy);
            }
        }

        /// <summary>
        /// Creates a readable Texture2D copy of a source texture using a temporary RenderTexture GPU blit.
        /// This bypasses the Readable flag requirement of the source texture.
        /// </summary>
        private static Texture2D TryCreateReadableCopy(Texture2D tex)
        {
            RenderTexture rt = null;
            Texture2D copy = null;
            // The active render target is saved so the finally block can restore it even if the
            // blit or read throws.
            RenderTexture prevActive = RenderTexture.active;

            try
            {
                // A zero-depth ARGB32 temporary matches the size of the source so the pixel
                // readback is one to one.
                rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(tex, rt);

                // ReadPixels reads from whatever RenderTexture is active, so this assignment has
                // to come before it.
                RenderTexture.active = rt;
                copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, mipChain: false);
                copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                copy.Apply();

                return copy;
            }
            catch
            {
                // On failure the partial copy is destroyed so nothing leaks, and the caller
                // receives null.
                if (copy != null)
                    UnityEngine.Object.DestroyImmediate(copy);
                return null;
            }
            finally
            {
                RenderTexture.active = prevActive;
                // The temporary render texture is always handed back to the pool, including when
                // an exception is thrown.
                if (rt != null)
                    RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Builds a GeoSampler from Unity Texture2D settings (wrap modes and filter modes).
        /// </summary>
        private static GeoSampler BuildSampler(Texture2D p_tex)
        {
            return new GeoSampler
            {
                WrapS = ConvertWrapMode(p_tex.wrapModeU),
                WrapT = ConvertWrapMode(p_tex.wrapModeV),
                MinFilter = ConvertFilterModeMin(p_tex.filterMode),
                MagFilter = ConvertFilterModeMag(p_tex.filterMode)
            };
        }

        /// <summary>
        /// Converts Unity's TextureWrapMode to glTF's GeoTextureWrap OpenGL constant.
        /// </summary>
        private static GeoTextureWrap ConvertWrapMode(TextureWrapMode p_mode)
        {
            switch (p_mode)
            {
                case TextureWrapMode.Clamp:
                    return GeoTextureWrap.ClampToEdge;               // 33071

                case TextureWrapMode.Mirror:
                    return GeoTextureWrap.MirroredRepeat;            // 33648

                case TextureWrapMode.Repeat:
                // Repeat and any unrecognised mode both map to glTF's Repeat.
                default:
                    return GeoTextureWrap.Repeat;                    // 10497
            }
        }

        /// <summary>
        /// Converts Unity's FilterMode to glTF's minFilter OpenGL constant.
        /// </summary>
        private static GeoTextureFilter ConvertFilterModeMin(FilterMode p_mode)
        {
            switch (p_mode)
            {
                case FilterMode.Point:
                    return GeoTextureFilter.Nearest;                 // 9728

                case FilterMode.Bilinear:
                    // Bilinear filtering maps to linear with nearest mip selection, and trilinear
                    // filtering also blends between mips.
                    return GeoTextureFilter.LinearMipmapNearest;     // 9985

                case FilterMode.Trilinear:
                    return GeoTextureFilter.LinearMipmapLinear;      // 9987

                default:
                    // If unknown, leave the filter unset.
                    return default(GeoTextureFilter);
            }
        }

        /// <summary>
        /// Converts Unity's FilterMode to glTF's magFilter OpenGL constant.
        /// </summary>
        private static GeoTextureFilter ConvertFilterModeMag(FilterMode p_mode)
        {
            // Magnification has no mip levels, so every mode other than Point becomes Linear.
            if (p_mode == FilterMode.Point)
            {
                return GeoTextureFilter.Nearest;      // 9728
            }
            else
            {
                return GeoTextureFilter.Linear;    // 9729
            }
        }
    }
}
