/*
 * Two named values: UnloadDirectory is 0 and OTBStrings is 1.
 */
namespace lannenor {
    internal enum ResourceLoader {
        UnloadDirectory = 0,
        OTBStrings = 1
    }
}
