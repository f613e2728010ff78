// Stand-in for IntelliLock, the third-party licensing library that 002 names. It holds no
// licence and makes none: every licence it is asked about is not licensed, has no days and no
// users. Only what 002's licence glue (MethodService, DomainSite) reads is here.
using System.Collections.Generic;

namespace IntelliLock.Licensing
{
    public sealed class LicenseInfo
    {
        public bool Licensed { get { return false; } }
        public string Id { get { return ""; } }
        public int Days { get { return 0; } }
        public int Users { get { return 0; } }
        public IDictionary<string, string> Values { get { return new Dictionary<string, string>(); } }
    }
}
