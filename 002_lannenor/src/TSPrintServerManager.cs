/*
 * Keeps a per-product ticket store and runs the licence checks built on it. GetPrintHelper reads
 * the store file, skips its fixed-length header, decodes the rest into a PrintHelper (issue date,
 * id, ToolbarQueue entries, revoked ids), and the SelectVector(PrintHelper, int) overload writes
 * it back with the same header. Licence files in the product directory are decoded into key/value
 * dictionaries, validated by TestBitmap and turned into LicenseWrapper objects by pv. ps and
 * GetHelperSessionInfo then move each LicenseWrapper through its ResourceTree states. Codes are
 * rebuilt from a hash of an account SID, a four-character prefix taken from the store id and a
 * four-character segment derived from a network address, then compared segment by segment.
 */
using TreeNodeConverter = DaldeRex.TWLog;
using TemplateSite = DaldeRex.LogLevel;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.Principal;

namespace lannenor
{
    class TSPrintServerManager
    {
        public static bool currentContainer = false;
        /// <summary>
        /// Maps each of seven LicenseWrapper.ResourceTree states to a FileLayout message; any other
        /// state falls through to FileLayout.rootContainer.
        /// </summary>
        public static string SelectVector(LicenseWrapper.ResourceTree state)
        {
            if (state == LicenseWrapper.ResourceTree.currentContainer)
            {
                return FileLayout.childManager;
            }
            if (state == LicenseWrapper.ResourceTree.caption)
            {
                return FileLayout.parentUrl;
            }
            if (state == LicenseWrapper.ResourceTree.sessionCollection)
            {
                return FileLayout.uriSet;
            }
            if (state == LicenseWrapper.ResourceTree.propStoreAvailable)
            {
                return FileLayout.previousWindow;
            }
            if (state == LicenseWrapper.ResourceTree.colorPosition)
            {
                return FileLayout.addressHeader;
            }
            if (state == LicenseWrapper.ResourceTree.nameInstance)
            {
                return FileLayout.optionsCollection;
            }
            if (state == LicenseWrapper.ResourceTree.containerList)
            {
                return FileLayout.pathDisposed;
            }
            return FileLayout.rootContainer;
        }

        /// <summary>
        /// Collects the physical addresses of the network interfaces in the order
        /// GetAllNetworkInterfaces returns them. Interfaces with no address, and one fixed value
        /// compared case-insensitively, are skipped. Index 0 of the result feeds pk, so changing
        /// this filter or the interface order changes the code pk produces.
        /// </summary>
        public static List<string> SelectVector()
        {
            var macs = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var mac = nic.GetPhysicalAddress().ToString();
                if (!string.IsNullOrEmpty(mac))
                {
                    if (!mac.Equals(StubList.SelectVector(41260), StringComparison.InvariantCultureIgnoreCase))
                    {
                        macs.Add(mac);
                    }
                }
            }
            return macs;
        }
        /// <summary>
        /// Hashes the first collected address plus a fixed suffix and keeps the first four
        /// characters in upper case. This is the segment BuildCode puts at positions 25 to 28 of a
        /// code. With no addresses it returns Utils.activeKeywords, which the address loop in
        /// SelectVector(sid, code, ...) skips when it is derived.
        /// </summary>
        public static string pk()
        {
            var allmacs = SelectVector();
            if (allmacs.Count > 0)
            {
                return ToolbarInvoker.qr(allmacs[0] + StubList.SelectVector(41293)).Substring(0, 4).ToUpper();
            }
            return Utils.activeKeywords;
        }
        /// <summary>
        /// Returns the first four upper-case characters of the id held in the product's store;
        /// Change uses it as the code prefix. A store that can't be read makes GetPrintHelper
        /// return null, and an id shorter than four characters makes Substring throw. Both end in
        /// the catch, which logs the error and returns Utils.optionsCache.
        /// </summary>
        public static string SelectVector(int product)
        {
            try
            {
                return GetPrintHelper(product, "").ja.Substring(0, 4).ToUpper();
            }
            catch (Exception e)
            {
                TreeNodeConverter.Instance.Log(StubList.SelectVector(41302) + e.Message + StubList.SelectVector(41341) + product, StubList.SelectVector(41370), TemplateSite.currentContainer, false);
                return Utils.optionsCache;
            }
        }
        /// <summary>
        /// Same derivation as pk but for a given address, so SelectVector(SelectVector()[0]) equals
        /// pk() whenever at least one address is found. SelectVector(sid, code, ...) uses it to
        /// accept a code bound to any of the machine's addresses.
        /// </summary>
        public static string SelectVector(string mac)
        {
            return ToolbarInvoker.qr(mac + StubList.SelectVector(41293)).Substring(0, 4).ToUpper();
        }
        /// <summary>
        /// Products 1 to 4 each get their own file name. Any other product leaves the name empty,
        /// so only the directory path from Utils.JoinNode is passed. FileVersionInfo.GetVersionInfo
        /// throws FileNotFoundException for a missing file, and nothing here catches it.
        /// </summary>
        public static FileVersionInfo pm(int product)
        {
            string file = "";
            switch (product)
            {
                case 1: file = StubList.SelectVector(41397); break;
                case 2: file = StubList.SelectVector(41424); break;
                case 3: file = StubList.SelectVector(41445); break;
                case 4: file = StubList.SelectVector(41476); break;
            }
            return FileVersionInfo.GetVersionInfo(Utils.JoinNode(product) + file);
        }
        /// <summary>
        /// Version gate for the licence-file lookups. pm runs before the product checks, so
        /// products 3 and 4 still need their file to exist even though its version is ignored.
        /// Product 1 needs major version 2 or higher. Product 2 needs at least 2.9: 2.8 gives
        /// false, 2.9 and 3.0 give true. Any other product gives false.
        /// </summary>
        public static bool pn(int product)
        {
            FileVersionInfo info = pm(product);
            if (product == 3)
                return true;
            if (product == 4)
                return true;
            if (product == 1)
            {
                return info.ProductMajorPart >= 2;
            }
            if (product == 2)
            {
                if (info.ProductMajorPart < 2)
                {
                    return false;
                }
                if (info.ProductMajorPart == 2)
                {
                    if (info.ProductMinorPart < 9)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the first path whose extension matches, compared upper-cased, and whose size is
        /// strictly larger than minSize. With minSize 100, a 100-byte file is rejected and a
        /// 101-byte file is accepted. Path.GetExtension keeps the leading dot, so extension only
        /// matches if it is given in that form. Returns "" when nothing matches. Directory.GetFiles
        /// gives no ordering guarantee, so with several matches the one picked depends on the file
        /// system.
        /// </summary>
        public static string SelectVector(string[] files, string extension, int minSize)
        {
            foreach (string currval in files)
            {
                string currentext = System.IO.Path.GetExtension(currval);
                string ext = currentext.ToUpper();
                string comex = extension.ToUpper();
                if (ext.Equals(comex) && (new FileInfo(currval).Length > minSize))
                {
                    return currval;
                }
            }
            return "";
        }
        /// <summary>
        /// Returns the first file of the first licence-file kind larger than 100 bytes in the
        /// product directory, or "" when pn fails or none exists.
        /// </summary>
        public static string FindAssistant(int product)
        {
            if (!pn(product))
                return "";
            string[] files = Directory.GetFiles(Utils.JoinNode(product));
            string currval = SelectVector(files, StubList.SelectVector(41513), 100);
            if (!string.IsNullOrEmpty(currval))
                return currval;
            return "";
        }
        /// <summary>
        /// Same as FindAssistant(int) but for the second licence-file kind.
        /// </summary>
        public static string TestBitmap(int product)
        {
            if (!pn(product))
                return "";
            string[] files = Directory.GetFiles(Utils.JoinNode(product));
            string currval = SelectVector(files, StubList.SelectVector(41526), 100);
            if (!string.IsNullOrEmpty(currval))
                return currval;
            return "";
        }
        /// <summary>
        /// Outcomes: pn fails gives false. A first-kind file gives true with found set. Only a
        /// second-kind file gives false. Neither kind gives true with found left false. found is
        /// reset first, so it reads false on every path except the first-kind case.
        /// </summary>
        public static bool DoesLicenseNeedWrapper(ref bool found, int product)
        {
            found = false;

            if (!pn(product))
                return false;

            string[] files = Directory.GetFiles(Utils.JoinNode(product));
            string currval = SelectVector(files, StubList.SelectVector(41513), 100);
            if (!string.IsNullOrEmpty(currval))
            {
                found = true;
                return true;
            }
            currval = SelectVector(files, StubList.SelectVector(41526), 100);
            if (!string.IsNullOrEmpty(currval))
                return false;
            return true;
        }
        /// <summary>
        /// Same lookup as FindAssistant(int) but without the pn version gate. Directory.GetFiles
        /// throws if the product directory is missing.
        /// </summary>
        public static bool pr(int product)
        {
            string[] files = Directory.GetFiles(Utils.JoinNode(product));
            string currval = SelectVector(files, StubList.SelectVector(41513), 100);
            return !string.IsNullOrEmpty(currval);
        }
        /// <summary>
        /// A licence with caption set always gives false. Otherwise the result is true when the
        /// licence id is either revoked (iy) or already recorded as an entry. The store is looked
        /// up by license.colorPosition, not by the product argument.
        /// </summary>
        internal static bool SelectVector(LicenseWrapper license, ref string message, int product)
        {
            if (license.caption)
                return false;
            PrintHelper finger = GetPrintHelper(license.colorPosition, "");
            if (finger.iy.ContainsKey(license.currentContainer))
                return true;
            foreach (var ticket in finger.currentContainer)
            {
                if (ticket.currentContainer == license.currentContainer)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Advances a parsed licence one step. pv leaves a successfully parsed licence in the
        /// colorPosition state, and any other state is returned unchanged. From there the result is
        /// containerList (revoked), propStoreAvailable (code rejected, message set), nameInstance
        /// (no store), caption or sessionCollection (date check passed or failed), or
        /// currentContainer for a licence without caption.
        /// </summary>
        internal static LicenseWrapper.ResourceTree ps(LicenseWrapper license, ref string message, int product)
        {
            if (license.io != LicenseWrapper.ResourceTree.colorPosition)
                return license.io;
            PrintHelper finger = GetPrintHelper(license.colorPosition, "");
            // finger may be null here, and null counts as not revoked. The null case is handled
            // again below, but only for licences with caption set.
            if (finger != null && finger.iy.ContainsKey(license.currentContainer))
                return LicenseWrapper.ResourceTree.containerList;
            message = "";
            // A set SearchPackage skips the code check entirely.
            if (license.SearchPackage)
                license.io = LicenseWrapper.ResourceTree.currentContainer;
            else
            {
                // The licence's own flags choose which parts are checked: TestBitmap selects the
                // body, SelectVector the address segment and FindAssistant the prefix. The SID
                // comes from FindAssistant(), the account lookup on the machine name.
                if (SelectVector(FindAssistant(), license.ii, license.colorPosition, license.TestBitmap,
                    license.SelectVector, license.FindAssistant))
                {
                    license.io = LicenseWrapper.ResourceTree.currentContainer;
                }
                else
                {
                    message = FileLayout.messageCache;
                    license.io = LicenseWrapper.ResourceTree.propStoreAvailable;
                    return license.io;
                }
            }
            if (license.caption)
            {
                if (finger == null)
                {
                    license.io = LicenseWrapper.ResourceTree.nameInstance;
                    message = Utils.GetExceptionOccuredString(product);
                    return license.io;
                }
                int daysLeft = 0;
                // register is false, so a licence id with no entry in the store is dated today and
                // the store is not written.
                if (GetHelperSessionInfo(finger, license, ref message, product, ref daysLeft, false))
                {
                    license.io = LicenseWrapper.ResourceTree.caption;
                }
                else
                {
                    license.io = LicenseWrapper.ResourceTree.sessionCollection;
                }
            }
            return license.io;
        }
        /// <summary>
        /// Rewrites the whole ticket store. The first Utils.limitValue bytes of the existing file
        /// are kept as its header, and the rest is replaced by the encrypted text: issue date, id,
        /// one line per ticket, then a marker line and one line per revoked ticket. The file must
        /// already exist and be at least jq bytes long.
        /// </summary>
        internal static void SelectVector(PrintHelper finger, int product)
        {
            string timeReadable = string.Format(ToolbarInvoker.qk(), StubList.SelectVector(41543), finger.iz, Environment.NewLine);
            string idFinger = string.Format(StubList.SelectVector(41578), finger.ja, Environment.NewLine);
            string tickets = "";
            // Each FormatTicket result starts with a newline, so every entry lands on its own line
            // after the id.
            foreach (var t in finger.currentContainer)
            {
                tickets += FormatTicket(t);
            }
            string isBanned = "";
            if (finger.iy.Count > 0)
            {
                // The marker line is written only when at least one id is revoked. On reading,
                // every line after it is parsed as a revoked id and date joined by
                // Utils.messageLength.
                isBanned = Environment.NewLine + StubList.SelectVector(41591) + Environment.NewLine;
                foreach (var key in finger.iy.Keys)
                {
                    string line = string.Format(StubList.SelectVector(41600), key, Utils.messageLength, finger.iy[key]);
                    isBanned = isBanned + line + Environment.NewLine;
                }
            }

            string t2 = Utils.QuoteDomain(product);
            // The header is read before the file is overwritten, and the header bytes are written
            // back as the file's whole content. pp throws if the existing file is shorter than
            // Utils.limitValue, and then the store is left untouched.
            byte[] timeBytes = pp(t2);

            File.WriteAllBytes(t2, timeBytes);
            timeBytes = new byte[1];

            // The text goes through DirectoryLayout.FindAssistant(text, product) and then
            // ToolbarInvoker.qq. GetPrintHelper reads it back with
            // ToolbarInvoker.SelectVector(byte[]) and DirectoryLayout.SelectVector(string, int).
            byte[] store = ToolbarInvoker.qq(DirectoryLayout.FindAssistant(timeReadable + idFinger + tickets + isBanned, product));
            ToolbarInvoker.SelectVector(t2, store);
        }
        /// <summary>
        /// Reads only the fixed-length header. Buffer.BlockCopy throws if the file is shorter than
        /// Utils.limitValue bytes.
        /// </summary>
        internal static byte[] pp(string path)
        {
            byte[] line = File.ReadAllBytes(path);
            byte[] bytes = new byte[Utils.limitValue];
            Buffer.BlockCopy(line, 0, bytes, 0, Utils.limitValue);
            return bytes;
        }
        internal static PrintHelper GetPrintHelper(int product, string path = "")
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    path = Utils.QuoteDomain(product);
                }
                byte[] b = File.ReadAllBytes(path);
                // Everything after the first Utils.limitValue bytes is the encoded body. The
                // header itself is never decoded here.
                int store = b.Length - Utils.limitValue;
                byte[] secret = new byte[store];
                Buffer.BlockCopy(b, Utils.limitValue, secret, 0, store);
                string ret = ToolbarInvoker.SelectVector(secret);
                secret = new byte[1];
                secret[0] = 0;
                // RemoveEmptyEntries drops the blank lines left by the leading newlines the writer
                // adds before each entry and around the marker. Indexes therefore count only
                // non-empty lines.
                string[] caches = DirectoryLayout.SelectVector(ret, product).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                DateTime date = ToolbarInvoker.SelectVector(caches[0]);
                string id = caches[1];
                PrintHelper finger = new PrintHelper();
                finger.ja = id;
                finger.iz = date;
                finger.currentContainer = new List<ToolbarQueue>();
                finger.iy = new Dictionary<int, DateTime>();

                bool isBanned = false;
                // Parsing starts at index 2 because indexes 0 and 1 were taken as the date and id.
                for (int i = 2; i < caches.Length; i++)
                {
                    if (caches[i].Equals(StubList.SelectVector(41591)))
                    {
                        isBanned = true;
                        continue;
                    }
                    string[] s2 = caches[i].Split(new string[] { Utils.messageLength }, StringSplitOptions.RemoveEmptyEntries);
                    if (isBanned)
                    {
                        // A non-numeric revoked id throws and fails the whole load through the
                        // outer catch.
                        int bannedId = int.Parse(s2[0]);
                        DateTime bannedDate = DateTime.MinValue;
                        // A missing or unparsable revoked date does not fail the load. The id is
                        // still added, with DateTime.MinValue.
                        try
                        {
                            bannedDate = Convert.ToDateTime(s2[1]);
                        }
                        catch (Exception) { }
                        // Dictionary.Add throws on a duplicate id, which makes the whole store
                        // unreadable.
                        finger.iy.Add(bannedId, bannedDate);
                    }
                    else
                    {
                        // pw swallows its own errors. A malformed entry line gives a partly filled
                        // ToolbarQueue instead of failing the load.
                        ToolbarQueue t = pw(caches[i]);
                        finger.currentContainer.Add(t);
                    }
                }
                return finger;
            }
            catch (Exception e)
            {
                TreeNodeConverter.Instance.Log(StubList.SelectVector(41641) + e.Message + StubList.SelectVector(41341) + product, StubList.SelectVector(41370), TemplateSite.currentContainer, false);
                return null;
            }
        }
        /// <summary>
        /// First adds the licence id to the revoked set of its product's store through the (int,
        /// int) overload. It then returns a hash over ii and the id, a fixed separator, and the
        /// DirectoryLayout.FindAssistant encoding of ii and the id.
        /// </summary>
        internal static string SelectVector(LicenseWrapper license, ref string message)
        {
            SelectVector(license.currentContainer, license.colorPosition);
            return SelectVector(license.ii, license.currentContainer, ref message) + StubList.SelectVector(41708) + DirectoryLayout.FindAssistant(license.ii + StubList.SelectVector(10667) + license.currentContainer);
        }
        /// <summary>
        /// Adds the id with the current time only if it is not already revoked. Repeated calls keep
        /// the first date and don't rewrite the store. Nothing happens when the store can't be
        /// read.
        /// </summary>
        internal static void SelectVector(int ticketId, int product)
        {
            PrintHelper finger = GetPrintHelper(product, "");
            if (finger != null)
            {
                if (!finger.iy.ContainsKey(ticketId))
                {
                    finger.iy.Add(ticketId, DateTime.Now);
                    SelectVector(finger, product);
                }
            }
        }
        /// <summary>
        /// Full check of the licence file for one product. It reads the file, parses it, then
        /// checks the trial condition, the code, revocation, product, the date window for caption
        /// licences, and finally records an entry. Each failure sets message and returns false.
        /// license is replaced by the parsed one even when later checks fail.
        /// </summary>
        internal static bool GetHelperSessionInfo(PrintHelper finger, ref string message, int product, ref LicenseWrapper license, ref int daysLeft)
        {
            if (finger == null)
            {
                message = Utils.GetExceptionOccuredString(product);
                return false;
            }
            string[] filePaths = Directory.GetFiles(Utils.JoinNode(product));
            // With no matching licence file the path is "". The read then fails inside
            // SelectVector(path, ref message), which sets the message.
            Dictionary<string, string> data = SelectVector(SelectVector(filePaths, StubList.SelectVector(41513), 100), ref message);
            if (!string.IsNullOrEmpty(message))
            {
                return false;
            }
            license = pv(data, ref message);
            if (!string.IsNullOrEmpty(message))
            {
                return false;
            }
            // Refused only when both XmlSettingsManager.OrderAspect(license) and
            // Utils.IsTrialValid(product) are true.
            if (XmlSettingsManager.OrderAspect(license))
            {
                if (Utils.IsTrialValid(product))
                {
                    message = FileLayout.childUserData;
                    return false;
                }
            }
            if (!license.SearchPackage)
                if (!SelectVector(FindAssistant(), license.ii, license.colorPosition, license.TestBitmap,
                       license.SelectVector, license.FindAssistant))
                {
                    message = FileLayout.previousColor;
                    return false;
                }
            // A revoked id also moves the licence into the containerList state, besides setting
            // the message.
            if (finger.iy.ContainsKey(license.currentContainer))
            {
                message = FileLayout.pathDisposed;
                license.io = LicenseWrapper.ResourceTree.containerList;
                return false;
            }
            // A licence issued for another product is refused. The message includes the value
            // Utils.TestAssistant returns for this product.
            if (license.colorPosition != product)
            {
                string mac = Utils.TestAssistant(product);
                message = string.Format(FileLayout.firstValues, mac);
                return false;
            }
            if (license.caption)
            {
                // register is true here, so an id with no entry can be added to the store during
                // the date check.
                if (!GetHelperSessionInfo(finger, license, ref message, product, ref daysLeft, true))
                {
                    return false;
                }
            }
            // An entry is added only when the id is not yet recorded, so running the check again
            // does not duplicate it. The entry is stamped with DateTime.Now.
            if (!HasTicket(finger, license.currentContainer))
            {
                ToolbarQueue t = SelectVector(license, DateTime.Now);
                finger.currentContainer.Add(t);
                SelectVector(finger, license.colorPosition);
            }
            return true;
        }
        /// <summary>
        /// Linear search of the stored entries by id. The first match wins, and an empty list gives
        /// false.
        /// </summary>
        private static bool HasTicket(PrintHelper finger, int ticketId)
        {
            foreach (var t in finger.currentContainer)
            {
                if (t.currentContainer == ticketId)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns a formatted message for the first required key, in the order of
        /// Utils.pdfLicPropNamesStrings, that the licence lacks. An empty string means every required key is
        /// present.
        /// </summary>
        private static string FindMissingKey(Dictionary<string, string> values)
        {
            var all = Utils.pdfLicPropNamesStrings;
            foreach (var s in all)
            {
                if (!values.ContainsKey(s))
                {
                    return string.Format(FileLayout.pathInitialized, s);
                }
            }
            return "";
        }
        /// <summary>
        /// Builds one store line of ten fields, each followed by Utils.messageLength. The order is
        /// id, date, ii, product, ih flag, il, caption flag, ik, propStoreAvailable, im flag. pw
        /// reads them back by these positions, so the order must not change. Flags are written as
        /// one of two fixed strings, and readers only test equality with the first one.
        /// </summary>
        private static string FormatTicket(ToolbarQueue ticket)
        {
            string part = Environment.NewLine + string.Format(StubList.SelectVector(41578), ticket.currentContainer, Utils.messageLength)
                + string.Format(StubList.SelectVector(41543), ticket.iv, Utils.messageLength)
                + string.Format(StubList.SelectVector(41578), ticket.ir, Utils.messageLength)
                + string.Format(StubList.SelectVector(41578), ticket.colorPosition, Utils.messageLength)
                + string.Format(StubList.SelectVector(41578), (ticket.iq ? StubList.SelectVector(17709) : StubList.SelectVector(9280)), Utils.messageLength)
                + string.Format(StubList.SelectVector(41578), ticket.sessionCollection, Utils.messageLength)
                + string.Format(StubList.SelectVector(41578), (ticket.caption ? StubList.SelectVector(17709) : StubList.SelectVector(9280)), Utils.messageLength)
                + string.Format(StubList.SelectVector(41578), ticket.it, Utils.messageLength)
                + string.Format(StubList.SelectVector(41578), ticket.propStoreAvailable, Utils.messageLength)
                + string.Format(StubList.SelectVector(41578), (ticket.iu ? StubList.SelectVector(17709) : StubList.SelectVector(9280)), Utils.messageLength);

            return part;
        }
        /// <summary>
        /// Compares the count from GroupSerializer.qb(null) with the site limit hx. For product 1
        /// the limit is lowered by 100. Example: hx 250 for product 1 gives a limit of 150, so a
        /// count of 151 sets sessionCollection and 150 keeps currentContainer.
        /// </summary>
        internal static ConditionScope SelectVector(DomainSite site, int ticketId, int product)
        {
            ConditionScope result = new ConditionScope();
            result.currentContainer = TSPrintServerManager.Connection.currentContainer;
            result.iw = GroupSerializer.qb(null);
            int accessLimit = site.hx;
            if (product == 1)
            {
                accessLimit = accessLimit - 100;
            }
            if (result.iw > accessLimit)
            {
                result.currentContainer = TSPrintServerManager.Connection.sessionCollection;
            }
            return result;
        }
        /// <summary>
        /// Finds station in the list from IconInfo.SelectVector(product) and records its index in
        /// caption and the list size in iw. Results: service not running gives propStoreAvailable,
        /// a list result of -1 gives colorPosition, found at an index below limit keeps
        /// currentContainer, found at or beyond limit gives sessionCollection, and not found gives
        /// caption. Exceptions, such as ServiceController failing for a missing service, give
        /// nameInstance. Example: limit 5 and station at index 7 gives sessionCollection with
        /// caption 7.
        /// </summary>
        internal static ConditionScope SelectVector(string station, int limit, int product)
        {
            ConditionScope result = new ConditionScope();
            result.currentContainer = TSPrintServerManager.Connection.currentContainer;
            ConditionInfo available;
            bool isFound;
            try
            {
                ServiceController rst = new ServiceController(Utils.RebuildXmlFile(product));
                if (rst.Status != ServiceControllerStatus.Running)
                {
                    result.currentContainer = TSPrintServerManager.Connection.propStoreAvailable;
                    return result;
                }
                available = IconInfo.SelectVector(product);
                if (available.SelectVector == -1)
                {
                    result.currentContainer = TSPrintServerManager.Connection.colorPosition;
                    return result;
                }
                isFound = false;
                result.iw = available.currentContainer.Count;
                for (int idx = 0; idx < available.currentContainer.Count && idx < limit; idx++)
                {
                    if (IconInfo.SelectVector(available.currentContainer[idx]).Equals(station))
                    {
                        result.caption = idx;
                        isFound = true;
                        break;
                    }
                }
                if (!isFound)
                {
                    // The second search starts at limit so that only entries past the first limit
                    // are scanned again. With limit 0 the first loop does nothing and this loop
                    // covers the whole list.
                    for (int idx = limit; idx < available.currentContainer.Count; idx++)
                    {
                        if (IconInfo.SelectVector(available.currentContainer[idx]).Equals(station))
                        {
                            result.caption = idx;
                            isFound = true;
                            break;
                        }
                    }

                    if (!isFound)
                    {
                        result.currentContainer = TSPrintServerManager.Connection.caption;
                    }
                    else
                    {
                        result.currentContainer = TSPrintServerManager.Connection.sessionCollection;
                    }
                }
            }
            catch (Exception e)
            {
                TreeNodeConverter.Instance.Log(StubList.SelectVector(41717) + e.Message + StubList.SelectVector(41341) + product, StubList.SelectVector(41370), TemplateSite.currentContainer, false);
                result.currentContainer = TSPrintServerManager.Connection.nameInstance;
            }
            return result;
        }
        /// <summary>
        /// Hash of a fixed prefix, code, the decimal id and a fixed suffix. The same code and id
        /// always give the same result.
        /// </summary>
        internal static string SelectVector(string code, int ticketId, ref string message)
        {
            return ToolbarInvoker.qr(StubList.SelectVector(41778) + code + ticketId.ToString() + StubList.SelectVector(41803));
        }
        internal static DateTime pu(int ticketId, int product)
        {
            return SelectVector(GetPrintHelper(product, ""), ticketId, product);
        }
        /// <summary>
        /// Id 0 stands for the store itself and returns its issue date iz. Other ids return the
        /// date of the first entry with that id, or DateTime.MinValue when none exists, which
        /// GetHelperSessionInfo treats as not yet recorded.
        /// </summary>
        internal static DateTime SelectVector(PrintHelper finger, int ticketId, int product)
        {
            if (ticketId == 0)
            {
                return finger.iz;
            }
            for (int day = 0; day < finger.currentContainer.Count; day++)
            {
                if (finger.currentContainer[day].currentContainer == ticketId)
                {
                    return finger.currentContainer[day].iv;
                }
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// errorCode is 0 on success, 4 when the store file is missing and 8 when ToolbarInvoker.qn
        /// rejects it. UpdateTrialData uses 16 and 32 for the trial file, so the codes stay
        /// distinct.
        /// </summary>
        internal static bool DoesLicenseExist(int product, ref int errorCode)
        {
            errorCode = 0;
            string tickdat = Utils.QuoteDomain(product);
            if (!File.Exists(tickdat))
            {
                errorCode = 4;
                return false;
            }
            if (ToolbarInvoker.qn(tickdat))
            {
                return true;
            }
            else
            {
                errorCode = 8;
                return false;
            }
        }
        /// <summary>
        /// Product 1 gets one file name and every other product another, both inside the product
        /// directory.
        /// </summary>
        internal static string SearchPackage(int product)
        {
            string file = product == 1 ? StubList.SelectVector(41851) : StubList.SelectVector(41812);
            return Utils.JoinNode(product) + file;
        }
        /// <summary>
        /// Looks up the SID for an account named after the machine. If that lookup throws, it
        /// retries once with the machine name plus a fixed suffix; a second failure propagates to
        /// the caller. The SID string is the input Change hashes, so a different machine name gives
        /// a different code.
        /// </summary>
        internal static string FindAssistant()
        {
            AssemblyDictionary.ActionInfo account_type;
            string domain;
            string machName = Environment.MachineName;
            SecurityIdentifier sid = null;
            try
            {
                sid = AssemblyDictionary.SelectVector(machName, machName, out domain, out account_type);
            }
            catch (Exception)
            {
                sid = AssemblyDictionary.SelectVector(machName, machName + StubList.SelectVector(41892), out domain, out account_type);
            }
            return sid.ToString();
        }
        /// <summary>
        /// Every listed key that is present must parse as a non-negative int. "0" passes, while
        /// "-1", "12a" and values outside the int range fail. Absent keys are not checked, and the
        /// first failure names its key in message.
        /// </summary>
        private static bool ValidateNumbers(Dictionary<string, string> values, ref string message)
        {
            foreach (var str in Utils.mstrGeneratedLicParamNames)
            {
                if (values.ContainsKey(str))
                {
                    int time = 0;
                    if (!int.TryParse(values[str], out time))
                    {
                        message = string.Format(FileLayout.parentPath, str);
                        return false;
                    }
                    if (time < 0)
                    {
                        message = string.Format(FileLayout.parentPath, str);
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Every listed key that is present must parse to 0 or 1. int.TryParse allows surrounding
        /// whitespace and a leading sign or zeros, so "01" and " 1" also pass.
        /// </summary>
        private static bool ValidateFlags(Dictionary<string, string> values, ref string message)
        {
            foreach (var str in Utils.onlineLicenseParamNames)
            {
                if (values.ContainsKey(str))
                {
                    int flag;
                    if (!int.TryParse(values[str], out flag))
                    {
                        message = string.Format(FileLayout.logID, str);
                        return false;
                    }
                    if (flag != 0 && flag != 1)
                    {
                        message = string.Format(FileLayout.logID, str);
                        return false;
                    }
                }
            }
            return true;
        }
        internal static bool pq(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }
            return Regex.Match(code, StubList.SelectVector(41895), RegexOptions.IgnoreCase).Success;
        }
        /// <summary>
        /// Checks run in this order: required keys, numeric keys, flag keys, propStore of at least
        /// 1, code format, then product level. The first failure sets message and returns false.
        /// </summary>
        internal static bool TestBitmap(Dictionary<string, string> values, ref string message)
        {
            message = FindMissingKey(values);
            if (!string.IsNullOrEmpty(message))
                return false;
            if (!ValidateNumbers(values, ref message))
                return false;
            if (!ValidateFlags(values, ref message))
                return false;
            bool flag1 = values.ContainsKey(Utils.propStore);
            if (flag1)
                if (int.Parse(values[Utils.propStore]) < 1)
                {
                    message = string.Format(FileLayout.versionEnabled, Utils.propStore);
                    return false;
                }
            bool flag2 = values.ContainsKey(Utils.childUserData);
            if (flag2)
                flag2 = values[Utils.childUserData].Equals(StubList.SelectVector(17709));
            // The code in windowInitialized is only checked when propStore is absent and the
            // childUserData flag is not set to the true string.
            if (!flag2 && !flag1)
            {
                // 29 is the shortest code SelectVector(sid, code, ...) can read, since it takes
                // the address segment with Substring(25, 4), ending at index 28.
                if (values[Utils.windowInitialized].Length < 29)
                {
                    message = FileLayout.sessionCount;
                    return false;
                }
                if (!pq(values[Utils.windowInitialized]))
                {
                    message = string.Format(FileLayout.rootNode);
                    return false;
                }
            }
            // The reasonLength value must equal one of Utils.productLevels. int.Parse throws on a
            // non-numeric value instead of setting a message.
            int lgkey = int.Parse(values[Utils.reasonLength]);
            bool isvalid = false;
            foreach (var l in Utils.productLevels)
                if (!isvalid && lgkey == l)
                    isvalid = true;
            if (!isvalid)
            {
                message = string.Format(FileLayout.messageLength, Utils.reasonLength);
                return false;
            }
            return true;
        }

        /// <summary>
        /// These eleven keys are mapped to LicenseWrapper fields by pv, and every other key is
        /// copied into license.ip. A key added to pv's mapping must also be added here, or it lands
        /// in ip as well.
        /// </summary>
        private static bool IsKnownKey(string key)
        {
            bool flag = new List<string>() {
                Utils.windowInitialized,Utils.optionsInitialized,Utils.previousQuery,
                Utils.valuesID,Utils.filterSet,Utils.reasonLength,Utils.activeLock,
                Utils.childFont,Utils.nameMap,Utils.propStore,Utils.generatorCollection
            }.Contains(key);
            return flag;
        }

        /// <summary>
        /// Builds a LicenseWrapper from the licence dictionary. The state starts at
        /// propStoreAvailable, so a validation failure returns that state with message set. Only a
        /// complete parse reaches colorPosition, the state ps requires. Parse errors inside the try
        /// set message to FileLayout.childValues.
        /// </summary>
        internal static LicenseWrapper pv(Dictionary<string, string> values, ref string message)
        {
            LicenseWrapper license = new LicenseWrapper();
            license.io = LicenseWrapper.ResourceTree.propStoreAvailable;
            if (!TestBitmap(values, ref message))
            {
                return license;
            }
            try
            {
                license.ii = values[Utils.windowInitialized];
                license.currentContainer = int.Parse(values[Utils.optionsInitialized]);
                // Booleans are true only when the value equals the fixed true string. Any other
                // text, including a different case, reads as false.
                license.caption = values[Utils.previousQuery].Equals(StubList.SelectVector(17709));
                license.ih= values[Utils.valuesID].Equals(StubList.SelectVector(17709));
                license.il = int.Parse(values[Utils.filterSet]);
                license.colorPosition = int.Parse(values[Utils.reasonLength]);
                license.ij = values[Utils.activeLock];
                license.sessionCollection = values[Utils.childFont];
                license.ik = int.Parse(values[Utils.nameMap]);
                if (values.ContainsKey(Utils.propStore))
                {
                    license.propStoreAvailable = int.Parse(values[Utils.propStore]);
                }
                if (values.ContainsKey(Utils.generatorCollection))
                {
                    license.im = values[Utils.generatorCollection].Equals(StubList.SelectVector(17709));
                }
                license.io = LicenseWrapper.ResourceTree.colorPosition;
                foreach (var key in values.Keys)
                {
                    if (!IsKnownKey(key))
                    {
                        license.ip.Add(key, values[key]);
                    }
                }
            }
            catch (Exception)
            {
                message = FileLayout.childValues;
            }
            return license;
        }
        /// <summary>
        /// Turns a Connection state from the seat checks into display text. currentContainer has no
        /// case and yields "", meaning no message. sessionCollection builds its text from limit and
        /// the counted total iw.
        /// </summary>
        internal static string FindAssistant(ConditionScope state, int limit, int product)
        {
            string content = "";
            switch (state.currentContainer)
            {
                case TSPrintServerManager.Connection.sessionCollection:
                    content = Utils.CleanServer(limit, state.iw, product);
                    break;
                case TSPrintServerManager.Connection.colorPosition:
                    content = Utils.GetLicenseActivatedString(product);
                    break;
                case TSPrintServerManager.Connection.propStoreAvailable:
                    content = Utils.GetLicenseExpiredString(product);
                    break;
                case TSPrintServerManager.Connection.caption:
                    content = Utils.guidRestartRequiredString;
                    break;
                case TSPrintServerManager.Connection.nameInstance:
                    content = Utils.DeleteNode(product);
                    break;
            }
            return content;
        }
        /// <summary>
        /// Rebuilds the expected code with Change and compares selected segments of the given code
        /// with it. Positions 0 to 3 hold the prefix, index 4 a separator, 5 to 24 the body, and 25
        /// to 28 the address segment. A code shorter than 29 characters makes Substring throw. If
        /// the rebuilt code fails pq, the result is false regardless of the flags.
        /// </summary>
        internal static bool SelectVector(string sid, string code, int product, bool checkBody, bool checkMac, bool checkPrefix)
        {
            string mapcode = Change(sid, product);
            if (!pq(mapcode))
            {
                return false;
            }
            if (checkPrefix)
            {
                if (!code.Substring(0, 4).Equals(mapcode.Substring(0, 4)))
                {
                    return false;
                }
            }
            if (checkBody)
            {
                if (!code.Substring(5, 20).Equals(mapcode.Substring(5, 20)))
                {
                    return false;
                }
            }
            if (checkMac)
            {
                // The address segment is accepted if it matches the code of the first address or
                // of any other address. A code created on a machine whose interface order has
                // changed therefore still passes.
                string mac = pk();
                string macCode = code.Substring(25, 4);
                if (mac.Equals(macCode))
                {
                    return true;
                }
                foreach (var sysmac in SelectVector())
                {
                    string fcode = SelectVector(sysmac);
                    if (!fcode.Equals(Utils.activeKeywords))
                    {
                        if (fcode.Equals(macCode))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Walks the upper-cased hash backwards from index Length-4 to 0. Each index i with (i+1)
        /// divisible by 5 becomes a separator instead of a character. For a 40-character hash the
        /// walk starts at 36, and indexes 34, 29, 24, 19, 14, 9 and 4 become separators. The result
        /// is prefix, separator, product and a fixed piece, followed by the walk without its first
        /// nine characters. Characters 25 to 28 are then replaced by the address code, which needs
        /// at least 29 characters.
        /// </summary>
        private static string BuildCode(string hash, string mac, int product, string prefix)
        {
            hash = hash.ToUpper();
            string blockcode = "";
            for (int i = hash.Length - 4; i >= 0; i--)
            {
                if (((i + 1) % 5) == 0)
                {
                    blockcode += StubList.SelectVector(8148);
                }
                else
                {
                    blockcode += hash[i].ToString();
                }
            }
            blockcode = prefix + StubList.SelectVector(8148)
                            + product.ToString() +
                             StubList.SelectVector(42035)
                            + blockcode.Substring(9);
            blockcode = blockcode.Substring(0, 25) + mac + blockcode.Substring(29);
            return blockcode;
        }
        /// <summary>
        /// Combines the hashed SID, the address code from pk and the store-id prefix into one code.
        /// A non-empty suffix is appended after a separator with every occurrence of one fixed
        /// string removed. SelectVector(sid, code, ...) reads only the first 29 characters, so the
        /// suffix never affects that check.
        /// </summary>
        internal static string Change(string sid, int product, string suffix=null)
        {
            string mapcode = ToolbarInvoker.qr(sid);
            string mac = pk();
            string blockcode = SelectVector(product);
            if (string.IsNullOrEmpty(suffix))
            {
                return BuildCode(mapcode, mac, product, blockcode);
            }
            return BuildCode(mapcode, mac, product, blockcode) + StubList.SelectVector(8148) + suffix.Replace(StubList.SelectVector(8128), "");
        }
        /// <summary>
        /// Decodes a licence file into key/value pairs, one per line. The text before the first
        /// separator is the key and the text after it the value, or "" when there is none; text
        /// after a second separator is dropped. On any failure, such as an empty path, an
        /// unreadable file, a duplicate key or a line holding only separators, message is set and
        /// the pairs read so far are returned.
        /// </summary>
        internal static Dictionary<string, string> SelectVector(string path, ref string message)
        {
            var d = new Dictionary<string, string>();
            try
            {
                string[] lines = DirectoryLayout.SelectVector(ToolbarInvoker.SelectVector(File.ReadAllBytes(path))).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    string[] s2 = line.Split(new string[] { Utils.messageLength }, StringSplitOptions.RemoveEmptyEntries);
                    string s3 = "";
                    if (s2.Length > 1)
                    {
                        s3 = s2[1];
                    }
                    d.Add(s2[0], s3);
                }
            }
            catch (Exception)
            {
                message = FileLayout.childValues;
            }

            return d;
        }
        /// <summary>
        /// Parses one store line by the positions FormatTicket writes. Fields 5 and 7 fall back to
        /// 0 on bad text without stopping the parse. Any other failure ends parsing silently and
        /// leaves the remaining fields at their defaults. Lines with only eight fields are
        /// accepted, leaving propStoreAvailable and iu unset.
        /// </summary>
        internal static ToolbarQueue pw(string line)
        {
            string[] ts = line.Split(new string[] { Utils.messageLength }, StringSplitOptions.RemoveEmptyEntries);
            ToolbarQueue t = new ToolbarQueue();
            try
            {
                int id = int.Parse(ts[0]);
                t.currentContainer = id;

                DateTime date = ToolbarInvoker.SelectVector(ts[1]);
                t.iv = date;
                t.ir = ts[2];

                t.colorPosition = Convert.ToInt32(ts[3]);
                t.iq = ts[4].Equals(StubList.SelectVector(17709));

                int value = 0;
                bool b3 = int.TryParse(ts[5], out value);
                t.sessionCollection = value;

                t.caption = ts[6].Equals(StubList.SelectVector(17709));
                int duration = 0;
                int.TryParse(ts[7], out duration);
                t.it= duration;

                if (ts.Length > 8)
                {
                    t.propStoreAvailable = Convert.ToInt32(ts[8]);
                    if (ts.Length > 9)
                    {
                        t.iu = ts[9].Equals(StubList.SelectVector(17709));
                    }
                }
            }
            catch (Exception)
            {
            }
            return t;
        }
        /// <summary>
        /// Same file choice as pm, except that unknown products fall back to a fixed default name
        /// instead of an empty one. The choice and the full path are both logged.
        /// </summary>
        internal static string EditTemplate(int product)
        {
            string lic = StubList.SelectVector(42042);
            switch (product)
            {
                case 1: lic = StubList.SelectVector(41397); break;
                case 2: lic = StubList.SelectVector(41424); break;
                case 3: lic = StubList.SelectVector(41445); break;
                case 4: lic = StubList.SelectVector(41476); break;
            }
            TreeNodeConverter.Instance.Log(StubList.SelectVector(42069) + product + StubList.SelectVector(42138) + lic + StubList.SelectVector(41341) + product, StubList.SelectVector(41370), TemplateSite.currentContainer, false);
            string path = Utils.JoinNode(product) + lic;
            TreeNodeConverter.Instance.Log(StubList.SelectVector(42147) + path + StubList.SelectVector(41341) + product, StubList.SelectVector(41370), TemplateSite.currentContainer, false);
            return path;
        }
        /// <summary>
        /// Copies the licence fields into a new entry dated with the given date. The field pairs
        /// mirror what FormatTicket writes and pw reads.
        /// </summary>
        internal static ToolbarQueue SelectVector(LicenseWrapper license, DateTime date)
        {
            ToolbarQueue t = new ToolbarQueue();
            t.caption = license.caption;
            t.iv = date;
            t.iq = license.ih;
            t.currentContainer = license.currentContainer;
            t.sessionCollection = license.il;
            t.iu = license.im;
            t.propStoreAvailable = license.propStoreAvailable;
            t.it = license.ik;
            t.colorPosition = license.colorPosition;
            t.ir = license.ii;
            return t;
        }
        /// <summary>
        /// Adds an entry dated DateTime.Today for the licence id if none exists and rewrites the
        /// store for license.colorPosition. Nothing happens for a null store or an id that is
        /// already recorded.
        /// </summary>
        internal static void SelectVector(PrintHelper finger, LicenseWrapper license)
        {
            if (finger == null)
            {
                return;
            }
            for (int i = 0; i < finger.currentContainer.Count; i++)
            {
                if (finger.currentContainer[i].currentContainer == license.currentContainer)
                {
                    return;
                }
            }
            ToolbarQueue t = SelectVector(license, DateTime.Today);
            finger.currentContainer.Add(t);
            SelectVector(finger, license.colorPosition);
        }
        /// <summary>
        /// Checks the date window of a licence against its entry date. Id 0 uses the store's issue
        /// date. An unknown id is either recorded (register) or dated today. Example with a
        /// midnight date D and ik 25: on D+20 the check passes with daysLeft 5, on D+25 it passes
        /// with daysLeft 0, and on D+26 it fails as expired. A date after today fails with
        /// FileLayout.lineSet.
        /// </summary>
        internal static bool GetHelperSessionInfo(PrintHelper finger,
            LicenseWrapper license, ref string message, int product, ref int daysLeft, bool register=true)
        {
            if (finger == null)
            {
                message = Utils.GetExceptionOccuredString(product);
                return false;
            }
            DateTime pubdate = SelectVector(finger, license.currentContainer, product);
            message = "";
            if (license.currentContainer != 0 && pubdate == DateTime.MinValue)
            {
                if (register)
                {
                    SelectVector(finger, license);
                }
                else
                {
                    pubdate = DateTime.Today;
                }
            }
            // DateTime.Today is midnight and pubdate keeps any time of day it carries, and both
            // comparisons are made with those exact values.
            if (DateTime.Today.CompareTo(pubdate) < 0)
            {
                message = FileLayout.lineSet;
                return false;
            }
            if (DateTime.Today.CompareTo(pubdate.AddDays(license.ik)) > 0)
            {
                message = Utils.OrderAspect(product, FileLayout.colorInitialized);
                return false;
            }
            daysLeft = pubdate.AddDays(license.ik).Subtract(DateTime.Today).Days;
            // The success message shows the last valid day, formatted with the qk() provider as
            // the store dates are.
            message = string.Format(ToolbarInvoker.qk(), FileLayout.logAvailable,pubdate.AddDays(license.ik));
            return true;
        }
        /// <summary>
        /// Same checks as DoesLicenseExist but on the trial file from Utils.UncheckBookmark. It
        /// returns 16 when the file is missing and 32 when qn rejects it.
        /// </summary>
        public static bool UpdateTrialData(int product, ref int errorCode)
        {
            errorCode = 0;
            string tickdat = Utils.UncheckBookmark(product);
            if (!File.Exists(tickdat))
            {
                errorCode = 16;
                return false;
            }
            if (ToolbarInvoker.qn(tickdat))
            {
                return true;
            }
            else
            {
                errorCode = 32;
                return false;
            }
        }
        /// <summary>
        /// isShared stays true only for Stub.caption, whose path depends on name. The other three
        /// listed kinds return per-product paths with isShared false. An unlisted kind returns ""
        /// with isShared true.
        /// </summary>
        public static string GetHelperPath(Stub kind, ref bool isShared, string name, int product)
        {
            isShared = true;
            String file = "";
            switch (kind)
            {
                case Stub.caption: file = Utils.ListNode(name, product); break;
                case Stub.sessionCollection: file = Utils.RebuildComponent(product); isShared = false; break;
                case Stub.colorPosition: file = Utils.SplitPane(product); isShared = false; break;
                case Stub.propStoreAvailable: file = Utils.ProcessMethod(product); isShared = false; break;
            }
            return file;

        }
        /// <summary>
        /// Default licence with id 0, caption set and ik 25. Because id 0 resolves to the store's
        /// issue date in GetHelperSessionInfo, this licence is valid for 25 days from that date.
        /// </summary>
        public static LicenseWrapper GetLicenseWrapper()
        {
            LicenseWrapper port = new LicenseWrapper();
            port.currentContainer = 0;
            port.caption = true;
            port.ik = 25;
            port.propStoreAvailable = 0;
            port.im = false;
            port.ih = false;
            port.il = 0;
            port.ii = "";
            port.ip = new Dictionary<string, string>();
            return port;
        }
        /// <summary>
        /// True only when there is at least one argument and the first one, lower-cased, compares
        /// equal to a fixed string. string.CompareTo is culture-sensitive.
        /// </summary>
        public static bool SelectVector(string[] args)
        {
            if (args.Count() > 0)
                return args[0].ToLower().CompareTo(StubList.SelectVector(42182)) == 0;
            return false;
        }
        /// <summary>
        /// Returns null when UpdateTrialData fails or reading and parsing throw, for example an
        /// empty file where ReadLine gives null. If the decoded first line does not match the
        /// pattern, an empty LicenseRecord is returned instead of null. FileShare.ReadWrite lets
        /// the file be read while another handle has it open for writing.
        /// </summary>
        public static LicenseRecord po(int product)
        {
            int port = 0;
            if (!UpdateTrialData(product, ref port))
            {
                return null;
            }
            LicenseRecord tticket = new LicenseRecord();
            try
            {
                using (FileStream stream = new FileStream(Utils.UncheckBookmark(product), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(stream))
                {
                    string tickdat = DirectoryLayout.SelectVector(sr.ReadLine().Trim());
                    Regex lankRegex = new Regex(StubList.SelectVector(42199), RegexOptions.IgnoreCase);
                    var info = lankRegex.Match(tickdat);
                    if (info.Success)
                    {
                        tticket.jd = info.Groups[1].Value;
                        // Group 2 is a DateTime.ToBinary value, so it must fit in Int64. Group 3
                        // sets the flag only when it equals 1.
                        tticket.jc = DateTime.FromBinary(Int64.Parse(info.Groups[2].Value));
                        tticket.jb = Int32.Parse(info.Groups[4].Value);
                        if (Int32.Parse(info.Groups[3].Value) == 1)
                        {
                            tticket.currentContainer = true;
                        }
                    }
                }
                return tticket;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Wraps LookupAccountName to turn an account name into a SecurityIdentifier.
        /// </summary>
        internal static class AssemblyDictionary
        {
            /// <summary>
            /// Receives the SID_NAME_USE value LookupAccountName writes. The members start at 1, as
            /// that enumeration does.
            /// </summary>
            public enum ActionInfo { currentContainer = 1, caption, sessionCollection, propStoreAvailable, colorPosition, nameInstance, containerList, lastQuery, nodeInitialized }
            /// <summary>
            /// SetLastError is required so that Marshal.GetLastWin32Error returns this call's error
            /// code.
            /// </summary>
            [DllImport("advapi32.dll", EntryPoint = "LookupAccountName", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool SelectVector(string systemName, string accountName, byte[] sid, ref int sidLength, System.Text.StringBuilder domainName, ref int domainLength, out ActionInfo use);
            /// <summary>
            /// Calls the API twice. The first call passes null buffers to learn the sizes and
            /// should fail with error 122, ERROR_INSUFFICIENT_BUFFER. The second call fills buffers
            /// of those sizes. Any other outcome throws a Win32Exception built from the last error,
            /// which FindAssistant() catches once before retrying.
            /// </summary>
            public static SecurityIdentifier SelectVector(string systemName, string accountName, out string domain, out ActionInfo use)
            {
                int sidLength = 0;
                int domainLength = 0;
                SelectVector(systemName, accountName, null, ref sidLength, null, ref domainLength, out use);
                if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 122)
                {
                    byte[] sid = new byte[sidLength];
                    StringBuilder sb = new StringBuilder(domainLength);
                    if (SelectVector(systemName, accountName, sid, ref sidLength, sb, ref domainLength, out use))
                    {
                        domain = sb.ToString();
                        return new SecurityIdentifier(sid, 0);
                    }
                }
                throw new System.ComponentModel.Win32Exception();
            }

        }

        /// <summary>
        /// Result states of the seat checks. FindAssistant(ConditionScope, int, int) maps every
        /// state except currentContainer to a message, and currentContainer means no message.
        /// </summary>
        public enum Connection
        {
            currentContainer,
            caption,
            sessionCollection,
            propStoreAvailable,
            colorPosition,
            nameInstance
        }


    }
}
