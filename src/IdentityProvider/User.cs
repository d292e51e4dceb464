/*
 * User data with group names and a domain-qualified login.
 */
using System.Collections.Generic;

namespace RenvoVio.TorveLio.Security.IdentityProvider
{
    public class User
    {
        public string Email { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Recomputed per read: Domain "corp", Uid "jdoe" gives corp\jdoe.
        /// </summary>
        public string Login => Domain + "\\" + Uid;
        public string Domain { get; set; }
        public IEnumerable<string> Groups { get; set; } = new List<string>();
    }
}
