using System;
using System.IO;
using System.Security.Cryptography;


namespace lannenor
{
    internal class MenuItemDesigner : VectorRegistryHelper
    {
        internal MenuItemDesigner(int day, string prService, string licIdentifierWin, string regkeyWin, string _licIdentifierMac) : base(day, prService, licIdentifierWin, regkeyWin)
        {
            ApplicationInfoTitle = _licIdentifierMac;
        }

        public MenuItemDesigner(string path1, string prService, string _activationDll) : base(path1, prService, _activationDll)
        {
        }

        internal string ApplicationInfoTitle { get; private set; }


        private string ComputeFileHash(string prService)
        {
            string result = "";
            byte[] array = File.ReadAllBytes(prService);
            using (SHA512 sha = SHA512.Create())
            {
                result = BitConverter.ToString(sha.ComputeHash(array)).Replace("-", "");
            }
            return result;
        }

        protected internal override bool OrderAspect(string path1)
        {
            string s = ApplicationInfoTitle;
            string rin = ComputeFileHash(path1);
            return LoadResource(rin, s);
        }

        protected internal override void ListNode()
        {
        }
    }
}
