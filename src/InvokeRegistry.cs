/*
 * Writes string and DWORD values into the Windows registry by calling advapi32 directly through
 * P/Invoke, always in the 64-bit registry view. Each RegistryWriteValue overload opens or creates
 * the key under a predefined hive with RegCreateKeyEx, sets one value with RegSetValueEx, and
 * closes the key handle in a finally block. Both overloads return true only when both native calls
 * return zero (ERROR_SUCCESS); any non-zero status yields false. The enums carry native constants
 * that are passed unchanged to these calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// This class contains methods for invoking registry interfaces directly. We do this to avoid
    /// the possibility of mixing 32-bit writes with 64-bit reads.
    /// </summary>
    public class InvokeRegistry
    {
        #region Hive&Security Enums

        /// <summary>
        /// Predefined root key handles, cast to UIntPtr and passed as the parent key argument of
        /// RegCreateKeyEx.
        /// </summary>
        public enum RegHive : int
        {
            /// <summary>
            /// unchecked is required because 0x80000000 is larger than int.MaxValue, so the bits
            /// are kept and stored as a negative int.
            /// </summary>
            HKEY_CLASSES_ROOT = unchecked((int)0x80000000),
            HKEY_CURRENT_USER = unchecked((int)0x80000001),
            HKEY_LOCAL_MACHINE = unchecked((int)0x80000002),
            HKEY_USERS = unchecked((int)0x80000003),
        }

        /// <summary>
        /// Access mask bits, combined with bitwise OR; for example WOW64_64Key | AllAccess gives
        /// 0x000f013f, which is the mask both write methods request.
        /// </summary>
        [Flags]
        public enum RegSAM : int
        {
            QueryValue        = 0x00000001,
            SetValue          = 0x00000002,
            CreateSubKey      = 0x00000004,
            EnumerateSubKeys  = 0x00000008,
            Notify            = 0x00000010,
            CreateLink        = 0x00000020,
            WOW64_32Key       = 0x00000200, // Redirect to 32 bit registry location on 64 bit systems.
            WOW64_64Key       = 0x00000100, // Access 64 bit registry location on 64 bit systems.
            WOW64_Res         = 0x00000300,
            Read              = 0x00020019,
            Write             = 0x00020006,
            Execute           = 0x00020019,
            AllAccess         = 0x000f003f,
        }

        /// <summary>
        /// Values for the dwOptions argument of RegCreateKeyEx; both write methods pass
        /// NonVolatile.
        /// </summary>
        [Flags]
        public enum RegOption
        {
            NonVolatile   = 0x00000000, // Key should be saved to the registry (default)
            Volatile = 0x00000001, // Key should not be saved to the registry and will be removed by the OS on a reboot.
            CreateLink    = 0x00000002,
            BackupRestore = 0x00000004,
            OpenLink      = 0x00000008
        }

        /// <summary>
        /// Disposition that RegCreateKeyEx reports back; both write methods receive it but never
        /// read it.
        /// </summary>
        public enum RegResult
        {
            CreatedNewKey = 0x00000001, // New Registry Key created 
            OpenedExistingKey = 0x00000002 // Existing Key opened
        }

        #endregion //Hive&Security Enums

        #region DLLImports
        
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int RegCreateKey(
            UIntPtr hKey,
            string lpSubKey,
            out UIntPtr phkResult);

        /// <summary>
        /// Returns a Win32 error code, zero meaning success; the handle written to phkResult must
        /// later be released with RegCloseKey.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int RegCreateKeyEx(
            UIntPtr hKey,
            string lpSubKey,
            int Reserved,
            string lpClass,
            RegOption dwOptions,
            RegSAM samDesired,
            UIntPtr lpSecurityAttributes,
            out UIntPtr phkResult,
            out RegResult lpdwDisposition);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// String overload: lpData is marshaled as an ANSI string, so cbData must count ANSI bytes,
        /// including the terminator.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int RegSetValueEx(
            UIntPtr hKey,
            [MarshalAs(UnmanagedType.LPStr)] string lpValueName,
            int Reserved,
            RegistryValueKind dwType,
            [MarshalAs(UnmanagedType.LPStr)] string lpData,
            int cbData);

        /// <summary>
        /// Raw buffer overload, used for DWORD data held in unmanaged memory.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern uint RegSetValueEx(
            UIntPtr hKey,
            [MarshalAs(UnmanagedType.LPStr)] string lpValueName,
            int Reserved,
            RegistryValueKind dwType,
            IntPtr lpData,
            int cbData);

        #endregion //DLLImports

        #region MethodImpl
        /// <summary>
        /// Writes a REG_SZ value, creating the key first if it is missing.
        /// </summary>
        public static bool RegistryWriteValue(RegHive hive, string key, string name, string value)
        {
            UIntPtr hiveKeyHandle = UIntPtr.Zero;
            RegResult result;
            bool success = false;
            try
            {
                // WOW64_64Key makes a 32-bit process write to the same 64-bit location that 64-bit
                // readers use, instead of the redirected 32-bit location.
                if (0 == RegCreateKeyEx((UIntPtr)hive, key, 0, null, RegOption.NonVolatile, RegSAM.WOW64_64Key | RegSAM.AllAccess, UIntPtr.Zero, out hiveKeyHandle, out result))
                {
                    // The data is marshaled as an ANSI string, so the size counts its bytes in
                    // the ANSI code page plus a terminator. For "abc" the size is 4.
                    Int32 size = System.Text.Encoding.Default.GetByteCount(value) + 1;
                    if( 0 == RegSetValueEx(hiveKeyHandle, name, 0, RegistryValueKind.String, value, size))
                    {
                        success = true;
                    }
                }
            }
            finally
            {
                // The handle stays zero unless the key was opened, so the close runs only for a
                // real handle and still runs when an exception is thrown.
                if (UIntPtr.Zero != hiveKeyHandle)
                    RegCloseKey(hiveKeyHandle);
            }

            return success;
        }

        /// <summary>
        /// Writes a REG_DWORD value, creating the key first if it is missing.
        /// </summary>
        public static bool RegistryWriteValue(RegHive hive, string key, string name, int value)
        {
            UIntPtr hiveKeyHandle = UIntPtr.Zero;
            RegResult result;
            bool success = false;
            try
            {
                if (0 == RegCreateKeyEx((UIntPtr)hive, key, 0, null, RegOption.NonVolatile, RegSAM.WOW64_64Key | RegSAM.AllAccess, UIntPtr.Zero, out hiveKeyHandle, out result))
                {
                    IntPtr valueBuffer = IntPtr.Zero;
                    // cbData is 4, the size of an int.
                    int valueSize = Marshal.SizeOf(typeof(int));

                    valueBuffer = Marshal.AllocHGlobal(valueSize);
                    // Stores the value in native byte order; on little-endian Windows the value 5
                    // becomes the bytes 05 00 00 00.
                    Marshal.WriteInt32(valueBuffer, value);
                    

                    if (0 == RegSetValueEx(hiveKeyHandle, name, 0, RegistryValueKind.DWord, valueBuffer, valueSize))
                    {
                        success = true;
                    }

                    // Freed only after RegSetValueEx has returned, because the buffer must stay
                    // valid for the whole call.
                    Marshal.FreeHGlobal(valueBuffer);
                }
            }
            finally
            {
                if (UIntPtr.Zero != hiveKeyHandle)
                    RegCloseKey(hiveKeyHandle);
            }

            return success;
        }
        #endregion MethodImpl
    }
}
