/*
 * Lookup tables for the licensing code, keyed by a product number 1 to 4 that matches both
 * DeploymentInfo and the level constants. Given that number, the methods return a registry path or
 * value name, a file path, a service or display name, or a formatted user message; most return an
 * empty string for any other number, and several registry and service lookups also return empty
 * for product 3. Disk paths build on JoinNode, which takes its folder name from TestAssistant, so
 * changing a display name moves the install folder and every marker or text file read from it.
 */
using System;
using System.IO;

namespace lannenor {
    internal class Utils {
        /// <summary>
        /// Same numbers as levelTSPrint through levelTSWebCam; the methods below compare against
        /// the int constants, not this enum.
        /// </summary>
        public enum DeploymentInfo {
            TSPrint = 1,
            TSScan = 2,
            PDFWorkFlow = 3,
            TSWebCam = 4
        }
        /// <summary>
        /// The license values from 4 up are distinct powers of two, so they can be ORed into one
        /// mask without overlap; 0 sets no bit.
        /// </summary>
        public const int InfoExpired = 0;
        public const int PrintFreeLicense = 4;
        public const int ScanFreeLicense = 8;
        public const int PdfWorkFlowFreeLicense = 16;
        public const int WebCamFreeLicense = 32;
        public const int PrintDemoLicense = 128;
        public const string handlerHandle = "0";
        public const string currentUserData = "1";
        public const string colorHandle = "2";
        public const string lineDisposed = "3";
        public const string keywordsSet = "4";
        public const int min_rem_limit = 9999;
        public const string rootLog = "Type";
        public const string handlerSet = "Server";
        public const string categorySet = "Desktop";
        public const string lastId = "This is a Desktop license. To execute PDFWorkFlow on terminal server you need Server license.";
        /// <summary>
        /// Product numbers; they must stay const because TestAssistant uses them as switch case
        /// labels.
        /// </summary>
        public const int levelTSPrint = 1;
        public const int levelTSScan = 2;
        public const int levelPDFWorkFlow = 3;
        public const int levelTSWebCam = 4;
        public const int limitValue = 1000;
        public const bool defaultFlag = false;

        /// <summary>
        /// Registry value and license property names. nameEnabled and idSet hold the same text, as
        /// do generatorCollection and colorHeader, so each pair compares equal.
        /// </summary>
        public static readonly string activeKeywords = "MAC1";
        public static readonly string optionsCache = "INK1";
        public static readonly int bindingItem = 2;
        public static readonly string previousQuery = "IsTrial";
        public static readonly string reasonLength = "ProductId";
        public static readonly string windowInitialized = "SerialKey";
        public static readonly string nameMap = "TrialDays";
        public static readonly string valuesID = "InstancesEnabled";
        public static readonly string filterSet = "NumOfInstances";
        public static readonly string activeLock = "CompanyName";
        public static readonly string childFont = "Email";
        public static readonly string optionsInitialized = "LicenseId";
        public static readonly string nameEnabled = "SiteId";
        public static readonly string generatorCollection = "Offline";
        public static readonly string childUserData = "DontUseHID";
        public static readonly string outputMap = "CheckMAC";
        public static readonly string urlCount = "CheckInstallationKey";
        public static readonly string nextVariable = "CheckSID";
        public static readonly int connectionInfoLicApiClientVersion = 101978;
        public static readonly string guidRestartRequiredString = "You don't have client";
        public static readonly string propStore = "NUM_INSTANCE_LICENSE";
        public static readonly string firstVersion = "HardwareID is invalid. Please contact support@quarorio.com.";
        public static readonly string idSet = "SiteId";
        public static readonly string colorHeader = "Offline";
        public static readonly string messageLength = "#####12345#####";

        /// <summary>
        /// Ten names in a fixed order; reasonLength appears at both index 1 and index 7, so code
        /// walking the array by position meets the same name twice.
        /// </summary>
        public static string[] pdfLicPropNamesStrings = new string[] 
        { previousQuery, 
          reasonLength, 
          activeLock, 
          childFont, 
          valuesID, 
          optionsInitialized, 
          filterSet, 
          reasonLength, 
          windowInitialized, 
          nameMap };

        public static string[] mstrGeneratedLicParamNames = new string[] 
        { reasonLength, 
          optionsInitialized, 
          filterSet, 
          nameMap,
          nameEnabled };

        /// <summary>
        /// Seven names used for the online license, starting with the trial flag.
        /// </summary>
        public static string[] onlineLicenseParamNames = new string[] 
        { 
            previousQuery, 
            valuesID, 
            generatorCollection, 
            childUserData, 
            nextVariable, 
            outputMap, 
            urlCount
        };

        /// <summary>
        /// All four product numbers in ascending order, for code that loops over every product.
        /// </summary>
        public static int[] productLevels = new int[] { levelTSPrint, levelTSScan, levelPDFWorkFlow, levelTSWebCam };

        /// <summary>
        /// Maps products 1 to 4 to one fixed string each; the branch order 1, 3, 2, 4 has no effect
        /// because the values differ, and any other number returns an empty string. ListNode and
        /// LoadResource below follow the same pattern.
        /// </summary>
        public static string OrderAspect(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "PLACEHOLDER_A1";
            else if(activeKeywords == levelPDFWorkFlow)
                return "PLACEHOLDER_A3";
            else if(activeKeywords == levelTSScan)
                return "PLACEHOLDER_A2";
            else if(activeKeywords == levelTSWebCam)
                return "PLACEHOLDER_A4";
            return "";
        }

        public static string ListNode(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "PLACEHOLDER_B1";
            else if(activeKeywords == levelPDFWorkFlow)
                return "PLACEHOLDER_B3";
            else if(activeKeywords == levelTSScan)
                return "PLACEHOLDER_B2";
            else if(activeKeywords == levelTSWebCam)
                return "PLACEHOLDER_B4";
            return "";
        }

        public static string LoadResource(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "PLACEHOLDER_KEY1";
            else if(activeKeywords == levelPDFWorkFlow)
                return "PLACEHOLDER_KEY3";
            else if(activeKeywords == levelTSScan)
                return "PLACEHOLDER_KEY2";
            else if(activeKeywords == levelTSWebCam)
                return "PLACEHOLDER_KEY4";
            return "";
        }

        /// <summary>
        /// Returns a per-product file in the Windows directory. If the windir variable is unset,
        /// GetEnvironmentVariable returns null, which concatenates as empty, leaving just a
        /// backslash and the file name.
        /// </summary>
        public static string QuoteDomain(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return Environment.GetEnvironmentVariable("windir") + "\\tspsl.bid";
            else if(activeKeywords == levelPDFWorkFlow)
                return Environment.GetEnvironmentVariable("windir") + "\\tspwf.bid";
            else if(activeKeywords == levelTSScan)
                return Environment.GetEnvironmentVariable("windir") + "\\tsssl.bid";
            else if(activeKeywords == levelTSWebCam)
                return Environment.GetEnvironmentVariable("windir") + "\\tswsl.bid";
            return "";
        }

        /// <summary>
        /// Same shape as QuoteDomain but pointing at a per-product DLL in system32, with the same
        /// result when windir is unset.
        /// </summary>
        internal static string UncheckBookmark(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return Environment.GetEnvironmentVariable("windir") + "\\system32\\tsmrwsw.dll";
            else if(activeKeywords == levelPDFWorkFlow)
                return Environment.GetEnvironmentVariable("windir") + "\\system32\\tsmrpwf.dll";
            else if(activeKeywords == levelTSScan)
                return Environment.GetEnvironmentVariable("windir") + "\\system32\\tsmscwa.dll";
            else if(activeKeywords == levelTSWebCam)
                return Environment.GetEnvironmentVariable("windir") + "\\system32\\tsmwcwc.dll";
            return "";
        }

        /// <summary>
        /// Reads licexpire.txt from the product's install folder and returns its trimmed text; a
        /// missing file, a read error or a file holding only whitespace returns optionsCache
        /// instead. For example, a file holding "  x " plus a newline gives "x", and an empty file
        /// with optionsCache "d" gives "d".
        /// </summary>
        internal static string OrderAspect(int activeKeywords, string optionsCache = "") {
            string filePath = JoinNode(activeKeywords) + "licexpire.txt";

            string buildProject = "";
            // Any exception from the existence check or the read leaves buildProject empty, so the
            // fallback below is used.
            try {
                if(File.Exists(filePath)) {
                    buildProject = File.ReadAllText(filePath).Trim();
                }
            }
            catch(Exception) {

            }

            if(string.IsNullOrEmpty(buildProject)) {
                buildProject = optionsCache;
            }

            return buildProject;
        
        }
        /// <summary>
        /// Chooses the local machine key path: AllocateLine when ServerOptions.OrderAspect()
        /// returns false, otherwise the Wow6432Node path from UnregisterWindow. Both give an empty
        /// string for product 3.
        /// </summary>
        public static string EnableSymbol(int activeKeywords) {
            if(!ServerOptions.OrderAspect())
                return AllocateLine(activeKeywords);
            else
                return UnregisterWindow(activeKeywords);
        }

        /// <summary>
        /// Service name per product; product 3 and unknown numbers get an empty string.
        /// </summary>
        public static string RebuildXmlFile(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "TSPrintManagement";
            else if(activeKeywords == levelTSScan)
                return "TSScanManagement";
            else if(activeKeywords == levelTSWebCam)
                return "TSWebCamManagement";

            return "";
        }

        /// <summary>
        /// Key path read by LicenseWarningStore.ReadRegistryValue when EnableSymbol picks the side
        /// without Wow6432Node.
        /// </summary>
        public static string AllocateLine(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "Software\\Microsoft\\TWServiceValue";
            else if(activeKeywords == levelTSScan)
                return "Software\\Microsoft\\TWScanServiceValue";
            else if(activeKeywords == levelTSWebCam)
                return "Software\\Microsoft\\TWWebCamServiceValue";

            return "";
        }

        /// <summary>
        /// The Wow6432Node counterpart of AllocateLine, covering the same three products.
        /// </summary>
        public static string UnregisterWindow(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "Software\\Wow6432Node\\Microsoft\\TWServiceValue";
            else if(activeKeywords == levelTSScan)
                return "Software\\Wow6432Node\\Microsoft\\TWScanServiceValue";
            else if(activeKeywords == levelTSWebCam)
                return "Software\\Wow6432Node\\Microsoft\\TWWebCamServiceValue";

            return "";
        }        

        /// <summary>
        /// Value name that ReadRegistryValue reads under the EnableSymbol key; product 3 gets an
        /// empty name.
        /// </summary>
        public static string DeployAspect(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "Adx31xFF";
            else if(activeKeywords == levelTSScan)
                return "Bdx31xFF";
            else if(activeKeywords == levelTSWebCam)
                return "Cdx31xFF";
            return "";
        }

        /// <summary>
        /// Another per-product string table that covers products 1, 2 and 4 only.
        /// </summary>
        public static string UpdatePath(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "TSrecv";
            else if(activeKeywords == levelTSScan)
                return "SCNs";
            else if(activeKeywords == levelTSWebCam)
                return "TSWCS1";
            return "";
        }

        /// <summary>
        /// Covers only products 1 and 2; product 4 returns an empty string here, unlike the
        /// neighboring tables.
        /// </summary>
        public static string ResolveActivity(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "TSPrint";
            else if(activeKeywords == levelTSScan)
                return "TSScan";
            return "";
        }

        public static string ViewXmlFile(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "TSPDFD";
            else if(activeKeywords == levelTSScan)
                return "TSSCNSD";
            else if(activeKeywords == levelTSWebCam)
                return "TSWCD";

            return "";
        }

        /// <summary>
        /// Display name used by every message below and by JoinNode's folder name. An unknown
        /// number leaves it empty, so messages built on it begin with a space, e.g.
        /// RebuildComponent(9) starts with " License could not".
        /// </summary>
        public static string TestAssistant(int activeKeywords) {
            string productName = "";

            switch(activeKeywords) {
                case levelTSPrint:
                    productName = "TSPrint";
                    break;
                case levelTSScan:
                    productName = "TSScan";
                    break;
                case levelPDFWorkFlow:
                    productName = "PDFWorkFlow";
                    break;
                case levelTSWebCam:
                    productName = "TSWebCam Pro";
                    break;
            }

            return productName;
        }

        /// <summary>
        /// Install folder, always ending in a backslash so callers can append a file name directly.
        /// For example, TSScan on a 64-bit system gives "%ProgramFiles(x86)%\\QuaroRio\\TSScan
        /// Server\\".
        /// </summary>
        public static string JoinNode(int activeKeywords) {
            string programFilesx86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            string productName = TestAssistant(activeKeywords);

            // " Server" is added for products 1, 2 and 4 only, so product 3's folder uses the bare
            // display name, and an unknown number gives an empty folder name, a path ending in two
            // backslashes.
            if(activeKeywords == levelTSPrint || activeKeywords == levelTSScan || activeKeywords == levelTSWebCam)
                productName = productName + " Server";

            // ProgramFiles(x86) is set only on 64-bit Windows; without it the regular Program
            // Files folder is used, and both branches append the same relative path.
            if(programFilesx86 == null)
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToString() + string.Format("\\QuaroRio\\{0}\\", productName);
            else
                return programFilesx86 + string.Format("\\QuaroRio\\{0}\\", productName);
        }

        /// <summary>
        /// Overload of the string table ListNode: here optionsCache is the product number, and
        /// activeKeywords goes into the message as what the firewall or antivirus may be blocking.
        /// </summary>
        public static string ListNode(string activeKeywords, int optionsCache) {
            string productName = TestAssistant(optionsCache);
            return string.Format("{0} License could not be validated on licensing server. Please verify that your firewall or \nantivirus program is not blocking {1}\nor check if you have access to http://www.quarorio.com.\n\nIMPORTANT: If license could not be validated during period of 30 days, license will be deactivated.", productName, activeKeywords);
        }

        public static string RebuildComponent(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);
            return string.Format("{0} License could not be validated on licensing server. Please contact support@quarorio.com.", productName);
        }

        public static string ListClient(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);
            return string.Format("{0} License is not activated. Please contact support@quarorio.com.. Please contact support@quarorio.com.", productName);
        }

        /// <summary>
        /// 0 and 1 get their own wording; any other value, negatives included, goes into the plural
        /// sentence, so 5 gives "Your license will expire in 5 days.".
        /// </summary>
        public static string GetRemainingCountDetails(int activeKeywords) {
            if(activeKeywords == 0)
                return "Your license will expire today.";
            else if(activeKeywords == 1)
                return "Your license will expire in one day.";
            else
                return string.Format("Your license will expire in {0} days.", activeKeywords);
        }


        /// <summary>
        /// Current-user key path used by LicenseWarningStore; the three supported products share
        /// one key and are told apart by the value name from CheckCondition.
        /// </summary>
        public static string UnregisterOptions(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "Software\\QuaroRio";
            if(activeKeywords == levelTSScan)
                return "Software\\QuaroRio";
            if(activeKeywords == levelTSWebCam)
                return "Software\\QuaroRio";
            return "";
        }

        /// <summary>
        /// Per-product value name of the warning counter stored under the UnregisterOptions key.
        /// </summary>
        public static string CheckCondition(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "NumberOfPrintsAfterTrialWarning";
            if(activeKeywords == levelTSScan)
                return "NumberOfScansAfterTrialWarning";
            if(activeKeywords == levelTSWebCam)
                return "NumberOfWebcamsAfterTrialWarning";
            return "";
        }

        public static string SplitPane(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);
            return string.Format("{0} License is not activated. Please contact support@quarorio.com.", productName);
        }

        public static string ProcessMethod(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);
            return string.Format("{0} License is deactivated. Please contact support@quarorio.com.", productName);
        }

        public static string CopyBitmap(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);
            return string.Format("{0} Online License is invalid. Please contact support@quarorio.com.", productName);
        }

        /// <summary>
        /// activeKeywords is the allowed user count, optionsCache the detected count and
        /// previousQuery the product number. An allowed count of 1 picks the singular sentence;
        /// otherwise (3, 5, 2) names product 2 and reports 5 users detected against 3 allowed.
        /// </summary>
        public static string CleanServer(int activeKeywords, int optionsCache, int previousQuery) {
            string productName = TestAssistant(previousQuery);
            if(activeKeywords == 1)
                return string.Format("{1} detected {0} {1} users on terminal server, your license allows only one {1} user on server. Please upgrade {1} license.", optionsCache, productName);
            return string.Format("{2} detected {0} {2} users on terminal server, your license allows only {1} {2} users on server. Please upgrade {2} license.", optionsCache, activeKeywords, productName);
        }

        /// <summary>
        /// Adds " Server" for products 1, 2 and 4 across two checks, the same suffix rule JoinNode
        /// applies.
        /// </summary>
        public static string GetLicenseActivatedString(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);

            if(activeKeywords == levelTSPrint || activeKeywords == levelTSScan)
                productName += " Server";

            if(activeKeywords == levelTSWebCam)
                productName += " Server";

            return string.Format("Due to invalid registry key you are not allowed to use this {0}. Please try to reinstall it or contact support@quarorio.com.", productName);
        }

        /// <summary>
        /// Picks a fixed service-not-started message per product, with generic wording for product
        /// 3 and any other number.
        /// </summary>
        public static string GetLicenseExpiredString(int activeKeywords) {
            if(activeKeywords == levelTSPrint)
                return "TSPrint Licensing Service not started. Reinstall TSPrint Server or start TSPrintManagement Service.";
            else if(activeKeywords == levelTSScan)
                return "TSScan Licensing Service not started. Reinstall TSScan Server or start TSScanManagement Service.";
            else if(activeKeywords == levelTSWebCam)
                return "TSWebCam Licensing Service not started. Reinstall TSWebCam Pro Server or start TSWebCamManagement Service.";
            else
                return "Licensing Service not started. Reinstall product or start Licensing Service.";
        }


        /// <summary>
        /// Same " Server" suffix rule as JoinNode; only the message text differs from the two
        /// methods that follow.
        /// </summary>
        public static string DeleteNode(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);

            if(activeKeywords == levelTSPrint || activeKeywords == levelTSScan || activeKeywords == levelTSWebCam)
                productName += " Server";

            return string.Format("Unexpected error. Please try to reinstall {0} or contact support@quarorio.com.", productName);
        }

        public static string GetExceptionOccuredString(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);

            if(activeKeywords == levelTSPrint || activeKeywords == levelTSScan || activeKeywords == levelTSWebCam)
                productName += " Server";

            return string.Format("Incorrectly installed {0}. Please try to reinstall {0} or contact support@quarorio.com.", productName);
        }

        public static string GetTrialExpiredString(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);

            if(activeKeywords == levelTSPrint || activeKeywords == levelTSScan || activeKeywords == levelTSWebCam)
                productName += " Server";

            return string.Format("Incorrectly started {0}. Please restart TSScanManagement service.", productName);
        }

        /// <summary>
        /// Counts the license as activated when the marker file ils.mic exists in the JoinNode
        /// folder; its contents are not read, and product 3 or any other number returns false
        /// without touching the disk.
        /// </summary>
        public static bool IsLicenseActivated(int activeKeywords) {
            if(activeKeywords != levelTSPrint && activeKeywords != levelTSScan && activeKeywords != levelTSWebCam)
                return false;

            string iniFilePath = Utils.JoinNode(activeKeywords);
            return File.Exists(iniFilePath + "ils.mic");
        }

        /// <summary>
        /// Same check as IsLicenseActivated, but for the marker file siteils.mic.
        /// </summary>
        public static bool IsTrialValid(int activeKeywords) {
            if(activeKeywords != levelTSPrint && activeKeywords != levelTSScan && activeKeywords != levelTSWebCam)
                return false;

            string iniFilePath = Utils.JoinNode(activeKeywords);
            return File.Exists(iniFilePath + "siteils.mic");
        }

        /// <summary>
        /// Short heading text: the product name followed by "License Error" here and by "License
        /// Warning" in EnablePath.
        /// </summary>
        public static string ShowTextFile(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);
            return string.Format("{0} License Error", productName);
        }

        public static string EnablePath(int activeKeywords) {
            string productName = TestAssistant(activeKeywords);
            return string.Format("{0} License Warning", productName);
        }
    }
}
