// Stand-in for the platform core's security tables (RenvoVio.TorveLio.Core.Metadata.DbObjects, the
// maker's own library, not here), kept in the in-memory tables of DbObject. A user's roles are role
// names on the user; a SecurityPermission row grants a group code and permission code to a role.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core.ORM;

namespace RenvoVio.TorveLio.Core.Metadata.DbObjects
{
    /// <summary>
    /// A list read when asked for.
    /// </summary>
    public class LazyList<T>
    {
        private readonly Func<List<T>> _load;

        public LazyList(Func<List<T>> load)
        {
            _load = load;
        }

        public List<T> Value => _load();

        public Task<List<T>> AsyncValue => Task.FromResult(_load());
    }

    public class SecurityUser : DbObject<SecurityUser>
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public bool IsLocked { get; set; }
        public string Localization { get; set; }
        public string Timezone { get; set; }
        public bool IsRTL { get; set; }
        public string Theme { get; set; }
        /// <summary>
        /// The directory's id of an imported user; empty for a local user.
        /// </summary>
        public string ExternalId { get; set; }
        public List<string> RoleNames { get; set; } = new List<string>();

        public LazyList<string> Roles => new LazyList<string>(() => RoleNames.ToList());

        /// <summary>
        /// The names of the groups the user is linked to.
        /// </summary>
        public LazyList<string> Groups => new LazyList<string>(() =>
            SecurityGroupToSecurityUser.SelectByUser(Id).Result.Select(g => g.SecurityGroupName).ToList());

        public static async Task<SecurityCredential> GetCredentialByLogin(string login) =>
            (await SecurityCredential.SelectAsync(Filter.And.Equal(login, nameof(SecurityCredential.Login)))).FirstOrDefault();

        public static async Task<IEnumerable<SecurityCredential>> GetCredentialByUserId(Guid userId) =>
            await SecurityCredential.SelectAsync(Filter.And.Equal(userId, nameof(SecurityCredential.SecurityUserId)));

        public static async Task<SecurityUser> SelectByPrincipal(string login)
        {
            var credential = await GetCredentialByLogin(login);
            return credential == null ? null : await SelectByKey(credential.SecurityUserId);
        }

        public static async Task<SecurityUser> SelectByExternalProvider(string provider, string userId)
        {
            var credential = (await SecurityCredential.SelectAsync(Filter.And
                .Equal(provider, nameof(SecurityCredential.ExternalProviderName))
                .Equal(userId, nameof(SecurityCredential.Login)))).FirstOrDefault();
            return credential == null ? null : await SelectByKey(credential.SecurityUserId);
        }

        public static async Task<bool> CheckPermission(Guid userId, string groupCode, string permissionCode, bool defaultIfPermissionNotExists)
        {
            var user = await SelectByKey(userId);
            return await CheckPermission(user?.RoleNames ?? new List<string>(), groupCode, permissionCode, defaultIfPermissionNotExists);
        }

        public static Task<bool> CheckPermission(string roleName, string groupCode, string permissionCode, bool defaultIfPermissionNotExists) =>
            CheckPermission(new List<string> { roleName }, groupCode, permissionCode, defaultIfPermissionNotExists);

        /// <summary>
        /// True when a grant of the group and permission names one of the roles; the default when
        /// no grant names that group and permission at all.
        /// </summary>
        private static async Task<bool> CheckPermission(List<string> roles, string groupCode, string permissionCode, bool defaultIfPermissionNotExists)
        {
            var grants = await SecurityPermission.SelectAsync(Filter.And
                .Equal(groupCode, nameof(SecurityPermission.GroupCode))
                .Equal(permissionCode, nameof(SecurityPermission.PermissionCode)));
            return grants.Count == 0 ? defaultIfPermissionNotExists : grants.Any(g => roles.Contains(g.RoleName));
        }
    }

    public class SecurityCredential : DbObject<SecurityCredential>
    {
        public static class AuthType
        {
            public const byte Classic = 0;
            public const byte AD = 1;
        }

        public string Login { get; set; }
        public Guid SecurityUserId { get; set; }
        public byte AuthenticationType { get; set; }
        public string PasswordHash { get; set; }
        public string PasswordSalt { get; set; }
        public string ExternalProviderName { get; set; }
    }

    public class SecurityGroup : DbObject<SecurityGroup>
    {
        public string Name { get; set; }
        public bool IsSyncWithDomainGroup { get; set; }
    }

    public class SecurityGroupToSecurityUser : DbObject<SecurityGroupToSecurityUser>
    {
        public Guid SecurityUserId { get; set; }
        public Guid SecurityGroupId { get; set; }
        /// <summary>
        /// Filled by SelectByUser, not stored.
        /// </summary>
        public string SecurityGroupName { get; set; }

        /// <summary>
        /// The user's links to groups that exist, with the group names.
        /// </summary>
        public static async Task<List<SecurityGroupToSecurityUser>> SelectByUser(Guid userId)
        {
            var groups = await SecurityGroup.SelectAsync();
            var links = await SelectAsync(Filter.And.Equal(userId, nameof(SecurityUserId)));
            return links.Join(groups, l => l.SecurityGroupId, g => g.Id, (l, g) =>
            {
                l.SecurityGroupName = g.Name;
                return l;
            }).ToList();
        }
    }

    public class SecurityPermission : DbObject<SecurityPermission>
    {
        public string RoleName { get; set; }
        public string GroupCode { get; set; }
        public string PermissionCode { get; set; }
    }
}
