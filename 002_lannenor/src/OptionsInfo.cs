/*
 * Checks a product licence against a local encrypted record and a licence server.
 * SelectVector(firstKey, secondKey, checkNow, forceCheck) reads and decrypts the record, then
 * decides from its activated flag, the age of its last check and forceCheck whether to ask the
 * server now, on a background thread, or not at all. EditTemplate sends five encrypted values as
 * XML over HTTP, verifies that the reply echoes the request id, and maps its status to a Stub
 * result. It then writes time, activation and failure count back to the file. The static
 * LoadResource waits while the background check's checking flag is set, then shows a warning, or
 * an error followed by exit, based on the result in XmlSettingsManager.
 */
using TreeNodeConverter = DaldeRex.TWLog;
using TemplateSite = DaldeRex.LogLevel;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;

namespace lannenor
{
    abstract class OptionsInfo
    {
        /// <summary>
        /// Static, so it is shared by every instance; each constructor call overwrites it with its
        /// productName.
        /// </summary>
        private static string currentContainer;
        private const string lastQuery = "0";
        private const string nodeInitialized = "1";
        private const string nextNode = "2";
        private const string optionsLength = "3";
        private const string handlerLength = "4";
        /// <summary>
        /// Opened by OpenLicenseFile, written by the record writer and closed by SearchPackage.
        /// </summary>
        private FileStream licenseStream;
        /// <summary>
        /// The record read at the start of a check. EditTemplate takes the previous failure count
        /// and activated flag from it, and it is null on first activation.
        /// </summary>
        private LicenseRecord savedRecord;

        private OptionsInfo()
        {
        }

        /// <summary>
        /// Builds the licence file path from an environment variable's value, two looked-up
        /// fragments and fileName.
        /// </summary>
        protected internal OptionsInfo(string productName, string fileName)
        {
            OptionsInfo.currentContainer = productName;
            nextCancel = System.Environment.GetEnvironmentVariable(StubList.SelectVector(46862)) + StubList.SelectVector(2454) + fileName + StubList.SelectVector(46875);
        }

        /// <summary>
        /// Writes the encrypted record: installation id, time.ToBinary(), 1 or 0 for activated, and
        /// failCount, in the order ReadLicenseFile's regex groups expect. Writing starts at
        /// position 0 of the freshly opened stream. Disposing the StreamWriter also closes
        /// licenseStream. Any error is swallowed, leaving the file unchanged.
        /// </summary>
        private void SelectVector(DateTime time, bool activated, int failCount)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(licenseStream))
                {
                    int d = 0;
                    if (activated == true) d = 1;
                    string s = DirectoryLayout.FindAssistant(StubList.SelectVector(44941) + keywordsMap + StubList.SelectVector(44950) + time.ToBinary() + StubList.SelectVector(44959) + d + StubList.SelectVector(44968) + failCount + StubList.SelectVector(8031), firstLine, windowID, activeFilter);
                    sw.Write(s);
                }
            }
            catch
            {
            }
        }

        private void SelectVector(bool activated, int failCount)
        {
            this.SelectVector(System.DateTime.Now, activated, failCount);
        }

        /// <summary>
        /// Returns null if the file is missing, fails the write check, or cannot be read or
        /// decrypted. If the regex does not match, it returns a record with default values.
        /// </summary>
        private LicenseRecord ReadLicenseFile()
        {
            if (!HasWritableLicenseFile()) return null;
            try
            {
                LicenseRecord json = new LicenseRecord();
                using (StreamReader sr = new StreamReader(new FileStream(nextCancel, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    // Only the first line is decrypted. On an empty file ReadLine gives null, the
                    // call throws, and the catch returns null.
                    string s = DirectoryLayout.SelectVector(sr.ReadLine().Trim(), firstLine, windowID, activeFilter);
                    Regex re = new Regex(StubList.SelectVector(42199), RegexOptions.IgnoreCase);
                    Match m = re.Match(s);
                    if (m.Success)
                    {
                        json.jd = m.Groups[1].Value;
                        json.jc = DateTime.FromBinary(Int64.Parse(m.Groups[2].Value));
                        json.jb = Int32.Parse(m.Groups[4].Value);
                        // Only a stored flag of exactly 1 marks the record as activated.
                        if (Int32.Parse(m.Groups[3].Value) == 1)
                            json.currentContainer = true;
                    }
                }
                return json;
            }
            catch { }
            return null;
        }

        private bool HasWritableLicenseFile()
        {
            TreeNodeConverter.Instance.Log(StubList.SelectVector(44848) + nextCancel, TemplateSite.currentContainer);
            // A file that exists but fails the permission check is treated the same as a missing
            // one, which sends the caller down the first-activation path.
            if (System.IO.File.Exists(nextCancel))
                if (this.SelectVector(nextCancel))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns true at the first explicit or inherited rule that has every Write bit and whose
        /// NT account the current user belongs to. It returns false for a read-only file, for no
        /// such rule, or for UnauthorizedAccessException. Other exceptions reach the caller,
        /// because HasWritableLicenseFile is called outside ReadLicenseFile's try.
        /// </summary>
        private bool SelectVector(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (info.IsReadOnly)
                    return false;
                AuthorizationRuleCollection rules = info.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                foreach (AuthorizationRule rule in rules)
                {
                    FileSystemAccessRule fileRule = rule as FileSystemAccessRule;
                    if (fileRule == null)
                        continue;
                    if ((fileRule.FileSystemRights & FileSystemRights.Write) != FileSystemRights.Write)
                        continue;
                    NTAccount account = rule.IdentityReference as NTAccount;
                    if (account != null && principal.IsInRole(account.Value))
                        return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return false;
        }

        private bool OpenLicenseFile()
        {
            try
            {
                // The file is opened read-write while other handles may only read it. On failure
                // licenseStream keeps its previous value.
                licenseStream = new FileStream(nextCancel, System.IO.FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                return true;
            }
            catch (Exception error)
            {
                TreeNodeConverter.Instance.Log(StubList.SelectVector(45166) + error.Message, TemplateSite.currentContainer);
                return false;
            }
        }

        private void SearchPackage()
        {
            try
            {
                if (licenseStream != null)
                    licenseStream.Close();
            }
            catch { }
        }

        /// <summary>
        /// Marks a background check as running, so LoadResource waits for it.
        /// </summary>
        public static void SelectVector()
        {
            lock (checkLock)
            {
                checking = true;
            }
        }

        public static void FindAssistant()
        {
            lock (checkLock)
            {
                checking = false;
            }
        }

        /// <summary>
        /// Thread body for the deferred check. It runs an unforced check and publishes checkResult
        /// to XmlSettingsManager for LoadResource. If the file cannot be opened, nothing is
        /// published. The checking flag is cleared either way.
        /// </summary>
        private void Change()
        {
            SelectVector();
            if (OpenLicenseFile())
            {
                EditTemplate(firstActivation: false, forceCheck: false);
                XmlSettingsManager.settingsRegistryPolicyHandle = checkResult;
                SearchPackage();
            }
            FindAssistant();
        }

        /// <summary>
        /// Dialog texts and titles, built once at type initialisation. LoadResource uses caption
        /// with containerList as title for the warning, and sessionCollection with nameInstance as
        /// title for the error.
        /// </summary>
        internal static readonly string caption = currentContainer + StubList.SelectVector(8083) + FileLayout.sessionSet + StubList.SelectVector(8083) + FileLayout.childCancel + StubList.SelectVector(46884) + FileLayout.windowCount + StubList.SelectVector(8083) + Application.ExecutablePath + StubList.SelectVector(46889) + FileLayout.firstFilter + StubList.SelectVector(33100) + FileLayout.colorAvailable;
        internal static readonly string sessionCollection = currentContainer + StubList.SelectVector(8083) + FileLayout.keywordsEnabled;
        internal static readonly string propStoreAvailable = currentContainer + StubList.SelectVector(8083) + FileLayout.colorCount;
        internal static readonly string colorPosition = currentContainer + StubList.SelectVector(8083) + FileLayout.userDataSet;
        internal static readonly string nameInstance = currentContainer + StubList.SelectVector(8083) + FileLayout.logCache;
        internal static readonly string containerList = currentContainer + StubList.SelectVector(8083) + FileLayout.messageInitialized;

        private static bool checking = false;
        private static object checkLock = new object();
        private string nextCancel = "";
        private readonly string firstLine = StubList.SelectVector(46789);
        private readonly string windowID = StubList.SelectVector(46810);
        private readonly string activeFilter = StubList.SelectVector(46829);
        /// <summary>
        /// An activated record is rechecked only once its last check is at least this many whole
        /// days old. For example, 9 days ago gives Days = 9 ≥ 7, so it is rechecked, while 6 days
        /// ago is not.
        /// </summary>
        private readonly int graceDays = 7;
        /// <summary>
        /// Returned unchanged when no server exchange modifies it, for example for an activated
        /// record inside the grace period.
        /// </summary>
        private Stub checkResult = Stub.currentContainer;
        private string parentCategory = "";
        private string messageCache = "";
        /// <summary>
        /// Installation id. It comes from the saved record, or is a new GUID on first run, and is
        /// both sent to the server and written back to the file.
        /// </summary>
        private string keywordsMap = "";

        /// <summary>
        /// Polls up to 6000 times every 10 ms, about 60 seconds, for the background check to
        /// finish. A stored Stub.caption shows a warning, Stub.sessionCollection shows an error and
        /// exits the application, and any other value shows nothing. All exceptions are swallowed.
        /// </summary>
        public static void LoadResource()
        {
            try
            {
                if (checking)
                {
                    for (int i = 0; i < 6000; i++)
                    {
                        if (!checking)
                            break;
                        System.Threading.Thread.Sleep(10);
                    }
                }
                switch (XmlSettingsManager.settingsRegistryPolicyHandle)
                {
                    case Stub.caption:
                        DialogResult result =
                            MessageBoxHelper.Show(caption, containerList, MessageBoxButtons.OK, MessageBoxIcon.Warning,
                                                MessageBoxDefaultButton.Button1);
                        break;
                    case Stub.sessionCollection:
                        DialogResult resu =
                            MessageBoxHelper.Show(sessionCollection, nameInstance, MessageBoxButtons.OK, MessageBoxIcon.Error,
                                                MessageBoxDefaultButton.Button1);
                        Application.Exit();
                        break;
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Main check. It logs and stores both keys, then branches on the saved record. If no
        /// record can be read, it creates a new installation id and treats the run as first
        /// activation.
        /// </summary>
        internal Stub SelectVector(string firstKey, string secondKey, bool checkNow, bool forceCheck)
        {
            TreeNodeConverter.Instance.Log(StubList.SelectVector(44977) + firstKey + StubList.SelectVector(45024) + secondKey + StubList.SelectVector(45043) + checkNow.ToString() + StubList.SelectVector(45086) + forceCheck.ToString(), TemplateSite.currentContainer);
            parentCategory = firstKey;
            messageCache = secondKey;
            savedRecord = ReadLicenseFile();
            if (savedRecord != null)
            {
                keywordsMap = savedRecord.jd;
                // forceCheck always contacts the server. If the file cannot be opened, the result
                // follows the stored flag: propStoreAvailable if not activated, currentContainer
                // if activated.
                if (forceCheck)
                {
                    if (!OpenLicenseFile())
                    {
                        if (savedRecord.currentContainer == false)
                            return Stub.propStoreAvailable;
                        else
                            return Stub.currentContainer;
                    }
                    this.EditTemplate(firstActivation: false, forceCheck: forceCheck);
                    this.SearchPackage();
                }
                else if (savedRecord.currentContainer == false)
                {
                    // A record that is not yet activated is checked on every call.
                    if (!OpenLicenseFile())
                        return Stub.propStoreAvailable;
                    this.EditTemplate(firstActivation: false, forceCheck: forceCheck);
                    this.SearchPackage();
                }
                else if ((savedRecord.currentContainer) && (System.DateTime.Now.Subtract(savedRecord.jc).Days >= graceDays))
                {
                    // With checkNow the stale activated record is rechecked synchronously.
                    // Otherwise Change runs on a new thread and the caller gets currentContainer
                    // straight away, without waiting.
                    if (checkNow)
                    {
                        if (!OpenLicenseFile())
                            return Stub.currentContainer;
                        this.EditTemplate(firstActivation: false, forceCheck: forceCheck);
                        this.SearchPackage();
                    }
                    else
                    {
                        System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Change));
                        thread.Start();
                        return Stub.currentContainer;
                    }
                }
                else if ((savedRecord.currentContainer) && (System.DateTime.Now.Subtract(savedRecord.jc).Days < 0))
                {
                    // A negative day count means the recorded time is later than now, so the
                    // record is rechecked rather than trusted.
                    if (!OpenLicenseFile())
                        return Stub.currentContainer;
                    this.EditTemplate(firstActivation: false, forceCheck: forceCheck);
                    this.SearchPackage();
                }
            }
            else
            {
                keywordsMap = System.Guid.NewGuid().ToString();
                if (!OpenLicenseFile())
                {
                    TreeNodeConverter.Instance.Log(StubList.SelectVector(45105), TemplateSite.currentContainer);
                    // The first activation cannot go ahead without an openable licence file.
                    return Stub.colorPosition;
                }
                this.EditTemplate(firstActivation: true, forceCheck: forceCheck);
                this.SearchPackage();
            }
            return checkResult;
        }

        /// <summary>
        /// Performs one server exchange and sets checkResult, writing the record unless a forced
        /// check hit a connection failure.
        /// </summary>
        private void EditTemplate(bool firstActivation, bool forceCheck)
        {
            TreeNodeConverter.Instance.Log(StubList.SelectVector(45209) + firstActivation.ToString() + StubList.SelectVector(45086) + forceCheck.ToString(), TemplateSite.currentContainer);
            System.Guid guid = System.Guid.NewGuid();
            string requestId = guid.ToString();
            // The order is firstKey, secondKey, a fresh request id, ToolbarInvoker.ql(), and the
            // installation id. The request body places them in this order, and all are encrypted
            // with the instance's password, salt and IV.
            object[] parameters =
            {
			    DirectoryLayout.FindAssistant(parentCategory, firstLine, windowID, activeFilter),
			    DirectoryLayout.FindAssistant(messageCache, firstLine, windowID, activeFilter),
			    DirectoryLayout.FindAssistant(requestId, firstLine, windowID, activeFilter),
			    DirectoryLayout.FindAssistant(ToolbarInvoker.ql(), firstLine, windowID, activeFilter),
                DirectoryLayout.FindAssistant(keywordsMap, firstLine, windowID, activeFilter)
            };
            // The failure count is the previous count plus one. It stays 0 when there is no saved
            // record.
            int count = 0;
            if (savedRecord != null)
            {
                count = savedRecord.jb;
                count++;
            }
            string res = StubList.SelectVector(23886);
            try
            {
                if (res != StubList.SelectVector(45266))
                {
                    // The reply is decrypted. Its first character is the status, and the next 36
                    // characters must map back through ToolbarInvoker.qo to the request GUID. A
                    // mismatch, or a reply of one character or less, gives the invalid status.
                    string response = DirectoryLayout.SelectVector(this.SelectVector(parameters), firstLine, windowID, activeFilter);
                    // 中心有回應訊息
                    if (response.Length > 1)
                    {
                        char statusChar = response[0];
                        res = statusChar.ToString();
                        // A reply of 2 to 36 characters makes Substring throw, and the catch below
                        // turns that into the invalid status.
                        string echoedId = response.Substring(1, 36);
                        if (!requestId.Equals(ToolbarInvoker.qo(echoedId)))
                        {
                            res = StubList.SelectVector(45269);
                        }
                    }
                    else
                    {
                        res = StubList.SelectVector(45269);
                    }
                }
            }
            catch (Exception error3)
            {
                TreeNodeConverter.Instance.Log(StubList.SelectVector(45272) + error3.Message, TemplateSite.currentContainer);
                res = StubList.SelectVector(45269);
                // Any exception gives the invalid status. A WebException, or an inner
                // SocketException, gives the connection-failure status instead.
                if (error3 is WebException || error3.InnerException is System.Net.Sockets.SocketException)
                {
                    res = StubList.SelectVector(45266);
                }
            }
            // On first activation, only the activation-success status continues. That branch never
            // reads savedRecord, which is null here.
            if (firstActivation)
            {
                ///未啓用的授權碼
                if (!res.Equals(StubList.SelectVector(17709)))
                {
                    TreeNodeConverter.Instance.Log(StubList.SelectVector(45307) + res, TemplateSite.currentContainer);
                    checkResult = Stub.colorPosition;
                    return;
                }
            }
            // 與中心驗證正常
            if (res == StubList.SelectVector(23886))
            {
                // 新授權
                if (savedRecord.currentContainer == false)
                {
                    this.SelectVector(false, 0);
                    checkResult = Stub.propStoreAvailable;
                    return;
                }
                else
                {
                    this.SelectVector(true, 0);
                    return;
                }
            }
            // 啓用成功 (第一次啓用)
            else if (res == StubList.SelectVector(17709))
            {
                this.SelectVector(true, 0);
                return;
            }
            else if (res == StubList.SelectVector(9280))
            {
                this.SelectVector(false, 0);
                checkResult = Stub.propStoreAvailable;
                return;
            }
            else if ((res == StubList.SelectVector(45266)) || (res == StubList.SelectVector(45269)))
            {
                // Connection-failure or invalid status.
                bool newCheck = true;
                // When not activated, the result is propStoreAvailable. A connection failure under
                // forceCheck adds the nameInstance flag and skips the write, so the count does not
                // grow. Otherwise the raised count is stored.
                if (savedRecord.currentContainer == false)
                {
                    checkResult = Stub.propStoreAvailable;
                    if (res == StubList.SelectVector(45266) && forceCheck == true)
                    {
                        checkResult |= Stub.nameInstance;
                        return;
                    }
                    else
                    {
                        this.SelectVector(false, count);
                        return;
                    }
                }
                else
                {
                    ///啓動次數3次
                    if (count > 3)
                    {
                        checkResult = Stub.sessionCollection;
                        newCheck = false;
                    }
                    else if (count > 1)
                    {
                        checkResult = Stub.caption;
                    }
                    if (res == StubList.SelectVector(45266) && forceCheck == true)
                    {
                        checkResult |= Stub.nameInstance;
                        return;
                    }
                    else
                    {
                        this.SelectVector(newCheck, count);
                        return;
                    }
                }
            }
            else
            {
                // Any other status deactivates the record and reports propStoreAvailable.
                this.SelectVector(false, 0);
                checkResult = Stub.propStoreAvailable;
                return;
            }
        }

        /// <summary>
        /// Sends the XML request built from looked-up fragments and the five parameters, with a
        /// 20-second timeout. It returns the inner text of the first reply element with the
        /// looked-up tag name. Any failure, or a missing element, returns the fallback string.
        /// </summary>
        private string SelectVector(object[] parameters)
        {
            try
            {
                TreeNodeConverter.Instance.Log(StubList.SelectVector(45374), TemplateSite.currentContainer);
                TreeNodeConverter.Instance.Log(StubList.SelectVector(45419) + (string)parameters[0] + StubList.SelectVector(45472) + (string)parameters[1] + StubList.SelectVector(45493) + (string)parameters[2] + StubList.SelectVector(45514) + (string)parameters[3] + StubList.SelectVector(45539) + (string)parameters[4], TemplateSite.currentContainer);
                string ac = StubList.SelectVector(45562);
                string ad = StubList.SelectVector(45655) + (string)parameters[0] + StubList.SelectVector(46273) + (string)parameters[1] + StubList.SelectVector(46273) + (string)parameters[2] + StubList.SelectVector(46273) + (string)parameters[3] + StubList.SelectVector(46273) + (string)parameters[4] + StubList.SelectVector(46356);
                XmlDocument xd = new XmlDocument();
                // Parsing the body before sending means a malformed request throws here and ends
                // in the fallback.
                xd.LoadXml(ad);
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(new Uri(ac));
                http.Timeout = 20000;
                http.Method = StubList.SelectVector(46488);
                http.Headers.Add(StubList.SelectVector(46497), StubList.SelectVector(46518));
                http.ContentType = StubList.SelectVector(46601);
                System.IO.Stream tRequest = http.GetRequestStream();
                xd.Save(tRequest);
                tRequest.Close();
                WebResponse tResp = http.GetResponse();
                tRequest = tResp.GetResponseStream();
                System.IO.StreamReader tReader = new System.IO.StreamReader(tRequest);
                string tText = tReader.ReadToEnd();
                // Cleanup errors are only logged, so the reply text already read is still parsed.
                try
                {
                    http.Abort();
                    if (tRequest != null)
                    {
                        tRequest.Dispose();
                    }
                    if (tResp != null)
                    {
                        tResp.Close();
                    }
                    tReader.Close();
                }
                catch (Exception e)
                {
                    TreeNodeConverter.Instance.Log(StubList.SelectVector(46648) + e.Message, TemplateSite.currentContainer);
                }
                XmlDocument xd2 = new XmlDocument();
                // With no resolver, the reply parser does not load external DTDs or entities.
                xd2.XmlResolver = null;
                xd2.LoadXml(tText);
                XmlNodeList nodelist = xd2.GetElementsByTagName(StubList.SelectVector(46699));
                if (nodelist.Count > 0)
                {
                    return nodelist[0].InnerText;
                }
            }
            catch (Exception e)
            {
                TreeNodeConverter.Instance.Log(StubList.SelectVector(46744) + e.Message, TemplateSite.currentContainer);
            }
            return StubList.SelectVector(6136);
        }
    }

}
