using System.Runtime.CompilerServices;

// The tests drive the internal services against the refusing licence libraries.
[assembly: InternalsVisibleTo("LicenseManager.Tests")]
