/*
 * Copies a registry subtree from one path to another under a shared root key, writing each value
 * with its original kind and recursing into every subkey, and can then delete the source tree.
 * CopyAndDeleteKey calls CopyKey, which opens both ends and hands them to CopyValuesRecursively.
 */
using Microsoft.Win32;
using System.Security.AccessControl;
using static LocalizedStrings;

namespace RegistryMigration
{
    class RegistryCopier
    {
        public bool CopyAndDeleteKey(RegistryKey rootKey, string fromRoute, string toRoute)
        {
            // The source is removed only after CopyKey returns. Both routes are under rootKey.
            CopyKey(rootKey, fromRoute, toRoute);

            /* AFTER DUPLICATE KEY, DELETE SOURCE */
            rootKey.DeleteSubKeyTree(fromRoute);
            return true;
        }
        public bool CopyKey(RegistryKey rootKey, string fromRoute, string toRoute)
        {
            // CreateSubKey opens the destination if it already exists, so values with matching
            // names are overwritten while other values already there are kept.
            RegistryKey toTargetKey = rootKey.CreateSubKey(toRoute, RegistryKeyPermissionCheck.ReadWriteSubTree);
            RegistryKey fromTargetKey = rootKey.OpenSubKey(fromRoute, RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.FullControl);

            /* COPY VALUE RECURSIVELY */
            CopyValuesRecursively(fromTargetKey, toTargetKey);

            return true;
        }
        private void CopyValuesRecursively(RegistryKey fromKey, RegistryKey toKey)
        {
            // When XIqtkZDKsu(4) is false, nothing is copied at this level or below.
            if (XIqtkZDKsu(4))
            {
                foreach (string name in fromKey.GetValueNames())
                {
                    object data = fromKey.GetValue(name);
                    // Passing the read kind keeps, for example, a DWORD as a DWORD instead of
                    // letting SetValue infer a type from the boxed data.
                    RegistryValueKind kind = fromKey.GetValueKind(name);
                    toKey.SetValue(name, data, kind);
                }
                foreach (string sub in fromKey.GetSubKeyNames())
                {
                    RegistryKey fromTargetKey = fromKey.OpenSubKey(sub, RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.FullControl);
                    RegistryKey toTargetKey = toKey.CreateSubKey(sub, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    CopyValuesRecursively(fromTargetKey, toTargetKey);
                }
            }

        }


    }
}
