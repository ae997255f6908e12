using System.Runtime.InteropServices;

// The native types Module works on. Each is as large as the offsets Module reads and writes in it.
[StructLayout(LayoutKind.Sequential, Size = 48)] struct CEmailMessage { }
[StructLayout(LayoutKind.Sequential, Size = 4)] struct am { }
[StructLayout(LayoutKind.Sequential, Size = 4)] struct an { }
[StructLayout(LayoutKind.Sequential, Size = 16)] struct _GUID { }
[StructLayout(LayoutKind.Sequential, Size = 4)] struct HINSTANCE__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] struct HKEY__ { }
[StructLayout(LayoutKind.Sequential, Size = 24)] struct _RTL_CRITICAL_SECTION { }

namespace ATL {
    [StructLayout(LayoutKind.Sequential, Size = 16)] struct ap { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] struct aq { }
    [StructLayout(LayoutKind.Sequential, Size = 48)] struct at { }
    [StructLayout(LayoutKind.Sequential, Size = 28)] struct ar { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] struct au { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] struct ai {
        [StructLayout(LayoutKind.Sequential, Size = 4)] public struct cn { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 132)] struct cc { }
    [StructLayout(LayoutKind.Sequential, Size = 1028)] struct ci { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] struct cj {
        [StructLayout(LayoutKind.Sequential, Size = 4)] public struct Wrapper { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 1028)] struct ck { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] struct cm { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] struct CAtlModule { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] struct CComBSTR { }
    [StructLayout(LayoutKind.Sequential, Size = 24)] struct CComAutoCriticalSection { }
    [StructLayout(LayoutKind.Sequential, Size = 24)] struct CComCriticalSection { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] struct CComTypeInfoHolder {
        [StructLayout(LayoutKind.Sequential, Size = 4)] public struct stringdispid { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 4)] struct CRegKey { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] struct CRegistryVirtualMachine { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] struct CVMExpansionVector { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] struct _ATL_CATMAP_ENTRY { }
}

namespace ATL._ATL_SAFE_ALLOCA_IMPL {
    [StructLayout(LayoutKind.Sequential, Size = 4)] struct q {
        [StructLayout(LayoutKind.Sequential, Size = 8)] public struct CAtlSafeAllocBufferNode { }
    }
}
