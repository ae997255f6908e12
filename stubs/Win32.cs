using System;
using System.Runtime.InteropServices;

// Stand-in for the Windows API calls the module makes (oleaut32, kernel32, advapi32), which do not
// exist here: only the members the module calls, doing the same work with the runtime's own means.
partial class Module {
    public static uint lastError;

    /// <summary>
    /// A BSTR as Mono's Marshal.StringToBSTR lays it out: the byte length in the 4 bytes before the
    /// text, and two zero bytes after it.
    /// </summary>
    public unsafe static ushort* SysAllocStringByteLen(sbyte* psz, uint len) {
        byte* p = (byte*)malloc(len + 6);
        if (p == null)
            return null;
        *(uint*)p = len;
        for (uint i = 0; i < len; i++)
            p[4 + i] = (byte)psz[i];
        p[4 + len] = 0;
        p[5 + len] = 0;
        return (ushort*)(p + 4);
    }

    public unsafe static uint SysStringByteLen(ushort* bstr) {
        return bstr == null ? 0 : *(uint*)((byte*)bstr - 4);
    }

    public unsafe static void SysFreeString(ushort* bstr) {
        if (bstr != null)
            free((byte*)bstr - 4);
    }

    /// <summary>
    /// The section's first 4 bytes hold a GCHandle of the object whose monitor is the lock.
    /// </summary>
    public unsafe static void InitializeCriticalSection(_RTL_CRITICAL_SECTION* cs) {
        *(int*)cs = (int)GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
    }

    public unsafe static void EnterCriticalSection(_RTL_CRITICAL_SECTION* cs) {
        System.Threading.Monitor.Enter(GCHandle.FromIntPtr(new IntPtr(*(int*)cs)).Target);
    }

    public unsafe static void LeaveCriticalSection(_RTL_CRITICAL_SECTION* cs) {
        System.Threading.Monitor.Exit(GCHandle.FromIntPtr(new IntPtr(*(int*)cs)).Target);
    }

    public unsafe static void DeleteCriticalSection(_RTL_CRITICAL_SECTION* cs) {
        GCHandle.FromIntPtr(new IntPtr(*(int*)cs)).Free();
        *(int*)cs = 0;
    }

    public unsafe static int lstrlenW(ushort* s) {
        int n = 0;
        if (s != null)
            while (s[n] != 0)
                n++;
        return n;
    }

    public unsafe static int lstrlenA(sbyte* s) {
        int n = 0;
        if (s != null)
            while (s[n] != 0)
                n++;
        return n;
    }

    /// <summary>
    /// Code pages 0 to 3 (the ANSI, OEM, Mac and thread code pages) are the system's default
    /// encoding. Returns the bytes written, or 0 with ERROR_INSUFFICIENT_BUFFER when they don't fit.
    /// </summary>
    public unsafe static int WideCharToMultiByte(uint CodePage, uint dwFlags, ushort* lpWideCharStr, int cchWideChar,
        sbyte* lpMultiByteStr, int cbMultiByte, sbyte* lpDefaultChar, int* lpUsedDefaultChar) {
        System.Text.Encoding enc = CodePage <= 3 ? System.Text.Encoding.Default : System.Text.Encoding.GetEncoding((int)CodePage);
        byte[] bytes = enc.GetBytes(new String((char*)lpWideCharStr, 0, cchWideChar));
        if (bytes.Length > cbMultiByte) {
            lastError = 122;
            return 0;
        }
        Marshal.Copy(bytes, 0, (IntPtr)lpMultiByteStr, bytes.Length);
        return bytes.Length;
    }

    public static uint GetLastError() {
        return lastError;
    }

    public unsafe static int InterlockedIncrement(int* p) {
        return System.Threading.Interlocked.Increment(ref *p);
    }

    public unsafe static int InterlockedDecrement(int* p) {
        return System.Threading.Interlocked.Decrement(ref *p);
    }

    /// <summary>
    /// Writes a REG_MULTI_SZ (type 7), the one type the module writes, into the runtime's registry;
    /// any other type is refused with ERROR_INVALID_PARAMETER.
    /// A key handle is the GCHandle of a Microsoft.Win32.RegistryKey.
    /// </summary>
    public unsafe static int RegSetValueExA(HKEY__* hKey, sbyte* lpValueName, uint Reserved, uint dwType, byte* lpData, uint cbData) {
        if (dwType != 7)
            return 87;
        Microsoft.Win32.RegistryKey key = (Microsoft.Win32.RegistryKey)GCHandle.FromIntPtr((IntPtr)hKey).Target;
        String list = new String((sbyte*)lpData, 0, (int)cbData);
        key.SetValue(new String(lpValueName), list.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries),
            Microsoft.Win32.RegistryValueKind.MultiString);
        return 0;
    }

    public unsafe static int RegCloseKey(HKEY__* hKey) {
        GCHandle gch = GCHandle.FromIntPtr((IntPtr)hKey);
        ((Microsoft.Win32.RegistryKey)gch.Target).Close();
        gch.Free();
        return 0;
    }
}
