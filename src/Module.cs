/*
 * Lets native callers work with managed EasyMail SMTP message objects. It also supplies the
 * low-level helpers their host needs for object lifetime, locks, buffers, registry values, arrays
 * and maps. A native object stores integer GCHandle values at fixed byte offsets, and the
 * accessors turn those handles back into an EmailMessage or BodyPart to read or write it. Strings
 * cross the boundary as BSTRs going out and as null-terminated UTF-16 pointers coming in. Most
 * methods return an int status where 0 means success. A handle must stay allocated until
 * FreeEmailMessageRoot or FreeBodyPartRoot releases it, and no accessor may use that handle
 * afterwards.
 */
using System;

using Quiksoft.EasyMail.SMTP;

partial class Module {
    /// <summary>
    /// Reads the EmailMessage handle stored at offset 16 and returns its Subject as a new BSTR made
    /// by Marshal.StringToBSTR, which the caller then owns and must free with SysFreeString.
    /// </summary>
    public unsafe static int GetSubject(CEmailMessage* e, ushort** pVal) {
        IntPtr ptr = new IntPtr(*(int*)((byte*)e + 16));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;
        Quiksoft.EasyMail.SMTP.EmailMessage msg = (Quiksoft.EasyMail.SMTP.EmailMessage) gch.Target;

        *pVal = (ushort*)System.Runtime.InteropServices.Marshal.StringToBSTR(msg.Subject);

        return 0;
    }

    /// <summary>
    /// new String(char*) copies characters up to the first null, so anything after an embedded null
    /// in newVal never reaches Subject.
    /// </summary>
    public unsafe static int SetSubject(CEmailMessage* e, ushort* newVal) {
        IntPtr ptr = new IntPtr(*(int*)((byte*)e + 16));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;
        Quiksoft.EasyMail.SMTP.EmailMessage msg = (Quiksoft.EasyMail.SMTP.EmailMessage) gch.Target;

        msg.Subject = new String((char *)newVal);

        return 0;
    }

    /// <summary>
    /// The body lives on a separate BodyPart whose handle sits at offset 20, not on the
    /// EmailMessage at offset 16 that the subject and recipient accessors use.
    /// </summary>
    public unsafe static int GetBody(CEmailMessage* e, ushort** pVal) {
        IntPtr ptr = new IntPtr(*(int*)((byte*)e + 20));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;
        Quiksoft.EasyMail.SMTP.BodyPart msg = (Quiksoft.EasyMail.SMTP.BodyPart) gch.Target;

        *pVal = (ushort*)System.Runtime.InteropServices.Marshal.StringToBSTR(msg.Body);

        return 0;
    }

    public unsafe static int SetBody(CEmailMessage* e, ushort* newVal) {
        IntPtr ptr = new IntPtr(*(int*)((byte*)e + 20));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;
        Quiksoft.EasyMail.SMTP.BodyPart msg = (Quiksoft.EasyMail.SMTP.BodyPart) gch.Target;

        msg.Body = new String((char *)newVal);

        return 0;
    }

    /// <summary>
    /// AddTo, AddCC and AddBCC differ only in the recipient type: To, CC or BCC. Each call adds
    /// another entry, and duplicates are not checked.
    /// </summary>
    public unsafe static int AddTo(CEmailMessage* e, ushort* bstrName, ushort* bstrEmail) {
        IntPtr ptr = new IntPtr(*(int*)((byte*)e + 16));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;
        Quiksoft.EasyMail.SMTP.EmailMessage msg = (Quiksoft.EasyMail.SMTP.EmailMessage) gch.Target;

        String name = new String((char*) bstrName);
        String email = new String((char*) bstrEmail);

        // Recipients.Add takes the address first and the display name second, the reverse of this
        // method's parameter order.
        msg.Recipients.Add(email, name, Quiksoft.EasyMail.SMTP.RecipientType.To);

        return 0;
    }

    public unsafe static int AddCC(CEmailMessage* e, ushort* bstrName, ushort* bstrEmail) {
        IntPtr ptr = new IntPtr(*(int*)((byte*)e + 16));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;
        Quiksoft.EasyMail.SMTP.EmailMessage msg = (Quiksoft.EasyMail.SMTP.EmailMessage) gch.Target;

        String name = new String((char *) bstrName);
        String email = new String((char *) bstrEmail);

        msg.Recipients.Add(email, name, Quiksoft.EasyMail.SMTP.RecipientType.CC);

        return 0;
    }

    public unsafe static int AddBCC(CEmailMessage* e, ushort* bstrName, ushort* bstrEmail) {
        IntPtr ptr = new IntPtr(*(int*)((byte*)e + 16));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;
        Quiksoft.EasyMail.SMTP.EmailMessage msg = (Quiksoft.EasyMail.SMTP.EmailMessage) gch.Target;

        String name = new String((char *) bstrName);
        String email = new String((char *) bstrEmail);

        msg.Recipients.Add(email, name, Quiksoft.EasyMail.SMTP.RecipientType.BCC);

        return 0;
    }

    /// <summary>
    /// From is updated in place, so each call overwrites the previous sender instead of adding one.
    /// </summary>
    public unsafe static int SetFrom(CEmailMessage* e, ushort* bstrName, ushort* bstrEmail) {
        IntPtr ptr = new IntPtr(*(int*)((byte*)e + 16));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;
        Quiksoft.EasyMail.SMTP.EmailMessage msg = (Quiksoft.EasyMail.SMTP.EmailMessage) gch.Target;

        String name = new String((char *) bstrName);
        String email = new String((char *) bstrEmail);

        msg.From.Email = email;
        msg.From.Name = name;

        return 0;
    }

    /// <summary>
    /// Reads a 16-bit field at offset 28; SetShortValue writes the same field.
    /// </summary>
    public unsafe static int GetShortValue(CEmailMessage* e, ushort* pVal) {
        *pVal = *((ushort*)((byte*)e + 28));
        return 0;
    }

    public unsafe static int SetShortValue(CEmailMessage* e, ushort newVal) {
        *((ushort*)((byte*)e + 28)) = newVal;
        return 0;
    }

    /// <summary>
    /// Returns a fresh copy of the BSTR stored at offset 24, so the caller owns the copy and the
    /// stored string stays with the object. A null pVal gives a failure code before anything is
    /// read.
    /// </summary>
    public unsafe static int GetStringValue(CEmailMessage* e, ushort** pVal) {
        int result;
        if (pVal == null) {
            result = -2147467261;
        } else {
            // SysAllocStringByteLen with SysStringByteLen copies the exact byte length, so content
            // past an embedded null is kept. A stored null yields a null result and success.
            ushort* bstr = (ushort*)*((int*)((byte*)e + 24));
            ushort* copy;

            if (bstr == null)
                copy = null;
            else
                copy = SysAllocStringByteLen((sbyte*)bstr, SysStringByteLen(bstr));

            *pVal = copy;

            // A failed copy is the only path that returns the allocation-failure code: the stored
            // pointer was non-null but the copy came back null.
            if (copy == null && bstr != null)
                result = -2147024882;
            else
                result = 0;
        }

        return result;
    }

    /// <summary>
    /// Takes a copy of newVal and frees the previous string, so the caller keeps ownership of
    /// newVal.
    /// </summary>
    public unsafe static int SetStringValue(CEmailMessage* e, ushort* newVal) {
        ushort* oldPointer;
        oldPointer = (ushort*)*((int*)((byte*)e + 24));
        int result = 0;

        // Passing the pointer already stored does nothing, which avoids freeing the string and
        // then copying from freed memory.
        if (oldPointer != newVal) {
            SysFreeString(oldPointer);
            if (newVal != null)
            {
                // If the copy fails, null is still written into the field and the failure code is
                // returned, so the object never keeps the freed old pointer.
                ushort* copy = SysAllocStringByteLen((sbyte*)newVal, SysStringByteLen(newVal));
                *((int*)((byte*)e + 24)) = (int)copy;
                if (copy == null) {
                    result = -2147024882;
                }
            }
            else
            {
                 *((int*)((byte*)e + 24)) = 0;
            }
        }

        return result;
    }

    /// <summary>
    /// Stores the mode and the two string pointers themselves, not copies, so those strings must
    /// stay valid for as long as the object reads them.
    /// </summary>
    public unsafe static int SetAuthentication(CEmailMessage* e, int enAuthMode, ushort* bstrUserName, ushort* bstrPassword) {
	    *((int*)((byte*)e + 36)) = enAuthMode;
        *((int*)((byte*)e + 40)) = (int) bstrUserName;
        *((int*)((byte*)e + 44)) = (int) bstrPassword;
        return 0;
    }

    /// <summary>
    /// Plain read of the 32-bit field at offset 32, paired with SetIntValue.
    /// </summary>
    public unsafe static int GetIntValue(CEmailMessage* e, int* pVal) {
        *pVal = *(int*)((byte*)e + 32);
        return 0;
    }

    public unsafe static int SetIntValue(CEmailMessage* e, int newVal) {
        *(int*)((byte*)e + 32) = newVal;
	    return 0;
    }

    public unsafe static sbyte* GetObjectDescription() {
	    return null;
    }

    /// <summary>
    /// Releases the GCHandle and zeroes the stored value, so the managed message can be collected
    /// once nothing else references it.
    /// </summary>
    public unsafe static void FreeEmailMessageRoot(EmailMessageRoot* e) {
        IntPtr ptr = new IntPtr(*((int*)e));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;

        gch.Free();

        *((int*)e) = 0;
    }

    /// <summary>
    /// GetEmailMessage and ToEmailMessage read the same handle at offset 0 of the root and return
    /// the same object.
    /// </summary>
    public unsafe static Quiksoft.EasyMail.SMTP.EmailMessage GetEmailMessage(EmailMessageRoot* e) {
        IntPtr ptr = new IntPtr(*((int*)e));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;

        return (Quiksoft.EasyMail.SMTP.EmailMessage) gch.Target;
    }

    public unsafe static Quiksoft.EasyMail.SMTP.EmailMessage ToEmailMessage(EmailMessageRoot* e) {
        IntPtr ptr = new IntPtr(*((int*)e));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;

        return (Quiksoft.EasyMail.SMTP.EmailMessage) gch.Target;
    }

    /// <summary>
    /// Same release sequence as FreeEmailMessageRoot, applied to a BodyPart root.
    /// </summary>
    public unsafe static void FreeBodyPartRoot(BodyPartRoot* e) {
        IntPtr ptr = new IntPtr(*((int*)e));
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;

        gch.Free();

        *((int*)e) = 0;
    }

    public unsafe static Quiksoft.EasyMail.SMTP.BodyPart GetBodyPart(BodyPartRoot* e) {
        IntPtr ptr = new IntPtr(*(int*)e);
        System.Runtime.InteropServices.GCHandle gch = (System.Runtime.InteropServices.GCHandle) ptr;

        return (Quiksoft.EasyMail.SMTP.BodyPart) gch.Target;
    }

    /// <summary>
    /// A null outer pointer means no aggregation and creates the object; any non-null outer pointer
    /// is handed to RefuseAggregation instead.
    /// </summary>
    public unsafe static int CreateInstance(void* pv, _GUID* riid, void** ppv) {
        int hr;
        if (pv == null)
            hr = CreateObject(null, riid, ppv);
        else
            hr = RefuseAggregation(pv, riid, ppv);

        return hr;
    }

    /// <summary>
    /// The reference count sits at offset 12; the incremented value is returned, so the first call
    /// on a zero count returns 1.
    /// </summary>
    public unsafe static uint InternalAddRef(ATL.ap* e) {
        *(int*)((byte*)e + 12) = *((int*)((byte*)e + 12)) + 1;
        return (uint)*((int*)((byte*)e + 12));
    }

    /// <summary>
    /// Same increment-and-return as InternalAddRef, but the count sits at offset 4.
    /// </summary>
    public unsafe static uint AddRef(ATL.aq* e) {
        *((int*)((byte*)e + 4)) = *(int*)((byte*)e + 4) + 1;
        return (uint)*((int*)((byte*)e + 4));
    }

    public unsafe static void DestroyObject(ATL.at* e) {
        DestroyEmailMessage((CEmailMessage*)e);
    }

    /// <summary>
    /// The critical section starts at offset 4 of this object, while DeleteAutoCriticalSection
    /// expects it at offset 0.
    /// </summary>
    public unsafe static void DeleteMemberCriticalSection(ATL.ar* e) {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)e + 4));
    }

    public unsafe static void DeleteAutoCriticalSection(ATL.CComAutoCriticalSection* e) {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)e);
    }

    /// <summary>
    /// An exception from InitializeCriticalSection becomes an HRESULT. The exception code
    /// -1073741801 maps to the same code SetStringValue returns on a failed copy, and any other code
    /// maps to -2147467259.
    /// </summary>
    public unsafe static int InitCriticalSection(ATL.CComCriticalSection* e) {
        int hr = 0;

        try {
            InitializeCriticalSection((_RTL_CRITICAL_SECTION*)e);
        } catch {
	        hr = (System.Runtime.InteropServices.Marshal.GetExceptionCode() == -1073741801) ? -2147024882 : -2147467259;
        }

        return hr;
    }

    /// <summary>
    /// The flag at offset 4 records whether this holder owns the lock, so UnlockCritSecLock leaves
    /// the section only when it was entered.
    /// </summary>
    public unsafe static ATL.CComCritSecLock* InitCritSecLock(ATL.CComCritSecLock* e, ATL.CComCriticalSection* cs, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean bInitialLock) {
        *((int*)e) = (int) cs;
        *((byte*)e + 4) = 0;

        if (bInitialLock) {
            EnterCriticalSection((_RTL_CRITICAL_SECTION*)cs);
            *((byte*)e + 4) = 1;
        }

        return e;
    }

    /// <summary>
    /// Reads back the section pointer that InitCritSecLock stored at offset 0 and clears the flag,
    /// so a second unlock call does nothing.
    /// </summary>
    public unsafe static void UnlockCritSecLock(ATL.CComCritSecLock* e) {
        if (*((byte*)e + 4) != 0) {
            LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(int *)e);
            *((byte*)e + 4) = 0;
        }
    }

    public unsafe static void FreeStringDispid(ATL.CComTypeInfoHolder.stringdispid* e) {
        SysFreeString((ushort*)*(int*)e);
    }

    /// <summary>
    /// Returns the stored pointer without copying, so the CComBSTR still owns the string.
    /// </summary>
    public unsafe static ushort* GetBstr(ATL.CComBSTR* e) {
        return (ushort*)*(int*)e;
    }

    /// <summary>
    /// Frees the two buffers at offsets 0 and 4 and zeroes both pointers so a repeated clear frees
    /// nothing twice, then resets the count at offset 8.
    /// </summary>
    public unsafe static void ClearExpansionVector(ATL.CVMExpansionVector* e) {
        uint m;
        if ((m = (uint)*(int*)e) != 0) {
                free((void*)m);
                *((int*)e) = 0;
        }

        if ((m = (uint)*(int*)((byte*)e + 4)) != 0) {
                free((void*)m);
                *((int*)((byte*)e + 4)) = 0;
        }

        *((int*)((byte*)e + 8)) = 0;
    }

    /// <summary>
    /// Both registrar reference methods return the constant 1 without touching any count.
    /// </summary>
    public unsafe static uint RegistrarAddRef(ATL.CRegistryVirtualMachine* e) {
        return 1;
    }

    public unsafe static uint RegistrarRelease(ATL.CRegistryVirtualMachine* e) {
        return 1;
    }

    /// <summary>
    /// m counts the terminator and nTargetChars doubles it: "abc" gives m 4 and 8 bytes, which
    /// stays below 128 and needs no heap block, while 64 characters give 65 and 130 bytes and get a
    /// malloc block.
    /// </summary>
    public unsafe static void ConvertToAnsi(ATL.CW2AEX* e, ushort* psz, uint nCodePage) {
        if (psz == null)
            *((int*)e) = 0;
        else
        {
            int m, nTargetChars;
            m = lstrlenW(psz) + 1;
            nTargetChars = m << 1;

            // For 128 bytes or fewer, the destination is the pointer already stored at offset 0,
            // which FreeAnsi expects to be the inline buffer at offset 4.
            if (nTargetChars > 128)
            {
                *((int*)e) = (int)malloc((uint)nTargetChars);
                if ( *((int*)e) == 0)
                    ThrowHResult(-2147024882);
            }

            // WideCharToMultiByte returns 0 on failure, and the error then comes from GetLastError
            // through ThrowLastWin32.
            if ((WideCharToMultiByte(nCodePage, 0, psz, m, (sbyte*)*(int*)e, nTargetChars, null, null)) == 0)
            {
                ThrowLastWin32();
            }
        }
    }

    /// <summary>
    /// A positive Win32 error keeps its low 16 bits inside a failure HRESULT, so 5 becomes
    /// 0x80070005. Zero or a value already negative passes through unchanged. ThrowHResult is then
    /// called with the result.
    /// </summary>
    public static void ThrowLastWin32() {
        uint dw;
        uint hr;
        if ((int)(dw = GetLastError()) > 0)
            hr = dw & 0xffff | 0x80070000;
        else
            hr = dw;

        ThrowHResult((int)hr);
    }

    /// <summary>
    /// Frees only when the pointer is not the inline buffer at offset 4, matching where ConvertToAnsi
    /// writes short strings.
    /// </summary>
    public unsafe static void FreeAnsi(ATL.CW2AEX* e) {
        uint m;
        if ((m = (uint)*((int*)e)) != ((uint)e + 4)) {
            free((void*)m);
        }
    }

    /// <summary>
    /// The handle is cleared after closing, so a second call does nothing and returns 0.
    /// DestroyRegKey does the same but discards the result.
    /// </summary>
    public unsafe static int CloseRegKey(ATL.CRegKey* e) {
        int r = 0;

        uint t;
        if ((t = (uint)*(int*)e) != 0) {
            r = RegCloseKey((HKEY__*)t);
            *((int*)e) = 0;
        }

        return r;
    }

    /// <summary>
    /// Frees memory only when the pointer is not the inline buffer at offset 4, which
    /// AllocateCharBuffer uses for small requests.
    /// </summary>
    public unsafe static void FreeCharBuffer(ATL.CTempCharBuffer* e) {
        if (!(*((int*)e) == ((int)e + 4))) {
            FreeCharBufferHeap(e);
        }
    }

    public unsafe static void FreeCharBufferHeap(ATL.CTempCharBuffer* e) {
        free((void*)*((int*)e));
    }

    /// <summary>
    /// Up to 1024 elements use the inline buffer at offset 4, so 1024 stays inline and 1025 is
    /// allocated with malloc; the pointer at offset 0 is returned in both cases.
    /// </summary>
    public unsafe static sbyte* AllocateCharBuffer(ATL.CTempCharBuffer* e, uint nElements) {
        if (nElements <= 1024) {
            *(int*)e = (int)((byte*)e + 4);
        } else {
            AllocateCharBufferHeap(e, nElements);
        }

        return *((sbyte**)e);
    }

    /// <summary>
    /// A failed malloc throws through ThrowHResult, so the stored pointer is written only on
    /// success.
    /// </summary>
    public unsafe static void AllocateCharBufferHeap(ATL.CTempCharBuffer* e, uint nBytes) {
	    sbyte* pc = (sbyte*) malloc(nBytes);

	    if (pc == null)
		    ThrowHResult(-2147024882);
		
	    *((sbyte**)e) = pc;
    }

    /// <summary>
    /// Adds up every string length plus its terminator until it reaches an empty string, so the
    /// count includes the final terminator: "a\0bc\0\0" adds 2, 3 and 1 for 6 bytes.
    /// </summary>
    public unsafe static int SetMultiStringValue(ATL.CRegKey* e, sbyte* pszValueName, sbyte* pszValue) {
        uint dwCount = 0;
        sbyte* temp;
        temp = pszValue;

        uint n;
        do {
            dwCount += (n = (uint)(lstrlenA(temp)+1));
            temp += n;
        } while (n != 1);

        return RegSetValueExA((HKEY__*)*((int*)e), pszValueName, 0, 7, (byte*) pszValue, dwCount);
    }

    /// <summary>
    /// Frees the storage at offset 0 and resets both the count at offset 4 and the capacity at
    /// offset 8.
    /// </summary>
    public unsafe static void ClearArray(ATL.CSimpleArray* e) {
        uint m;
        if ((m = (uint)*((int*)e)) != 0) {
            free((void*)m);
            *((int*)e) = 0;
        }

	    *((int*)((byte*) e + 4)) = 0;
	    *((int*)((byte*) e + 8)) = 0;
    }

    /// <summary>
    /// Byte-buffer counterpart of FreeCharBuffer, with the same inline-buffer test at offset 4.
    /// </summary>
    public unsafe static void FreeByteBuffer(ATL.CTempByteBuffer* e) {
        if (!(*((int*)e) == ((int)e + 4))) {
            FreeByteBufferHeap(e);
        }
    }

    public unsafe static void FreeByteBufferHeap(ATL.CTempByteBuffer* e) {
        free((void*)*((int*)e));
    }

    /// <summary>
    /// Same 1024-element threshold as AllocateCharBuffer: at or below it the inline buffer at
    /// offset 4 is used, above it the heap.
    /// </summary>
    public unsafe static byte* AllocateByteBuffer(ATL.CTempByteBuffer* e, uint nElements) {
        if (nElements <= 1024) {
            *(int*)e = ((int)e + 4);
        } else {
            AllocateByteBufferHeap(e, nElements);
        }

        return *((byte**)e);
    }

    public unsafe static void AllocateByteBufferHeap(ATL.CTempByteBuffer* e, uint nBytes) {
	    byte* pc = (byte*) malloc(nBytes);

	    if (pc == null)
		    ThrowHResult(-2147024882);
		
	    *((byte**)e) = pc;		
    }

    /// <summary>
    /// Maps a hex character to its value by byte wraparound: '0' is 48, and 48 plus 208 is 256,
    /// which wraps to 0; 'A' (65) plus 201 and 'a' (97) plus 169 both give 266, which wraps to 10.
    /// Any other character gives 0.
    /// </summary>
    public unsafe static byte HexDigitValue(ATL.CRegistryVirtualMachine* e, sbyte ch) {
		switch (ch)
		{
        case 48:
        case 49:
        case 50:
        case 51:
        case 52:
        case 53:
        case 54:
        case 55:
        case 56:
        case 57:
            return (byte)(ch + 208);

        case 65:
        case 66:
        case 67:
        case 68:
        case 69:
        case 70:
            return (byte)(ch + 201);

        case 97:
        case 98:
        case 99:
        case 100:
        case 101:
        case 102:
            return (byte)(ch + 169);
		}

		return 0;
    }

    /// <summary>
    /// The count is at offset 4 and the capacity at offset 8. When they are equal, the capacity
    /// goes from 0 to 1 and then doubles, giving 1, 2, 4 and so on.
    /// </summary>
    public unsafe static int AddToArray(ATL.CSimpleArray* e, sbyte* t) {        
        int n;
	    sbyte* p;

        int nCount = *(int*)((byte*)e + 4);

        n = *(int*)((byte*)e + 8);
		
	    if (nCount == n)
	    {
		    if (n == 0)
			    n = 1;
		    else
			    n <<= 1;

    	    // If realloc fails, 0 is returned before the capacity or pointer change, so the old
    	    // storage and count stay valid.
    	    p = (sbyte*)realloc((void*)*(int*)e, (uint)n);

		    if (p == null)
			    return 0;

		    *(int*)((byte*)e + 8) = n;
    		
		    *(int*)e = (int)p;
	    }

        // The new item goes at index count, and the count is raised only after the write has
        // finished.
        SetArrayAt(e, *(int*)((byte*)e + 4), t);
	
	    *(int*)((byte*) e + 4) = *(int*)((byte*) e + 4) + 1;

        return 1;
    }

    /// <summary>
    /// The slot address is the base pointer plus nIndex bytes, and a single byte is copied from t.
    /// </summary>
    public unsafe static void SetArrayAt(ATL.CSimpleArray* e, int nIndex, sbyte* t) {
        ATL.CSimpleArray.Wrapper* ptr = (ATL.CSimpleArray.Wrapper*)((*(int*) e) + nIndex);
        System.Boolean done = false;
        try {
            if (ptr != null)
                *((sbyte*)ptr) = *t;
            // done is set only after the write; if the write throws, the finally block passes the
            // slot to DeleteArrayWrapper.
            done = true;
        } finally {
            if (!done) {
                DeleteArrayWrapper(ptr, (sbyte*)(*(int*)e + nIndex));
            }
        }
    }

    public unsafe static void DeleteArrayWrapper(void* pThis, sbyte* place)
    {
    }

    /// <summary>
    /// Same closing and clearing as CloseRegKey, but the result of RegCloseKey is dropped.
    /// </summary>
    public unsafe static void DestroyRegKey(ATL.CRegKey* e) {
        uint t;
        if ((t = (uint)*(int*)e) != 0) {
            RegCloseKey((HKEY__*)t);
            *((int*)e) = 0;
        }
    }

    /// <summary>
    /// Same mapping as ThrowLastWin32, but the value is returned instead of handed to ThrowHResult.
    /// </summary>
    public static int HResultFromWin32(uint nError) {
        uint dw;
        if ((int)nError <= 0)
            dw = nError;
        else
            dw = nError & 0xffff | 0x80070000;

        return (int)dw;
    }

    /// <summary>
    /// Zeroing after CrtFree means a repeated call passes null to CrtFree.
    /// </summary>
    public unsafe static void FreeHeapPtr(ATL.CHeapPtr* e) {
	    CrtFree((void*)*((int*)e));
        *((int*)e) = 0;
    }

    /// <summary>
    /// Keys are at offset 0, values at offset 4 and the count at offset 8. Each call regrows both
    /// arrays to count*4+4 bytes, so a map holding 3 pairs is resized to 16 bytes per array.
    /// </summary>
    public unsafe static int AddToMap(ATL.CSimpleMap* e, sbyte** key, sbyte** val) {
        sbyte** pKeys = (sbyte**) realloc((void*)*(int*)e, (uint)(*(int*)((byte*) e + 8) * 4 + 4));

        if (pKeys == null)
            return 0;

        *(int*)e = (int)pKeys;

        // If this second realloc fails, 0 is returned after the key array has already been
        // replaced, while the count stays unchanged.
        sbyte** pVals = (sbyte**)realloc((void*)*((int*)((byte*) e + 4)), (uint)(*((int*) ((byte*)e + 8)) * 4  + 4));

        if (pVals == null)
            return 0;


        *((int*)((byte*) e + 4)) = (int)pVals;


        // The pair is written at index count before the count is raised.
        SetMapAt(e, *((int*)((byte*) e + 8)), key, val);

        *((int*)((byte*) e + 8)) = *((int*)((byte*) e + 8)) + 1;
        return 1;
    }

    /// <summary>
    /// Both slots are at the same offset nIndex*4 in their arrays, and each receives the 4-byte
    /// value read through key or val.
    /// </summary>
    public unsafe static void SetMapAt(ATL.CSimpleMap* e, int nIndex, sbyte** key, sbyte** val) {
        ATL.CSimpleMap.Wrapper* keySlot;
        ATL.CSimpleMap.Wrapper* valSlot;
        int n;

        n = (nIndex * 4);
        keySlot = (ATL.CSimpleMap.Wrapper*)(n + (*(int*)e));
        System.Boolean keyDone = false;
        try {
            if (keySlot != null)
                *(int*) keySlot = *(int*)key;
            keyDone = true;
        } finally {
            if (!keyDone) {
                DeleteMapWrapper(keySlot, (sbyte**)(*(int *) e + nIndex * 4));
            }
        }

        valSlot = (ATL.CSimpleMap.Wrapper*)(*((int*)((byte*)e + 4)) + n);
        System.Boolean valDone = false;
        try {
            if (valSlot != null)
                *(int*) valSlot = *(int*)val;
            valDone = true;
        } finally {
            if (!valDone) {
                DeleteMapWrapper(valSlot, (sbyte**)(*(int*) ((byte*) e + 4) + nIndex * 4));
            }
        }
    }

    public unsafe static void DeleteMapWrapper(void* pThis, sbyte** place)
    {
    }

    /// <summary>
    /// Same Win32 error mapping, applied to GetLastError and returned instead of thrown.
    /// </summary>
    public static int HResultFromLastError() {
        uint dw;
        uint hr;
        if ((int)(dw = GetLastError()) > 0)
            hr = dw & 0xffff | 0x80070000;
        else
            hr = dw;

        return (int)hr;
    }

    /// <summary>
    /// Each block gets an 8-byte header whose first field holds the previous list head, and the
    /// manager at offset 0 points to the newest block. A request of 100 bytes allocates 108 and
    /// returns the block address plus 8. A failed malloc returns null and leaves the list
    /// unchanged.
    /// </summary>
    public unsafe static void* SafeAllocate(ATL._ATL_SAFE_ALLOCA_IMPL.CAtlSafeAllocBufferManager* e, uint nRequestedSize) {
        uint nCount;
        ATL._ATL_SAFE_ALLOCA_IMPL.CAtlSafeAllocBufferManager.CAtlSafeAllocBufferNode* pNode;
    
        nCount = 8 + nRequestedSize;
    
        pNode = (ATL._ATL_SAFE_ALLOCA_IMPL.CAtlSafeAllocBufferManager.CAtlSafeAllocBufferNode*)malloc(nCount);
    
        if (pNode == null)
            return null;
    
        *(int*)pNode = *((int*)e);
        *(int*)e = (int)pNode;
    
        return ((void *)((byte *)pNode + 8));
    }

    public static uint GetConversionCodePage() {
	    return 3;
    }

    public unsafe static void FreeBstr(ATL.CComBSTR* e) {
	    SysFreeString((ushort*)*(int*)e);
    }

    public static void UpdateRegistration(System.Boolean bRegister)
    {

    }

    public unsafe static ATL._ATL_CATMAP_ENTRY *GetCategoryMap()
    {
	    return null;
    }

    /// <summary>
    /// For reason 1, loading is refused (0) when initFailed is set. Every other reason reports success.
    /// </summary>
    public unsafe static int DllMain(HINSTANCE__* hInstance, uint dwReason, void* lpReserved) {
	    if (dwReason == 1) {
		    if (initFailed)
			    return 0;
		    else
			    return 1;
	    }

	    return 1;
    }

    /// <summary>
    /// Plain read of the module lock count at offset 8, which Lock and Unlock change with
    /// interlocked operations and whose new value they return.
    /// </summary>
    public unsafe static int GetLockCount(ATL.CAtlModule* e) {
        return *(int*)((byte*) e + 8);
    }

    public unsafe static int Unlock(ATL.CAtlModule* e) {
        return InterlockedDecrement((int*)((byte*) e + 8));
    }

    public unsafe static int Lock(ATL.CAtlModule* e) {
        return InterlockedIncrement((int*)((byte*) e + 8));
    }

    /// <summary>
    /// Compares the two GUIDs as four 32-bit words, covering all 16 bytes, and returns 1 only when
    /// all four match.
    /// </summary>
    public unsafe static int InlineIsEqualGUID (_GUID *rguid1, _GUID *rguid2)
    {
        if (*((int*)rguid1) == *((int*)rguid2) &&
            *((int*)((byte*)rguid1 + 4)) == *((int*)((byte*)rguid2 + 4)) &&
            *((int*)((byte*)rguid1 + 8)) == *((int*)((byte*)rguid2 + 8)) &&
            *((int*)((byte*)rguid1 + 12)) == *((int*)((byte*)rguid2 + 12)))
            return 1;
        else
            return 0;
    }

    /// <summary>
    /// Returns the index just after the last backslash, slash or colon, or 0 when the path is null,
    /// empty or has none of these.
    /// </summary>
    public unsafe static uint GetFileNameOffset(ushort* lpszPathName)
    {

        if (lpszPathName == null)
		    return 0;

        ushort* next;
	    ushort  ch;
	    ushort* pEnd;
	    ushort* pt;

        pt = lpszPathName;
        pEnd = lpszPathName;

        if (*pEnd != 0)
        {
            // Tracing "a\\b": the backslash moves pt to index 2, and the loop stops after reading
            // 'b', so the result is 2. A trailing separator gives the full length, since pt then
            // points at the terminator.
            do {
	            if ((ch = *pEnd) != 0)
		            next = pEnd + 1;
	            else
		            next = pEnd;
		
	            switch (ch) {
                case '\\':
                case '/':
                case ':':
		                pt = next;
		                break;
	            }

	            pEnd = next;
            } while (*next != 0);
        }

        return (uint)(pt - lpszPathName);
    }
}
