/*
 * Lists the two representation choices: B-rep only or poly only.
 */
namespace GARTATRO.CadExchanger
{
    public enum RepresentationFilter
    {
        BREP_ONLY = 0,
        POLY_ONLY = 1
    }
}
