// Stand-in for LicenseManagement, the third-party library that reads and activates a product's
// IntelliLock licence. It always refuses: reading gives a licence that is not licensed, and
// activation fails. It reads no file and writes no key, ticket or licence.
using IntelliLock.Licensing;

namespace LicenseManagement
{
    public static class LicenseReader
    {
        public static LicenseInfo Read(string licenceFile, string productVersion)
        {
            return new LicenseInfo();
        }

        public static bool Activate(string licenceFile, string key)
        {
            return false;
        }
    }
}
