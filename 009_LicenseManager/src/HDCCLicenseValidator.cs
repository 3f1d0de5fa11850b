/*
 * Supplies a new LicenseHDCC as the wrapper this validator checks.
 */
namespace LicenseManager
{
	using Core;
	
	public class HDCCLicenseValidator : LicenseValidator
	{
		internal override LicenseBase InstantiateWrapper()
		{
			return new LicenseHDCC();
		}
	}
}
