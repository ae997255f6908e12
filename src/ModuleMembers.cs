using System;

partial class Module {
    [System.Runtime.InteropServices.DllImport("msvcrt.dll")]
    public unsafe static extern void* malloc(uint size);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll")]
    public unsafe static extern void* realloc(void* p, uint size);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll")]
    public unsafe static extern void free(void* p);

    /// <summary>
    /// Set when the module failed to initialise; DllMain then refuses to load.
    /// </summary>
    public static System.Boolean initFailed;

    /// <summary>
    /// Always throws, even for 0, an exception that carries hr as its HResult.
    /// </summary>
    public static void ThrowHResult(int hr) {
        throw new System.Runtime.InteropServices.COMException(null, hr);
    }

    public unsafe static void CrtFree(void* p) {
        free(p);
    }

    /// <summary>
    /// Releases the BSTR at offset 24, the BodyPart handle at 20 and the EmailMessage handle at 16.
    /// The memory of the object itself stays with the caller.
    /// </summary>
    public unsafe static void DestroyEmailMessage(CEmailMessage* e) {
        FreeBstr((ATL.CComBSTR*)((byte*)e + 24));
        FreeBodyPartRoot((BodyPartRoot*)((byte*)e + 20));
        FreeEmailMessageRoot((EmailMessageRoot*)((byte*)e + 16));
    }

    /// <summary>
    /// Creates a zeroed object holding a new EmailMessage at offset 16 and a new BodyPart at 20,
    /// with its first reference taken.
    /// </summary>
    public unsafe static int CreateObject(void* pv, _GUID* riid, void** ppv) {
        CEmailMessage* e = (CEmailMessage*)malloc((uint)sizeof(CEmailMessage));
        if (e == null)
            return -2147024882;

        for (int i = 0; i < sizeof(CEmailMessage); i += 4)
            *(int*)((byte*)e + i) = 0;

        *(int*)((byte*)e + 16) = (int)System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(new Quiksoft.EasyMail.SMTP.EmailMessage()));
        *(int*)((byte*)e + 20) = (int)System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(new Quiksoft.EasyMail.SMTP.BodyPart()));
        InternalAddRef((ATL.ap*)e);

        *ppv = e;
        return 0;
    }

    /// <summary>
    /// Aggregation is not supported.
    /// </summary>
    public unsafe static int RefuseAggregation(void* pv, _GUID* riid, void** ppv) {
        *ppv = null;
        return -2147221232;
    }
}
