using System.Collections.Generic;
using IntelliLock.Licensing;

namespace lannenor
{
    /// <summary>
    /// A product's IntelliLock licence as the licence classes read it: its state, its users and
    /// days, its values.
    /// </summary>
    internal class DomainSite
    {
        private readonly LicenseInfo licence;

        internal DomainSite(LicenseInfo licence)
        {
            this.licence = licence;
            ib = licence.Licensed ? MethodService.Window.OutlineList.lastQuery : MethodService.Window.OutlineList.currentContainer;
            iu = licence.Id;
            hx = licence.Users;
            hu = licence.Id;
        }

        internal MethodService.Window.OutlineList ib;
        internal bool activeFilter;
        internal bool nextCancel;
        internal string iu;
        internal string hu;
        internal int hx;

        /// <summary>True when the licence file is not a valid licence.</summary>
        internal bool FindAssistant()
        {
            return !licence.Licensed;
        }

        /// <summary>Days left.</summary>
        internal int SelectVector()
        {
            return licence.Days;
        }

        internal string SelectVector(int product, ref bool licensed)
        {
            licensed = licence.Licensed;
            return Utils.TestAssistant(product);
        }

        internal bool ob()
        {
            return licence.Licensed;
        }

        internal string oa()
        {
            return licence.Users.ToString();
        }

        internal Dictionary<string, string> py()
        {
            return new Dictionary<string, string>(licence.Values);
        }
    }
}
