/*
 * Kinds of alteration; only INVERT, with value zero, is defined.
 */
namespace XRTwin
{
    public enum AlterationType
    {
        INVERT = 0,
    }
}
