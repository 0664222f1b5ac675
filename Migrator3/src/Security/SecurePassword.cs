using System.Security;

namespace Migrator3.Security
{
    /// <summary>
    /// The scheduler's password encryption under the web app's name, so both parts read each
    /// other's ciphertext.
    /// </summary>
    public class SecurePassword : Migrator_Scheduler.Security.SecurePassword
    {
        public SecureString GetSecurePasswordString(string password)
        {
            var secure = new SecureString();
            foreach (char c in password)
            {
                secure.AppendChar(c);
            }
            return secure;
        }
    }
}
