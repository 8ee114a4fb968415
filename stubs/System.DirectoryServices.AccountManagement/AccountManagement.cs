// Stand-in for System.DirectoryServices.AccountManagement (Windows only): this machine's accounts, read from /etc/passwd and /etc/group.
namespace System.DirectoryServices.AccountManagement {
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The kind of account store; only this machine's.
    /// </summary>
    public enum ContextType { Machine }

    /// <summary>
    /// The account store of a machine.
    /// </summary>
    public class PrincipalContext {
        public PrincipalContext(ContextType contextType, string name) {
        }
    }

    /// <summary>
    /// A user or group account.
    /// </summary>
    public class Principal {
        public string Name { get; internal set; }
    }

    /// <summary>
    /// The accounts a search found.
    /// </summary>
    public class PrincipalSearchResult<T> : IEnumerable<T> {
        readonly IEnumerable<T> items;

        internal PrincipalSearchResult(IEnumerable<T> items) {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A user account of /etc/passwd.
    /// </summary>
    public class UserPrincipal : Principal {
        string sGid;

        /// <summary>
        /// The user named sName, or null when /etc/passwd has none.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string sName) {
            string[] f = Read("/etc/passwd").FirstOrDefault(p => p[0] == sName);
            return f == null ? null : new UserPrincipal { Name = f[0], sGid = f[3] };
        }

        /// <summary>
        /// The user's primary group and every group of /etc/group that lists the user.
        /// </summary>
        public PrincipalSearchResult<Principal> GetGroups() {
            return new PrincipalSearchResult<Principal>(Read("/etc/group")
                .Where(g => g[2] == sGid || g[3].Split(',').Contains(Name))
                .Select(g => new Principal { Name = g[0] }).ToList());
        }

        static IEnumerable<string[]> Read(string sPath) {
            return File.ReadAllLines(sPath).Select(l => l.Split(':')).Where(f => f.Length > 3);
        }
    }
}
