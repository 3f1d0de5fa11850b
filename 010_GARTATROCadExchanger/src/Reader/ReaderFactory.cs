/*
 * Picks and configures a CAD file reader for a given file. A static table maps groups of lowercase
 * extensions to factory methods, and each factory builds its reader with parameters from the
 * shared CreateParameters helper. OpenReader uses the file name to choose the reader: numbered or
 * Creo-looking .asm/.prt names go through a regex and an optional header check, other names are
 * looked up in the table, and .xml/.cdx files are flagged to skip reading. GetSupportedFormats
 * turns the same table into file-dialog patterns. CreateReader instead returns one multi-format
 * ModelData_ModelReader with parameters set for many formats at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using cadex;
using GARTATRO.CadEx;
using GARTATRO.CadEx.Exception;

namespace GARTATRO.CadExchanger.Reader
{
    /// <summary>
    /// A factory class for creating and managing CAD file readers.
    /// </summary>
    public static partial class ReaderFactory
    {
        /// <summary>
        /// Dictionary mapping file extensions to CAD reader instances.
        /// </summary>
        private static readonly Dictionary<string[], Func<bool, Base_Reader>> m_readers;

        /// <summary>
        /// Runs once, before the first use of any member, so the table is always filled when
        /// OpenReader or GetSupportedFormats read it. The keys are arrays, and Dictionary compares
        /// arrays by reference, so a lookup by extension has to scan the entries and test each key
        /// array, as OpenReader does. Extensions are stored in lowercase with a leading dot to
        /// match the lowercased result of Path.GetExtension.
        /// </summary>
        static ReaderFactory()
        {
            m_readers = new Dictionary<string[], Func<bool, Base_Reader>>();
            // In OpenReader, any lowercase file name ending in .asm or .prt (as with .prt on the
            // NX entry) is caught by the Creo regex before this table is searched. So these two
            // extensions reach the table only when the name has a different case, such as
            // "PART.ASM".
            m_readers.Add(new[] { ".par", ".psm", ".asm" }, CreateSLDEReader);
            m_readers.Add(new[] { ".ply" }, CreatePLYReader);
            m_readers.Add(new[] { ".prc" }, CreatePRCReader);
            m_readers.Add(new[] { ".rvt" }, CreateRevitReader);
            m_readers.Add(new[] { ".3ds" }, CreateA3DSReader);
            m_readers.Add(new[] { ".3mf" }, CreateX3MFReader);
            m_readers.Add(new[] { ".sat", ".sab" }, CreateACISReader);
            m_readers.Add(new[] { ".brep" }, CreateBRepReader);
            m_readers.Add(new[] { ".cgr", ".catpart", ".catproduct" }, CreateCATReader);
            m_readers.Add(new[] { ".dae" }, CreateColladaReader);
            m_readers.Add(new[] { ".dwg" }, CreateDWGReader);
            m_readers.Add(new[] { ".dxf" }, CreateDXFReader);
            m_readers.Add(new[] { ".fbx" }, CreateFBXReader);
            m_readers.Add(new[] { ".iam", ".ipt" }, CreateINVENTORReader);
            m_readers.Add(new[] { ".pdf" }, Create3DPDFRReader);
            m_readers.Add(new[] { ".gltf", ".glb" }, CreateGLTFReader);
            m_readers.Add(new[] { ".ifc" }, CreateIFCReader);
            m_readers.Add(new[] { ".igs", ".iges" }, CreateIGESReader);
            m_readers.Add(new[] { ".jt" }, CreateJTReader);
            m_readers.Add(new[] { ".prt" }, CreateNXReader);
            m_readers.Add(new[] { ".obj" }, CreateOBJReader);
            m_readers.Add(new[] { ".x_t", ".x_b", ".xmt_txt", ".xmt_bin", ".xmp_txt", ".xmp_bin" }, CreateParaReader);
            m_readers.Add(new[] { ".3dm" }, CreateRhinoReader);
            m_readers.Add(new[] { ".stp", ".step" }, CreateSTEPReader);
            m_readers.Add(new[] { ".stl" }, CreateSTLReader);
            m_readers.Add(new[] { ".sldprt", ".sldasm" }, CreateSLDReader);
            m_readers.Add(new[] { ".3dxml" }, Create3DXMLReader);
            m_readers.Add(new[] { ".u3d" }, CreateU3DReader);
            m_readers.Add(new[] { ".wrl" }, CreateVRMLReader);
            m_readers.Add(new[] { ".x3d" }, CreateX3DReader);
            // These entries give the dialog patterns "*.asm.*" and "*.prt.*". Numbered Creo files
            // are matched by the regex in OpenReader instead, because Path.GetExtension returns
            // only the last suffix, for example ".3" for "bracket.prt.3".
            m_readers.Add(new[] { ".asm.*", ".prt.*" }, CreateCreoReader);
        }

        /// <summary>
        /// Retrieves all supported CAD file formats for import.
        /// </summary>
        /// <returns>Array containing all supported file extensions.</returns>
        public static string[] GetSupportedFormats()
        {
            // Flattens every key array and prefixes each extension with "*". For example, the STEP
            // entry { ".stp", ".step" } becomes "*.stp" and "*.step".
            var formats = m_readers.Keys.SelectMany(entry => entry)
                                        .Select(ext => $"*{ext}");
            // .xml and .cdx have no table entry, but OpenReader accepts them and returns
            // READER_BYPASSED, so they are added here to keep them selectable.
            formats = formats.Append("*.xml");
            formats = formats.Append("*.cdx");
            return formats.ToArray();
        }

        /// <summary>
        /// Opens a CAD reader based on a file extension
        /// In case of a LookOut parent file, bypass read operation.
        /// </summary>
        /// <param name="p_reader">Output: Returns null in case of LookOut file.</param>
        /// <param name="p_response">Output: Exception response if no matching reader found.</param>
        /// <param name="p_cadFileName">CAD file path.</param>
        /// <param name="p_importPmi">Whether to enable PMI reading.</param>
        /// <returns>Type of reader flag.</returns>
        public static ReaderFlag OpenReader(out Base_Reader p_reader, out ExceptionResponse p_response, string p_cadFileName, bool p_importPmi = false)
        {
            // Set first so both out parameters hold a value on every return path, including the
            // paths that create no reader.
            p_reader = null;
            // Only the last suffix is used, lowercased for matching, so "Gear.STEP" gives ".step".
            // A path with no extension gives an empty string, which matches no entry.
            string l_extension = Path.GetExtension(p_cadFileName).ToLower();
            p_response = new ExceptionResponse(string.Empty);

            // Matches a file name ending in .asm or .prt, with an optional dot and digits after
            // it: "gear.prt" and "gear.prt.12" match, "gear.prt.x" does not. The match is
            // case-sensitive, so "GEAR.PRT" skips this branch and is looked up in the table as
            // ".prt".
            if (Regex.Match(Path.GetFileName(p_cadFileName), @"^.*\.((asm)|(prt))(\.[0-9]+)?$").Success)
            {
                // Names with a numeric suffix, such as "gear.asm.4" with extension ".4", count as
                // Creo without reading the file. Plain .asm and .prt are shared with other formats
                // in the table, so those files must contain the Creo marker first. Only this case
                // calls TryParseCreoHeader, which replaces p_response.
                bool l_parsed = (l_extension != ".prt" && l_extension != ".asm") || TryParseCreoHeader(p_cadFileName, out p_response);
                // When the header check fails, the table is not searched: p_reader stays null, and
                // p_response holds any exception text from the header scan.
                if (l_parsed)
                {
                    p_reader = CreateCreoReader(p_importPmi);
                    return ReaderFlag.READER_READY;
                }
            }
            else
            {
                // FirstOrDefault over the dictionary returns a default pair with a null Value when
                // no key array contains the extension, which the null check below relies on.
                // Contains is an exact, case-sensitive match on the already lowercased extension.
                var readerEntry = m_readers.FirstOrDefault(entry => entry.Key.Contains(l_extension));
                if (readerEntry.Value != null)
                {
                    // Invokes the factory with the PMI flag. A factory can throw, as the 3DXML one
                    // does when its native object is missing.
                    p_reader = readerEntry.Value(p_importPmi);
                }
                else if (l_extension == ".xml" || l_extension == ".cdx")
                {
                    // These files are handled without a format reader, so p_reader stays null and
                    // the caller is told to skip the read step.
                    return ReaderFlag.READER_BYPASSED;
                }
            }

            // Reached after a table hit, after a failed Creo header check, and for unknown
            // extensions. In the last two cases p_reader is still null, so READER_READY alone does
            // not mean a reader exists.
            return ReaderFlag.READER_READY;
        }

        /// <summary>
        /// Creates parameters for the reader.
        /// </summary>
        /// <typeparam name="T">Reader parameters type.</typeparam>
        /// <param name="p_importPmi">Whether to read PMI data.</param>
        /// <returns>Parameters object.</returns>
        private static T CreateParameters<T>(bool p_importPmi)
            where T : Base_ReaderParameters, new()
        {
            // The new() constraint lets one helper build any reader parameters type. Every caller
            // gets the same defaults: PMI as requested, delayed conversion off and drawing reading
            // on. Format-specific options are set afterwards by the caller.
            T l_parameters = new T();
            l_parameters.SetReadPMI(p_importPmi);
            l_parameters.SetDelayedConversion(false);
            l_parameters.SetReadDrawing(true);
            return l_parameters;
        }

        private static A3DS_Reader CreateA3DSReader(bool p_importPmi)
        {
            A3DS_Reader l_reader = new A3DS_Reader();
            l_reader.SetParameters(CreateParameters<A3DS_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static ACIS_Reader CreateACISReader(bool p_importPmi)
        {
            ACIS_Reader l_reader = new ACIS_Reader();
            l_reader.SetParameters(CreateParameters<ACIS_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static BRep_Reader CreateBRepReader(bool p_importPmi)
        {
            BRep_Reader l_reader = new BRep_Reader();
            l_reader.SetParameters(CreateParameters<BRep_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static CAT_Reader CreateCATReader(bool p_importPmi)
        {
            CAT_Reader l_reader = new CAT_Reader();
            CAT_ReaderParameters l_parameters = CreateParameters<CAT_ReaderParameters>(p_importPmi);
            // CAT, NX and Rhino readers turn on hidden objects after the shared defaults, and SLD
            // does the same with SetImportHiddenElements. This lets hidden parts be loaded along
            // with visible ones.
            l_parameters.SetImportHiddenObjects(true);
            l_reader.SetParameters(l_parameters);
            return l_reader;
        }

        private static Collada_Reader CreateColladaReader(bool p_importPmi)
        {
            Collada_Reader l_reader = new Collada_Reader();
            l_reader.SetParameters(CreateParameters<Collada_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static Creo_Reader CreateCreoReader(bool p_importPmi)
        {
            Creo_Reader l_reader = new Creo_Reader();
            l_reader.SetParameters(CreateParameters<Creo_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static DWG_Reader CreateDWGReader(bool p_importPmi)
        {
            DWG_Reader l_reader = new DWG_Reader();
            l_reader.SetParameters(CreateParameters<DWG_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static DXF_Reader CreateDXFReader(bool p_importPmi)
        {
            DXF_Reader l_reader = new DXF_Reader();
            l_reader.SetParameters(CreateParameters<DXF_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static FBX_Reader CreateFBXReader(bool p_importPmi)
        {
            // Built without CreateParameters because FBX needs delayed conversion set to true, the
            // opposite of the helper's default. The PMI and drawing settings copy the helper's.
            FBX_ReaderParameters l_fbxParameters = new FBX_ReaderParameters();
            l_fbxParameters.SetReadPMI(p_importPmi);
            l_fbxParameters.SetDelayedConversion(true); // Disables NURBS loading and conversion when only B-Rep and Mesh tessellations are used. Improves performance
            l_fbxParameters.SetReadDrawing(true);
            FBX_Reader l_reader = new FBX_Reader();
            l_reader.SetParameters(l_fbxParameters);
            return l_reader;
        }

        private static X3DPDF_Reader Create3DPDFRReader(bool p_importPmi)
        {
            X3DPDF_Reader l_reader = new X3DPDF_Reader();
            l_reader.SetParameters(CreateParameters<X3DPDF_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static INV_Reader CreateINVENTORReader(bool p_importPmi)
        {
            INV_Reader l_reader = new INV_Reader();
            l_reader.SetParameters(CreateParameters<INV_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static GLTF_Reader CreateGLTFReader(bool p_importPmi)
        {
            GLTF_Reader l_reader = new GLTF_Reader();
            l_reader.SetParameters(CreateParameters<GLTF_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static IFC_Reader CreateIFCReader(bool p_importPmi)
        {
            IFC_Reader l_reader = new IFC_Reader();
            l_reader.SetParameters(CreateParameters<IFC_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static IGES_Reader CreateIGESReader(bool p_importPmi)
        {
            IGES_Reader l_reader = new IGES_Reader();
            l_reader.SetParameters(CreateParameters<IGES_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static JT_Reader CreateJTReader(bool p_importPmi)
        {
            JT_Reader l_reader = new JT_Reader();
            l_reader.SetParameters(CreateParameters<JT_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static NX_Reader CreateNXReader(bool p_importPmi)
        {
            NX_Reader l_reader = new NX_Reader();
            NX_ReaderParameters l_nxParameters = CreateParameters<NX_ReaderParameters>(p_importPmi);
            l_nxParameters.SetImportHiddenObjects(true);
            l_reader.SetParameters(l_nxParameters);
            return l_reader;
        }

        private static OBJ_Reader CreateOBJReader(bool p_importPmi)
        {
            OBJ_Reader l_reader = new OBJ_Reader();
            l_reader.SetParameters(CreateParameters<OBJ_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static Para_Reader CreateParaReader(bool p_importPmi)
        {
            Para_Reader l_reader = new Para_Reader();
            l_reader.SetParameters(CreateParameters<Para_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static Rhino_Reader CreateRhinoReader(bool p_importPmi)
        {
            Rhino_Reader l_reader = new Rhino_Reader();
            Rhino_ReaderParameters l_rhinoParameters = CreateParameters<Rhino_ReaderParameters>(p_importPmi);
            l_rhinoParameters.SetImportHiddenObjects(true);
            l_reader.SetParameters(l_rhinoParameters);
            return l_reader;
        }

        private static SLD_Reader CreateSLDReader(bool p_importPmi)
        {
            SLD_Reader l_reader = new SLD_Reader();
            SLD_ReaderParameters l_sldParameters = CreateParameters<SLD_ReaderParameters>(p_importPmi);
            l_sldParameters.SetImportHiddenElements(true);
            l_reader.SetParameters(l_sldParameters);
            return l_reader;
        }

        private static DS3DXML_Reader Create3DXMLReader(bool p_importPmi)
        {
            DS3DXML_Reader l_reader = new DS3DXML_Reader();
            // Checks the native pointer wrapped by the new reader; IntPtr.Zero means no native
            // object was created. The throw happens before SetParameters is called on it and
            // reaches OpenReader's caller through the factory delegate.
            if (DS3DXML_Reader.getCPtr(l_reader).Handle == IntPtr.Zero)
            {
                throw new BaseError_ReaderNullPointer(new Base_UTF16String("Pointer was null"), "3DXML");
            }
            l_reader.SetParameters(CreateParameters<DS3DXML_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static STEP_Reader CreateSTEPReader(bool p_importPmi)
        {
            STEP_ReaderParameters l_stepParameters = CreateParameters<STEP_ReaderParameters>(p_importPmi);
            // STEP asks for the facetted B-Rep representation when a file offers more than one.
            // CreateReader applies the same setting, so the two paths give STEP the same
            // configuration.
            l_stepParameters.SetPreferredBRepRepresentationType(STEP_ReaderParameters.BRepRepresentationType.Facetted);
            STEP_Reader l_reader = new STEP_Reader();
            l_reader.SetParameters(l_stepParameters);
            return l_reader;
        }

        private static STL_Reader CreateSTLReader(bool p_importPmi)
        {
            STL_Reader l_reader = new STL_Reader();
            l_reader.SetParameters(CreateParameters<STL_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static U3D_Reader CreateU3DReader(bool p_importPmi)
        {
            U3D_Reader l_reader = new U3D_Reader();
            l_reader.SetParameters(CreateParameters<U3D_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static VRML_Reader CreateVRMLReader(bool p_importPmi)
        {
            VRML_Reader l_reader = new VRML_Reader();
            l_reader.SetParameters(CreateParameters<VRML_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static X3D_Reader CreateX3DReader(bool p_importPmi)
        {
            X3D_Reader l_reader = new X3D_Reader();
            l_reader.SetParameters(CreateParameters<X3D_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static X3MF_Reader CreateX3MFReader(bool p_importPmi)
        {
            X3MF_Reader l_reader = new X3MF_Reader();
            l_reader.SetParameters(CreateParameters<X3MF_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static PLY_Reader CreatePLYReader(bool p_importPmi)
        {
            PLY_Reader l_reader = new PLY_Reader();
            l_reader.SetParameters(CreateParameters<PLY_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static PRC_Reader CreatePRCReader(bool p_importPmi)
        {
            PRC_Reader l_reader = new PRC_Reader();
            l_reader.SetParameters(CreateParameters<PRC_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static Revit_Reader CreateRevitReader(bool p_importPmi)
        {
            Revit_Reader l_reader = new Revit_Reader();
            l_reader.SetParameters(CreateParameters<Revit_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        private static SLDE_Reader CreateSLDEReader(bool p_importPmi)
        {
            SLDE_Reader l_reader = new SLDE_Reader();
            l_reader.SetParameters(CreateParameters<SLDE_ReaderParameters>(p_importPmi));
            return l_reader;
        }

        /// <summary>
        /// Create an ModelReader that can manage all file format.
        /// </summary>
        /// <param name="p_importPmi">Whether to read PMI data.</param>
        /// <returns>Model Reader instance.</returns>
        public static ModelData_ModelReader CreateReader(bool p_importPmi = false)
        {
            // Builds a single reader with parameters for many formats. It uses only the
            // CreateParameters defaults, so unlike the per-format factories it does not enable
            // hidden objects for CAT, NX, Rhino or SLD. FBX also gets delayed conversion off here,
            // while CreateFBXReader sets it on.
            var l_reader = new ModelData_ModelReader();

            l_reader.SetReaderParameters(CreateParameters<A3DS_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<X3MF_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<ACIS_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<BRep_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<CAT_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<Collada_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<DWG_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<DXF_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<FBX_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<INV_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<X3DPDF_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<GLTF_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<IFC_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<IGES_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<JT_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<NX_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<OBJ_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<Para_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<Rhino_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<STL_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<SLD_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<DS3DXML_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<U3D_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<VRML_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<X3D_ReaderParameters>(p_importPmi));
            l_reader.SetReaderParameters(CreateParameters<Creo_ReaderParameters>(p_importPmi));
            // STEP is configured separately because it needs the facetted preference on top of the
            // defaults, matching CreateSTEPReader.
            STEP_ReaderParameters l_stepParameters = CreateParameters<STEP_ReaderParameters>(p_importPmi);
            l_stepParameters.SetPreferredBRepRepresentationType(STEP_ReaderParameters.BRepRepresentationType.Facetted);
            l_reader.SetReaderParameters(l_stepParameters);

            return l_reader;
        }

        /// <summary>
        /// Parses Creo file header to verify its type for any file extension.
        /// </summary>
        /// <param name="p_cadFilename">File path.</param>
        /// <param name="p_warningResponse">Warning response.</param>
        /// <returns>True if Creo file, false otherwise.</returns>
        private static bool TryParseCreoHeader(string p_cadFilename, out ExceptionResponse p_warningResponse)
        {
            // Set first so callers get an empty message when the file is read without error,
            // whether the marker is found or not.
            p_warningResponse = new ExceptionResponse(string.Empty);

            try
            {
                // Opens the file as UTF-8 text, so binary content is still split into lines. The
                // using block closes the stream on every exit, including the early return inside
                // the loop.
                using (StreamReader l_reader = File.OpenText(p_cadFilename))
                {
                    int l_readLines = 0;
                    while (l_readLines < 50 && !l_reader.EndOfStream)
                    {
                        string l_line = l_reader.ReadLine();
                        // A case-sensitive substring test, so the marker can appear anywhere in a
                        // line.
                        if (l_line.Contains("#Creo"))
                        {
                            return true;
                        }

                        ++l_readLines;
                    }
                }
            }
            catch (Exception l_exception)
            {
                // Any I/O or decoding failure, such as a missing file or denied access, becomes a
                // warning that carries the message and stack trace. Returning false stops
                // OpenReader from creating a Creo reader.
                p_warningResponse = new ExceptionResponse($"Exception occured while parsing Creo header : {l_exception.Message}");
                p_warningResponse.AddInformation(l_exception.StackTrace);
                return false;
            }

            // Reached when 50 lines or the whole file were scanned without finding the marker.
            return false;
        }
    }
}
