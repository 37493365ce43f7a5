// Stand-in for the interop assembly of the COM licensing engine, which no machine here has.
// ClassicLicense.cs calls none of its members, so it has none; it grants nothing.
namespace ToolsetSWLicenseWrapper
{
	public interface LicenseWrapper
	{
	}

	public class LicenseWrapperClass : LicenseWrapper
	{
	}
}
