namespace lannenor
{
    /// <summary>
    /// Outcome of the online licence check (OptionsInfo), combined as flags ("|= nameInstance").
    /// </summary>
    internal enum Stub
    {
        currentContainer = 1,
        caption = 2,
        sessionCollection = 4,
        propStoreAvailable = 8,
        colorPosition = 16,
        nameInstance = 32,
        containerList = 64
    }
}
