using System;
using IntelliLock.Licensing;
using LicenseManagement;

namespace lannenor
{
    /// <summary>
    /// Reads a product's IntelliLock licence through LicenseManagement and keeps the licence
    /// object and its type for later calls.
    /// </summary>
    internal static class MethodService
    {
        internal static class Window
        {
            internal enum OutlineList { currentContainer, caption, sessionCollection, lastQuery, nameInstance, containerList, optionsLength }
        }

        internal static DomainSite OrderAspect(ref object licence, ref Type licenceType, string productFile, string version, int product)
        {
            if (licence == null)
            {
                licence = LicenseReader.Read(productFile, version);
                licenceType = licence.GetType();
            }
            return new DomainSite((LicenseInfo)licence);
        }

        internal static DomainSite OrderAspect(ref object licence, ref Type licenceType, string productFile, string version, string licenceFile, int product)
        {
            return new DomainSite(LicenseReader.Read(licenceFile, version));
        }

        internal static bool ny(ref object licence, ref Type licenceType, string productFile, string key, int product)
        {
            if (!LicenseReader.Activate(productFile, key))
            {
                return false;
            }
            licence = LicenseReader.Read(productFile, "");
            licenceType = licence.GetType();
            return true;
        }
    }
}
