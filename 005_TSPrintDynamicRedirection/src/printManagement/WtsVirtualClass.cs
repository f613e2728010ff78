namespace printManagement
{
    /// <summary>
    /// What a virtual channel query returns (WTS_VIRTUAL_CLASS); the values are passed to the API.
    /// </summary>
    public enum WtsVirtualClass
    {
        WTSVirtualClientData = 0,
        WTSVirtualFileHandle = 1
    }
}
