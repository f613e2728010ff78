/*
 * Holds one session's number with its user, domain and window-station names.
 */
namespace TSPrintDynamicRedirection
{
    class SessionInfo
    {
        public int SessionID;
        public string UserName;
        public string Domain;
        public string WinStationName;
    }
}
