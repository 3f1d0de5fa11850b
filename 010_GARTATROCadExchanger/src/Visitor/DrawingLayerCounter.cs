using cadex;

namespace GARTATRO.CadExchanger.Visitor
{
    /// <summary>
    /// Visitor qui compte les éléments du dessin 2D.
    /// Utilise ModelData_DrawingElementVoidVisitor.
    /// </summary>
    public class DrawingLayerCounter : ModelData_DrawingElementVoidVisitor
    {
        /// <summary>
        /// Counts only the six element kinds overridden below; other drawing element kinds are not
        /// counted.
        /// </summary>
        private int m_elementCount = 0;

        /// <summary>
        /// The number of visited drawing elements of those kinds, not the number of curves inside
        /// them.
        /// </summary>
        public int ElementCount => m_elementCount;

        // ============ DRAWING ELEMENTS (Main API) ============

        public override void Apply(ModelData_DrawingCurveSet p_element)
        {
            m_elementCount++;
        }

        public override void Apply(ModelData_DrawingPointSet p_element)
        {
            m_elementCount++;
        }

        public override void Apply(ModelData_DrawingPiecewiseContour p_element)
        {
            m_elementCount++;
        }

        public override void Apply(ModelData_DrawingBandContour p_element)
        {
            m_elementCount++;
        }

        public override void Apply(ModelData_DrawingHatch p_element)
        {
            m_elementCount++;
        }

        public override void Apply(ModelData_DrawingText p_element)
        {
            m_elementCount++;
        }
    }
}
