/*
 * Holds a list of strings and writes it as the items joined by ';' plus a final field with the
 * count, so a and b give "a;b;2" and an empty list gives "0".
 */
using System;
using System.Collections.Generic;

namespace lannenor {
    internal class ResourceResolver {
        public List<string> activeKeywords = new List<string>();

        public int OrderAspect {
            get {
                return activeKeywords.Count;
            }
        }

        public override string ToString() {
            string str = "";
            foreach(string s in activeKeywords) {
                // The separator test looks at the built string, not the position, so leading empty
                // items add no ';': a list of "" and "b" gives "b;2".
                if(!String.IsNullOrEmpty(str)) {
                    str += ";";
                }
                str += s;
            }

            if(!String.IsNullOrEmpty(str)) {
                str += ";";
            }

            str += OrderAspect;            

            return str;
        }
    }
}
