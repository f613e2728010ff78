/*
 * Hashes a string to a 32-bit unsigned value.
 */
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;

namespace lannenor {
    internal sealed class StoreQueue {
        internal static uint OrderAspect(string activeKeywords) {
            uint returnValue = 0;
            if(activeKeywords != null) {
                unchecked {
                    // These are the 32-bit FNV-1a offset basis and prime; each UTF-16 char is
                    // XORed in, then multiplied with wraparound. Null returns 0 and an empty
                    // string returns the offset basis.
                    returnValue = (uint)2166136261;
                    for(int i = 0; i < activeKeywords.Length; ++i) {
                        returnValue = (activeKeywords[i] ^ returnValue) * 16777619;
                    }
                }
            }
            return returnValue;
        }
    }
}
