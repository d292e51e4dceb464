/*
 * Reads groups and users from an LDAP directory into Group and User objects. Each public query
 * first calls Connect, which opens and binds the shared connection only if it is not already
 * connected. It then runs a subtree search under the configured base DN and maps each entry's
 * attributes by their lowercased names. Distinguished-name strings are split into key/value pairs
 * by DeconstructStringAttribute, and GetDomain and GetGroupNames build on those pairs. Dispose
 * releases the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Novell.Directory.Ldap;
using RenvoVio.TorveLio.Security.Exceptions;

namespace RenvoVio.TorveLio.Security.IdentityProvider
{
    public class LdapDataProvider : IIdentityDataProvider, IDisposable
    {
        private const string CommonNameKey = "cn";
        private const string MailKey = "mail";
        private const string UidKey = "uid";
        private const string MemberOfKey = "memberof";
        private const string DomainComponentKey = "dc";
        
        private readonly LdapConnection _connection;

        private readonly LDAPConf _config;

        public LdapDataProvider(LDAPConf config)
        {
            _config = config;
            _connection = new LdapConnection();
        }

        /// <summary>
        /// Throws before any network work when the config section is missing; later calls reuse the
        /// same bound session instead of binding again.
        /// </summary>
        private void Connect()
        {
            if (_config == null)
            {
                throw new NoLdapConfingException("Please, fill LDAPConf section in config.json before doing import users.");
            }

            if (!_connection.Connected)
            {
                // Set before Connect so that it applies to the socket being opened.
                _connection.SecureSocketLayer = _config.Ssl;
                _connection.Connect(_config.Host, _config.Port);
                _connection.Bind(_config.Dn, _config.Pwd);
            }
        }

        public IEnumerable<Group> GetGroups()
        {
            Connect();
            // Matches entries whose objectClass is either group or groupOfNames; ToList enumerates
            // the search results now rather than leaving that to the caller.
            return Search("(|(objectClass=group)(objectClass=groupOfNames))").Select(entry =>
            {
                Group grp = new Group();

                foreach (LdapAttribute attribute in entry.getAttributeSet())
                {
                    // Names are lowercased so "CN" and "cn" both match; if no cn attribute exists,
                    // Name stays unset.
                    if (attribute.Name.ToLower() == CommonNameKey)
                    {
                        grp.Name = attribute.StringValue;
                    }
                }

                return grp;
            }).ToList();
        }

        public IEnumerable<User> GetUsers()
        {
            Connect();
            return Search("(objectClass=inetOrgPerson)").Select(entry =>
            {
                User user = new User
                {
                    Domain = GetDomain(entry)
                };

                foreach (LdapAttribute attribute in entry.getAttributeSet())
                {
                    switch (attribute.Name.ToLower())
                    {
                        case MailKey:
                            user.Email = attribute.StringValue;
                            break;
                        case UidKey:
                            user.Uid = attribute.StringValue;
                            break;
                        case CommonNameKey:
                            user.Name = attribute.StringValue;
                            break;
                        case MemberOfKey:
                            // memberOf can hold several values, and each value is a group DN
                            // reduced to its cn.
                            user.Groups = GetGroupNames(attribute.StringValueArray);
                            break;
                    }
                }

                return user;
            }).ToList();
        }

        /// <summary>
        /// For "cn=Admins,ou=Groups,dc=example,dc=org" this yields "Admins"; Select is lazy, so
        /// First throws InvalidOperationException only when Groups is enumerated and a value has no
        /// cn part.
        /// </summary>
        private IEnumerable<string> GetGroupNames(string[] groups)
        {
            return groups.Select(g => DeconstructStringAttribute(g)
                .First(x => x.Key == CommonNameKey).Value);
        }

        private string GetDomain(LdapEntry entry)
        {
            // For DN "uid=jdoe,ou=People,dc=example,dc=org" this returns "example.org", and it
            // returns an empty string when the DN has no dc parts.
            return string.Join('.', DeconstructStringAttribute(entry.DN)
                .Where(x => x.Key == DomainComponentKey)
                .Select(x => x.Value));
        }

        private IEnumerable<KeyValuePair<string, string>> DeconstructStringAttribute(string attr)
        {
            // The split skips commas preceded by a backslash, so "cn=Smith\, John,dc=org" yields
            // ("cn","Smith, John") and ("dc","org") once "\," is unescaped. Keys are lowercased
            // and values keep their case.
            return Regex.Split(attr, @"(?<!\\),")
                .Select(x =>
                {
                    string[] pair = x.Split('=');
                    return new KeyValuePair<string, string>(pair[0].ToLower(), pair[1].Replace("\\,", ","));
                });
        }

        /// <summary>
        /// An empty attribute list asks the server for all user attributes, and false requests
        /// values as well as attribute types.
        /// </summary>
        private LdapSearchResults Search(string filter) => _connection.Search(_config.DistinguishedName,
            LdapConnection.SCOPE_SUB,
            filter,
            new string[0],
            false);

        #region IDisposable Support
        protected bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (_disposed)
                return;

            // The connection is disposed only on the explicit Dispose path.
            if (disposing)
            {
                _connection.Dispose();
            }

            _disposed = true;
        }
        #endregion
    }
}
