/*
 * Plain mutable LDAP connection settings; AutoSyncTimer is nullable so it can stay unset, while an
 * unset Port is zero.
 */
namespace RenvoVio.TorveLio.Security.IdentityProvider
{
    public class LDAPConf
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Dn { get; set; }
        public string Pwd { get; set; }
        public string DistinguishedName { get; set; }
        public bool Ssl { get; set; }
        public int? AutoSyncTimer { get; set; }
    }
}
