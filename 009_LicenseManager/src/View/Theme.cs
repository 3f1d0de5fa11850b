/*
 * Seven named styles with fixed values from 0 to 6.
 */
namespace LicenseManager.View
{
    public enum Theme
    {
        Usual = 0,
        Warning = 1,
        Error = 2,
        Correct = 3,
        LightBackground = 4,
        DarkBackground = 5,
        Disabled = 6
    }
}
