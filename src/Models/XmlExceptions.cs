/*
 * Two message-only XmlException subclasses, so callers can catch already-encrypted and
 * not-encrypted documents apart from other XML errors.
 */
using System.Xml;

namespace Intel.My.Bootstrapper.UX.Models
{
    public class XmlAlreadyEncryptedException : XmlException
    {
        public XmlAlreadyEncryptedException(string message)
            : base(message)
        {
        }
    }

    public class XmlNotEncryptedException : XmlException
    {
        public XmlNotEncryptedException(string message)
            : base(message)
        {
        }
    }
}
