/*
 * Decides whether a product, identified by an integer id, may run under its trial or activated
 * license, and shows message boxes or a registration dialog when it may not. The entry point
 * OrderAspect(string[], int, ref bool, OptionsInfo) first checks trial data and license presence.
 * It then picks a usage mode, which caches a LicenseWrapper in trialValidatorInMemory, or a
 * validator mode, which builds a DomainSite into kd through GetTrialValidator. Most later helpers
 * read that static state, preferring the cached wrapper and falling back to kd, and kg must hold
 * the file version before kd is built. GetLicenseHelper stores its check result in
 * settingsRegistryPolicyHandle, which the usage-count methods pass on to GetHelperPath.
 */
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using System.Diagnostics;
using System.Windows.Forms;
using LicenseManagement;

namespace lannenor
{
	internal class XmlSettingsManager
	{
		/// <summary>
		/// All state is static and the constructor does nothing, so every member is reached through
		/// the type.
		/// </summary>
		public XmlSettingsManager()
		{

		}

		

		#region Columns-declarations

		/// <summary>
		/// Usage-mode license cached by the entry check. Null selects the kd path in LoadResource,
		/// IsVendorFromIOHook, GetVendorVersion and the printing GetLicenseHelper.
		/// </summary>
		internal static LicenseWrapper trialValidatorInMemory = null; //cache

		/// <summary>
		/// Set by GetTrialValidator. The members that read it expect it to be set already.
		/// </summary>
		internal static DomainSite kd = null; //cache

		/// <summary>
		/// Passed by reference together with kf into each MethodService call, so those calls can
		/// read and replace both values across calls.
		/// </summary>
		public static object ke = null;
		public static System.Type kf = null;

		/// <summary>
		/// File version of the product's template file, filled by OrderAspect(int). Empty means it
		/// has not been read yet, and GetTrialValidator and of then read it first.
		/// </summary>
		public static string kg = "";
		/// <summary>
		/// Result of the last GetLicenseHelper check. It starts as Stub.currentContainer and is
		/// passed to GetHelperPath by the usage-count methods.
		/// </summary>
		public static Stub settingsRegistryPolicyHandle = Stub.currentContainer;
		#endregion

		#region Email-headers

		/// <summary>
		/// Product name used as the prefix of the error and warning captions in the entry check.
		/// </summary>
		public static string c_
		{
			get
			{
				return "TSPrint";
			}
		}

		/// <summary>
		/// Runs the check in a fixed order: trial data, then license presence and helper
		/// (non-activated only), mode selection, license status, usage counting and the
		/// remaining-count warning. Returns true only when hasError stays false and
		/// SelectVector(activeKeywords) is false, and only then writes usageMode to previousQuery.
		/// Early returns show their own message box. Usage-count failures and the final error state
		/// also run RegisterDialog, which blocks until it closes.
		/// </summary>
		public static bool OrderAspect(string[] activeKeywords, int optionsCache, ref bool previousQuery, OptionsInfo reasonLength)
		{
			// Filled by the TSPrintServerManager calls below and appended to the error text shown
			// to the user.
			int errorCode = 0;
			TWLog.Instance.Log("IsValidLicense", LogLevel.INFO);

			LicenseWrapper usageLicense = null;

			// Fetched only for non-activated licenses. The session-info calls may later replace
			// it.
			if (!Utils.IsLicenseActivated(optionsCache))
			{
				usageLicense = TSPrintServerManager.GetLicenseWrapper();
			}

			TWLog.Instance.Log("IsValidLicense 1", LogLevel.INFO);
			
			// UpdateTrialData is tried only when the trial is not valid. Error code 16 gets the
			// general exception text, and any other code gets the trial-expired text.
			if(!Utils.IsTrialValid(optionsCache) && !TSPrintServerManager.UpdateTrialData(optionsCache,ref errorCode))
			{
				if(errorCode == 16)
				{
					MessageBoxHelper.Show(Utils.GetExceptionOccuredString(optionsCache) + @" Error code= " + errorCode, XmlSettingsManager.c_ + @" Error" ,MessageBoxButtons.OK,MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}
				else
				{
					MessageBoxHelper.Show(Utils.GetTrialExpiredString(optionsCache) + @" Error code= " + errorCode, XmlSettingsManager.c_ + @" Error" ,MessageBoxButtons.OK,MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}

				return false;
			}

			TWLog.Instance.Log("IsValidLicense 2", LogLevel.INFO);

            PrintHelper usageLicenseInfo = null;

            if (!Utils.IsLicenseActivated(optionsCache))
            {
                TWLog.Instance.Log("IsValidLicense 2.1", LogLevel.INFO);

                // Code 4 gets the exception text. Any other failure is reported as an expired
                // trial.
                if (!TSPrintServerManager.DoesLicenseExist(optionsCache, ref errorCode))
                {
                    TWLog.Instance.Log("IsValidLicense 2.1.1", LogLevel.INFO);

                    if (errorCode == 4)
                    {
                        MessageBoxHelper.Show(Utils.GetExceptionOccuredString(optionsCache) + @" Error code= " + errorCode, XmlSettingsManager.c_ + @" Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        MessageBoxHelper.Show(Utils.GetTrialExpiredString(optionsCache) + @" Error code= " + errorCode, XmlSettingsManager.c_ + @" Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }

                    return false;
                }

                TWLog.Instance.Log("IsValidLicense 2.2.1", LogLevel.INFO);

                // The helper is needed by GetHelperSessionInfo in usage mode. A null result is
                // reported with the fixed code 128.
                usageLicenseInfo = TSPrintServerManager.GetPrintHelper(optionsCache, "");

                TWLog.Instance.Log("IsValidLicense 2.2.2", LogLevel.INFO);

                if (usageLicenseInfo == null)
                {
                    TWLog.Instance.Log("IsValidLicense 2.2.3 , usageLicenseInfo: ", LogLevel.INFO);
                    MessageBoxHelper.Show(Utils.GetExceptionOccuredString(optionsCache) + @" Error Code= " + 128, XmlSettingsManager.c_ + @" Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }

			TWLog.Instance.Log("IsValidLicense 3", LogLevel.INFO);

			bool existingLicense = false;

			// Usage mode needs a non-activated license and DoesLicenseNeedWrapper returning true.
			// That call also sets existingLicense, which chooses the session-info overload below.
			bool usageMode = !Utils.IsLicenseActivated(optionsCache) && TSPrintServerManager.DoesLicenseNeedWrapper(ref existingLicense, optionsCache);

			bool hasError = false;
			string message = "";
			// -1 means no remaining count. Only GetHelperSessionInfo sets it, so in validator mode
			// the warning step below never runs.
			int remaining = -1;


			if (usageMode)
			{
				if (!existingLicense)
				{
					if (!TSPrintServerManager.GetHelperSessionInfo(usageLicenseInfo, usageLicense, ref message, optionsCache, ref remaining, true))
					{
						hasError = true;
					}
				}
				else
				{
					// With an existing license, the first call may refresh usageLicense itself. If
					// it fails, a fresh wrapper is fetched and the creating overload is tried once
					// more, and only that second failure counts as an error.
					if (!TSPrintServerManager.GetHelperSessionInfo(usageLicenseInfo, ref message, optionsCache, ref usageLicense, ref remaining))
					{
						usageLicense = TSPrintServerManager.GetLicenseWrapper();
						if (!TSPrintServerManager.GetHelperSessionInfo(usageLicenseInfo, usageLicense, ref message, optionsCache, ref remaining, true))
						{
							hasError = true;
						}
					}
				}

				// Cache the usage license, or null when not in usage mode. IsVendorFromIOHook(), LoadResource()
				// and the printing check branch on whether this is null, so it must be set before
				// they run.
				XmlSettingsManager.trialValidatorInMemory = usageLicense;
			}
			else
			{
				// Clearing the cache makes every helper that GetTrialValidator and the later
				// checks call take the kd path.
				XmlSettingsManager.trialValidatorInMemory = null;
				GetTrialValidator(optionsCache);
				if (!IsTrialValidatorInMemoryValid(optionsCache))
				{
					hasError = true;
				}
			}

			TWLog.Instance.Log("IsValidLicense 4", LogLevel.INFO);

			bool valid = false;

			// Both branches make the same call with the same arguments, so activation does not
			// change this step.
			if (Utils.IsLicenseActivated(optionsCache))
			{
				valid = GetLicenseStatus(ref message, optionsCache);
			}
			else
			{
				valid = GetLicenseStatus(ref message, optionsCache);
			}

			// A message equal to the activated or expired text is shown and ends the check. The
			// restart-required text is tolerated without an error, and any other message sets
			// hasError.
			if (!valid)
			{
				//BEGIN ERROR MESSAGE HANDLER
				if (!message.Equals(Utils.GetLicenseActivatedString(optionsCache)) && !message.Equals(Utils.GetLicenseExpiredString(optionsCache)))
				{
					if (message != Utils.guidRestartRequiredString)
					{
						hasError = true;
					}
				}
				else
				{
					MessageBoxHelper.Show(message, XmlSettingsManager.c_ + @" Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
					return false;
				}
				//END ERROR MESSAGE HANDLER
			}

			TWLog.Instance.Log("IsValidLicense 5", LogLevel.INFO);

			//all good continue
			if (!hasError)
			{
				// Activated licenses count usage through UpdateLicenseUsageCount, and others
				// through UpdateTrialUsageCount. If either fails, RegisterDialog opens and false
				// is returned.
				if (Utils.IsLicenseActivated(optionsCache))
				{
					if (!UpdateLicenseUsageCount(optionsCache, reasonLength))
					{
						UpdateLicenseOverUsageCount(reasonLength, optionsCache, usageMode);
						return false;
					}
				}
				else if (!UpdateTrialUsageCount(optionsCache, reasonLength))
				{
					UpdateLicenseOverUsageCount(reasonLength, optionsCache, usageMode);
					return false;
				}
			}

			TWLog.Instance.Log("IsValidLicense 6", LogLevel.INFO);

			//no errors so far, and expiring or expired and running trial version
			if (!hasError && !TSPrintServerManager.SelectVector(activeKeywords) && (remaining <= Utils.min_rem_limit && remaining > -1))
			{
				// Reached only with no error, SelectVector(activeKeywords) false and remaining
				// between 0 and Utils.min_rem_limit. The warning shows when the stored count is 0
				// or a multiple of 5, so counts 0, 5 and 10 show it while 1 to 4 do not. The count
				// is incremented on every pass.
				int warningCount = LicenseWarningStore.GetLicenseWarningCount(optionsCache);

				if (warningCount == 0 || (warningCount % 5) == 0)
				{
					MessageBoxHelper.Show( Utils.GetRemainingCountDetails(remaining), XmlSettingsManager.c_ + @" Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				}
				warningCount++;
				LicenseWarningStore.UpdateLicenseWarningCount(optionsCache, warningCount);
			}

			if (TSPrintServerManager.SelectVector(activeKeywords) || hasError)
			{
				//may have error, invalid state, load error, trial error, re-licensing error, or other timing error (e.g. clock change error)
				UpdateLicenseOverUsageCount(reasonLength, optionsCache, usageMode);
				return false;
			}
			else
			{
				// On failure previousQuery is left exactly as the caller passed it.
				previousQuery = usageMode;
				return true;
			}
		}

		
		/// <summary>
		/// check license with different product id. ex. Printing or Scanning
		/// </summary>
		internal static bool UpdateTrialUsageCount(int activeKeywords, OptionsInfo optionsCache)
		{
			// When IsVendorFromIOHook is true, the printing GetLicenseHelper first refreshes
			// settingsRegistryPolicyHandle, and GetHelperPath then uses it with the template path
			// and returns ret by reference. Returns false only when ret is false. Otherwise any
			// non-empty message is shown as a warning and true is returned.
			string msg = "";
			bool ret = true;
			if(XmlSettingsManager.IsVendorFromIOHook())
			{
				XmlSettingsManager.GetLicenseHelper(false, false , activeKeywords, optionsCache);
				string path = TSPrintServerManager.EditTemplate(activeKeywords);
				msg = TSPrintServerManager.GetHelperPath(XmlSettingsManager.settingsRegistryPolicyHandle, ref ret, path, activeKeywords);
			}
			else
			{
				// Without a cached usage license, this passes only when kd.FindAssistant() reports
				// false. kd must already be set, or this line throws.
				bool licenseOk = XmlSettingsManager.trialValidatorInMemory != null || !kd.FindAssistant();
				ret = licenseOk;
				if(!licenseOk)
				{
					msg = "Invalid license file";
				}
			}

			if(!ret) 
			{				
				return false;
			}

			//no message no need to prompt the user
			if(! string.IsNullOrEmpty(msg) )
			{
				MessageBoxHelper.Show(msg, Utils.EnablePath(activeKeywords), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			return true;
		}

		/// <summary>
		/// Follows the same flow as UpdateTrialUsageCount, but is decided by kd alone:
		/// IsHKCUFromIOHook and the three-argument GetLicenseHelper never consult
		/// trialValidatorInMemory.
		/// </summary>
		internal static bool UpdateLicenseUsageCount(int activeKeywords, OptionsInfo optionsCache)
		{
			string msg = "";
			bool ret = true;
			if(XmlSettingsManager.IsHKCUFromIOHook())
			{
				GetLicenseHelper(false,false, optionsCache);
				string path = TSPrintServerManager.EditTemplate(activeKeywords);
				msg = TSPrintServerManager.GetHelperPath(XmlSettingsManager.settingsRegistryPolicyHandle, ref ret, path, activeKeywords);
			}
			else if(!(ret = !kd.FindAssistant()))
			{
				// The assignment in the condition sets ret to the negation of kd.FindAssistant(),
				// so a true result from FindAssistant fails the check.
				msg = "Invalid license file";
			}

			if(!ret) 
			{				
				return false;
			}

			//no message no need to prompt the user
			if(! string.IsNullOrEmpty(msg) )
			{
				MessageBoxHelper.Show(msg, Utils.EnablePath(activeKeywords), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			return true;
			
		}
	
		/// <summary>
		/// FileVersionInfo.GetVersionInfo throws if the template file does not exist, and kg then
		/// stays unchanged.
		/// </summary>
		public static void OrderAspect(int activeKeywords)
		{
			TWLog.Instance.Log("SetProductVersion 1", LogLevel.INFO);
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(TSPrintServerManager.EditTemplate(activeKeywords));
			TWLog.Instance.Log("SetProductVersion 2", LogLevel.INFO);
			kg = versionInfo.FileVersion;
			TWLog.Instance.Log("SetProductVersion 3", LogLevel.INFO);

		}

		/// <summary>
		/// Returns false when the trial is valid and OrderAspect(kd) is true. Otherwise it returns
		/// true only when kd.ib equals one of the three OutlineList values.
		/// </summary>
		public static bool IsTrialValidatorInMemoryValid(int activeKeywords)
		{
			// kd is created on demand. If creation does not yield an object, the kd.ib checks
			// below throw.
			if(kd == null)
			{
				GetTrialValidator(activeKeywords);
			}

            if (Utils.IsTrialValid(activeKeywords) && OrderAspect(kd))
			{
				return false;
			}

			if(kd.ib == MethodService.Window.OutlineList.lastQuery)
			{
				return true;
			}
			else if(kd.ib == MethodService.Window.OutlineList.sessionCollection)
			{
				return true;
			}
			else if(kd.ib == MethodService.Window.OutlineList.optionsLength)
			{
				return true;
			}
		
			return false;
		}

		//IntelliLock integration begin

		public static void GetTrialValidator(int activeKeywords)
		{
			// kg is filled first because it is an input of MethodService.OrderAspect. The
			// resulting kd replaces any earlier one, and ke and kf are updated by reference.
			TWLog.Instance.Log("SetIntelliLockLicense 1, productId: " + activeKeywords, LogLevel.INFO);
		
			if(string.IsNullOrEmpty(kg))
			{
				OrderAspect(activeKeywords);
			}

			TWLog.Instance.Log("SetIntelliLockLicense 2, productId: " + activeKeywords, LogLevel.INFO);
			
            kd = MethodService.OrderAspect(ref ke, ref kf, TSPrintServerManager.SearchPackage(activeKeywords), kg, activeKeywords);

			TWLog.Instance.Log("SetIntelliLockLicense 3, productId: " + activeKeywords, LogLevel.INFO);
		}

		public static bool OrderAspect(string activeKeywords, int optionsCache)
		{
			// Passes the given string and the product's package to MethodService.ny along with the
			// shared ke and kf, and returns the result unchanged.
			return MethodService.ny(ref ke, ref kf, TSPrintServerManager.SearchPackage(optionsCache), activeKeywords, optionsCache);
		}
		
		/// <summary>
		/// Builds a DomainSite like GetTrialValidator does, but with an extra string argument, and
		/// returns it without storing it in kd.
		/// </summary>
		internal static DomainSite of (string activeKeywords, int optionsCache)
		{
			if(string.IsNullOrEmpty(kg))
			{
				OrderAspect(optionsCache);
			}

            return MethodService.OrderAspect(ref ke, ref kf, TSPrintServerManager.SearchPackage(optionsCache), kg, activeKeywords, optionsCache);
		}

		public static int OrderAspect()
		{
            // The count comes from the cached wrapper's jk or from kd, and zero becomes 9999. For
            // example, a stored 0 yields 9999 and a stored 30 yields 30.
            int count = LoadResource();

			if(count == 0 && trialValidatorInMemory == null)  //LicenseInfo may save a zero(trial) value in it.
			{
				count = kd.SelectVector();
			}

			if(count == 0)
			{
				count = 9999;
			}

			return count;
		}

		public static int ListNode()
		{
			// Always reads kd, even when a wrapper is cached, and maps 0 to 9999 the same way.
			int count = kd.SelectVector();

			if(count == 0) 
			{
				count = 9999;
			}

			return count;
		}

		public static bool GetLatestUpdater(ref string activeKeywords, int optionsCache)
		{
			int count = ListNode();
			// A currentContainer of 0 means the status is good. Otherwise FindAssistant writes the
			// message for the caller, and the check passes only if that message is empty.
			ConditionScope layout = TSPrintServerManager.SelectVector(kd, count, optionsCache);
			if((int)layout.currentContainer == 0) 
			{
				return true;
			}

			activeKeywords = TSPrintServerManager.FindAssistant(layout, count, optionsCache);

			return string.IsNullOrEmpty(activeKeywords);
		}

		public static bool GetLicenseStatus(ref string activeKeywords, int optionsCache)
		{
			// The status lookup is keyed by the session id of the current process, and the count
			// comes from OrderAspect().
			string key = System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString();
			int count = XmlSettingsManager.OrderAspect();

			ConditionScope layout = TSPrintServerManager.SelectVector(key, count, optionsCache);
			if((int)layout.currentContainer == 0) 
			{	
				return true;
			}

			activeKeywords = TSPrintServerManager.FindAssistant(layout, count, optionsCache);

			return string.IsNullOrEmpty(activeKeywords);
		}

		public static bool GetVendorVersion(ref string activeKeywords, int optionsCache)
		{
			activeKeywords = "";
			// Without a cached wrapper, a true kd.FindAssistant() fails with a fixed message. With
			// one, only GetLicenseStatus decides.
			if(XmlSettingsManager.trialValidatorInMemory == null && kd.FindAssistant())
			{
				activeKeywords = "Invalid license file";
				return false;
			}

			return GetLicenseStatus(ref activeKeywords, optionsCache);
		}

		public static bool GetRegistryTSPrintInfo(ref string activeKeywords, int optionsCache)
		{
			activeKeywords = "";
			// Unlike GetVendorVersion, this consults kd even when a wrapper is cached.
			if(kd.FindAssistant())
			{
				activeKeywords = "Invalid license file";
				return false;
			}

			return GetLicenseStatus(ref activeKeywords, optionsCache);
		}

		public static int LoadResource()
		{
			int count = 0;

			// The cached wrapper's jk takes precedence. kd is read only when no wrapper is cached,
			// and must be set at that point.
			if(trialValidatorInMemory == null)
			{
				count = kd.SelectVector();
			}
			else
			{
				count = trialValidatorInMemory.jk;
			}

			return count;
		}


		public static bool IsVendorFromIOHook()
		{
			if(trialValidatorInMemory == null)
			{
				return OrderAspect(kd);
			}

			return OrderAspect(trialValidatorInMemory);
		}

        public static bool OrderAspect(LicenseWrapper activeKeywords)
        {
            // A wrapper counts only when propStoreAvailable is nonzero and jl is false.
            var result = activeKeywords.propStoreAvailable != 0 && !activeKeywords.jl;

            return result;
        }

        public static bool OrderAspect(DomainSite activeKeywords)
        {
            var result = kd.ob();
            return result;
        }

		public static bool IsHKCUFromIOHook()
		{
            var result = kd.ob();
            return result;
		}

		public static void GetLicenseHelper(bool activeKeywords, bool optionsCache, OptionsInfo previousQuery)
		{
			// The check runs only when kd.ob() is true. Otherwise settingsRegistryPolicyHandle
			// keeps its earlier value for UpdateLicenseUsageCount.
			if(XmlSettingsManager.IsHKCUFromIOHook())
			{
				string value = "";
				string id = "";

				id = XmlSettingsManager.kd.iu;

				value = XmlSettingsManager.kd.oa();

				XmlSettingsManager.settingsRegistryPolicyHandle = previousQuery.SelectVector(id, value, activeKeywords, optionsCache);
			}
		}

		/// <summary>
		/// printing license check
		/// </summary>
        public static void GetLicenseHelper(bool activeKeywords, bool optionsCache, int previousQuery, OptionsInfo reasonLength)
		{

            if (IsVendorFromIOHook())
            {
                string value = "";
                string id = "";

                // With a cached wrapper, the id is derived from the product id and the value is
                // the wrapper's propStoreAvailable as text. Without one, both come from kd.
                if (XmlSettingsManager.trialValidatorInMemory != null)
                {
                    id = TSPrintServerManager.Change(TSPrintServerManager.FindAssistant(), previousQuery, null);
                    value = XmlSettingsManager.trialValidatorInMemory.propStoreAvailable.ToString();
                }
                else
                {
                    id = XmlSettingsManager.kd.iu;
                    value = XmlSettingsManager.kd.oa();
                }

                XmlSettingsManager.settingsRegistryPolicyHandle = reasonLength.SelectVector(id, value, activeKeywords, optionsCache);
                TWLog.Instance.Log("License check result = " + settingsRegistryPolicyHandle, LogLevel.INFO);
            }
		
		}

		public static void UpdateLicenseOverUsageCount(OptionsInfo activeKeywords, int optionsCache, bool previousQuery)
		{
			// Application.Run starts a message loop on the calling thread and returns only after
			// the dialog closes. It throws if that thread already runs a loop.
			Application.Run(new RegisterDialog("", activeKeywords, optionsCache, previousQuery));
		}

		//IntelliLock integration end

		public static string oe(int activeKeywords)
		{

			// Product ids 1 and 2 each get their own purchase page. Any other value, including 0
			// or a negative, gets the general site address.
			if(activeKeywords == 1)
			{
				return @"http://www.vendor.example/remote-desktop-printing/purchase";
			}
			else if(activeKeywords == 2)
			{
				return @"http://www.vendor.example/remote-desktop-scanning/purchase";
			}

			return @"http://www.vendor.example";
		}
		#endregion
	}
}
