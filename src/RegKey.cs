/*
 * Wraps one native registry key handle and exposes opening subkeys, enumerating value and subkey
 * names, and reading typed values. Each native registry function is imported twice, from coredll
 * and from advapi32. A private static helper of the same name picks one of the two by checking
 * Win32.Platform on every call. The instance methods call only those helpers. A handle passed to
 * the constructor belongs to the instance and is closed by Dispose.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;

namespace SerialNET
{
    internal class RegKey : IDisposable
    {
        /// <summary>
        /// These numeric codes match the registry's REG_SZ, REG_EXPAND_SZ, REG_BINARY, REG_DWORD
        /// and REG_MULTI_SZ types, so RegQueryValueEx can write the type straight into this enum.
        /// </summary>
        enum KeyType
        {
            String = 1,
            ExpandString = 2,
            Binary = 3,
            DWord = 4,
            MultiString = 7
        }
        /// <summary>
        /// These are the standard registry access masks. OpenSubKey asks for KEY_READ when ReadOnly
        /// is true and KEY_ALL_ACCESS otherwise.
        /// </summary>
        const int KEY_READ = 0x20019;
        const int KEY_ALL_ACCESS = 0xF003F;
        private bool m_disposed;

        /// <summary>
        /// Native key handle owned by this instance. Zero means no open handle, and Dispose checks
        /// for zero before closing.
        /// </summary>
        private uint m_hkey;

        //--------------------------------------------------------------
        //         Imports from CoreDLL and AdvAPI32

        [DllImport("coredll", EntryPoint = "RegOpenKeyEx",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private extern static int RegOpenKeyExCE(
            uint hKey,
            string lpSubKey,
            int ulOptions,
            int samDesired,
            ref uint phkResult);

        /// <summary>
        /// Desktop counterparts of the coredll imports. CharSet.Auto lets the runtime choose how
        /// string parameters are marshalled, whereas the coredll imports are fixed to Unicode.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "RegOpenKeyEx",
            CharSet = CharSet.Auto, SetLastError = true)]
        private extern static int RegOpenKeyExXP(
            uint hKey,
            string lpSubKey,
            int ulOptions,
            int samDesired,
            ref uint phkResult);

        [DllImport("coredll", EntryPoint = "RegCreateKeyEx",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private extern static int RegCreateKeyExCE(
            uint hKey,
            string lpSubKey,
            int lpReserved,
            string lpClass,
            int dwOptions,
            int samDesired,
            IntPtr lpSecurityAttributes,
            ref uint phkResult,
            ref uint lpdwDisposition);

        [DllImport("advapi32", EntryPoint = "RegCreateKeyEx",
            CharSet = CharSet.Auto, SetLastError = true)]
        private extern static int RegCreateKeyExXP(
            uint hKey,
            string lpSubKey,
            int lpReserved,
            string lpClass,
            int dwOptions,
            int samDesired,
            IntPtr lpSecurityAttributes,
            ref uint phkResult,
            ref uint lpdwDisposition);

        [DllImport("coredll", EntryPoint = "RegEnumKeyEx", SetLastError = true)]
        private extern static int RegEnumKeyExCE(
            uint hKey,
            int iIndex,
            [Out] char[] sKeyName,
            ref int iKeyNameLen,
            int iReservedZero,
            byte[]sClassName,
            int iClassNameLenZero,
            int iFiletimeZero);

        /// <summary>
        /// Unlike the coredll version, the name buffer here is a byte array and no CharSet is
        /// given, so default ANSI marshalling applies. RegEnumKeyEx below widens each returned byte
        /// into a char.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "RegEnumKeyEx", SetLastError = true)]
        private extern static int RegEnumKeyExXP(
            uint hKey,
            int iIndex,
            [Out] byte[] sKeyName,
            ref int iKeyNameLen,
            int iReservedZero,
            byte[]sClassName,
            int iClassNameLenZero,
            int iFiletimeZero);

        [DllImport("coredll", EntryPoint = "RegEnumValue", SetLastError = true)]
        private extern static int RegEnumValueCE(
            uint hKey,
            int iIndex,
            [Out] char[] sValueName,
            ref int iValueNameLen,
            int iReservedZero,
            int iTypeZero,
            byte[] byData,
            int iDataLenZero);

        /// <summary>
        /// Uses the same byte-buffer, default-ANSI arrangement as RegEnumKeyExXP. RegEnumValue
        /// below converts the bytes to chars.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "RegEnumValue", SetLastError = true)]
        private extern static int RegEnumValueXP(
            uint hKey,
            int iIndex,
            [Out] byte[] sValueName,
            ref int iValueNameLen,
            int iReservedZero,
            int iTypeZero,
            byte[] byData,
            int iDataLenZero);

        [DllImport("coredll", EntryPoint = "RegQueryInfoKey", SetLastError = true)]
        private extern static int RegQueryInfoKeyCE(
            uint hKey,
            [Out] char[] lpClass,
            ref int lpcbClass,
            int reservedZero,
            out int cSubkey,
            out int iMaxSubkeyLen,
            out int lpcbMaxSubkeyClassLen,
            out int cValueNames,
            out int iMaxValueNameLen,
            out int iMaxValueLen,
            int securityDescriptorZero,
            int lastWriteTimeZero);

        [DllImport("advapi32", EntryPoint = "RegQueryInfoKey", SetLastError = true)]
        private extern static int RegQueryInfoKeyXP(
            uint hKey,
            [Out] char[] lpClass,
            ref int lpcbClass,
            int reservedZero,
            out int cSubkey,
            out int iMaxSubkeyLen,
            out int lpcbMaxSubkeyClassLen,
            out int cValueNames,
            out int iMaxValueNameLen,
            out int iMaxValueLen,
            int securityDescriptorZero,
            int lastWriteTimeZero);
        
        [DllImport("coredll", EntryPoint = "RegQueryValueEx",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private extern static int RegQueryValueExCE(
            uint hKey,
            string lpValueName,
            int lpReserved,
            ref KeyType lpType,
            byte[] lpData,
            ref int lpcbData);

        [DllImport("advapi32", EntryPoint = "RegQueryValueEx",
            CharSet = CharSet.Auto, SetLastError = true)]
        private extern static int RegQueryValueExXP(
            uint hKey,
            string lpValueName,
            int lpReserved,
            ref KeyType lpType,
            byte[] lpData,
            ref int lpcbData);

        [DllImport("coredll", EntryPoint = "RegSetValueEx",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private extern static int RegSetValueExCE(
            uint hKey,
            string lpValueName,
            int lpReserved,
            KeyType lpType,
            byte[] lpData,
            int lpcbData);

        [DllImport("advapi32", EntryPoint = "RegSetValueEx",
            CharSet = CharSet.Auto, SetLastError = true)]
        private extern static int RegSetValueExXP(
            uint hKey,
            string lpValueName,
            int lpReserved,
            KeyType lpType,
            byte[] lpData,
            int lpcbData);

        [DllImport("coredll", EntryPoint = "RegCloseKey", SetLastError = true)]
        private extern static int RegCloseKeyCE(uint hKey);

        [DllImport("advapi32", EntryPoint = "RegCloseKey", SetLastError = true)]
        private extern static int RegCloseKeyXP(uint hKey);

        [DllImport("coredll", EntryPoint = "RegDeleteKey",
            SetLastError = true)]
        private extern static int RegDeleteKeyCE(
            uint hKey,
            string keyName);

        [DllImport("advapi32", EntryPoint = "RegDeleteKey",
            SetLastError = true)]
        private extern static int RegDeleteKeyXP(
            uint hKey,
            string keyName);

        [DllImport("coredll", EntryPoint = "RegDeleteValue",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private extern static int RegDeleteValueCE(
            uint hKey,
            string valueName);

        [DllImport("advapi32", EntryPoint = "RegDeleteValue",
            CharSet = CharSet.Auto, SetLastError = true)]
        private extern static int RegDeleteValueXP(
            uint hKey,
            string valueName);

        [DllImport("coredll", EntryPoint = "RegFlushKey",
            SetLastError = true)]
        private extern static int RegFlushKeyCE(
            uint hKey);

        [DllImport("advapi32", EntryPoint = "RegFlushKey",
            SetLastError = true)]
        private extern static int RegFlushKeyXP(
            uint hKey);

        /// <summary>
        /// Takes over an already opened handle, which it closes on Dispose. OpenSubKey uses this
        /// constructor for each subkey it opens.
        /// </summary>
        internal RegKey(uint hkey)
        {
            m_hkey = hkey;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the handle at most once, because m_disposed blocks repeat calls and the handle is
        /// zeroed after closing. The disposing flag does not change what is released, since the
        /// native handle is the only resource.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (m_hkey != 0)
                {
                    RegCloseKey(m_hkey);
                    m_hkey = 0;
                }
            }
            m_disposed = true;
        }

        private void m_check_disposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException("RegKey");
        }

        internal RegKey OpenSubKey(string Name, bool ReadOnly)
        {
            uint hsubkey = 0;
            // On success the native call writes the new handle into hsubkey.
            int err = RegOpenKeyEx(m_hkey, Name, 0,
                ReadOnly ? KEY_READ : KEY_ALL_ACCESS, ref hsubkey);
            RegKey sk = null;
            // Any nonzero code, such as a missing subkey, yields null instead of an exception, so
            // callers must check the result. A non-null key owns its own handle and needs its own
            // Dispose.
            if (err == 0)
                sk = new RegKey(hsubkey);
            return sk;
        }

        internal string[] GetValueNames()
        {
            int err = 0;
            ArrayList names = new ArrayList();
            int index = 0;
            // One fixed 256-character buffer is reused for every name, and the native call reports
            // each name's length through len.
            char[] sname = new char[256];
            int len = sname.Length;
            err = RegEnumValue(m_hkey, index, sname, ref len, 0, 0, null, 0);

            // Walks indexes 0, 1, 2 and onward until the native call returns a nonzero code. For
            // values named Port and Baud, index 0 gives len 4 and Port, index 1 gives Baud, and
            // index 2 ends the loop with two names.
            while (err == 0)
            { // still data to read
                names.Add(new string(sname, 0, len));
                ++index;
                // len is both input (buffer capacity) and output (name length), so it must be
                // reset to full capacity before each call. Otherwise a short name would shrink the
                // buffer offered to the next call.
                len = sname.Length;
                err = RegEnumValue(m_hkey, index, sname, ref len, 0, 0, null, 0);
            }
            return (string[])names.ToArray(typeof(string));
        }

        /// <summary>
        /// Reads a value in two passes. The first call passes a null buffer, so the native function
        /// reports only the type and the byte size. The second call fills a buffer of exactly that
        /// size, and the bytes are then converted according to their registry type.
        /// </summary>
        internal object GetValue(string name)
        {
            KeyType t = 0;
            byte[] byData;
            int len = 0;

            // get the size of data
            int err = RegQueryValueEx(m_hkey, name, 0, ref t, null, ref len);
            // If the first call rejects the name as an invalid parameter, the method returns null
            // before allocating a buffer.
            if (err == Win32.ERROR_INVALID_PARAMETER)
                return null;

            byData = new byte[len];
            // get the value now
            err = RegQueryValueEx(m_hkey, name, 0, ref t, byData, ref len);

            switch (t)
            {
                case KeyType.Binary:
                    {
                        return byData;
                    }
                // The four bytes of a DWORD are read in machine byte order and returned as a boxed
                // uint, not an int.
                case KeyType.DWord:
                    {
                        return BitConverter.ToUInt32(byData, 0);
                    }
                case KeyType.String:
                case KeyType.ExpandString:
                    {
                        OperatingSystem osInfo = Environment.OSVersion;
                        // Win32Windows identifies the Windows 9x family, whose string data is
                        // decoded here as single-byte ASCII. Every other platform decodes the data
                        // as UTF-16.
                        if (osInfo.Platform == PlatformID.Win32Windows)
                        {
                            string sVal = Encoding.ASCII.GetString(byData, 0, len);
                            return sVal.TrimEnd(new char[] { '\0' });
                        }
                        // len counts bytes including the terminating null. For example, COM1
                        // stored as UTF-16 is 10 bytes and decodes to COM1 plus one NUL, which
                        // TrimEnd then removes.
                        string sVal2 = Encoding.Unicode.GetString(byData, 0, len);
                        return sVal2.TrimEnd(new char[] { '\0' });
                    }
            }
            // Any other type, including MultiString, is not converted and yields null.
            return null;
        }

        /// <summary>
        /// Uses the same pattern as GetValueNames, applied to subkeys: a reused 256-character
        /// buffer, len reset before each call, and a loop that stops at the first nonzero return
        /// code.
        /// </summary>
        public string[] GetSubKeyNames()
        {
            int err = 0;
            ArrayList names = new ArrayList();
            int index = 0;
            char[] skeyname = new char[256];
            int len = skeyname.Length;
            err = RegEnumKeyEx(m_hkey, index, skeyname, ref len, 0, null, 0, 0);

            while (err == 0)
            { // still data to read
                names.Add(new string(skeyname, 0, len));
                ++index;
                len = skeyname.Length;
                err = RegEnumKeyEx(m_hkey, index, skeyname, ref len, 0, null, 0, 0);
            }
            return (string[])names.ToArray(typeof(string));
        }

        /// <summary>
        /// Each static helper from here on forwards to the coredll import when Win32.Platform is
        /// WinCE and to the advapi32 import otherwise. The native return code passes through
        /// unchanged, with zero meaning success.
        /// </summary>
        static int RegFlushKey(uint hKey)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegFlushKeyCE(hKey);
            else
                return RegFlushKeyXP(hKey);
        }

        static int RegDeleteValue(uint hKey, string valueName)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegDeleteValueCE(hKey, valueName);
            else
                return RegDeleteValueXP(hKey, valueName);
        }

        static int RegDeleteKey(uint hKey, string keyName)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegDeleteKeyCE(hKey, keyName);
            else
                return RegDeleteKeyXP(hKey, keyName);

        }

        static int RegCloseKey(uint hKey)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegCloseKeyCE(hKey);
            else
                return RegCloseKeyXP(hKey);
        }

        static int RegSetValueEx(uint hKey, string lpValueName, int lpReserved,
            KeyType lpType, byte[] lpData, int lpcbData)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegSetValueExCE(hKey, lpValueName, lpReserved, lpType,
                    lpData, lpcbData);
            else
                return RegSetValueExXP(hKey, lpValueName, lpReserved, lpType,
                    lpData, lpcbData);
        }

        static int RegQueryValueEx(uint hKey, string lpValueName, int lpReserved,
            ref KeyType lpType, byte[] lpData, ref int lpcbData)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegQueryValueExCE(hKey, lpValueName, lpReserved,
                    ref lpType, lpData, ref lpcbData);
            else
                return RegQueryValueExXP(hKey, lpValueName, lpReserved,
                    ref lpType, lpData, ref lpcbData);
        }

        static int RegQueryInfoKey(uint hKey, char[] lpClass, ref int lpcbClass,
            int reservedZero, out int cSubkey, out int iMaxSubkeyLen,
            out int lpcbMaxSubkeyClassLen, out int cValueNames,
            out int iMaxValueNameLen, out int iMaxValueLen,
            int securityDescriptorZero, int lastWriteTimeZero)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegQueryInfoKeyCE(hKey, lpClass, ref lpcbClass,
                    reservedZero, out cSubkey, out iMaxSubkeyLen,
                    out lpcbMaxSubkeyClassLen, out cValueNames,
                    out iMaxValueNameLen, out iMaxValueLen,
                    securityDescriptorZero, lastWriteTimeZero);
            else
                return RegQueryInfoKeyXP(hKey, lpClass, ref lpcbClass,
                    reservedZero, out cSubkey, out iMaxSubkeyLen,
                    out lpcbMaxSubkeyClassLen, out cValueNames,
                    out iMaxValueNameLen, out iMaxValueLen,
                    securityDescriptorZero, lastWriteTimeZero);
        }

        /// <summary>
        /// On WinCE the caller's char buffer goes straight to the native call. Elsewhere the name
        /// lands in a byte buffer of the same length. The first iValueNameLen bytes are then copied
        /// out, each byte becoming the char with the same numeric code.
        /// </summary>
        static int RegEnumValue(uint hKey, int iIndex, [Out] char[] sValueName,
            ref int iValueNameLen, int iReservedZero, int iTypeZero,
            byte[] byData, int iDataLenZero)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegEnumValueCE(hKey, iIndex, sValueName, ref iValueNameLen,
                    iReservedZero, iTypeZero, byData, iDataLenZero);
            else
            {
                int ret = 0;
                byte[] sValName = new byte[sValueName.Length];
                ret = RegEnumValueXP(hKey, iIndex, sValName, ref iValueNameLen,
                    iReservedZero, iTypeZero, byData, iDataLenZero);
                for (int i = 0; i < iValueNameLen; ++i)
                    sValueName[i] = (char)sValName[i];
                return ret;
            }
        }

        /// <summary>
        /// Mirrors RegEnumValue. On non-CE platforms the key name is read into a temporary byte
        /// array and widened byte by byte into the caller's char buffer, so callers use the same
        /// char[] interface on both platforms.
        /// </summary>
        static int RegEnumKeyEx(uint hKey, int iIndex, [Out] char[] sKeyName,
            ref int iKeyNameLen, int iReservedZero, byte[] sClassName,
            int iClassNameLenZero, int iFiletimeZero)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegEnumKeyExCE(hKey, iIndex, sKeyName, ref iKeyNameLen, iReservedZero,
                    sClassName, iClassNameLenZero, iFiletimeZero);
            else
            {
                int ret = 0;
                byte[] sKeyName2 = new byte[sKeyName.Length];
                ret = RegEnumKeyExXP(hKey, iIndex, sKeyName2, ref iKeyNameLen, iReservedZero,
                    sClassName, iClassNameLenZero, iFiletimeZero);
                for (int i = 0; i < iKeyNameLen; ++i)
                    sKeyName[i] = (char)sKeyName2[i];
                return ret;
            }
        }

        static int RegCreateKeyEx(uint hKey, string lpSubKey, int lpReserved, string lpClass,
            int dwOptions, int samDesired, IntPtr lpSecurityAttributes,
            ref uint phkResult, ref uint lpdwDisposition)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegCreateKeyExCE(hKey, lpSubKey, lpReserved, lpClass,
                    dwOptions, samDesired, lpSecurityAttributes, ref phkResult,
                    ref lpdwDisposition);
            else
                return RegCreateKeyExXP(hKey, lpSubKey, lpReserved, lpClass,
                    dwOptions, samDesired, lpSecurityAttributes, ref phkResult,
                    ref lpdwDisposition);
        }

        /// <summary>
        /// OpenSubKey opens subkeys through this helper. phkResult receives the opened handle only
        /// when the return code is zero.
        /// </summary>
        static int RegOpenKeyEx(uint hKey, string lpSubKey, int ulOptions, int samDesired, ref uint phkResult)
        {
            if (SerialNET.Win32.Platform == Platform.WinCE)
                return RegOpenKeyExCE(hKey, lpSubKey, ulOptions, samDesired, ref phkResult);
            else
                return RegOpenKeyExXP(hKey, lpSubKey, ulOptions, samDesired, ref phkResult);
        }
    }
}
