// XRTwin's own data-model code, missing from the first commit: the SHAPE behaviour of a model, the
// faces (planes, circles) found on its mesh, in the mesh's local space; the move-origin tool keeps
// them in step when it moves the mesh.
using System;
using System.Collections.Generic;
using XdeGeometry;

namespace XRTwin.Data
{
    [Serializable]
    public class ShapeBehaviour : Behaviour
    {
        public List<Face> faces = new List<Face>();

        public ShapeBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is not ShapeBehaviour l_other)
                return;
            faces = new List<Face>(l_other.faces);
        }

        public override Behaviour Clone()
        {
            var l_clone = new ShapeBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }
}
