/*
 * Runs a chain of start-up checks keyed by the int argument that nearly every method takes, and
 * keeps the results in static fields that all methods share. The main SelectVector overload with a
 * string array first checks the install through StoreFactory. It then picks one of two sources: a
 * ViewTable record stored in currentContainer, or a DomainSite object loaded into Licence through
 * MethodService. Later checks read whichever source is set, so currentContainer must be assigned,
 * or Licence loaded by FindAssistant(int), before the helpers run. A failure either shows a
 * message box and returns false, or opens a MenuStream form through Application.Run and returns
 * false once that form closes.
 */
using lannenor.TreeNodeConverter;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
namespace lannenor
{
    class MemoryStack
    {
        /// <summary>
        /// Read from StubList on each access; every error and warning title in this class starts
        /// with it.
        /// </summary>
        public static string Message
        {
            get
            {
                return StubList.SelectVector(2658);
            }
        }
        /// <summary>
        /// A non-null value sends the helpers down the ViewTable path, and null makes them use
        /// Licence instead; the main method sets it on every run that gets past the install checks.
        /// </summary>
        internal static ViewTable currentContainer = null;
        /// <summary>
        /// Null until FindAssistant(int) loads it; helpers that fall back to it dereference it
        /// without a null check.
        /// </summary>
        internal static DomainSite Licence = null;
        /// <summary>
        /// LicenceObject and LicenceType are passed by ref to MethodService on every load, so
        /// MethodService can read and replace them each time.
        /// </summary>
        public static object LicenceObject = null;
        public static Type LicenceType = null;
        /// <summary>
        /// Empty until SelectVector(int) fills it; the loaders refill it whenever it is null or
        /// empty.
        /// </summary>
        public static string FileVersion = "";
        /// <summary>
        /// Keeps its last value until one of the two Condition-based refresh overloads replaces it;
        /// if the activation test fails, they leave it unchanged.
        /// </summary>
        public static Stub LicenceStub = Stub.currentContainer;
        /// <summary>
        /// Returns true only when every stage passes, and only then writes ResourceFile. An install
        /// error shows a message and returns false at once, while a licence problem sets PurgeFlag
        /// so the later stages skip their work and the MenuStream form opens at the end.
        /// </summary>
        public static bool SelectVector(string[] PoolCollection, int ContainerFile, ref bool ResourceFile, Condition SessionCollection)
        {
            // Filled by the StoreFactory checks below; the codes 16 and 4 choose the ChangeContext
            // text over the FindAddin text as the start of the error message.
            int ThreadContainer = 0;
            // These TreeNodeConverter calls sit between the stages; their results are discarded
            // and no branch depends on them.
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(43719), TemplateSite.currentContainer);
            ViewTable PropertyContainer = null;
            // When methodStream is true, PropertyContainer stays null and HAConf below can never
            // be true, so the ViewTable path is closed.
            if (!TemplateQueue.methodStream(ContainerFile))
            {
                PropertyContainer = StoreFactory.WorkSpace();
            }
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(43748), TemplateSite.currentContainer);
            if (!TemplateQueue.add(ContainerFile))
            {
                if (!StoreFactory.FindAssistant(ContainerFile, ref ThreadContainer))
                {
                    // The message text is the TemplateQueue text, a StubList separator and the
                    // numeric code, so code 16 ends the text with 16.
                    if (ThreadContainer == 16)
                    {
                        DialogResult Result = WindowContext.SelectVector(string.Concat(TemplateQueue.ChangeContext(ContainerFile), StubList.SelectVector(24605), ThreadContainer), string.Concat(Message, StubList.SelectVector(43781)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        DialogResult Result = WindowContext.SelectVector(string.Concat(TemplateQueue.FindAddin(ContainerFile), StubList.SelectVector(24605), ThreadContainer), string.Concat(Message, StubList.SelectVector(43781)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    }
                    // Install failures return without opening MenuStream, unlike licence failures.
                    return false;
                }
            }
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(43794), TemplateSite.currentContainer);
            StreamInvoker ScreenModeLabel = null;
            // When methodStream is false, this block guarantees a non-null ScreenModeLabel before
            // the HAConf path uses it.
            if (!TemplateQueue.methodStream(ContainerFile))
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(43827), TemplateSite.currentContainer);
                if (!StoreFactory.SelectVector(ContainerFile, ref ThreadContainer))
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(43864), TemplateSite.currentContainer);
                    if (ThreadContainer == 4)
                    {
                        WindowContext.SelectVector(string.Concat(TemplateQueue.ChangeContext(ContainerFile), StubList.SelectVector(24605), ThreadContainer), string.Concat(Message, StubList.SelectVector(43781)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        DialogResult Result = WindowContext.SelectVector(string.Concat(TemplateQueue.FindAddin(ContainerFile), StubList.SelectVector(24605), ThreadContainer), string.Concat(Message, StubList.SelectVector(43781)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    }
                    return false;
                }
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(43905), TemplateSite.currentContainer);
                ScreenModeLabel = StoreFactory.SelectVector(ContainerFile, "");
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(43946), TemplateSite.currentContainer);
                if (ScreenModeLabel == null)
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(43987), TemplateSite.currentContainer);
                    // This message uses the fixed code 128 because no code came back from the
                    // lookup.
                    WindowContext.SelectVector(string.Concat(TemplateQueue.ChangeContext(ContainerFile), StubList.SelectVector(24673), 128), string.Concat(Message, StubList.SelectVector(43781)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44070), TemplateSite.currentContainer);
            bool BlockHeader = false;
            // The && short-circuits, so when methodStream is true StoreFactory is not asked and
            // BlockHeader stays false.
            bool HAConf = !TemplateQueue.methodStream(ContainerFile) && StoreFactory.SelectVector(ref BlockHeader, ContainerFile);
            bool PurgeFlag = false;
            string ErrorText = "";
            // The value -1 means no count was reported; the warning stage below needs a value of 0
            // or more.
            int RemainingValue = -1;
            if (HAConf)
            {
                // With BlockHeader false, the fresh WorkSpace record is checked directly.
                // Otherwise the first call may load PropertyContainer itself, and if it fails a
                // new WorkSpace record is checked as a second attempt.
                if (!BlockHeader)
                {
                    if (!StoreFactory.SelectVector(ScreenModeLabel, PropertyContainer, ref ErrorText, ContainerFile, ref RemainingValue, true))
                        PurgeFlag = true;
                }
                else
                {
                    if (!StoreFactory.SelectVector(ScreenModeLabel, ref ErrorText, ContainerFile, ref PropertyContainer, ref RemainingValue))
                    {
                        PropertyContainer = StoreFactory.WorkSpace();
                        if (!StoreFactory.SelectVector(ScreenModeLabel, PropertyContainer, ref ErrorText, ContainerFile, ref RemainingValue, true))
                            PurgeFlag = true;
                    }
                }

                // Set even when PurgeFlag is true, so later helpers read this record and not
                // Licence.
                currentContainer = PropertyContainer;
            }
            else
            {
                // Clearing the record makes every helper use Licence, which the next call loads
                // before IsLicenceAccepted reads it.
                currentContainer = null;
                FindAssistant(ContainerFile);
                if (!IsLicenceAccepted(ContainerFile))
                    PurgeFlag = true;
            }
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44103), TemplateSite.currentContainer);
            bool CheckResult = false;
            // Both branches make the same call, keyed by the current Windows session id; see
            // FindAssistant(ref string, int).
            if (TemplateQueue.methodStream(ContainerFile))
            {
                CheckResult = FindAssistant(ref ErrorText, ContainerFile);
            }
            else
            {
                CheckResult = FindAssistant(ref ErrorText, ContainerFile);
            }
            if (!CheckResult)
            {
                // Two specific texts end the run with a message and no MenuStream. Any other text
                // except FileLayout.firstLine sets PurgeFlag, and firstLine lets the run go on as
                // if the check had passed.
                if (ErrorText.Equals(TemplateQueue.RegisterFile(ContainerFile)) || ErrorText.Equals(TemplateQueue.UpdateMenuItem(ContainerFile)))
                {
                    WindowContext.SelectVector(ErrorText, string.Concat(Message, StubList.SelectVector(43781)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    return false;
                }
                else if (ErrorText != FileLayout.firstLine)
                {
                    PurgeFlag = true;
                }
            }
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44136), TemplateSite.currentContainer);
            // The Licence-only check is used when methodStream is true; otherwise the check also
            // considers currentContainer. Either failure opens MenuStream.
            if (!PurgeFlag)
            {
                if (TemplateQueue.methodStream(ContainerFile))
                {
                    if (!FindAssistant(ContainerFile, SessionCollection))
                    {
                        SelectVector(SessionCollection, ContainerFile, HAConf);
                        return false;
                    }
                }
                else if (!SelectVector(ContainerFile, SessionCollection))
                {
                    SelectVector(SessionCollection, ContainerFile, HAConf);
                    return false;
                }
            }
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44169), TemplateSite.currentContainer);
            if (!PurgeFlag)
            {
                // The warning applies only when RemainingValue lies between 0 and
                // TemplateQueue.PoolVector. The Licence path never sets RemainingValue, so it
                // never shows this warning.
                if (!StoreFactory.SelectVector(PoolCollection) && RemainingValue <= TemplateQueue.PoolVector && RemainingValue > -1)
                {
                    int ContainerService = ConfigInvoker.SelectVector(ContainerFile);
                    // The stored counter rises on every qualifying run, and the message shows when
                    // it is 0 or a multiple of 5. Counters 0, 5 and 10 show it, while 1 to 4 only
                    // increase the count.
                    if (ContainerService == 0 || ContainerService % 5 == 0)
                    {
                        WindowContext.SelectVector(TemplateQueue.DetachPlugin(RemainingValue), string.Concat(Message, StubList.SelectVector(44202)), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    }
                    ContainerService++;
                    ConfigInvoker.SelectVector(ContainerFile, ContainerService);
                }
            }
            // The single | evaluates both sides, so StoreFactory.SelectVector(PoolCollection) is
            // called even when PurgeFlag is already set.
            if (StoreFactory.SelectVector(PoolCollection) | PurgeFlag)
            {
                SelectVector(SessionCollection, ContainerFile, HAConf);
                return false;
            }
            ResourceFile = HAConf;
            return true;
        }
        /// <summary>
        /// Succeeds unless the source reports a block. When it is activated, the stub is refreshed
        /// and checked against the file path from EditTemplate, and any returned text is shown as a
        /// warning. Otherwise a non-null currentContainer always allows, and only
        /// Licence.FindAssistant() returning true blocks.
        /// </summary>
        internal static bool SelectVector(int PoolCollection, Condition ContainerFile)
        {
            string PoolResource = "";
            bool Allowed = true;
            if (IsActivated())
            {
                SelectVector(false, false, PoolCollection, ContainerFile);
                string PoolPackage = StoreFactory.EditTemplate(PoolCollection);
                PoolResource = StoreFactory.SelectVector(LicenceStub, ref Allowed, PoolPackage, PoolCollection);
            }
            else
            {
                // The || skips Licence entirely when currentContainer is set, so this branch is
                // safe before a licence is loaded.
                Allowed = currentContainer != null || !Licence.FindAssistant();
                if (!Allowed)
                {
                    PoolResource = FileLayout.childValues;
                }
            }
            // A blocked result returns false without showing PoolResource.
            if (!Allowed)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(PoolResource))
            {
                DialogResult Answer = WindowContext.SelectVector(PoolResource, TemplateQueue.DisposeFile(PoolCollection), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
            return true;
        }
        /// <summary>
        /// Same flow as the overload above, but it reads only Licence and ignores currentContainer,
        /// so Licence must already be loaded.
        /// </summary>
        internal static bool FindAssistant(int PoolCollection, Condition ContainerFile)
        {
            string PoolResource = "";
            bool Allowed = true;
            if (IsLicenceActivated())
            {
                SelectVector(false, false, ContainerFile);
                PoolResource = StoreFactory.SelectVector(LicenceStub, ref Allowed, StoreFactory.EditTemplate(PoolCollection), PoolCollection);
            }
            else
            {
                Allowed = !Licence.FindAssistant();
                if (!Allowed)
                {
                    PoolResource = FileLayout.childValues;
                }
            }
            if (!Allowed)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(PoolResource))
            {
                WindowContext.SelectVector(PoolResource, TemplateQueue.DisposeFile(PoolCollection), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
            return true;
        }
        /// <summary>
        /// GetVersionInfo reads the version resource of the file that EditTemplate names; a missing
        /// file raises FileNotFoundException from the framework.
        /// </summary>
        public static void SelectVector(int PoolCollection)
        {
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44219), TemplateSite.currentContainer);
            FileVersionInfo PackageStack = FileVersionInfo.GetVersionInfo(StoreFactory.EditTemplate(PoolCollection));
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44258), TemplateSite.currentContainer);
            FileVersion = PackageStack.FileVersion;
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44297), TemplateSite.currentContainer);
        }
        /// <summary>
        /// Loads Licence if needed. When TemplateQueue.add is true and the activation test passes,
        /// it returns false. Otherwise it returns true only if GuidVector matches one of three
        /// OutlineList values.
        /// </summary>
        public static bool IsLicenceAccepted(int PoolCollection)
        {
            if (Licence == null)
            {
                FindAssistant(PoolCollection);
            }
            if (TemplateQueue.add(PoolCollection))
            {
                // SelectVector(DomainSite) reads the static Licence and not its argument.
                if (SelectVector(Licence))
                {
                    return false;
                }
            }
            if (Licence.GuidVector == MethodService.Window.OutlineList.lastQuery)
            {
                return true;
            }
            if (Licence.GuidVector == MethodService.Window.OutlineList.sessionCollection)
            {
                return true;
            }
            if (Licence.GuidVector == MethodService.Window.OutlineList.optionsLength)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The version must be known before loading, because it is passed to MethodService together
        /// with the SearchPackage value.
        /// </summary>
        public static void FindAssistant(int PoolCollection)
        {
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44336) + PoolCollection, TemplateSite.currentContainer);
            if (string.IsNullOrEmpty(FileVersion))
            {
                SelectVector(PoolCollection);
            }
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44409) + PoolCollection, TemplateSite.currentContainer);
            Licence = MethodService.SelectVector(ref LicenceObject, ref LicenceType, StoreFactory.SearchPackage(PoolCollection), FileVersion, PoolCollection);
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44482) + PoolCollection, TemplateSite.currentContainer);
        }
        /// <summary>
        /// Uses the same shared ref state as the loaders but returns only MethodService's bool
        /// result.
        /// </summary>
        public static bool SelectVector(string PoolCollection, int ContainerFile)
        {
            return MethodService.ClientContainer(ref LicenceObject, ref LicenceType, StoreFactory.SearchPackage(ContainerFile), PoolCollection, ContainerFile);
        }
        /// <summary>
        /// Returns the loaded object without assigning it to Licence, so callers that want the
        /// shared field must store it themselves.
        /// </summary>
        internal static DomainSite LoadLicence(string PoolCollection, int ContainerFile)
        {
            if (string.IsNullOrEmpty(FileVersion))
            {
                SelectVector(ContainerFile);
            }
            return MethodService.SelectVector(ref LicenceObject, ref LicenceType, StoreFactory.SearchPackage(ContainerFile), FileVersion, PoolCollection, ContainerFile);
        }
        /// <summary>
        /// Never returns 0: for example, a currentContainer.resultQueue of 0 skips the Licence
        /// query, because the record is set, and then becomes 9999.
        /// </summary>
        public static int SelectVector()
        {
            int CheckValues = TestBitmap();
            if (CheckValues == 0 && currentContainer == null)
            {
                CheckValues = Licence.SelectVector();
            }
            if (CheckValues == 0)
            {
                CheckValues = 9999;
            }
            return CheckValues;
        }
        /// <summary>
        /// Same mapping as above, but it always asks Licence, so Licence must be loaded.
        /// </summary>
        public static int FindAssistant()
        {
            int CheckValues = Licence.SelectVector();
            if (CheckValues == 0)
            {
                CheckValues = 9999;
            }
            return CheckValues;
        }
        /// <summary>
        /// Returns true when the StoreFactory lookup yields a currentContainer of 0, leaving
        /// PoolCollection untouched. Otherwise it stores the lookup's text and passes only if that
        /// text is empty.
        /// </summary>
        public static bool SelectVector(ref string PoolCollection, int ContainerFile)
        {
            int PoolLocation = FindAssistant();
            ConditionScope PoolService = StoreFactory.SelectVector(Licence, PoolLocation, ContainerFile);
            if ((int)PoolService.currentContainer == 0)
            {
                return true;
            }
            PoolCollection = StoreFactory.FindAssistant(PoolService, PoolLocation, ContainerFile);
            return string.IsNullOrEmpty(PoolCollection);
        }
        public static bool FindAssistant(ref string PoolCollection, int ContainerFile)
        {
            // The session id string is the lookup key, so the result can differ per Windows
            // session; the count comes from SelectVector(), which prefers the ViewTable record.
            string PoolStack = Process.GetCurrentProcess().SessionId.ToString();
            int PoolLocation = SelectVector();
            ConditionScope PoolService = StoreFactory.SelectVector(PoolStack, PoolLocation, ContainerFile);
            if ((int)PoolService.currentContainer == 0)
            {
                return true;
            }
            PoolCollection = StoreFactory.FindAssistant(PoolService, PoolLocation, ContainerFile);
            return string.IsNullOrEmpty(PoolCollection);
        }
        /// <summary>
        /// Clears the output first, so a pass always leaves an empty string. The Licence block test
        /// runs only when no ViewTable record is set.
        /// </summary>
        public static bool TestBitmap(ref string PoolCollection, int ContainerFile)
        {
            PoolCollection = "";
            if (currentContainer == null)
            {
                if (Licence.FindAssistant())
                {
                    PoolCollection = FileLayout.childValues;
                    return false;
                }
            }
            return FindAssistant(ref PoolCollection, ContainerFile);
        }
        /// <summary>
        /// Like TestBitmap(ref string, int), but it always tests Licence, even when
        /// currentContainer is set.
        /// </summary>
        public static bool SearchPackage(ref string PoolCollection, int ContainerFile)
        {
            PoolCollection = "";
            if (Licence.FindAssistant())
            {
                PoolCollection = FileLayout.childValues;
                return false;
            }
            return FindAssistant(ref PoolCollection, ContainerFile);
        }
        /// <summary>
        /// Returns 0 when the chosen source reports 0; callers that need a nonzero value map 0 to
        /// 9999.
        /// </summary>
        public static int TestBitmap()
        {
            int CheckValues = 0;
            if (currentContainer == null)
            {
                CheckValues = Licence.SelectVector();
            }
            else
            {
                CheckValues = currentContainer.resultQueue;
            }
            return CheckValues;
        }
        /// <summary>
        /// Checks the record when one is set, and otherwise checks Licence.
        /// </summary>
        public static bool IsActivated()
        {
            if (currentContainer == null)
            {
                return SelectVector(Licence);
            }
            return SelectVector(currentContainer);
        }
        /// <summary>
        /// Both conditions are needed: a nonzero propStoreAvailable with resultList set still
        /// counts as not activated.
        /// </summary>
        public static bool SelectVector(ViewTable PoolCollection)
        {
            return PoolCollection.propStoreAvailable != 0 && !PoolCollection.resultList;
        }
        public static bool SelectVector(DomainSite PoolCollection)
        {
            return Licence.ClientContainer();
        }
        public static bool IsLicenceActivated()
        {
            return Licence.ClientContainer();
        }
        /// <summary>
        /// Builds the stub from Licence's markerQueue and RegisterLabel text; the two flags pass
        /// straight through to the Condition.
        /// </summary>
        public static void SelectVector(bool PoolCollection, bool ContainerFile, Condition ResourceFile)
        {
            if (IsLicenceActivated())
            {
                string EditStream = "";
                string RegisterVector = "";
                RegisterVector = Licence.markerQueue;
                EditStream = Licence.RegisterLabel();
                LicenceStub = ResourceFile.SelectVector(RegisterVector, EditStream, PoolCollection, ContainerFile);
            }
        }
        /// <summary>
        /// With a record, the first value comes from StoreFactory.Change for this index, and the
        /// second is propStoreAvailable as text. Without one, both values come from Licence.
        /// </summary>
        public static void SelectVector(bool PoolCollection, bool ContainerFile, int ResourceFile, Condition SessionCollection)
        {
            if (IsActivated())
            {
                string EditStream = "";
                string RegisterVector = "";
                if (currentContainer != null)
                {
                    RegisterVector = StoreFactory.Change(StoreFactory.FindAssistant(), ResourceFile, null);
                    EditStream = currentContainer.propStoreAvailable.ToString();
                }
                else
                {
                    RegisterVector = Licence.markerQueue;
                    EditStream = Licence.RegisterLabel();
                }
                LicenceStub = SessionCollection.SelectVector(RegisterVector, EditStream, PoolCollection, ContainerFile);
                // The string concatenation calls ToString on the new stub.
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(44555) + LicenceStub, TemplateSite.currentContainer);
            }
        }
        /// <summary>
        /// Application.Run blocks until the MenuStream form closes, so callers return only after
        /// that.
        /// </summary>
        public static void SelectVector(Condition PoolCollection, int ContainerFile, bool ResourceFile)
        {
            Application.Run(new MenuStream("", PoolCollection, ContainerFile, ResourceFile));
        }
        /// <summary>
        /// Maps 1 and 2 to their own texts; 0, negative and any other value share the last text.
        /// </summary>
        public static string GetTypeText(int PoolCollection)
        {
            if (PoolCollection == 1)
            {
                return StubList.SelectVector(44602);
            }
            else if (PoolCollection == 2)
            {
                return StubList.SelectVector(44725);
            }
            else
            {
                return StubList.SelectVector(8833);
            }
        }
    }
}
