/*
 * Composes one message from six arguments and prints it back. The arguments become BSTRs that are
 * passed to the setters and freed once the setters return. Subject and body come back as new
 * BSTRs, which this code also frees. The sender and recipients are read straight from the managed
 * EmailMessage that the object holds.
 */
using System;
using System.Runtime.InteropServices;

// Does the COM host's part: loads the module, creates a message object, composes it from the
// command line, reads it back through the object and destroys it.
// Usage: Example SUBJECT BODY "Name <sender>" "Name <to>" "Name <cc>" "Name <bcc>"
static class Example {
    unsafe static int Main(string[] args) {
        if (args.Length != 6) {
            Console.Error.WriteLine("usage: Example SUBJECT BODY \"Name <sender>\" \"Name <to>\" \"Name <cc>\" \"Name <bcc>\"");
            return 2;
        }
        // Reason 1 is process attach. A 0 result means the module refused to load, and it is
        // reported as exit code 1, apart from the usage error 2.
        if (Module.DllMain(null, 1, null) == 0)
            return 1;

        void* pv;
        _GUID iid = default(_GUID);
        Module.CreateInstance(null, &iid, &pv);
        CEmailMessage* e = (CEmailMessage*)pv;

        // Slots 0 and 1 hold the subject and body. Each address argument i from 2 to 5 fills slot
        // 2i-2 with the name and slot 2i-1 with the address, so the sender takes slots 2-3, To
        // 4-5, CC 6-7 and BCC 8-9.
        IntPtr[] bstrs = new IntPtr[10];
        bstrs[0] = Marshal.StringToBSTR(args[0]);
        bstrs[1] = Marshal.StringToBSTR(args[1]);
        for (int i = 2; i < 6; i++) {
            string[] parts = args[i].Split('<', '>');
            bstrs[2 * i - 2] = Marshal.StringToBSTR(parts[0].Trim());
            bstrs[2 * i - 1] = Marshal.StringToBSTR(parts[1]);
        }
        Module.SetSubject(e, (ushort*)bstrs[0]);
        Module.SetBody(e, (ushort*)bstrs[1]);
        Module.SetFrom(e, (ushort*)bstrs[2], (ushort*)bstrs[3]);
        Module.AddTo(e, (ushort*)bstrs[4], (ushort*)bstrs[5]);
        Module.AddCC(e, (ushort*)bstrs[6], (ushort*)bstrs[7]);
        Module.AddBCC(e, (ushort*)bstrs[8], (ushort*)bstrs[9]);
        foreach (IntPtr b in bstrs)
            Marshal.FreeBSTR(b);

        ushort* text;
        Module.GetSubject(e, &text);
        Console.WriteLine("Subject: " + Marshal.PtrToStringBSTR((IntPtr)text));
        Marshal.FreeBSTR((IntPtr)text);
        Module.GetBody(e, &text);
        Console.WriteLine("Body: " + Marshal.PtrToStringBSTR((IntPtr)text));
        Marshal.FreeBSTR((IntPtr)text);
        // Offset 16 is the slot that CreateObject fills with the GCHandle of the EmailMessage.
        Quiksoft.EasyMail.SMTP.EmailMessage msg = Module.GetEmailMessage((EmailMessageRoot*)((byte*)e + 16));
        Console.WriteLine("From: {0} <{1}>", msg.From.Name, msg.From.Email);
        foreach (Quiksoft.EasyMail.SMTP.Recipient r in msg.Recipients)
            Console.WriteLine("{0}: {1} <{2}>", r.Type, r.Name, r.Email);

        // The object's block is returned with free only after DestroyObject. Detach (reason 0)
        // comes last.
        Module.DestroyObject((ATL.at*)e);
        Module.free(e);
        Module.DllMain(null, 0, null);
        return 0;
    }
}
