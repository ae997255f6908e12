/*
 * Calls the module's helpers directly on raw memory. Each test lays out stack or heap blocks with
 * the native structs' sizes, passes them through pointer casts and then asserts on return values,
 * HRESULTs and the ints left at known offsets. Message objects come from New and go back through
 * Destroy. Module.initFailed, Module.lastError and the current user's ModuleTests registry key are
 * process-wide. initFailed is restored in a finally block, and the key is deleted at the end of
 * its test.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class ModuleTests {
    /// <summary>
    /// Marshal's BSTRs carry a length prefix, so embedded zeros survive into the module, as
    /// Settings relies on.
    /// </summary>
    static ushort* B(string s) { return (ushort*)Marshal.StringToBSTR(s); }
    static string S(ushort* p) { return Marshal.PtrToStringBSTR((IntPtr)p); }
    /// <summary>
    /// Pointers and GCHandles are kept as 32-bit ints at these offsets throughout.
    /// </summary>
    static int* At(void* e, int offset) { return (int*)((byte*)e + offset); }

    static CEmailMessage* New() {
        void* pv;
        Assert.Equal(0, Module.CreateInstance(null, null, &pv));
        return (CEmailMessage*)pv;
    }

    /// <summary>
    /// DestroyObject still reads the block, so free must come after it.
    /// </summary>
    static void Destroy(CEmailMessage* e) {
        Module.DestroyObject((ATL.at*)e);
        Module.free(e);
    }

    [Fact]
    public void EntryLockCountAndDescription() {
        Assert.Equal(1, Module.DllMain(null, 1, null));
        // A 12-byte block matches CAtlModule. Lock and Unlock return the new count, which goes 0
        // to 1 to 2 to 1 here.
        byte* m = stackalloc byte[12];
        Assert.Equal(1, Module.Lock((ATL.CAtlModule*)m));
        Assert.Equal(2, Module.Lock((ATL.CAtlModule*)m));
        Assert.Equal(1, Module.Unlock((ATL.CAtlModule*)m));
        Assert.Equal(1, Module.GetLockCount((ATL.CAtlModule*)m));
        Module.UpdateRegistration(true);
        Assert.True(Module.GetCategoryMap() == null && Module.GetObjectDescription() == null);
        // Code page 3 falls in the 0 to 3 range that WideCharToMultiByte maps to the default
        // encoding.
        Assert.Equal(3u, Module.GetConversionCodePage());
        Assert.Equal(1, Module.DllMain(null, 0, null));
    }

    [Fact]
    public void DllMainRefusesAttachOnlyWhileInitialisationFailed() {
        // The flag blocks only reason 1 (attach); detach and reason 2 still return 1. The finally
        // block resets the shared flag for the other tests.
        Module.initFailed = true;
        try {
            Assert.Equal(0, Module.DllMain(null, 1, null));
            Assert.Equal(1, Module.DllMain(null, 0, null));
            Assert.Equal(1, Module.DllMain(null, 2, null));
        } finally {
            Module.initFailed = false;
        }
    }

    [Fact]
    public void CreateAndDestroy() {
        CEmailMessage* e = New();
        // Offset 12 holds the reference count, which starts at 1, and InternalAddRef returns the
        // raised count.
        Assert.Equal(1, *At(e, 12));
        Assert.Equal(2u, Module.InternalAddRef((ATL.ap*)e));
        Assert.Same(Module.GetEmailMessage((EmailMessageRoot*)At(e, 16)), Module.ToEmailMessage((EmailMessageRoot*)At(e, 16)));
        Assert.NotNull(Module.GetBodyPart((BodyPartRoot*)At(e, 20)));
        byte* a = stackalloc byte[8];
        Assert.Equal(1u, Module.AddRef((ATL.aq*)a));

        // A BSTR is held at offset 24 so that DestroyObject has all three slots to release.
        // Afterwards the handle slots read 0, and the block stays readable until free.
        Module.SetStringValue(e, B("kept"));
        Module.DestroyObject((ATL.at*)e);
        Assert.Equal(0, *At(e, 16));
        Assert.Equal(0, *At(e, 20));
        Module.free(e);

        // pv is preset to 1 to show that a refused aggregation nulls it. The result is the code
        // that RefuseAggregation returns.
        void* pv = (void*)1;
        Assert.Equal(-2147221232, Module.CreateInstance((void*)4, null, &pv));
        Assert.True(pv == null);
    }

    [Fact]
    public void ComposeMessage() {
        CEmailMessage* e = New();
        Module.SetSubject(e, B("Hi"));
        Module.SetBody(e, B("Body"));
        Module.AddTo(e, B("Ann"), B("ann@x.org"));
        Module.AddCC(e, B("Bob"), B("bob@x.org"));
        Module.AddBCC(e, B("Cy"), B("cy@x.org"));
        Module.SetFrom(e, B("Di"), B("di@x.org"));

        ushort* text;
        Module.GetSubject(e, &text);
        Assert.Equal("Hi", S(text));
        Module.GetBody(e, &text);
        Assert.Equal("Body", S(text));
        Quiksoft.EasyMail.SMTP.EmailMessage msg = Module.GetEmailMessage((EmailMessageRoot*)At(e, 16));
        Assert.Equal("Di di@x.org", msg.From.Name + " " + msg.From.Email);
        // Recipients keep the order they were added in, whichever setter added them, and SetFrom
        // afterwards leaves them unchanged.
        Assert.Equal(new[] { "To Ann ann@x.org", "CC Bob bob@x.org", "BCC Cy cy@x.org" },
            msg.Recipients.ConvertAll(r => r.Type + " " + r.Name + " " + r.Email).ToArray());

        // The subject ends at the first zero, so "ab\0cd" reads as "ab". SetStringValue, by
        // contrast, keeps "x\0y" whole.
        Module.SetSubject(e, B("ab\0cd"));
        Assert.Equal("ab", msg.Subject);
        Destroy(e);
    }

    [Fact]
    public void Settings() {
        CEmailMessage* e = New();
        ushort* s = B("x\0y");
        Assert.Equal(0, Module.SetStringValue(e, s));
        ushort* copy;
        Assert.Equal(0, Module.GetStringValue(e, &copy));
        // The getter hands out a distinct copy that carries the full byte length.
        Assert.True(copy != s);
        Assert.Equal("x\0y", S(copy));

        // Both the slot and v start at -1. Only their low 16 bits take 0xABCD, so each reads
        // 0xFFFFABCD, showing that the short is stored and fetched as exactly 2 bytes.
        int v = -1;
        *At(e, 28) = -1;
        Module.SetShortValue(e, 0xABCD);
        Module.GetShortValue(e, (ushort*)&v);
        Assert.Equal(unchecked((int)0xFFFFABCD), v);
        Assert.Equal(unchecked((int)0xFFFFABCD), *At(e, 28));

        Module.SetIntValue(e, 77);
        Module.GetIntValue(e, &v);
        Assert.Equal(77, v);
        Module.SetAuthentication(e, 2, s, copy);
        // The three arguments are stored as given: the pointer values themselves at 36, 40 and 44.
        Assert.True(*At(e, 36) == 2 && *At(e, 40) == (int)s && *At(e, 44) == (int)copy);
        Destroy(e);
    }

    [Fact]
    public void BstrSettingRules() {
        CEmailMessage* e = New();
        ushort* copy = (ushort*)1;
        // A null out pointer is refused with an error rather than written through.
        Assert.Equal(-2147467261, Module.GetStringValue(e, null));
        Assert.Equal(0, Module.GetStringValue(e, &copy));
        // An empty string slot yields null with success, even though copy was preset to 1.
        Assert.True(copy == null);

        ushort* s = B("same");
        Module.SetStringValue(e, s);
        ushort* held = (ushort*)*At(e, 24);
        // Setting the very BSTR already held leaves the same pointer in place with its text
        // intact.
        Assert.Equal(0, Module.SetStringValue(e, held));
        Assert.True(held == (ushort*)*At(e, 24));
        Assert.Equal("same", S(held));
        // Null clears the slot to 0.
        Assert.Equal(0, Module.SetStringValue(e, null));
        Assert.Equal(0, *At(e, 24));
        Destroy(e);
    }

    [Fact]
    public void Locking() {
        byte* cs = stackalloc byte[24];
        byte* holder = stackalloc byte[8];
        Assert.Equal(0, Module.InitCriticalSection((ATL.CComCriticalSection*)cs));
        Module.InitCritSecLock((ATL.CComCritSecLock*)holder, (ATL.CComCriticalSection*)cs, true);
        // Byte 4 of the holder records whether it currently owns the lock.
        Assert.Equal(1, holder[4]);
        Module.UnlockCritSecLock((ATL.CComCritSecLock*)holder);
        Assert.Equal(0, holder[4]);
        // After the unlock the monitor is no longer held, so a second leave throws.
        Assert.Throws<System.Threading.SynchronizationLockException>(() => Module.LeaveCriticalSection((_RTL_CRITICAL_SECTION*)cs));

        // With false the holder does not lock, so the unlock that follows has nothing to release.
        Module.InitCritSecLock((ATL.CComCritSecLock*)holder, (ATL.CComCriticalSection*)cs, false);
        Module.UnlockCritSecLock((ATL.CComCritSecLock*)holder);
        Module.DeleteAutoCriticalSection((ATL.CComAutoCriticalSection*)cs);
        // Deleting frees the GCHandle and zeroes the first int.
        Assert.Equal(0, *(int*)cs);

        byte* owner = stackalloc byte[28];
        Module.InitCriticalSection((ATL.CComCriticalSection*)(owner + 4));
        // The member section sits at offset 4 of the 28-byte owner.
        Module.DeleteMemberCriticalSection((ATL.ar*)owner);
        Assert.Equal(0, *At(owner, 4));
    }

    [Fact]
    public void RegistryWrites() {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("ModuleTests");
        int regKey = (int)GCHandle.ToIntPtr(GCHandle.Alloc(key));
        // A double-zero-terminated list. RegSetValueExA drops the empty entries, so it reads back
        // as two strings.
        sbyte* list = stackalloc sbyte[] { 97, 0, 98, 99, 0, 0 };
        sbyte* name = stackalloc sbyte[] { 76, 0 };
        Assert.Equal(0, Module.SetMultiStringValue((ATL.CRegKey*)&regKey, name, list));
        Assert.Equal(0, Module.CloseRegKey((ATL.CRegKey*)&regKey));
        // Closing zeroes the handle, and closing a 0 handle again still returns 0.
        Assert.Equal(0, regKey);
        Assert.Equal(0, Module.CloseRegKey((ATL.CRegKey*)&regKey));
        using (Microsoft.Win32.RegistryKey read = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("ModuleTests"))
            Assert.Equal(new[] { "a", "bc" }, (string[])read.GetValue("L"));

        regKey = (int)GCHandle.ToIntPtr(GCHandle.Alloc(Microsoft.Win32.Registry.CurrentUser.OpenSubKey("ModuleTests")));
        // DestroyRegKey closes the key and zeroes the handle as well.
        Module.DestroyRegKey((ATL.CRegKey*)&regKey);
        Assert.Equal(0, regKey);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("ModuleTests");
    }

    [Fact]
    public void RegistrarHelpers() {
        // Upper and lower case hex digits map alike, and a non-hex character gives 0.
        Assert.Equal(new byte[] { 0, 9, 11, 15, 10, 0 },
            new[] { '0', '9', 'B', 'F', 'a', 'x' }.Select(c => Module.HexDigitValue(null, (sbyte)c)).ToArray());
        // Both return 1, so no count is kept.
        Assert.True(Module.RegistrarAddRef(null) == 1 && Module.RegistrarRelease(null) == 1);

        int* vector = stackalloc int[] { (int)Module.malloc(8), (int)Module.malloc(8), 5 };
        // Clearing frees both heap pointers and zeroes all three ints, the count of 5 included.
        Module.ClearExpansionVector((ATL.CVMExpansionVector*)vector);
        Assert.Equal(new[] { 0, 0, 0 }, new[] { vector[0], vector[1], vector[2] });

        int* map = stackalloc int[3];
        sbyte* k1 = (sbyte*)1, v1 = (sbyte*)2, k2 = (sbyte*)3, v2 = (sbyte*)4;
        // AddToMap returns 1 on success. After two adds the keys array is {1,3}, the values array
        // {2,4} and the count 2. The arrays are freed by the test itself.
        Assert.Equal(1, Module.AddToMap((ATL.CSimpleMap*)map, &k1, &v1));
        Assert.Equal(1, Module.AddToMap((ATL.CSimpleMap*)map, &k2, &v2));
        Assert.Equal(2, map[2]);
        Assert.Equal(new[] { 1, 3, 2, 4 }, new[] { ((int*)map[0])[0], ((int*)map[0])[1], ((int*)map[1])[0], ((int*)map[1])[1] });
        Module.free((void*)map[0]);
        Module.free((void*)map[1]);
    }

    [Fact]
    public void UnicodeToAnsi() {
        byte* converter = stackalloc byte[132];
        *(int*)converter = (int)(converter + 4);
        Module.ConvertToAnsi((ATL.CW2AEX*)converter, B("hello"), Module.GetConversionCodePage());
        Assert.Equal((int)(converter + 4), *(int*)converter);
        Assert.Equal("hello", new string((sbyte*)(converter + 4)));
        Module.FreeAnsi((ATL.CW2AEX*)converter);

        string longText = new string('w', 64);
        Module.ConvertToAnsi((ATL.CW2AEX*)converter, B(longText), Module.GetConversionCodePage());
        // 64 characters move the result to the heap, which FreeAnsi releases.
        Assert.NotEqual((int)(converter + 4), *(int*)converter);
        Assert.Equal(longText, new string(*(sbyte**)converter));
        Module.FreeAnsi((ATL.CW2AEX*)converter);

        Module.ConvertToAnsi((ATL.CW2AEX*)converter, null, Module.GetConversionCodePage());
        // Null input leaves a null pointer.
        Assert.Equal(0, *(int*)converter);

        *(int*)converter = (int)(converter + 4);
        // Three euro signs take 9 bytes in UTF-8. The conversion fails with error 122, surfaced as
        // 0x80070000 | 122, which is 0x8007007A.
        COMException ex = Assert.Throws<COMException>(() => Module.ConvertToAnsi((ATL.CW2AEX*)converter, B("\u20ac\u20ac\u20ac"), 65001));
        Assert.Equal(unchecked((int)0x8007007A), ex.HResult);
    }

    [Fact]
    public void ErrorCodes() {
        // Codes from 1 to 0xFFFF gain 0x80070000, 0 stays 0, and a value that already has the top
        // bit set passes through unchanged.
        Assert.Equal(unchecked((int)0x80070005), Module.HResultFromWin32(5));
        Assert.Equal(0, Module.HResultFromWin32(0));
        Assert.Equal(unchecked((int)0x80004005), Module.HResultFromWin32(0x80004005));

        foreach (uint error in new uint[] { 5, 0, 0x80004005 }) {
            // HResultFromLastError and ThrowLastWin32 must both agree with HResultFromWin32
            // applied to lastError.
            Module.lastError = error;
            int expected = Module.HResultFromWin32(error);
            Assert.Equal(expected, Module.HResultFromLastError());
            Assert.Equal(expected, Assert.Throws<COMException>(() => Module.ThrowLastWin32()).HResult);
        }
    }

    [Fact]
    public void BuffersAndArrays() {
        byte* charBuffer = stackalloc byte[1028];
        // 1024 bytes fit the inline buffer at offset 4, and 1025 go to the heap.
        Assert.True(Module.AllocateCharBuffer((ATL.CTempCharBuffer*)charBuffer, 1024) == charBuffer + 4);
        Module.FreeCharBuffer((ATL.CTempCharBuffer*)charBuffer);
        Assert.True(Module.AllocateCharBuffer((ATL.CTempCharBuffer*)charBuffer, 1025) != charBuffer + 4);
        Module.FreeCharBuffer((ATL.CTempCharBuffer*)charBuffer);
        // A size that cannot be allocated throws the code CreateObject returns when malloc fails.
        Assert.Equal(-2147024882, Assert.Throws<COMException>(() => Module.AllocateCharBuffer((ATL.CTempCharBuffer*)charBuffer, uint.MaxValue)).HResult);

        byte* byteBuffer = stackalloc byte[1028];
        Assert.True(Module.AllocateByteBuffer((ATL.CTempByteBuffer*)byteBuffer, 1024) == byteBuffer + 4);
        Module.FreeByteBuffer((ATL.CTempByteBuffer*)byteBuffer);
        Assert.True(Module.AllocateByteBuffer((ATL.CTempByteBuffer*)byteBuffer, 1025) != byteBuffer + 4);
        Module.FreeByteBuffer((ATL.CTempByteBuffer*)byteBuffer);
        Assert.Equal(-2147024882, Assert.Throws<COMException>(() => Module.AllocateByteBuffer((ATL.CTempByteBuffer*)byteBuffer, uint.MaxValue)).HResult);

        int* array = stackalloc int[3];
        foreach (int capacity in new[] { 1, 2, 4, 4 }) {
            // Each added character is 'a' plus the current count, so the array reads "abcd". The
            // capacity grows 1, 2, 4, 4.
            sbyte c = (sbyte)(97 + array[1]);
            Assert.Equal(1, Module.AddToArray((ATL.CSimpleArray*)array, &c));
            Assert.Equal(capacity, array[2]);
        }
        Assert.Equal("abcd", new string((sbyte*)array[0], 0, array[1]));
        Module.ClearArray((ATL.CSimpleArray*)array);
        Assert.Equal(new[] { 0, 0, 0 }, new[] { array[0], array[1], array[2] });

        int heapPtr = (int)Module.malloc(4);
        // FreeHeapPtr frees the block and zeroes the pointer.
        Module.FreeHeapPtr((ATL.CHeapPtr*)&heapPtr);
        Assert.Equal(0, heapPtr);

        int head = 0;
        byte* first = (byte*)Module.SafeAllocate((ATL._ATL_SAFE_ALLOCA_IMPL.CAtlSafeAllocBufferManager*)&head, 100);
        // Each block follows an 8-byte header. head points at the newest header, and that header
        // links to the previous one, 0 for the first.
        Assert.True(head == (int)(first - 8) && *(int*)(first - 8) == 0);
        byte* second = (byte*)Module.SafeAllocate((ATL._ATL_SAFE_ALLOCA_IMPL.CAtlSafeAllocBufferManager*)&head, 10);
        Assert.True(head == (int)(second - 8) && *(int*)(second - 8) == (int)(first - 8));
        Module.free(first - 8);
        Module.free(second - 8);
    }

    [Fact]
    public void Helpers() {
        int* guids = stackalloc int[] { 1, 2, 3, 4, 1, 2, 3, 4, 1, 2, 3, 5 };
        Assert.Equal(1, Module.InlineIsEqualGUID((_GUID*)guids, (_GUID*)(guids + 4)));
        // A difference in the last int alone makes the GUIDs unequal.
        Assert.Equal(0, Module.InlineIsEqualGUID((_GUID*)guids, (_GUID*)(guids + 8)));

        // The offset is one past the last separator. "C:\dir\a.dll" gives 7. In "C:/dir:" the
        // final ':' sits at 6, which also gives 7.
        Assert.Equal(7u, Module.GetFileNameOffset(B("C:\\dir\\a.dll")));
        Assert.Equal(0u, Module.GetFileNameOffset(null));
        Assert.Equal(0u, Module.GetFileNameOffset(B("")));
        Assert.Equal(7u, Module.GetFileNameOffset(B("C:/dir:")));

        int bstr = (int)B("text");
        // GetBstr returns the held pointer itself, not a copy.
        Assert.True(Module.GetBstr((ATL.CComBSTR*)&bstr) == (ushort*)bstr);
        Module.FreeBstr((ATL.CComBSTR*)&bstr);
        bstr = (int)B("dispid");
        Module.FreeStringDispid((ATL.CComTypeInfoHolder.stringdispid*)&bstr);
    }
}
