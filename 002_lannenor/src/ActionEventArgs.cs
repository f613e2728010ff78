/*
 * Asks Windows to check a file's Authenticode signature through WinVerifyTrust and can also load a
 * certificate from a file path. VerifyFile builds a WinTrustData and parses a fixed action GUID,
 * then hands both to the native call and returns its status. WinTrustData mirrors the native
 * WINTRUST_DATA layout and holds a pointer to a WinTrustFileInfo copied into unmanaged memory.
 * That unmanaged block and the path string it points to are owned and freed by WinTrustData's
 * finalizer, so the data object must stay referenced until the native call returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace lannenor
{
    internal static class ActionEventArgs
    {
        /// <summary>
        /// The action GUID text is read once per type load and parsed on every VerifyFile call;
        /// text not in GUID format makes new Guid throw FormatException there.
        /// </summary>
        private static readonly string genericVerifyAction = StubList.SelectVector(8169);
        /// <summary>
        /// The native result is returned as-is, with no mapping; by the Windows API, zero means the
        /// signature was verified as trusted.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
        static extern GroupLoader WinVerifyTrust(
            [In] IntPtr windowHandle, [MarshalAs(UnmanagedType.LPStruct), In] Guid actionId,
            [In] WinTrustData data);
        /// <summary>
        /// Passed as the window handle, INVALID_HANDLE_VALUE tells WinVerifyTrust there is no
        /// interactive user, so together with UiChoice.None no dialog can appear.
        /// </summary>
        private static readonly IntPtr invalidHandle = new IntPtr(-1);

        /// <summary>
        /// Nothing is caught here, so a missing or unreadable file surfaces as an exception to the
        /// caller.
        /// </summary>
        internal static X509Certificate2 LoadCertificate(string fileName)
        {
            X509Certificate2 certificate = new X509Certificate2(fileName);
            return certificate;
        }

        internal static GroupLoader VerifyFile(string fileName)
        {
            ActionEventArgs.WinTrustData data = new ActionEventArgs.WinTrustData(fileName);
            Guid action = new Guid(ActionEventArgs.genericVerifyAction);
            // WinTrustData is a class, so it is marshalled by reference and the native side
            // receives a pointer to the sequential struct.
            return WinVerifyTrust(invalidHandle, action, data);
        }
        
        /// <summary>
        /// Field order and types must match WINTRUST_DATA exactly, because the native side reads it
        /// by offset. Fields left at zero select no revocation override, the Ignore state action
        /// (no state handle to close afterwards) and the Execute UI context.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustData
        {
            /// <summary>
            /// cbStruct tells the API which version of the structure it was given.
            /// </summary>
            private uint structSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            private IntPtr policyCallbackData = IntPtr.Zero;
            private IntPtr sipClientData = IntPtr.Zero;
            private ActionEventArgs.UiChoice uiChoice = UiChoice.None;
            private ActionEventArgs.RevocationChecks revocationChecks;
            private ActionEventArgs.UnionChoice unionChoice = UnionChoice.File;
            private readonly IntPtr fileInfo;
            private ActionEventArgs.StateAction stateAction;
            private IntPtr stateData = IntPtr.Zero;
            private string urlReference;
            /// <summary>
            /// Revocation is checked along the chain, except for the root certificate.
            /// </summary>
            private ActionEventArgs.ProviderFlags providerFlags = ProviderFlags.RevocationCheckChainExcludeRoot;
            private ActionEventArgs.UiContext uiContext;
            public WinTrustData(string fileName)
            {
                // True for version 6.2 and later, or for 6.1 with a non-empty service pack string.
                // For example, 10.0 passes, and 6.1 with an empty service pack does not.
                if (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1 || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1 && !string.IsNullOrEmpty(Environment.OSVersion.ServicePack)))
                {
                    providerFlags |= ProviderFlags.DisableMd2Md4;
                }
                WinTrustFileInfo file = new WinTrustFileInfo(fileName);
                // The block is sized for the marshalled WINTRUST_FILE_INFO; fDeleteOld is false on
                // the next line because this fresh memory holds nothing to release.
                fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(file, fileInfo, false);
                // The copy points to the file info's path string, so this object frees it.
                GC.SuppressFinalize(file);
            }
            /// <summary>
            /// Memory, the path string with it, is freed only when the finalizer runs, so it stays
            /// valid for the whole native call while data is still referenced.
            /// </summary>
            ~WinTrustData()
            {
                // The path pointer is read back out of the unmanaged copy at the filePath field's
                // offset, so the read stays in step with WinTrustFileInfo's layout.
                Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(fileInfo, (int)Marshal.OffsetOf(typeof(WinTrustFileInfo), "filePath")));
                Marshal.FreeCoTaskMem(fileInfo);
            }
        }
        [Flags]
        private enum ProviderFlags : uint
        {
            UseIe4TrustFlag = 1U,
            NoIe4ChainFlag = 2U,
            NoPolicyUsageFlag = 4U,
            RevocationCheckNone = 0x10U,
            RevocationCheckEndCert = 0x20U,
            RevocationCheckChain = 0x40U,
            RevocationCheckChainExcludeRoot = 0x80U,
            HashOnlyFlag = 0x200U,
            SaferFlag = 0x100U,
            UseDefaultOsverCheck = 0x400U,
            LifetimeSigningFlag = 0x800U,
            CacheOnlyUrlRetrieval = 0x1000U,
            DisableMd2Md4 = 0x2000U
        }

        private enum UiChoice : uint
        {
            All = 1U,
            None,
            NoBad,
            NoGood
        }

        private enum UnionChoice : uint
        {
            File = 1U,
            Catalog,
            Blob,
            Signer,
            Certificate
        }

        private enum UiContext : uint
        {
            Execute,
            Install
        }

        private enum StateAction : uint
        {
            Ignore,
            Verify,
            Close,
            AutoCache,
            AutoCacheFlush
        }

        /// <summary>
        /// Mirrors WINTRUST_FILE_INFO; the file handle and subject GUID pointer are zero, so the
        /// API opens the file by its path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustFileInfo
        {
            private uint structSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            readonly IntPtr filePath;
            private IntPtr fileHandle = IntPtr.Zero;
            private IntPtr knownSubject = IntPtr.Zero;

            public WinTrustFileInfo(string fileName)
            {
                // StringToCoTaskMemAuto yields a UTF-16 string on Windows, matching the Unicode
                // struct layout.
                filePath = Marshal.StringToCoTaskMemAuto(fileName);
            }
            ~WinTrustFileInfo()
            {
                Marshal.FreeCoTaskMem(filePath);
            }
        }

        private enum RevocationChecks : uint
        {
            None,
            WholeChain
        }
    }
}
