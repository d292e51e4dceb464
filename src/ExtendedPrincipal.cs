/*
 * Pairs an identity holding a name, an authentication flag and a role list with a principal that
 * answers role checks from that list. The principal reads roles only through the identity's Roles
 * property, which builds a new list from the stored sequence on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using RenvoVio.TorveLio.Core.Security;

namespace RenvoVio.TorveLio.Security
{
    public sealed class ExtendedIdentity : IIdentity
    {
        private readonly bool _isAuthenticated;
        private readonly string _name;
        /// <summary>
        /// Not readonly, so code in this assembly can replace the sequence, and Roles reflects the
        /// replacement on its next read.
        /// </summary>
        internal IEnumerable<string> _roles;

        internal ExtendedIdentity(string name, bool isAuthenticated, IEnumerable<string> roles)
        {
            this._name = name;
            this._isAuthenticated = isAuthenticated;
            this._roles = roles;
        }

        /// <summary>
        /// A null role sequence makes ToList throw ArgumentNullException.
        /// </summary>
        internal IEnumerable<string> Roles => this._roles.ToList();

        public string Name => this._name;

        public string AuthenticationType { get; set; }

        public bool IsAuthenticated => this._isAuthenticated;
    }

    public sealed class ExtendedPrincipal : IPrincipal
    {
        private readonly ExtendedIdentity _identity;

        public ExtendedPrincipal(ExtendedIdentity identity)
        {
            this._identity = identity;
        }

        public ExtendedIdentity ExtendedIdentity => this._identity;

        public bool IsInRole(string role)
        {
            // Comparison uses string equality, so it is case-sensitive, and it counts every match
            // instead of stopping at the first one.
            return this.GetAllUserRoles().Count(p => p == role) > 0;
        }

        public IIdentity Identity => _identity;

        public IEnumerable<string> GetAllUserRoles()
        {
            return this._identity.Roles;
        }
    }
}
