// Stand-in for the outside EasyMail SMTP library, which no registry serves: only the members the
// module calls. The message is only held, never sent.
namespace Quiksoft.EasyMail.SMTP {
    public enum RecipientType { To, CC, BCC }

    public class Address {
        public string Email;
        public string Name;
    }

    public class Recipient : Address {
        public RecipientType Type;
    }

    public class RecipientList : System.Collections.Generic.List<Recipient> {
        public void Add(string email, string name, RecipientType type) {
            Add(new Recipient { Email = email, Name = name, Type = type });
        }
    }

    public class EmailMessage {
        public string Subject;
        public Address From = new Address();
        public RecipientList Recipients = new RecipientList();
    }

    public class BodyPart {
        public string Body;
    }
}
