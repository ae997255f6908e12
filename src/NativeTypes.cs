/*
 * Gives each native type only a size, with no fields, so that pointers to them can be cast and
 * offset by hand. CEmailMessage's 48 bytes cover every slot the tests touch: the reference count
 * at 12, the EmailMessage and BodyPart handles at 16 and 20, the BSTR at 24, a value at 28 and the
 * three authentication fields at 36, 40 and 44, which ends at 48.
 */
using System.Runtime.InteropServices;

// The native types Module works on. Each is as large as the offsets Module reads and writes in it.
[StructLayout(LayoutKind.Sequential, Size = 48)] struct CEmailMessage { }
[StructLayout(LayoutKind.Sequential, Size = 4)] struct EmailMessageRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] struct BodyPartRoot { }
/// <summary>
/// Compared as four ints by InlineIsEqualGUID.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)] struct _GUID { }
[StructLayout(LayoutKind.Sequential, Size = 4)] struct HINSTANCE__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] struct HKEY__ { }
/// <summary>
/// Only its first 4 bytes are used: a GCHandle whose target's monitor serves as the lock.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)] struct _RTL_CRITICAL_SECTION { }

namespace ATL {
    /// <summary>
    /// Covers the message object up to and including its reference count at offset 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)] struct ap { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] struct aq { }
    [StructLayout(LayoutKind.Sequential, Size = 48)] struct at { }
    [StructLayout(LayoutKind.Sequential, Size = 28)] struct ar { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] struct CComCritSecLock { }
    /// <summary>
    /// A keys array, a values array and a count, in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)] struct CSimpleMap {
        [StructLayout(LayoutKind.Sequential, Size = 4)] public struct Wrapper { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 132)] struct CW2AEX { }
    /// <summary>
    /// A pointer followed by a 1024-byte inline buffer. A request of up to 1024 bytes is served
    /// from offset 4, and anything larger goes to the heap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 1028)] struct CTempCharBuffer { }
    /// <summary>
    /// A data pointer, a count and a capacity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)] struct CSimpleArray {
        [StructLayout(LayoutKind.Sequential, Size = 4)] public struct Wrapper { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 1028)] struct CTempByteBuffer { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] struct CHeapPtr { }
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
    [StructLayout(LayoutKind.Sequential, Size = 4)] struct CAtlSafeAllocBufferManager {
        /// <summary>
        /// The 8-byte header placed before each block that SafeAllocate returns. Its first int
        /// links to the previous head.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 8)] public struct CAtlSafeAllocBufferNode { }
    }
}
