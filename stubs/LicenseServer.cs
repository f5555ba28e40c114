// Stand-in for the K2 licence server (Interop.LicenseServer). It always refuses: LcFindLicense answers 0
// for every feature. No key, setting or date passes it.
namespace Interop.LicenseServer
{
	public interface ILicenseHandler
	{
		uint LcFindLicense(string featureName, uint version);
	}

	public class LicenseHandlerClass : ILicenseHandler
	{
		public uint LcFindLicense(string featureName, uint version)
		{
			return 0u;
		}
	}
}
