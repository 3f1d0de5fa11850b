using System.Runtime.CompilerServices;

// The tests drive the internal services and supply their own licence doubles.
[assembly: InternalsVisibleTo("LicenseManager.Tests")]
