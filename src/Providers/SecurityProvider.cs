/*
 * Cookie-based security provider. The current user comes from the request principal's name and is
 * cached per request in HttpContext.Items. Each lookup is checked against the licensed user count,
 * and a query parameter can switch on impersonation. Passwords are checked against a salted hash
 * or a Windows domain logon. Form and code-action permissions are checked for the operating user.
 * Sign-in and sign-out use the "Cookies" scheme, and an optional LDAP configuration enables
 * directory import and a scheduled sync job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using RenvoVio.TorveLio.Core;
using RenvoVio.TorveLio.Core.License;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Core.ORM;
using RenvoVio.TorveLio.Core.Security;
using RenvoVio.TorveLio.Core.Utils;
using RenvoVio.TorveLio.Security.IdentityProvider;
using RenvoVio.TorveLio.Security.Native;

namespace RenvoVio.TorveLio.Security.Providers
{
    [Obsolete("Use DefaultSecurityProvider")]
    public class SecurityProvider : ISecurityProvider
    {
        #region constructors and properties
        private readonly IHttpContextAccessor _accessor;
        private LDAPConf _ldapConfig;

        /// <summary>
        /// When LDAP config has AutoSyncTimer, any existing "SecurityProvider" job is deleted and
        /// then started again, so building another instance replaces the job. Both calls block on
        /// Wait.
        /// </summary>
        public SecurityProvider(IHttpContextAccessor accessor, LDAPConf ldapConfig = null)
        {
            _accessor = accessor;
            _ldapConfig = ldapConfig;
            if (_ldapConfig != null)
            {
                if (_ldapConfig.AutoSyncTimer != null)
                {
                    TorveLioRuntime.DeleteJob("SecurityProvider").Wait();
                    TorveLioRuntime.StartJob("SecurityProvider", _ldapConfig.AutoSyncTimer.Value, typeof(DirectoryAccessImportJob)).Wait();
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns null for a missing or locked user and blocks on the database call.
        /// </summary>
        public User GetUserById(Guid id)
        {
            var user = DbObject<RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser>.SelectByKey(id).Result;
            
            if (user == null || user.IsLocked)
            {
                return null;
            }
            
            return CreateUser(user);
        }

        public bool IsHttpContextNull => _accessor.HttpContext == null;

        /// <summary>
        /// Blocks on the async lookup, and each read repeats the license count query.
        /// </summary>
        public User CurrentUser => GetCurrentUserAsync().Result;

        public async Task<User> GetCurrentUserAsync()
        {
            // An unauthenticated request returns null before the license check runs.
            if (_accessor.HttpContext == null || _accessor.HttpContext.User.Identity.Name == null)
            {
                return null;
            }
            
            

            // A limit of zero or less means no cap. With a limit of 10, a count of 11 throws and a
            // count of 10 passes. The count runs on every call, cached or not.
            var maxNumberOfUsers = Licensing.GetLicenseRestrictions<TorveLioRestrictions>().MaxNumberOfUsers;
            
            if (maxNumberOfUsers > 0)
            {
                var userCount =  await DbObject<RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser>.GetCountAsync();
                if (userCount > maxNumberOfUsers)
                {
                    throw new LicenseException("users", maxNumberOfUsers, userCount);
                }
            }

            var item = "CurrentUser";
            
            // The built User is cached for the request. A missing or locked user is not cached, so
            // later calls in the same request query again.
            if (_accessor.HttpContext.Items[item] == null)
            {
                var u = await RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser.SelectByPrincipal(_accessor.HttpContext.User.Identity.Name);

                if (u != null && !u.IsLocked)
                {
                    _accessor.HttpContext.Items.Add(item, CreateUser(u));
                }
                else
                {
                    return null;
                }
            }

            var result = (User)_accessor.HttpContext.Items[item];
            

            var impersonatedUserIdName = "impersonatedUserId";


            // Impersonation applies only when the query has "impersonatedUserId" and the cached
            // user has none set yet. Changes go to the cached object, so they last for the rest of
            // the request.
            if (result != null && _accessor.HttpContext != null && _accessor.HttpContext.Request != null && _accessor.HttpContext.Request.Query.ContainsKey(impersonatedUserIdName))
            {
                if (result.ImpersonatedUserId == null && _accessor.HttpContext.Request.Query.ContainsKey(impersonatedUserIdName))
                {
                    var impUserIdStr = (string) _accessor.HttpContext.Request.Query[impersonatedUserIdName];

                    // If the id parses but matches no user, ImpersonatedUserId is still set, the
                    // name becomes null and the roles stay unchanged.
                    if (Guid.TryParse(impUserIdStr, out var impUserId))
                    {
                        var impUser = await DbObject<RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser>.SelectByKey(impUserId);

                        result.ImpersonatedUserName = impUser?.Name;
                        
                        if (impUser != null)
                        {
                            var rolesGuids = await impUser.Roles.AsyncValue;
                            if (rolesGuids != null)
                            {
                                result.ImpersonatedUserRoles = rolesGuids;
                            }
                        }
                        
                        // Set after the name and roles, so a later call in the same request sees
                        // it and skips this block.
                        result.ImpersonatedUserId = impUserId;
                    }
                    else
                    {
                        result.ImpersonatedUserId = null;
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Copies profile fields and turns role and group ids into strings. Null role or group
        /// values become empty lists, so callers never get null lists.
        /// </summary>
        private static User CreateUser(RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser securityUser)
        {
            var result = new User(securityUser.Id, securityUser.Name)
            {
                IsLocked = securityUser.IsLocked,
                Email = securityUser.Email,
                Localization = securityUser.Localization,
                Timezone = securityUser.Timezone,
                IsRTL = securityUser.IsRTL,
                Theme = securityUser.Theme
            };


            if (securityUser.Roles.Value != null)
            {
                result.Roles = securityUser.Roles.Value.Select(c => c.ToString()).ToList();
            }
            else
            {
                result.Roles = new List<string>();
            }

            if (securityUser.Groups.Value != null)
            {
                result.Groups = securityUser.Groups.Value.Select(c => c.ToString()).ToList();
            }
            else
            {
                result.Groups = new List<string>();
            }
            return result;
        }

        public bool CheckPermission(string group, string permission)
        {
            // CurrentUser is read twice, and the second read hits the per-request cache.
            if (CurrentUser == null)
                return false;
            return CheckPermission(CurrentUser.Id, group, permission);
        }

        #pragma warning disable 618
        public virtual bool CheckPermission(Guid userId, string groupPermissionCode, string permissionCode)
        {
            return RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser.CheckPermission(userId, groupPermissionCode, permissionCode, false).Result;
        }
        #pragma warning restore 618

        /// <summary>
        /// The login must have a credential, the password must match it, and the owning user must
        /// exist and be unlocked.
        /// </summary>
        public async Task<bool> ValidateUserByLoginAsync(string login, string password)
        {
            var securityCredential = await RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser.GetCredentialByLogin(login);

            if (securityCredential == null)
            {
                return false;
            }

            if (ValidateCredential(securityCredential, password))
            {
                var securityUser = await DbObject<RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser>.SelectByKey(securityCredential.SecurityUserId);
                if (securityUser != null && !securityUser.IsLocked)
                {
                    return true;
                }
            }

            return false;
        }

        public bool ValidateUserByUserId(Guid userId, string password)
        {
            // True if any of the user's credentials accepts the password. No credentials gives
            // false.
            return RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser.GetCredentialByUserId(userId).Result.Any(credential => ValidateCredential(credential, password));
        }

        private bool ValidateCredential(RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityCredential credential, string password)
        {
            var result = false;
            // Authentication types other than Classic and AD fall through and give false.
            switch (credential.AuthenticationType)
            {
                case SecurityCredential.AuthType.Classic:
                    if (credential.PasswordSalt == null || credential.PasswordHash == null)
                    {
                        result = false;
                    }
                    else
                    {
                        // The password is hashed with the stored salt and compared as a string. A
                        // missing salt or hash fails.
                        result = HashHelper.GenerateStringHash(password, credential.PasswordSalt) == credential.PasswordHash;
                    }
                    break;
                case SecurityCredential.AuthType.AD:

                    var userToken = IntPtr.Zero;
                    try
                    {
                        // The login must have exactly two parts: "CORP\ann" gives domain CORP and
                        // user ann, while "ann" or "a\b\c" returns false.
                        var loginSplit = credential.Login.Split('\\');
                        if (loginSplit.Count() != 2)
                        {
                            return false;
                        }

                        var userName = loginSplit[1];
                        var domain = loginSplit[0];
                        userToken = NativeMethods.LogonUser(userName, password, domain);
                        result = userToken != IntPtr.Zero;
                    }
                    finally
                    {
                        // Runs on every exit from the try, including the early return and a zero
                        // handle.
                        NativeMethods.CloseHandle(userToken);
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns the first credential of an unlocked user, or null if the user is locked, missing
        /// or has no credentials.
        /// </summary>
        public RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityCredential GetCredential(Guid userId)
        {
            var securityUser = DbObject<RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser>.SelectByKey(userId).Result;
            if (securityUser != null && !securityUser.IsLocked)
            {
                var cl = DbObject<RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityCredential>.SelectAsync(Filter.And.Equal(userId, "SecurityUserId")).Result;
                if (cl.Count > 0)
                {
                    return cl[0];
                }
            }

            return null;
        }

        [Obsolete("Will be removed at 2.1 version. Use SignIn method")]
        public Task AuthorizeAsync(string login, bool remember)
        {
            return SignInAsync(login, remember);
        }

        #pragma warning restore

        /// <summary>
        /// With remember true the auth cookie is persistent. An unknown login throws from
        /// GetClaimsPrincipalAsync.
        /// </summary>
        public async Task SignInAsync(string login, bool remember)
        {
            var claimsPrincipal = await GetClaimsPrincipalAsync(login);
            await _accessor.HttpContext.SignInAsync("Cookies", claimsPrincipal, new AuthenticationProperties
            {
                IsPersistent = remember
            });
        }

        public async Task SignOutAsync()
        {
            await _accessor.HttpContext.SignOutAsync("Cookies");
        }

        /// <summary>
        /// Sets the principal for the current request only and issues no cookie.
        /// </summary>
        public async Task AuthenticateAsync(string login)
        {
            var claimsPrincipal = await GetClaimsPrincipalAsync(login);
            _accessor.HttpContext.User = claimsPrincipal;
        }

        public async Task<bool> CheckFormPermissionAsync(string formName, string permissionName)
        {
            var form = TorveLioRuntime.Metadata.GetForm(formName);
            if (form == null)
            {
                throw new Exception("This form is not found!");
            }
            return await CheckFormPermissionAsync(form, permissionName);
        }
        
        public async Task<bool> CheckFormPermissionAsync(Core.Metadata.Form form, string permissionCode)
        {
            // A null form or a form with no security group is allowed without a user lookup.
            var result = string.IsNullOrEmpty(form?.SecurityGroup);

            if (!result)
            {
                var user = await GetCurrentUserAsync();
                // Checked for the operation user id, so an impersonated user's rights apply when
                // set.
                result = user != null && await RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser.CheckPermission(user.GetOperationUserId(), form.SecurityGroup, permissionCode, false);
            }

            return result;
        }

        public bool CheckAnonymousFormAccess(Core.Metadata.Form form)
        {
            var loginFormException = form.Name.ToLower() == "login";
            // The non-short-circuit | is used: access is granted to a non-anonymous current user,
            // to a form named "login" in any case, or to an anonymous form. With no current user,
            // the first test is false.
            return (CurrentUser?.IsAnonymous == false | loginFormException) || form.IsAnonymous;
        }

        public async Task<bool> CheckCodeActionPermissionAsync(string name, bool defaultIfPermissionNotExists)
        {
            var user = await GetCurrentUserAsync();
            // Checks the "Execute" permission in the group given by name. The default value
            // applies when that permission is not defined.
            return user != null && await RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser
                .CheckPermission(user.GetOperationUserId(), name, "Execute", defaultIfPermissionNotExists)
                .ConfigureAwait(false);
        }

        public virtual bool IsAvailableDirectoryAccessImport()
        {
            return _ldapConfig != null;
        }

        public virtual async Task<ImportDirectoryAccessResult> ImportDirectoryAccessAsync()
        {
            // The LDAP provider is disposed once the import finishes.
            using (var provider = new LdapDataProvider(_ldapConfig))
            {
                var directoryAccessSync = new DirectoryAccessSync(provider);
                return await directoryAccessSync.ImportAsync();
            }
        }
        
        public Task<IEnumerable<ExternalLoginProviderInfo>> GetExternalProvidersAsync()
        {
            // Returns an empty list, so this provider offers no external logins.
            return Task.FromResult(new List<ExternalLoginProviderInfo>().AsEnumerable());
        }

        public bool CheckAnonymousFormAccess(string formName)
        {
            var form = TorveLioRuntime.Metadata.GetForm(formName);
            if (form == null)
            {
                throw new Exception("This form is not found!");
            }
            
            return CheckAnonymousFormAccess(form);
        }

        /// <summary>
        /// Builds a principal whose name claim is the login and whose Sid claim is the security
        /// user id. It throws when the login has no credential.
        /// </summary>
        private static async Task<ClaimsPrincipal> GetClaimsPrincipalAsync(string login)
        {
            var securityCredential = await RenvoVio.TorveLio.Core.Metadata.DbObjects.SecurityUser.GetCredentialByLogin(login);

            if (securityCredential == null)
            {
                throw new Exception("Can't find credentials for login " + login);
            }

            return new ClaimsPrincipal(new ClaimsIdentity(new List<Claim>
            {
                new Claim(ClaimTypes.Name, login),
                new Claim(ClaimTypes.Sid, securityCredential.SecurityUserId.ToString())
            }, "ApplicationCookie", ClaimTypes.Name, ClaimTypes.Role));
        }
    }
}
