/*
 * Reads, writes and deletes values under HKEY_LOCAL_MACHINE in the 64-bit registry view. Each call
 * opens the base key and subkey afresh and disposes them. A missing subkey raises
 * ArgumentException carrying the key name, which DorlaTorProcess catches.
 */
using Microsoft.Win32;
using System;

namespace DorlaTor.Core
{
    public static class RegistryManager
    {
        public static object GetValue(string keyName, string valueName)
        {
            using (var baseKey = OpenLocalMachineKey())
            using (var key = baseKey.OpenSubKey(keyName))
            {
                if (key == null)
                {
                    throw new ArgumentException(keyName);
                }

                // A missing value returns null rather than throwing.
                return key.GetValue(valueName);
            }
        }

        public static void SetValue(string keyName, string valueName, object value)
        {
            using (var baseKey = OpenLocalMachineKey())
            using (var key = baseKey.OpenSubKey(keyName, true))
            {
                if (key == null)
                {
                    throw new ArgumentException(keyName);
                }

                // The subkey is opened writable but never created, so writing under a missing key
                // throws.
                key.SetValue(valueName, value);
            }
        }

        public static void DeleteValue(string keyName, string valueName)
        {
            using (var baseKey = OpenLocalMachineKey())
            using (var key = baseKey.OpenSubKey(keyName, true))
            {
                if (key == null)
                {
                    throw new ArgumentException(keyName);
                }

                // Passing false turns deleting a missing value into a no-op.
                key.DeleteValue(valueName, false);
            }
        }

        public static bool CanWriteKeyAndValue(string keyName)
        {
            using (var baseKey = OpenLocalMachineKey())
            {
                try {
                    // Probes write access by writing and deleting a "test" value, where a missing
                    // key or an access error gives false and other exceptions propagate.
                    var key = baseKey.OpenSubKey(keyName, true);
                    if (key == null){
                        return false;
                    }

                    key.SetValue("test", "test");
                    key.DeleteValue("test");
                    key.Close();
                    return true;
                }
                catch (UnauthorizedAccessException){
                    return false;
                }
                catch (System.Security.SecurityException){
                    return false;
                }
            }
        }

        /// <summary>
        /// The 64-bit view is used even from a 32-bit process, so reads and writes are not
        /// redirected to the WOW6432Node subtree.
        /// </summary>
        private static RegistryKey OpenLocalMachineKey(RegistryView regView = RegistryView.Registry64)
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView);
        }
    }
}
