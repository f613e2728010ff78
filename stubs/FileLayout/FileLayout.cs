// Stand-in for FileLayout, the table of the licence messages whose text the program hides (the
// older generation's hidden-string class, declared by no file). It decodes nothing: each message
// is the neutral placeholder "F." + its member name, the same every time.
internal static class FileLayout
{
    internal static readonly string activeLine = "F.activeLine";
    internal static readonly string addressHeader = "F.addressHeader";
    internal static readonly string addressInstance = "F.addressInstance";
    internal static readonly string captionToken = "F.captionToken";
    internal static readonly string childCancel = "F.childCancel";
    internal static readonly string childManager = "F.childManager";
    internal static readonly string childUserData = "F.childUserData";
    internal static readonly string childValues = "F.childValues";
    internal static readonly string colorAvailable = "F.colorAvailable";
    internal static readonly string colorCount = "F.colorCount";
    internal static readonly string colorInitialized = "F.colorInitialized";
    internal static readonly string containerAvailable = "F.containerAvailable";
    internal static readonly string filterPosition = "F.filterPosition";
    internal static readonly string firstFilter = "F.firstFilter";
    internal static readonly string firstValues = "F.firstValues";
    internal static readonly string handlerAvailable = "F.handlerAvailable";
    internal static readonly string keywordsEnabled = "F.keywordsEnabled";
    internal static readonly string lineSet = "F.lineSet";
    internal static readonly string logAvailable = "F.logAvailable";
    internal static readonly string logCache = "F.logCache";
    internal static readonly string logID = "F.logID";
    internal static readonly string managerHeader = "F.managerHeader";
    internal static readonly string messageCache = "F.messageCache";
    internal static readonly string messageInitialized = "F.messageInitialized";
    internal static readonly string messageLength = "F.messageLength";
    internal static readonly string nextReason = "F.nextReason";
    internal static readonly string optionsCollection = "F.optionsCollection";
    internal static readonly string parentOptions = "F.parentOptions";
    internal static readonly string parentPath = "F.parentPath";
    internal static readonly string parentUrl = "F.parentUrl";
    internal static readonly string pathDisposed = "F.pathDisposed";
    internal static readonly string pathInitialized = "F.pathInitialized";
    internal static readonly string pathList = "F.pathList";
    internal static readonly string previousColor = "F.previousColor";
    internal static readonly string previousWindow = "F.previousWindow";
    internal static readonly string reasonHeader = "F.reasonHeader";
    internal static readonly string rootContainer = "F.rootContainer";
    internal static readonly string rootNode = "F.rootNode";
    internal static readonly string sessionCount = "F.sessionCount";
    internal static readonly string sessionSet = "F.sessionSet";
    internal static readonly string syncObjectEnabled = "F.syncObjectEnabled";
    internal static readonly string uriSet = "F.uriSet";
    internal static readonly string userDataSet = "F.userDataSet";
    internal static readonly string variableSet = "F.variableSet";
    internal static readonly string versionEnabled = "F.versionEnabled";
    internal static readonly string windowCount = "F.windowCount";
}

// The second hidden-string table the licence screens hand to the translator (by type only).
internal static class QueueContext
{
}
