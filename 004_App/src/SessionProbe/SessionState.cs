namespace SessionProbe
{
    /// <summary>
    /// What SessionChecker.ProbeSession found for a session; EncodeState hides its number in the exit code.
    /// </summary>
    internal enum SessionState
    {
        NoSession,
        SessionWithClient,
        SessionWithNoClient
    }
}
