// Stand-in for System.DirectoryServices.AccountManagement, the Windows user directory, which Mono does not ship.
// It holds only what the service calls: the user running the process, and its display name taken as it stands
// from the full-name field (up to the first comma) of that user's line in /etc/passwd.
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal
    {
        public string DisplayName { get; private set; }

        public static UserPrincipal Current
        {
            get
            {
                string[] fields = File.ReadAllLines("/etc/passwd").Select(line => line.Split(':')).First(line => line[0] == Environment.UserName);
                return new UserPrincipal { DisplayName = fields[4].Split(',')[0] };
            }
        }
    }
}
