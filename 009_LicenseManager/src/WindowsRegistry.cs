/*
 * Reads and writes string values in the Windows registry through Advapi32, trying the local
 * machine hive first and the current user hive second. ReadString returns the value from the first
 * hive where the key opens and the query succeeds, or null otherwise. WriteString returns true as
 * soon as either hive accepts a REG_SZ write. Each helper opens the key, does one query or set,
 * and closes the handle on both result paths.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Utility class for interacting with Windows Registry.
/// </summary>
public static class WindowsRegistry
{
    private const uint HKEY_LOCAL_MACHINE = 0x80000002;
    private const uint HKEY_CURRENT_USER = 0x80000001;

    private const int KEY_READ = 0x20019;
    private const int KEY_WRITE = 0x20006;
    private const int ERROR_SUCCESS = 0;

    [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyEx(
        UIntPtr hKey,
        string p_subKey,
        uint options,
        int samDesired,
        out IntPtr phkResult);

    [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueEx(
        IntPtr hKey,
        string p_valueName,
        IntPtr lpReserved,
        out uint lpType,
        byte[] lpData,
        ref uint lpcbData);

    [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegSetValueEx(
        IntPtr hKey,
        string p_valueName,
        uint reserved,
        uint dwType,
        byte[] lpData,
        uint lpcbData);

    [DllImport("Advapi32.dll", SetLastError = true)]
    private static extern int RegCloseKey(IntPtr hKey);

    /// <summary>
    /// Example: a value present in both hives is read from HKEY_LOCAL_MACHINE, while a value found
    /// only under HKEY_CURRENT_USER is returned after the first lookup gives null.
    /// </summary>
    public static string ReadString(string p_subKey, string p_valueName)
    {
        string value = ReadRegistryValue(HKEY_LOCAL_MACHINE, p_subKey, p_valueName);
        if (value != null)
            return value;

        return ReadRegistryValue(HKEY_CURRENT_USER, p_subKey, p_valueName);
    }

    private static string ReadRegistryValue(uint hKey, string p_subKey, string p_valueName)
    {
        IntPtr keyHandle;

        int result = RegOpenKeyEx(
            (UIntPtr)hKey,
            p_subKey,
            0,
            KEY_READ,
            out keyHandle);

        if (result != ERROR_SUCCESS)
            return null;

        uint type;
        // The buffer holds 1024 bytes, or 512 UTF-16 characters; a value larger than that makes
        // the query fail, and null is returned.
        uint cbData = 1024;
        byte[] data = new byte[cbData];

        result = RegQueryValueEx(
            keyHandle,
            p_valueName,
            IntPtr.Zero,
            out type,
            data,
            ref cbData);

        if (result == ERROR_SUCCESS)
        {
            RegCloseKey(keyHandle);
            // The whole buffer is decoded as UTF-16, and the trailing NUL characters, including
            // the unused zeroed tail, are then trimmed.
            return Encoding.Unicode.GetString(data).TrimEnd('\0');
        }

        RegCloseKey(keyHandle);
        return null;
    }

    public static bool WriteString(string p_subKey, string p_valueName, string p_value)
    {
        // If opening or setting the value under HKEY_LOCAL_MACHINE fails, for example without
        // write access, the same value is written under HKEY_CURRENT_USER.
        if (WriteRegistryValue(HKEY_LOCAL_MACHINE, p_subKey, p_valueName, p_value))
            return true;

        return WriteRegistryValue(HKEY_CURRENT_USER, p_subKey, p_valueName, p_value);
    }

    private static bool WriteRegistryValue(uint hKey, string p_subKey, string p_valueName, string p_value)
    {
        IntPtr keyHandle;

        // RegOpenKeyEx opens only existing keys, so a missing subkey fails in both hives and
        // WriteString returns false.
        int result = RegOpenKeyEx(
            (UIntPtr)hKey,
            p_subKey,
            0,
            KEY_WRITE,
            out keyHandle);

        if (result != ERROR_SUCCESS)
            return false;

        // GetBytes adds no terminating NUL, so the stored byte count excludes one.
        byte[] data = Encoding.Unicode.GetBytes(p_value);
        uint cbData = (uint)data.Length;

        result = RegSetValueEx(
            keyHandle,
            p_valueName,
            0,
            1, // REG_SZ
            data,
            cbData);

        if (result == ERROR_SUCCESS)
        {
            RegCloseKey(keyHandle);
            return true;
        }

        RegCloseKey(keyHandle);
        return false;
    }
}
