// Stand-in for the platform core's security contracts (RenvoVio.TorveLio.Core.Security, the maker's
// own library, not here): the provider interface both providers implement, the user and the
// directory import results.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core.Metadata;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;

namespace RenvoVio.TorveLio.Core.Security
{
    public interface ISecurityProvider
    {
        User GetUserById(Guid id);
        bool IsHttpContextNull { get; }
        User CurrentUser { get; }
        Task<User> GetCurrentUserAsync();
        bool CheckPermission(string group, string permission);
        bool CheckPermission(Guid userId, string groupPermissionCode, string permissionCode);
        Task<bool> ValidateUserByLoginAsync(string login, string password);
        bool ValidateUserByUserId(Guid userId, string password);
        SecurityCredential GetCredential(Guid userId);
        Task AuthorizeAsync(string login, bool remember);
        Task SignInAsync(string login, bool remember);
        Task SignOutAsync();
        Task AuthenticateAsync(string login);
        Task<bool> CheckFormPermissionAsync(string formName, string permissionName);
        Task<bool> CheckFormPermissionAsync(Form form, string permissionCode);
        bool CheckAnonymousFormAccess(string formName);
        bool CheckAnonymousFormAccess(Form form);
        Task<bool> CheckCodeActionPermissionAsync(string name, bool defaultIfPermissionNotExists);
        bool IsAvailableDirectoryAccessImport();
        Task<ImportDirectoryAccessResult> ImportDirectoryAccessAsync();
        Task<IEnumerable<ExternalLoginProviderInfo>> GetExternalProvidersAsync();
    }

    public class User
    {
        public User(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// A new anonymous user each time; its Id is empty.
        /// </summary>
        public static User Anonymous => new User(Guid.Empty, "Anonymous");

        public Guid Id { get; }
        public string Name { get; }
        public bool IsAnonymous => Id == Guid.Empty;
        public bool IsLocked { get; set; }
        public string Email { get; set; }
        public string Localization { get; set; }
        public string Timezone { get; set; }
        public bool IsRTL { get; set; }
        public string Theme { get; set; }
        public IEnumerable<string> Roles { get; set; } = new List<string>();
        public IEnumerable<string> Groups { get; set; } = new List<string>();
        public Guid? ImpersonatedUserId { get; set; }
        public string ImpersonatedUserName { get; set; }
        public IEnumerable<string> ImpersonatedUserRoles { get; set; }

        /// <summary>
        /// The user an operation acts for: the impersonated one when set.
        /// </summary>
        public Guid GetOperationUserId() => ImpersonatedUserId ?? Id;
    }

    public class ExternalLoginProviderInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    public class ImportDirectoryAccessResult
    {
        public ImportDirectoryAccessGroupResult GroupResult { get; set; }
        public ImportDirectoryAccessUserResult UserResult { get; set; }
    }

    public class ImportDirectoryAccessGroupResult
    {
        public int Returned { get; set; }
        public int Added { get; set; }
        public int Deleted { get; set; }
        public List<string> DuplicateNames { get; set; } = new List<string>();
    }

    public class ImportDirectoryAccessUserResult
    {
        public int Returned { get; set; }
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Locked { get; set; }
        public List<string> DuplicateCredentials { get; set; } = new List<string>();
    }

    /// <summary>
    /// The timed directory import.
    /// </summary>
    public class DirectoryAccessImportJob : IJob
    {
        public Task ExecuteAsync() => TorveLioRuntime.Security.ImportDirectoryAccessAsync();
    }
}
