// Stand-in for the document server's data-protection helpers: only the conversion this project
// calls. Not the server's own library.
using System.Security;

namespace Ascon.Pilot.Common.DataProtection
{
    public static class SecureStringEx
    {
        public static SecureString ConvertToSecureString(string value)
        {
            var secure = new SecureString();
            foreach (var c in value ?? string.Empty)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
    }
}
