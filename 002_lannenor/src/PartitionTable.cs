using System;
using System.Diagnostics;
using System.Windows.Forms;
using LicenseManagement;

namespace lannenor
{
	internal class PartitionTable
	{
		public PartitionTable()
		{

		}

		

		#region Columns-declarations

		internal static AddinEditor activeKeywords = null; //cache

		internal static ControlList kd = null; //cache

		public static object ke = null;
		public static System.Type kf = null;

		public static string kg = "";
		public static Condition kh = Condition.activeKeywords;
		#endregion

		#region Email-headers

		/// <summary>
		/// The product name is used as the caption prefix in every dialog of this class.
		/// </summary>
		public static string c_
		{
			get
			{
				return "TSPrint";
			}
		}

		public static bool OrderAspect(string[] activeKeywords, int optionsCache, ref bool previousQuery, OptionsInfo reasonLength)
		{
			int errorCode = 0;
			ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense", TreeNodeStack.activeKeywords);

			// Stays null under the ow condition, so the usage branch below cannot use it.
			AddinEditor usageLicense = null;

			if (!PathService.ow(optionsCache))
			{
				usageLicense = PackageInvoker.nm();
			}

			ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 1", TreeNodeStack.activeKeywords);
			
			if(!PathService.ox(optionsCache) && !PackageInvoker.ListNode(optionsCache,ref errorCode))
			{
				// Code 16 selects the ExitNode text, and any other code the Toggle text. The check
				// then fails.
				if(errorCode == 16)
				{
					PageLayout.OrderAspect(PathService.ExitNode(optionsCache) + @" Error code= " + errorCode, PartitionTable.c_ + @" Error" ,MessageBoxButtons.OK,MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}
				else
				{
					PageLayout.OrderAspect(PathService.Toggle(optionsCache) + @" Error code= " + errorCode, PartitionTable.c_ + @" Error" ,MessageBoxButtons.OK,MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}

				return false;
			}

			ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 2", TreeNodeStack.activeKeywords);

            ControlSerializer usageLicenseInfo = null;

            if (!PathService.ow(optionsCache))
            {
                ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 2.1", TreeNodeStack.activeKeywords);

                if (!PackageInvoker.OrderAspect(optionsCache, ref errorCode))
                {
                    ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 2.1.1", TreeNodeStack.activeKeywords);

                    // Here it is code 4 that selects the ExitNode text.
                    if (errorCode == 4)
                    {
                        PageLayout.OrderAspect(PathService.ExitNode(optionsCache) + @" Error code= " + errorCode, PartitionTable.c_ + @" Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        PageLayout.OrderAspect(PathService.Toggle(optionsCache) + @" Error code= " + errorCode, PartitionTable.c_ + @" Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }

                    return false;
                }

                ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 2.2.1", TreeNodeStack.activeKeywords);

                usageLicenseInfo = PackageInvoker.OrderAspect(optionsCache, "");

                ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 2.2.2", TreeNodeStack.activeKeywords);

                if (usageLicenseInfo == null)
                {
                    ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 2.2.3 , usageLicenseInfo: ", TreeNodeStack.activeKeywords);
                    // Missing usage license info is reported with the fixed code 128.
                    PageLayout.OrderAspect(PathService.ExitNode(optionsCache) + @" Error Code= " + 128, PartitionTable.c_ + @" Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }

			ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 3", TreeNodeStack.activeKeywords);

			bool existingLicense = false;

			// Usage mode is never entered under the ow condition, even if a usage license is
			// present.
			bool usageMode = !PathService.ow(optionsCache) && PackageInvoker.OrderAspect(ref existingLicense, optionsCache);

			bool hasError = false;
			string message = "";
			int remaining = -1;


			if (usageMode)
			{
				if (!existingLicense)
				{
					if (!PackageInvoker.OrderAspect(usageLicenseInfo, usageLicense, ref message, optionsCache, ref remaining, true))
					{
						hasError = true;
					}
				}
				else
				{
					if (!PackageInvoker.OrderAspect(usageLicenseInfo, ref message, optionsCache, ref usageLicense, ref remaining))
					{
						// The stored usage license failed, so retry once with a freshly obtained
						// one before marking an error.
						usageLicense = PackageInvoker.nm();
						if (!PackageInvoker.OrderAspect(usageLicenseInfo, usageLicense, ref message, optionsCache, ref remaining, true))
						{
							hasError = true;
						}
					}
				}

				// Cache the usage license, or null when not in usage mode. og(), LoadResource()
				// and the printing check branch on whether this is null, so it must be set before
				// they run.
				PartitionTable.activeKeywords = usageLicense;
			}
			else
			{
				PartitionTable.activeKeywords = null;
				ListNode(optionsCache);
				if (!od(optionsCache))
				{
					hasError = true;
				}
			}

			ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 4", TreeNodeStack.activeKeywords);

			bool valid = false;

			if (PathService.ow(optionsCache))
			{
				valid = ListNode(ref message, optionsCache);
			}
			else
			{
				valid = ListNode(ref message, optionsCache);
			}

			if (!valid)
			{
				//BEGIN ERROR MESSAGE HANDLER
				if (!message.Equals(PathService.OrderStore(optionsCache)) && !message.Equals(PathService.DeleteNetwork(optionsCache)))
				{
					if (message != PathService.parentCaption)
					{
						hasError = true;
					}
				}
				else
				{
					PageLayout.OrderAspect(message, PartitionTable.c_ + @" Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
					return false;
				}
				//END ERROR MESSAGE HANDLER
			}

			ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 5", TreeNodeStack.activeKeywords);

			//all good continue
			if (!hasError)
			{
				if (PathService.ow(optionsCache))
				{
					if (!ListNode(optionsCache, reasonLength))
					{
						OrderAspect(reasonLength, optionsCache, usageMode);
						return false;
					}
				}
				else if (!OrderAspect(optionsCache, reasonLength))
				{
					OrderAspect(reasonLength, optionsCache, usageMode);
					return false;
				}
			}

			ConnectionLayout.OrderAspect.OrderAspect("IsValidLicense 6", TreeNodeStack.activeKeywords);

			//no errors so far, and expiring or expired and running trial version
			if (!hasError && !PackageInvoker.OrderAspect(activeKeywords) && (remaining <= PathService.ko && remaining > -1))
			{
				int warningCount = IconSerializer.OrderAspect(optionsCache);

				// The warning shows on the first pass and then every fifth one. A stored count of
				// 0, 5 or 10 shows it, while 1 to 4 stay silent. The counter is saved after each
				// qualifying run, so the rhythm carries over between launches.
				if (warningCount == 0 || (warningCount % 5) == 0)
				{
					PageLayout.OrderAspect( PathService.SaveConfig(remaining), PartitionTable.c_ + @" Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				}
				warningCount++;
				IconSerializer.OrderAspect(optionsCache, warningCount);
			}

			// This is the final gate, and every failure path here ends in the registration dialog.
			// previousQuery is written only on success, so callers see the usage mode only when
			// the result is true.
			if (PackageInvoker.OrderAspect(activeKeywords) || hasError)
			{
				//may have error, invalid state, load error, trial error, re-licensing error, or other timing error (e.g. clock change error)
				OrderAspect(reasonLength, optionsCache, usageMode);
				return false;
			}
			else
			{
				previousQuery = usageMode;
				return true;
			}
		}

		
		/// <summary>
		/// check license with different product id. ex. Printing or Scanning
		/// </summary>
		internal static bool OrderAspect(int activeKeywords, OptionsInfo optionsCache)
		{
			string msg = "";
			bool ret = true;
			if(PartitionTable.og())
			{
				PartitionTable.OrderAspect(false, false , activeKeywords, optionsCache);
				string path = PackageInvoker.EnableSymbol(activeKeywords);
				msg = PackageInvoker.OrderAspect(PartitionTable.kh, ref ret, path, activeKeywords);
			}
			else
			{
				// Without a cached usage license, this passes only when kd.ListNode() reports
				// false. kd must already be set, or this line throws.
				bool licenseOk = PartitionTable.activeKeywords != null || !kd.ListNode();
				ret = licenseOk;
				if(!licenseOk)
				{
					msg = "Invalid license file";
				}
			}

			// A failure returns without any dialog. The caller shows the registration dialog
			// instead.
			if(!ret) 
			{				
				return false;
			}

			//no message no need to prompt the user
			if(! string.IsNullOrEmpty(msg) )
			{
				PageLayout.OrderAspect(msg, PathService.EnablePath(activeKeywords), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			return true;
		}

		internal static bool ListNode(int activeKeywords, OptionsInfo optionsCache)
		{
			string msg = "";
			bool ret = true;
			if(PartitionTable.oh())
			{
				OrderAspect(false,false, optionsCache);
				string path = PackageInvoker.EnableSymbol(activeKeywords);
				msg = PackageInvoker.OrderAspect(PartitionTable.kh, ref ret, path, activeKeywords);
			}
			else if(!(ret = !kd.ListNode()))
			{
				msg = "Invalid license file";
			}

			if(!ret) 
			{				
				return false;
			}

			//no message no need to prompt the user
			if(! string.IsNullOrEmpty(msg) )
			{
				PageLayout.OrderAspect(msg, PathService.EnablePath(activeKeywords), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			return true;
			
		}
	
		public static void OrderAspect(int activeKeywords)
		{
			ConnectionLayout.OrderAspect.OrderAspect("SetProductVersion 1", TreeNodeStack.activeKeywords);
			// Read the version from the product file path. GetVersionInfo throws
			// FileNotFoundException if the path does not exist.
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(PackageInvoker.EnableSymbol(activeKeywords));
			ConnectionLayout.OrderAspect.OrderAspect("SetProductVersion 2", TreeNodeStack.activeKeywords);
			kg = versionInfo.FileVersion;
			ConnectionLayout.OrderAspect.OrderAspect("SetProductVersion 3", TreeNodeStack.activeKeywords);

		}

		public static bool od(int activeKeywords)
		{
			// kd is created on demand. If creation does not yield an object, the kd.jb checks
			// below throw.
			if(kd == null)
			{
				ListNode(activeKeywords);
			}

            // Under the ox condition, an og-style result of true on kd fails this check before the
            // domain types are considered.
            if (PathService.ox(activeKeywords) && OrderAspect(kd))
			{
				return false;
			}

			// Only these three domain types count as valid; any other value returns false.
			if(kd.jb == PageConverter.RegistrySerializer.DomainType.filterSet)
			{
				return true;
			}
			else if(kd.jb == PageConverter.RegistrySerializer.DomainType.previousQuery)
			{
				return true;
			}
			else if(kd.jb == PageConverter.RegistrySerializer.DomainType.optionsInitialized)
			{
				return true;
			}
		
			return false;
		}

		//IntelliLock integration begin

		public static void ListNode(int activeKeywords)
		{
			ConnectionLayout.OrderAspect.OrderAspect("SetIntelliLockLicense 1, productId: " + activeKeywords, TreeNodeStack.activeKeywords);
		
			// The file version must be known before the license object is built, because kg is
			// passed into it.
			if(string.IsNullOrEmpty(kg))
			{
				OrderAspect(activeKeywords);
			}

			ConnectionLayout.OrderAspect.OrderAspect("SetIntelliLockLicense 2, productId: " + activeKeywords, TreeNodeStack.activeKeywords);
			
            // ke and kf are passed by reference and may be filled or replaced here. They are kept
            // as static state for later calls.
            kd = PageConverter.OrderAspect(ref ke, ref kf, PackageInvoker.QuoteDomain(activeKeywords), kg, activeKeywords);

			ConnectionLayout.OrderAspect.OrderAspect("SetIntelliLockLicense 3, productId: " + activeKeywords, TreeNodeStack.activeKeywords);
		}

		public static bool OrderAspect(string activeKeywords, int optionsCache)
		{
			return PageConverter.ny(ref ke, ref kf, PackageInvoker.QuoteDomain(optionsCache), activeKeywords, optionsCache);
		}
		
		internal static ControlList of (string activeKeywords, int optionsCache)
		{
			// As above, load the version first so kg is not empty when passed on.
			if(string.IsNullOrEmpty(kg))
			{
				OrderAspect(optionsCache);
			}

            return PageConverter.OrderAspect(ref ke, ref kf, PackageInvoker.QuoteDomain(optionsCache), kg, activeKeywords, optionsCache);
		}

		public static int OrderAspect()
		{
            int count = LoadResource();

			// A zero from a usage license may be a stored trial value, so fall back to kd only
			// when no usage license is cached.
			if(count == 0 && activeKeywords == null)  //LicenseInfo may save a zero(trial) value in it.
			{
				count = kd.OrderAspect();
			}

			if(count == 0)
			{
				// Zero is mapped to 9999, so callers never receive 0 as a count.
				count = 9999;
			}

			return count;
		}

		public static int ListNode()
		{
			int count = kd.OrderAspect();

			if(count == 0) 
			{
				count = 9999;
			}

			return count;
		}

		public static bool OrderAspect(ref string activeKeywords, int optionsCache)
		{
			int count = ListNode();
			BuilderLayout layout = PackageInvoker.OrderAspect(kd, count, optionsCache);
			// A zero in layout.activeKeywords means the check passes with no message. Otherwise
			// the result is valid only when no message text comes back.
			if(layout.activeKeywords == 0) 
			{
				return true;
			}

			activeKeywords = PackageInvoker.ListNode(layout, count, optionsCache);

			return string.IsNullOrEmpty(activeKeywords);
		}

		public static bool ListNode(ref string activeKeywords, int optionsCache)
		{
			// The current Windows session id is the key, so the check is made per remote-desktop
			// session.
			string key = System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString();
			int count = PartitionTable.OrderAspect();

			BuilderLayout layout = PackageInvoker.OrderAspect(key, count, optionsCache);
			if(layout.activeKeywords == 0) 
			{	
				return true;
			}

			activeKeywords = PackageInvoker.ListNode(layout, count, optionsCache);

			return string.IsNullOrEmpty(activeKeywords);
		}

		public static bool LoadResource(ref string activeKeywords, int optionsCache)
		{
			activeKeywords = "";
			if(PartitionTable.activeKeywords == null && kd.ListNode())
			{
				activeKeywords = "Invalid license file";
				return false;
			}

			return ListNode(ref activeKeywords, optionsCache);
		}

		public static bool QuoteDomain(ref string activeKeywords, int optionsCache)
		{
			activeKeywords = "";
			if(kd.ListNode())
			{
				activeKeywords = "Invalid license file";
				return false;
			}

			return ListNode(ref activeKeywords, optionsCache);
		}

		public static int LoadResource()
		{
			int count = 0;

			if(activeKeywords == null)
			{
				count = kd.OrderAspect();
			}
			else
			{
				count = activeKeywords.jk;
			}

			return count;
		}


		public static bool og()
		{
			if(activeKeywords == null)
			{
				return OrderAspect(kd);
			}

			return OrderAspect(activeKeywords);
		}

        public static bool OrderAspect(AddinEditor activeKeywords)
        {
            // A usage license counts only when reasonLength is non-zero and jl is false.
            var result = activeKeywords.reasonLength != 0 && !activeKeywords.jl;

            return result;
        }

        public static bool OrderAspect(ControlList activeKeywords)
        {
            var result = kd.ob();
            return result;
        }

		public static bool oh()
		{
            var result = kd.ob();
            return result;
		}

		public static void OrderAspect(bool activeKeywords, bool optionsCache, OptionsInfo previousQuery)
		{
			if(PartitionTable.oh())
			{
				string value = "";
				string id = "";

				id = PartitionTable.kd.iu;

				value = PartitionTable.kd.oa();

				PartitionTable.kh = previousQuery.OrderAspect(id, value, activeKeywords, optionsCache);
			}
		}

		/// <summary>
		/// printing license check
		/// </summary>
        public static void OrderAspect(bool activeKeywords, bool optionsCache, int previousQuery, OptionsInfo reasonLength)
		{

            if (og())
            {
                string value = "";
                string id = "";

                // With a cached usage license, the id is built from the product id and the value
                // is its reasonLength. Otherwise both come from kd.
                if (PartitionTable.activeKeywords != null)
                {
                    id = lannenor.PackageInvoker.UncheckBookmark(lannenor.PackageInvoker.ListNode(), previousQuery, null);
                    value = PartitionTable.activeKeywords.reasonLength.ToString();
                }
                else
                {
                    id = PartitionTable.kd.iu;
                    value = PartitionTable.kd.oa();
                }

                PartitionTable.kh = reasonLength.OrderAspect(id, value, activeKeywords, optionsCache);
                ConnectionLayout.OrderAspect.OrderAspect("License check result = " + kh, TreeNodeStack.activeKeywords);
            }
		
		}

		public static void OrderAspect(OptionsInfo activeKeywords, int optionsCache, bool previousQuery)
		{
			// Application.Run blocks until the registration dialog closes. It throws
			// InvalidOperationException if a message loop is already running on this thread.
			Application.Run(new RegisterDialog("", optionsCache, activeKeywords, previousQuery));
		}

		//IntelliLock integration end

		public static string oe(int activeKeywords)
		{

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
