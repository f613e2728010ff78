/*
 * Splits delimited strings: one overload keeps the last part of a name, the other rebuilds a
 * ResourceResolver from a stored semicolon list.
 */
using System;

namespace lannenor {
    internal class PackageSite {
        public PackageSite() {
        }
        /// <summary>
        /// Treats both "__" and ":::" as separators and returns the last segment of the trimmed
        /// input, e.g. " a__b:::c " gives "c"; input with neither gives the trimmed whole.
        /// </summary>
        internal static string OrderAspect(string activeKeywords) {
            string[] tmp = activeKeywords.Trim().Replace("__", ":::").Split(new string[] { ":::" }, StringSplitOptions.None);
            return tmp[tmp.Length - 1];
        }
        internal static ResourceResolver OrderAspect(int activeKeywords) {
            try {
                // The loop below drops the last ';' field, which ResourceResolver.ToString writes
                // as the item count: "a;b;2" gives a list of a and b. Any failure is logged and
                // returns null, not an empty list.
                string[] tmp = DiskHelper.OrderAspect(IconSerializer.ReadRegistryValue(activeKeywords)).Split(new char[] { ';' });
                ResourceResolver result = new ResourceResolver();
                if(tmp.Length != 0) {
                    for(int i = 0; i < tmp.Length - 1; i++) {
                        result.activeKeywords.Add(tmp[i]);
                    }
                }
                return result;
            }
            catch(Exception ex) {
                ConnectionLayout.OrderAspect.OrderAspect("GetCurrentUsersInfo ex=" + ex.Message + ", product id: " + activeKeywords, TreeNodeStack.onlineLicenseOk);
                return null;
            }
        }
    }
}
