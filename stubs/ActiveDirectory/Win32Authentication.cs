// Stand-in for the Windows logon (advapi32 LogonUser) on builds that are not for Windows (see README):
// checks the password against the Active Directory stand-in and throws LogonUser's Win32 error codes.
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;

namespace in_ad_sync_worker
{
    public static class Win32Authentication
    {
        public static void AuthenticateUser(string user, string password, string domain)
        {
            using (var context = new PrincipalContext(ContextType.Domain, domain))
            {
                var account = UserPrincipal.FindByIdentity(context, user);
                if (account == null || account.Password != password)
                {
                    throw new Win32Exception(1326);
                }
                if (account.IsAccountLockedOut())
                {
                    throw new Win32Exception(1909);
                }
                if (account.Enabled == false)
                {
                    throw new Win32Exception(1331);
                }
            }
        }
    }
}
