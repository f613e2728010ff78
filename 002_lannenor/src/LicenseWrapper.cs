using System.Collections.Generic;

namespace lannenor
{
    /// <summary>
    /// One licence as TSPrintServerManager reads it from a licence file (pv) or makes it for a
    /// trial (GetLicenseWrapper), with the state worked out by ps.
    /// </summary>
    internal class LicenseWrapper
    {
        internal enum ResourceTree { currentContainer, caption, sessionCollection, propStoreAvailable, colorPosition, nameInstance, containerList }

        internal ResourceTree io = ResourceTree.propStoreAvailable;
        internal int currentContainer;
        internal bool caption;
        internal bool ih;
        internal bool im;
        internal int il;
        internal int ik;
        internal int colorPosition;
        internal int propStoreAvailable;
        internal string ii = "";
        internal string ij = "";
        internal string sessionCollection = "";
        internal Dictionary<string, string> ip = new Dictionary<string, string>();
        internal bool SearchPackage;
        internal bool TestBitmap;
        internal bool SelectVector;
        internal bool FindAssistant;
        internal int jk;
        internal bool jl;
    }
}
