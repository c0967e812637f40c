// Stand-in for Active Directory on builds that are not for Windows (see README): the members of
// System.DirectoryServices.AccountManagement that Worker.cs calls, over a directory read from the
// JSON file that the environment variable AD_DIRECTORY names.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    public class PrincipalContext : IDisposable
    {
        internal readonly string Name;
        internal readonly DirectoryDomain Directory;

        public PrincipalContext(ContextType contextType, string name)
        {
            var domains = JsonSerializer.Deserialize<Dictionary<string, DirectoryDomain>>(File.ReadAllText(Environment.GetEnvironmentVariable("AD_DIRECTORY")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            Name = name;
            Directory = domains.FirstOrDefault(d => string.Equals(d.Key, name, StringComparison.OrdinalIgnoreCase)).Value
                ?? throw new InvalidOperationException("The server could not be contacted: " + name);
        }

        public void Dispose()
        {
        }
    }

    internal class DirectoryDomain
    {
        public List<UserPrincipal> Users { get; set; } = new List<UserPrincipal>();
        public List<GroupPrincipal> Groups { get; set; } = new List<GroupPrincipal>();
    }

    public class Principal
    {
        internal PrincipalContext Context;

        public string SamAccountName { get; set; }
        public string Name { get; set; }
        public Guid? Guid { get; set; }
        public string StructuralObjectClass => this is UserPrincipal ? "user" : "group";

        /// <summary>
        /// The real method returns a DirectoryEntry carrying every attribute of the object; this
        /// one fills only memberOf, built from the stored group names, for example
        /// CN=Staff,DC=example,DC=local, and leaves memberOf out when the account is in no group.
        /// </summary>
        public object GetUnderlyingObject()
        {
            var entry = new DirectoryEntry();
            var memberOf = Context.Directory.Groups.Where(g => g.Members.Contains(SamAccountName, StringComparer.OrdinalIgnoreCase))
                .Select(g => (object)("CN=" + g.Name + ",DC=" + Context.Name.Replace(".", ",DC="))).ToArray();
            if (memberOf.Length > 0)
            {
                entry.Properties["memberOf"] = memberOf;
            }
            return entry;
        }

        internal static T Find<T>(PrincipalContext context, IEnumerable<T> principals, string identityValue) where T : Principal
        {
            // Matches only the stored account name, or Name when that is null, ignoring case,
            // whereas the real FindByIdentity also accepts forms such as a GUID or a distinguished
            // name.
            var principal = principals.FirstOrDefault(p => string.Equals(p.SamAccountName ?? p.Name, identityValue, StringComparison.OrdinalIgnoreCase));
            if (principal != null)
            {
                principal.Context = context;
            }
            return principal;
        }
    }

    public class UserPrincipal : Principal
    {
        public string Password { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string EmailAddress { get; set; }
        public bool? Enabled { get; set; }
        public bool LockedOut { get; set; }

        public bool IsAccountLockedOut() => LockedOut;

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Find(context, context.Directory.Users, identityValue);
    }

    public class GroupPrincipal : Principal
    {
        public List<string> Members { get; set; } = new List<string>();

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Find(context, context.Directory.Groups, identityValue);

        public IEnumerable<Principal> GetMembers() => Members.Select(m => UserPrincipal.FindByIdentity(Context, m)).Where(u => u != null);
    }
}

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        public PropertyCollection Properties { get; } = new PropertyCollection();
    }

    public class PropertyCollection : Collections.Generic.Dictionary<string, object[]>
    {
        public PropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public bool Contains(string propertyName) => ContainsKey(propertyName);
    }
}
