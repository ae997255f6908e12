using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class ModuleTests {
    static ushort* B(string s) { return (ushort*)Marshal.StringToBSTR(s); }
    static string S(ushort* p) { return Marshal.PtrToStringBSTR((IntPtr)p); }
    static int* At(void* e, int offset) { return (int*)((byte*)e + offset); }

    static CEmailMessage* New() {
        void* pv;
        Assert.Equal(0, Module.qq(null, null, &pv));
        return (CEmailMessage*)pv;
    }

    static void Destroy(CEmailMessage* e) {
        Module.rq((ATL.at*)e);
        Module.free(e);
    }

    [Fact]
    public void EntryLockCountAndDescription() {
        Assert.Equal(1, Module.DllMain(null, 1, null));
        byte* m = stackalloc byte[12];
        Assert.Equal(1, Module.vp((ATL.CAtlModule*)m));
        Assert.Equal(2, Module.vp((ATL.CAtlModule*)m));
        Assert.Equal(1, Module.vo((ATL.CAtlModule*)m));
        Assert.Equal(1, Module.vn((ATL.CAtlModule*)m));
        Module.vc(true);
        Assert.True(Module.vd() == null && Module.qi() == null);
        Assert.Equal(3u, Module.uz());
        Assert.Equal(1, Module.DllMain(null, 0, null));
    }

    [Fact]
    public void DllMainRefusesAttachOnlyWhileInitialisationFailed() {
        Module.lq = true;
        try {
            Assert.Equal(0, Module.DllMain(null, 1, null));
            Assert.Equal(1, Module.DllMain(null, 0, null));
            Assert.Equal(1, Module.DllMain(null, 2, null));
        } finally {
            Module.lq = false;
        }
    }

    [Fact]
    public void CreateAndDestroy() {
        CEmailMessage* e = New();
        Assert.Equal(1, *At(e, 12));
        Assert.Equal(2u, Module.rc((ATL.ap*)e));
        Assert.Same(Module.ql((am*)At(e, 16)), Module.qm((am*)At(e, 16)));
        Assert.NotNull(Module.qo((an*)At(e, 20)));
        byte* a = stackalloc byte[8];
        Assert.Equal(1u, Module.rh((ATL.aq*)a));

        Module.qa(e, B("kept"));
        Module.rq((ATL.at*)e);
        Assert.Equal(0, *At(e, 16));
        Assert.Equal(0, *At(e, 20));
        Module.free(e);

        void* pv = (void*)1;
        Assert.Equal(-2147221232, Module.qq((void*)4, null, &pv));
        Assert.True(pv == null);
    }

    [Fact]
    public void ComposeMessage() {
        CEmailMessage* e = New();
        Module.pp(e, B("Hi"));
        Module.pr(e, B("Body"));
        Module.ps(e, B("Ann"), B("ann@x.org"));
        Module.pt(e, B("Bob"), B("bob@x.org"));
        Module.pu(e, B("Cy"), B("cy@x.org"));
        Module.pw(e, B("Di"), B("di@x.org"));

        ushort* text;
        Module.po(e, &text);
        Assert.Equal("Hi", S(text));
        Module.pq(e, &text);
        Assert.Equal("Body", S(text));
        Quiksoft.EasyMail.SMTP.EmailMessage msg = Module.ql((am*)At(e, 16));
        Assert.Equal("Di di@x.org", msg.From.Name + " " + msg.From.Email);
        Assert.Equal(new[] { "To Ann ann@x.org", "CC Bob bob@x.org", "BCC Cy cy@x.org" },
            msg.Recipients.ConvertAll(r => r.Type + " " + r.Name + " " + r.Email).ToArray());

        Module.pp(e, B("ab\0cd"));
        Assert.Equal("ab", msg.Subject);
        Destroy(e);
    }

    [Fact]
    public void Settings() {
        CEmailMessage* e = New();
        ushort* s = B("x\0y");
        Assert.Equal(0, Module.qa(e, s));
        ushort* copy;
        Assert.Equal(0, Module.pz(e, &copy));
        Assert.True(copy != s);
        Assert.Equal("x\0y", S(copy));

        int v = -1;
        *At(e, 28) = -1;
        Module.py(e, 0xABCD);
        Module.px(e, (ushort*)&v);
        Assert.Equal(unchecked((int)0xFFFFABCD), v);
        Assert.Equal(unchecked((int)0xFFFFABCD), *At(e, 28));

        Module.qh(e, 77);
        Module.qg(e, &v);
        Assert.Equal(77, v);
        Module.qf(e, 2, s, copy);
        Assert.True(*At(e, 36) == 2 && *At(e, 40) == (int)s && *At(e, 44) == (int)copy);
        Destroy(e);
    }

    [Fact]
    public void BstrSettingRules() {
        CEmailMessage* e = New();
        ushort* copy = (ushort*)1;
        Assert.Equal(-2147467261, Module.pz(e, null));
        Assert.Equal(0, Module.pz(e, &copy));
        Assert.True(copy == null);

        ushort* s = B("same");
        Module.qa(e, s);
        ushort* held = (ushort*)*At(e, 24);
        Assert.Equal(0, Module.qa(e, held));
        Assert.True(held == (ushort*)*At(e, 24));
        Assert.Equal("same", S(held));
        Assert.Equal(0, Module.qa(e, null));
        Assert.Equal(0, *At(e, 24));
        Destroy(e);
    }

    [Fact]
    public void Locking() {
        byte* cs = stackalloc byte[24];
        byte* holder = stackalloc byte[8];
        Assert.Equal(0, Module.sj((ATL.CComCriticalSection*)cs));
        Module.sn((ATL.au*)holder, (ATL.CComCriticalSection*)cs, true);
        Assert.Equal(1, holder[4]);
        Module.so((ATL.au*)holder);
        Assert.Equal(0, holder[4]);
        Assert.Throws<System.Threading.SynchronizationLockException>(() => Module.LeaveCriticalSection((_RTL_CRITICAL_SECTION*)cs));

        Module.sn((ATL.au*)holder, (ATL.CComCriticalSection*)cs, false);
        Module.so((ATL.au*)holder);
        Module.sh((ATL.CComAutoCriticalSection*)cs);
        Assert.Equal(0, *(int*)cs);

        byte* ar = stackalloc byte[28];
        Module.sj((ATL.CComCriticalSection*)(ar + 4));
        Module.sg((ATL.ar*)ar);
        Assert.Equal(0, *At(ar, 4));
    }

    [Fact]
    public void RegistryWrites() {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("ModuleTests");
        int regKey = (int)GCHandle.ToIntPtr(GCHandle.Alloc(key));
        sbyte* list = stackalloc sbyte[] { 97, 0, 98, 99, 0, 0 };
        sbyte* name = stackalloc sbyte[] { 76, 0 };
        Assert.Equal(0, Module.tw((ATL.CRegKey*)&regKey, name, list));
        Assert.Equal(0, Module.to((ATL.CRegKey*)&regKey));
        Assert.Equal(0, regKey);
        Assert.Equal(0, Module.to((ATL.CRegKey*)&regKey));
        using (Microsoft.Win32.RegistryKey read = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("ModuleTests"))
            Assert.Equal(new[] { "a", "bc" }, (string[])read.GetValue("L"));

        regKey = (int)GCHandle.ToIntPtr(GCHandle.Alloc(Microsoft.Win32.Registry.CurrentUser.OpenSubKey("ModuleTests")));
        Module.uj((ATL.CRegKey*)&regKey);
        Assert.Equal(0, regKey);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("ModuleTests");
    }

    [Fact]
    public void RegistrarHelpers() {
        Assert.Equal(new byte[] { 0, 9, 11, 15, 10, 0 },
            new[] { '0', '9', 'B', 'F', 'a', 'x' }.Select(c => Module.uc(null, (sbyte)c)).ToArray());
        Assert.True(Module.td(null) == 1 && Module.te(null) == 1);

        int* vector = stackalloc int[] { (int)Module.malloc(8), (int)Module.malloc(8), 5 };
        Module.tb((ATL.CVMExpansionVector*)vector);
        Assert.Equal(new[] { 0, 0, 0 }, new[] { vector[0], vector[1], vector[2] });

        int* map = stackalloc int[3];
        sbyte* k1 = (sbyte*)1, v1 = (sbyte*)2, k2 = (sbyte*)3, v2 = (sbyte*)4;
        Assert.Equal(1, Module.un((ATL.ai*)map, &k1, &v1));
        Assert.Equal(1, Module.un((ATL.ai*)map, &k2, &v2));
        Assert.Equal(2, map[2]);
        Assert.Equal(new[] { 1, 3, 2, 4 }, new[] { ((int*)map[0])[0], ((int*)map[0])[1], ((int*)map[1])[0], ((int*)map[1])[1] });
        Module.free((void*)map[0]);
        Module.free((void*)map[1]);
    }

    [Fact]
    public void UnicodeToAnsi() {
        byte* cc = stackalloc byte[132];
        *(int*)cc = (int)(cc + 4);
        Module.tg((ATL.cc*)cc, B("hello"), Module.uz());
        Assert.Equal((int)(cc + 4), *(int*)cc);
        Assert.Equal("hello", new string((sbyte*)(cc + 4)));
        Module.ti((ATL.cc*)cc);

        string longText = new string('w', 64);
        Module.tg((ATL.cc*)cc, B(longText), Module.uz());
        Assert.NotEqual((int)(cc + 4), *(int*)cc);
        Assert.Equal(longText, new string(*(sbyte**)cc));
        Module.ti((ATL.cc*)cc);

        Module.tg((ATL.cc*)cc, null, Module.uz());
        Assert.Equal(0, *(int*)cc);

        *(int*)cc = (int)(cc + 4);
        COMException ex = Assert.Throws<COMException>(() => Module.tg((ATL.cc*)cc, B("\u20ac\u20ac\u20ac"), 65001));
        Assert.Equal(unchecked((int)0x8007007A), ex.HResult);
    }

    [Fact]
    public void ErrorCodes() {
        Assert.Equal(unchecked((int)0x80070005), Module.uk(5));
        Assert.Equal(0, Module.uk(0));
        Assert.Equal(unchecked((int)0x80004005), Module.uk(0x80004005));

        foreach (uint error in new uint[] { 5, 0, 0x80004005 }) {
            Module.lastError = error;
            int expected = Module.uk(error);
            Assert.Equal(expected, Module.ur());
            Assert.Equal(expected, Assert.Throws<COMException>(() => Module.th()).HResult);
        }
    }

    [Fact]
    public void BuffersAndArrays() {
        byte* ci = stackalloc byte[1028];
        Assert.True(Module.tu((ATL.ci*)ci, 1024) == ci + 4);
        Module.ts((ATL.ci*)ci);
        Assert.True(Module.tu((ATL.ci*)ci, 1025) != ci + 4);
        Module.ts((ATL.ci*)ci);
        Assert.Equal(-2147024882, Assert.Throws<COMException>(() => Module.tu((ATL.ci*)ci, uint.MaxValue)).HResult);

        byte* ck = stackalloc byte[1028];
        Assert.True(Module.ua((ATL.ck*)ck, 1024) == ck + 4);
        Module.ty((ATL.ck*)ck);
        Assert.True(Module.ua((ATL.ck*)ck, 1025) != ck + 4);
        Module.ty((ATL.ck*)ck);
        Assert.Equal(-2147024882, Assert.Throws<COMException>(() => Module.ua((ATL.ck*)ck, uint.MaxValue)).HResult);

        int* array = stackalloc int[3];
        foreach (int capacity in new[] { 1, 2, 4, 4 }) {
            sbyte c = (sbyte)(97 + array[1]);
            Assert.Equal(1, Module.ug((ATL.cj*)array, &c));
            Assert.Equal(capacity, array[2]);
        }
        Assert.Equal("abcd", new string((sbyte*)array[0], 0, array[1]));
        Module.tx((ATL.cj*)array);
        Assert.Equal(new[] { 0, 0, 0 }, new[] { array[0], array[1], array[2] });

        int cm = (int)Module.malloc(4);
        Module.ul((ATL.cm*)&cm);
        Assert.Equal(0, cm);

        int head = 0;
        byte* first = (byte*)Module.uv((ATL._ATL_SAFE_ALLOCA_IMPL.q*)&head, 100);
        Assert.True(head == (int)(first - 8) && *(int*)(first - 8) == 0);
        byte* second = (byte*)Module.uv((ATL._ATL_SAFE_ALLOCA_IMPL.q*)&head, 10);
        Assert.True(head == (int)(second - 8) && *(int*)(second - 8) == (int)(first - 8));
        Module.free(first - 8);
        Module.free(second - 8);
    }

    [Fact]
    public void Helpers() {
        int* guids = stackalloc int[] { 1, 2, 3, 4, 1, 2, 3, 4, 1, 2, 3, 5 };
        Assert.Equal(1, Module.InlineIsEqualGUID((_GUID*)guids, (_GUID*)(guids + 4)));
        Assert.Equal(0, Module.InlineIsEqualGUID((_GUID*)guids, (_GUID*)(guids + 8)));

        Assert.Equal(7u, Module.vy(B("C:\\dir\\a.dll")));
        Assert.Equal(0u, Module.vy(null));
        Assert.Equal(0u, Module.vy(B("")));
        Assert.Equal(7u, Module.vy(B("C:/dir:")));

        int bstr = (int)B("text");
        Assert.True(Module.ta((ATL.CComBSTR*)&bstr) == (ushort*)bstr);
        Module.vb((ATL.CComBSTR*)&bstr);
        bstr = (int)B("dispid");
        Module.su((ATL.CComTypeInfoHolder.stringdispid*)&bstr);
    }
}
