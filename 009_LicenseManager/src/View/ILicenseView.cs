/*
 * Contract for a license view: its title, wizard object and token library.
 */
using UnityEngine;

namespace LicenseManager.View
{
    public interface ILicenseView
    {
        string Title { get; }
        GameObject Wizard { get; }
        TokenLibrary Tokens { get; }
    }
}
