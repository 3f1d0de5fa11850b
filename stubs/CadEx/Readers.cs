// Stand-in for the CAD Exchanger SDK's readers (cadex.*_Reader and *_ReaderParameters). Every
// reader refuses the file (ReadFile returns false), except STL_Reader (StlReader.cs), which
// really reads ASCII and binary STL.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace cadex
{
    /// <summary>
    /// Defines the reader and parameter types that the program configures before reading. Each
    /// format pairs a parameters class with a reader that keeps the last parameters given and the
    /// progress status. Base_Reader supplies ReadFile, Transfer and an interop handle.
    /// </summary>
    public abstract class Base_ReaderParameters
    {
        /// <summary>
        /// These setters, and the format-specific ones below such as SetImportHiddenObjects,
        /// discard their value here, so no option changes what is read.
        /// </summary>
        public void SetReadPMI(bool p_value) { }
        public void SetDelayedConversion(bool p_value) { }
        public void SetReadDrawing(bool p_value) { }
    }

    public class Base_Reader
    {
        private static long s_handles;
        /// <summary>
        /// Each reader takes the next number from a shared counter as its handle. getCPtr therefore
        /// yields a distinct nonzero value per reader, not a pointer to a native object as in the
        /// SDK.
        /// </summary>
        private readonly IntPtr m_handle = new IntPtr(Interlocked.Increment(ref s_handles));
        protected Base_ReaderParameters Parameters;
        protected Base_ProgressStatus Status;

        public void SetProgressStatus(Base_ProgressStatus p_status) { Status = p_status; }
        public virtual bool ReadFile(Base_UTF16String p_path) => false;
        /// <summary>
        /// Transfer also returns false and leaves the model as it was, so nothing reaches a model
        /// through the base reader.
        /// </summary>
        public virtual bool Transfer(ModelData_Model p_model) => false;
        public static HandleRef getCPtr(Base_Reader p_reader) => new HandleRef(p_reader, p_reader == null ? IntPtr.Zero : p_reader.m_handle);
    }

    /// <summary>Reader for any format by its parameters; only configured by the callers.</summary>
    public class ModelData_ModelReader
    {
        /// <summary>
        /// The parameters are discarded here.
        /// </summary>
        public void SetReaderParameters(Base_ReaderParameters p_parameters) { }
    }

    public class SLDE_ReaderParameters : Base_ReaderParameters {}
    public class SLDE_Reader : Base_Reader { public void SetParameters(SLDE_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class PLY_ReaderParameters : Base_ReaderParameters {}
    public class PLY_Reader : Base_Reader { public void SetParameters(PLY_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class PRC_ReaderParameters : Base_ReaderParameters {}
    public class PRC_Reader : Base_Reader { public void SetParameters(PRC_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class Revit_ReaderParameters : Base_ReaderParameters {}
    public class Revit_Reader : Base_Reader { public void SetParameters(Revit_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class A3DS_ReaderParameters : Base_ReaderParameters {}
    public class A3DS_Reader : Base_Reader { public void SetParameters(A3DS_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class X3MF_ReaderParameters : Base_ReaderParameters {}
    public class X3MF_Reader : Base_Reader { public void SetParameters(X3MF_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class ACIS_ReaderParameters : Base_ReaderParameters {}
    public class ACIS_Reader : Base_Reader { public void SetParameters(ACIS_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class BRep_ReaderParameters : Base_ReaderParameters {}
    public class BRep_Reader : Base_Reader { public void SetParameters(BRep_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class CAT_ReaderParameters : Base_ReaderParameters { public void SetImportHiddenObjects(bool p_value) { } }
    public class CAT_Reader : Base_Reader { public void SetParameters(CAT_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class Collada_ReaderParameters : Base_ReaderParameters {}
    public class Collada_Reader : Base_Reader { public void SetParameters(Collada_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class DWG_ReaderParameters : Base_ReaderParameters {}
    public class DWG_Reader : Base_Reader { public void SetParameters(DWG_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class DXF_ReaderParameters : Base_ReaderParameters {}
    public class DXF_Reader : Base_Reader { public void SetParameters(DXF_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class FBX_ReaderParameters : Base_ReaderParameters {}
    public class FBX_Reader : Base_Reader { public void SetParameters(FBX_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class INV_ReaderParameters : Base_ReaderParameters {}
    public class INV_Reader : Base_Reader { public void SetParameters(INV_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class X3DPDF_ReaderParameters : Base_ReaderParameters {}
    public class X3DPDF_Reader : Base_Reader { public void SetParameters(X3DPDF_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class GLTF_ReaderParameters : Base_ReaderParameters {}
    public class GLTF_Reader : Base_Reader { public void SetParameters(GLTF_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class IFC_ReaderParameters : Base_ReaderParameters {}
    public class IFC_Reader : Base_Reader { public void SetParameters(IFC_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class IGES_ReaderParameters : Base_ReaderParameters {}
    public class IGES_Reader : Base_Reader { public void SetParameters(IGES_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class JT_ReaderParameters : Base_ReaderParameters {}
    public class JT_Reader : Base_Reader { public void SetParameters(JT_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class NX_ReaderParameters : Base_ReaderParameters { public void SetImportHiddenObjects(bool p_value) { } }
    public class NX_Reader : Base_Reader { public void SetParameters(NX_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class OBJ_ReaderParameters : Base_ReaderParameters {}
    public class OBJ_Reader : Base_Reader { public void SetParameters(OBJ_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class Para_ReaderParameters : Base_ReaderParameters {}
    public class Para_Reader : Base_Reader { public void SetParameters(Para_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class Rhino_ReaderParameters : Base_ReaderParameters { public void SetImportHiddenObjects(bool p_value) { } }
    public class Rhino_Reader : Base_Reader { public void SetParameters(Rhino_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class STEP_ReaderParameters : Base_ReaderParameters {
        public enum BRepRepresentationType { Default, Facetted, Tessellated }
        public void SetPreferredBRepRepresentationType(BRepRepresentationType p_type) { }
    }
    public class STEP_Reader : Base_Reader { public void SetParameters(STEP_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class STL_ReaderParameters : Base_ReaderParameters {}
    public partial class STL_Reader : Base_Reader { public void SetParameters(STL_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class SLD_ReaderParameters : Base_ReaderParameters { public void SetImportHiddenElements(bool p_value) { } }
    public class SLD_Reader : Base_Reader { public void SetParameters(SLD_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class DS3DXML_ReaderParameters : Base_ReaderParameters {}
    public class DS3DXML_Reader : Base_Reader { public void SetParameters(DS3DXML_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class U3D_ReaderParameters : Base_ReaderParameters {}
    public class U3D_Reader : Base_Reader { public void SetParameters(U3D_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class VRML_ReaderParameters : Base_ReaderParameters {}
    public class VRML_Reader : Base_Reader { public void SetParameters(VRML_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class X3D_ReaderParameters : Base_ReaderParameters {}
    public class X3D_Reader : Base_Reader { public void SetParameters(X3D_ReaderParameters p_parameters) { Parameters = p_parameters; } }
    public class Creo_ReaderParameters : Base_ReaderParameters {}
    public class Creo_Reader : Base_Reader { public void SetParameters(Creo_ReaderParameters p_parameters) { Parameters = p_parameters; } }
}
