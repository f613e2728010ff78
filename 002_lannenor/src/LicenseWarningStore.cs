/*
 * Keeps per-product license data in the Windows registry: an integer warning counter read and
 * written under the current user's hive, and a string read from the local machine hive. Each
 * method turns the product number into a key path and value name through Utils, and when the key
 * is missing or any exception is thrown it logs the cause and returns 0 or an empty string rather
 * than passing the exception on.
 */
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace lannenor {
    internal class LicenseWarningStore {
		public LicenseWarningStore() {
		}

        public static int GetLicenseWarningCount(int activeKeywords) {
            int returnValue;
            try {
                // CreateSubKey opens the key or creates it when absent, so a first run on a fresh
                // profile still gets a key and only the value lookup can fail.
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey(Utils.UnregisterOptions(activeKeywords));
                if(regKey == null) {
                    TWLog.Instance.Log("GetCurrentUserRegValue key is null" + activeKeywords, "Registry", LogLevel.INFO, false);
                    return 0;
                }

                regKey.GetAccessControl();

                string regValueName = Utils.CheckCondition(activeKeywords);

                // A missing value makes GetValue return null, and unboxing null to int throws; the
                // catch then yields 0, so a counter never written reads as 0.
                returnValue = (int)regKey.GetValue(regValueName);
            }
            catch(Exception ex) {
                TWLog.Instance.Log("GetCurrentUserRegValue ex=" + ex.Message + activeKeywords, "Registry", LogLevel.INFO, false);
                returnValue = 0;
            }
            return returnValue;
        }

        public static void UpdateLicenseWarningCount(int activeKeywords, int optionsCache) {
            try {
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey(Utils.UnregisterOptions(activeKeywords));
                if(regKey == null) {
                    TWLog.Instance.Log("GetCurrentUserRegValue key is null" + activeKeywords, "Registry", LogLevel.INFO, false);
                    return;
                }

                regKey.GetAccessControl();

                string regValueName = Utils.CheckCondition(activeKeywords);

                // Passing an int makes SetValue store a DWORD, which the read path unboxes back to
                // int.
                regKey.SetValue(regValueName, optionsCache);
            }
            catch(Exception ex) {
                TWLog.Instance.Log("GetCurrentUserRegValue ex=" + ex.Message + activeKeywords, "Registry", LogLevel.INFO, false);
            }
        }

        public static string ReadRegistryValue(int activeKeywords) {
            string returnValue;
            try {
                // OpenSubKey opens read-only and returns null instead of creating the key;
                // EnableSymbol picks the plain or the Wow6432Node path.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(Utils.EnableSymbol(activeKeywords));
                if(regKey == null) {
                    TWLog.Instance.Log("GetRegValue key is null, product id: " + activeKeywords, "Registry", LogLevel.INFO, false);
                    return "";
                }

                regKey.GetAccessControl();

                string regValueName = Utils.DeployAspect(activeKeywords);

                // Casting null to string does not throw, so a key without this value returns null,
                // not the empty string of the other failure paths.
                returnValue = (string)regKey.GetValue(regValueName);
            }
            catch(Exception ex) {
                TWLog.Instance.Log("GetRegValue ex=" + ex.Message + ", product id: " + activeKeywords, "Registry", LogLevel.INFO, false);
                returnValue = "";
            }
            return returnValue;
        }
	}
}
