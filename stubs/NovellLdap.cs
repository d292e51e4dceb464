// Replacement for Novell's LDAP client (Novell.Directory.Ldap, not served here): the members
// LdapDataProvider calls, handing on to System.DirectoryServices.Protocols.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Sds = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapConnection : IDisposable
    {
        public const int SCOPE_SUB = 2;

        private Sds.LdapConnection _connection;

        /// <summary>
        /// True once Connect has run, even if the server was never reached, unlike Novell, which
        /// reports a live connection.
        /// </summary>
        public bool Connected => _connection != null;

        public bool SecureSocketLayer { get; set; }

        public void Connect(string host, int port)
        {
            // Building the connection here opens no socket; the server is first contacted at Bind.
            // Novell's Connect connects at once and throws for an unreachable host.
            _connection = new Sds.LdapConnection(new Sds.LdapDirectoryIdentifier(host, port)) { AuthType = Sds.AuthType.Basic };
            _connection.SessionOptions.ProtocolVersion = 3;
            _connection.SessionOptions.SecureSocketLayer = SecureSocketLayer;
        }

        public void Bind(string dn, string passwd) => _connection.Bind(new NetworkCredential(dn, passwd));

        /// <summary>
        /// An empty attribute list asks for all user attributes.
        /// </summary>
        public LdapSearchResults Search(string @base, int scope, string filter, string[] attrs, bool typesOnly)
        {
            var request = new Sds.SearchRequest(@base, filter, (Sds.SearchScope)scope, attrs) { TypesOnly = typesOnly };
            var response = (Sds.SearchResponse)_connection.SendRequest(request);
            return new LdapSearchResults(response.Entries.Cast<Sds.SearchResultEntry>().Select(e => new LdapEntry(e)).ToList());
        }

        public void Dispose() => _connection?.Dispose();
    }

    public class LdapSearchResults : IEnumerable<LdapEntry>
    {
        private readonly List<LdapEntry> _entries;

        internal LdapSearchResults(List<LdapEntry> entries)
        {
            _entries = entries;
        }

        public IEnumerator<LdapEntry> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LdapEntry
    {
        private readonly Sds.SearchResultEntry _entry;

        internal LdapEntry(Sds.SearchResultEntry entry)
        {
            _entry = entry;
        }

        public string DN => _entry.DistinguishedName;

        public LdapAttributeSet getAttributeSet()
        {
            var set = new LdapAttributeSet();
            foreach (Sds.DirectoryAttribute attribute in _entry.Attributes.Values)
                set.Add(new LdapAttribute(attribute.Name, (string[])attribute.GetValues(typeof(string))));
            return set;
        }
    }

    public class LdapAttributeSet : ArrayList
    {
    }

    public class LdapAttribute
    {
        internal LdapAttribute(string name, string[] values)
        {
            Name = name;
            StringValueArray = values;
        }

        public string Name { get; }

        public string StringValue => StringValueArray.FirstOrDefault();

        public string[] StringValueArray { get; }
    }
}
