/*
 * Checks a file's Authenticode signature by calling WinVerifyTrust in wintrust.dll with the
 * generic verify action. The public WinVerifyTrust(string) puts the path in a WinTrustFileInfo and
 * copies it to unmanaged memory. It points WinTrustData.pFile at that copy and calls the extern
 * overload with no window and no UI. The copy is freed in finally even when the call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace DigitalCheck
{
    /// <summary>
    /// Asks Windows (wintrust.dll) whether a file's signature can be trusted.
    /// </summary>
    public static class WinTrust
    {
        /// <summary>
        /// The well-known action ID for WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode policy.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;
        /// <summary>
        /// Set in dwProvFlags; with WTD_REVOKE_NONE no revocation lookup is made.
        /// </summary>
        private const uint WTD_REVOCATION_CHECK_NONE = 0x10;

        /// <summary>
        /// Sequential layout with Unicode marshals pcwszFilePath as a wide-string pointer, so field
        /// order must match WINTRUST_FILE_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustData
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = WTD_UI_NONE;
            public uint fdwRevocationChecks = WTD_REVOKE_NONE;
            public uint dwUnionChoice = WTD_CHOICE_FILE;
            public IntPtr pFile;
            public uint dwStateAction = WTD_STATEACTION_IGNORE;
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = WTD_REVOCATION_CHECK_NONE;
            public uint dwUIContext = 0;
        }

        /// <summary>
        /// The class parameter is marshalled as a pointer to a copy laid out like WINTRUST_DATA.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, [In] WinTrustData pWVTData);

        /// <summary>
        /// True only when Windows answers 0 for the file: it is signed and the signature is trusted.
        /// </summary>
        public static bool WinVerifyTrust(string fileName)
        {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo { pcwszFilePath = fileName };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                // A static readonly field cannot be passed by ref, so it is copied to a local
                // first.
                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // Any nonzero answer, such as an unsigned file, gives false.
                return WinVerifyTrust(IntPtr.Zero, ref action, new WinTrustData { pFile = pFile }) == 0;
            }
            finally
            {
                // Frees the path string that StructureToPtr allocated; it must run before
                // FreeHGlobal, which releases the block it reads.
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
