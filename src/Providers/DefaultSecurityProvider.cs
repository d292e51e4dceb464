/*
 * Resolves the user for the current HTTP request from its "sub" claim and caches the built user in
 * the request's Items, and lets an impersonatedUserId query parameter attach another user's name
 * and roles. Passwords are checked against a salted hash or through a native Windows logon for
 * domain-qualified logins. Login and logout raise IdentityServer events, and sign-in and sign-out
 * go through ASP.NET Core authentication. Form and code-action checks combine anonymous-access
 * rules with stored permission lookups. Several synchronous members block on tasks through .Result
 * or Wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4;
using IdentityServer4.Events;
using IdentityServer4.Extensions;
using IdentityServer4.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using RenvoVio.TorveLio.Core;
using RenvoVio.TorveLio.Core.License;
using RenvoVio.TorveLio.Core.Metadata;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Core.ORM;
using RenvoVio.TorveLio.Core.Utils;
using RenvoVio.TorveLio.Security.Native;
using Claim = System.Security.Claims.Claim;

namespace RenvoVio.TorveLio.Security.Providers
{
    public class DefaultSecurityProvider : Core.Security.ISecurityProvider
    {
        private readonly IHttpContextAccessor _accessor;
        private readonly IEventService _events;
        private readonly IdentityProvider.LDAPConf _ldapConfig;
        private readonly IAuthenticationSchemeProvider _authenticationSchemeProvider;
        

        public DefaultSecurityProvider(IHttpContextAccessor accessor, IEventService events, IAuthenticationSchemeProvider authenticationSchemeProvider, IdentityProvider.LDAPConf ldapConfig = null)
        {
            _accessor = accessor;
            _events = events;
            _ldapConfig = ldapConfig;
            _authenticationSchemeProvider = authenticationSchemeProvider;

            // Deleting before starting keeps one scheduled import job under this name, so each
            // construction restarts it. Both calls block until they finish.
            if (_ldapConfig != null && _ldapConfig.AutoSyncTimer.HasValue)
            {
                TorveLioRuntime.DeleteJob("SecurityProvider").Wait();
                TorveLioRuntime.StartJob("SecurityProvider", _ldapConfig.AutoSyncTimer.Value, typeof(Core.Security.DirectoryAccessImportJob)).Wait();
            }
        }

        public Core.Security.User GetUserById(Guid id)
        {
            // A missing or locked user yields null here, whereas the current-user path yields
            // Anonymous.
            var securityUser = DbObject<SecurityUser>.SelectByKey(id).Result;
            if (securityUser == null || securityUser.IsLocked)
            {
                return null;
            }

            return CreateUser(securityUser);
        }

        public bool IsHttpContextNull => _accessor.HttpContext == null;

        /// <summary>
        /// Blocks on the async lookup. Each read repeats the impersonation check, but the database
        /// user load is cached per request.
        /// </summary>
        public Core.Security.User CurrentUser => GetCurrentUserAsync().Result;

        public async Task<Core.Security.User> GetCurrentUserAsync()
        {
            // No HttpContext, a non-claims identity or a missing "sub" claim all resolve to
            // Anonymous.
            if (!TryGetSubjectId(out var subjectClaim))
            {
                return Core.Security.User.Anonymous;
            }

            var user = await GetUserFromHttpContext(subjectClaim);
            await SetImpersonatedUserInfo(user);

            return user;
        }

        private bool TryGetSubjectId(out Claim claim)
        {
            claim = (_accessor.HttpContext?.User.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("sub");
            return claim != null;
        }

        private async Task<Core.Security.User> GetUserFromHttpContext(Claim subjectClaim)
        {
            Core.Security.User user;
            // Items acts as a per-request cache under "CurrentUser", so only the first successful
            // call loads from the database.
            if (_accessor.HttpContext.Items["CurrentUser"] == null)
            {
                // Guid.Parse throws FormatException when the subject claim is not a GUID.
                var securityUser = await DbObject<SecurityUser>.SelectByKey(Guid.Parse(subjectClaim.Value));

                if (securityUser != null && !securityUser.IsLocked)
                {
                    user = CreateUser(securityUser);

                    try
                    {
                        // Add throws if the key is already present. The exception is swallowed,
                        // and the line below returns whatever entry is stored.
                        _accessor.HttpContext.Items.Add("CurrentUser", user); //кладем пользователя в контекст запроса
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // Missing or locked users are not cached, so every call in the request queries
                    // again.
                    return Core.Security.User.Anonymous;
                }
            }

            return (Core.Security.User) _accessor.HttpContext.Items["CurrentUser"] ?? Core.Security.User.Anonymous;
        }

        /// <summary>
        /// Applies only to non-anonymous users whose request query has impersonatedUserId, and only
        /// while ImpersonatedUserId is unset. Because the user object is cached per request, later
        /// calls keep the first result. A value that fails to parse clears the id. A valid GUID
        /// with no matching user still sets the id but leaves the name null and the roles
        /// unchanged.
        /// </summary>
        private async Task SetImpersonatedUserInfo(Core.Security.User user)
        {
            if (!user.IsAnonymous)
            {
                if (_accessor.HttpContext?.Request != null &&
                    _accessor.HttpContext.Request.Query.ContainsKey("impersonatedUserId"))
                {
                    if (!user.ImpersonatedUserId.HasValue)
                    {
                        if (Guid.TryParse(_accessor.HttpContext.Request.Query["impersonatedUserId"], out var impUserId))
                        {
                            var impUser = await DbObject<SecurityUser>.SelectByKey(impUserId);
                            user.ImpersonatedUserName = impUser?.Name;
                            if (impUser != null)
                            {
                                var roles = await impUser.Roles.AsyncValue;
                                if (roles != null)
                                {
                                    user.ImpersonatedUserRoles = roles;
                                }
                            }
                            user.ImpersonatedUserId = impUserId;
                        }
                        else
                            user.ImpersonatedUserId = null;
                    }
                }
            }
        }

        /// <summary>
        /// Roles and Groups are converted with ToString, and a null collection becomes an empty
        /// list, so callers never receive null for either.
        /// </summary>
        private static Core.Security.User CreateUser(SecurityUser securityUser)
        {
            var user = new Core.Security.User(securityUser.Id, securityUser.Name);
            user.IsLocked = securityUser.IsLocked;
            user.Email = securityUser.Email;
            user.Localization = securityUser.Localization;
            user.Timezone = securityUser.Timezone;
            if (securityUser.Roles.Value != null)
            {
                user.Roles = securityUser.Roles.Value.Select(c => c.ToString()).ToList();
            }
            else
            {
                user.Roles = new List<string>();
            }

            if (securityUser.Groups.Value != null)
            {
                user.Groups = securityUser.Groups.Value.Select(c => c.ToString()).ToList();
            }
            else
            {
                user.Groups = new List<string>();
            }

            user.IsRTL = securityUser.IsRTL;
            user.Theme = securityUser.Theme;

            return user;
        }

        public bool CheckPermission(string group, string permission)
        {
            // CurrentUser is evaluated twice, and each read runs its own blocking lookup.
            if (CurrentUser == null)
            {
                return false;
            }
            else
            {
                return CheckPermission(CurrentUser.Id, group, permission);
            }
        }

        /// <summary>
        /// Virtual so subclasses can replace the rule. It passes false as the fourth argument, the
        /// same position named defaultIfPermissionNotExists in the code-action check.
        /// </summary>
        public virtual bool CheckPermission(Guid userId, string groupPermissionCode, string permissionCode)
        {
            return SecurityUser.CheckPermission(userId, groupPermissionCode, permissionCode, false).Result;
        }


        /// <summary>
        /// An unknown login returns false without raising an event. A valid password whose user
        /// record is missing falls through to the "invalid credentials" failure event. Only an
        /// existing, unlocked user raises the success event.
        /// </summary>
        public async Task<bool> ValidateUserByLoginAsync(string login, string password)
        {
            var credential = await SecurityUser.GetCredentialByLogin(login);
            if (credential == null)
            {
                return false;
            }

            var userIsValid = ValidateCredential(credential, password);

            if (userIsValid)
            {
                var securityUser = await DbObject<SecurityUser>.SelectByKey(credential.SecurityUserId);
                if (securityUser != null)
                {
                    if (!securityUser.IsLocked)
                    {
                        await _events.RaiseAsync(new UserLoginSuccessEvent(login, credential.SecurityUserId.ToString(), login, true));
                        return true;
                    }
                    else
                    {
                        await _events.RaiseAsync(new UserLoginFailureEvent(login, "locked out", true));
                        return false;
                    }
                }
            }

            await _events.RaiseAsync(new UserLoginFailureEvent(login, "invalid credentials", true));
            return false;
        }

        /// <summary>
        /// Returns true if any of the user's credentials accepts the password, and false for an
        /// empty list. It neither checks lock state nor raises events.
        /// </summary>
        public bool ValidateUserByUserId(Guid userId, string password)
        {
            var credentials = SecurityUser.GetCredentialByUserId(userId).Result;

            return credentials.Any(credential => ValidateCredential(credential, password));
        }

        /// <summary>
        /// Authentication types other than Classic and AD leave the result false.
        /// </summary>
        private bool ValidateCredential(SecurityCredential credential, string password)
        {
            var userIsValid = false;
            if (credential.AuthenticationType == SecurityCredential.AuthType.Classic)
            {
                // A missing salt or hash makes a Classic credential fail, and no hashing is
                // attempted.
                if (credential.PasswordSalt != null && credential.PasswordHash != null)
                {
                    var hash = HashHelper.GenerateStringHash(password, credential.PasswordSalt);
                    userIsValid = hash == credential.PasswordHash;
                }
                else
                {
                    userIsValid = false;
                }
            }
            else if (credential.AuthenticationType == SecurityCredential.AuthType.AD)
            {
                var userToken = IntPtr.Zero;

                try
                {
                    string[] arr = credential.Login.Split('\\');
                    if (arr.Count() != 2)
                    {
                        return false;
                    }

                    string userName = arr[1];
                    string domain = arr[0];
                    userToken = NativeMethods.LogonUser(userName, password, domain);

                    userIsValid = userToken != IntPtr.Zero;
                }
                finally
                {
                    // Runs on every exit, including the early return, so the handle is closed
                    // whatever token value LogonUser produced.
                    NativeMethods.CloseHandle(userToken);
                }
            }

            return userIsValid;
        }

        public SecurityCredential GetCredential(Guid userId)
        {
            var securityUser = DbObject<SecurityUser>.SelectByKey(userId).Result;
            if (securityUser != null && !securityUser.IsLocked)
            {
                // Returns the first credential row found for an unlocked user. Missing or locked
                // users, or no rows, give null.
                var list = DbObject<SecurityCredential>.SelectAsync(Filter.And.Equal(userId, nameof(SecurityCredential.SecurityUserId))).Result;
                if (list.Count > 0)
                    return list[0];
            }

            return null;
        }
        
        [Obsolete("Will be removed at 2.1 version. Use SignIn method")]
        public Task AuthorizeAsync(string login, bool remember)
        {
            throw new NotSupportedException("Will be removed at 2.1 version. Use SignIn method");
        }

        public async Task SignInAsync(string login, bool remember)
        {
            var user = await GetIdentityServerUserAsync(login);

            AuthenticationProperties authenticationProperties = null;
            // Remembered sign-ins get a persistent cookie expiring 30 days from now. Otherwise the
            // properties stay null and the scheme defaults apply.
            if (remember)
            {
                authenticationProperties = new AuthenticationProperties
                {
                    IsPersistent = true,
                    ExpiresUtc = new DateTimeOffset(DateTime.UtcNow.Add(TimeSpan.FromDays(30)))
                };
            }

            // GetIdentityServerUserAsync has already thrown if the login has no credential.
            await AuthenticationManagerExtensions.SignInAsync(_accessor.HttpContext, user, authenticationProperties);
            
        }


        
        public async Task SignOutAsync()
        {
            await AuthenticationHttpContextExtensions.SignOutAsync(_accessor.HttpContext);
            // HttpContext.User is read after sign-out. The logout event fires only if that
            // principal reports authenticated, and it uses the principal's subject id and display
            // name.
            var user = _accessor.HttpContext.User;
            if (user.IsAuthenticated())
                await _events.RaiseAsync(new UserLogoutSuccessEvent(user.GetSubjectId(), user.GetDisplayName()));
        }

        public async Task AuthenticateAsync(string login)
        {
            var user = await GetIdentityServerUserAsync(login);
            // Sets the principal for the current request only, and issues no authentication
            // cookie.
            _accessor.HttpContext.User = user.CreatePrincipal();
        }

        public async Task<bool> CheckFormPermissionAsync(string formName, string permissionName)
        {
            var form = TorveLioRuntime.Metadata.GetForm(formName);
            if (form == null)
            {
                // Unknown form names raise a plain Exception instead of returning false.
                throw new Exception("This form is not found!");
            }

            return await CheckFormPermissionAsync(form, permissionName);
        }

        public async Task<bool> CheckFormPermissionAsync(Form form, string permissionCode)
        {
            if (!CheckAnonymousFormAccess(form))
            {
                return false;
            }

            // An empty or whitespace SecurityGroup grants access once the anonymous gate has
            // passed. For example, an anonymous user on an anonymous form with group "Orders" is
            // checked as "Anonymous" against Orders and the given permission code.
            var result = string.IsNullOrWhiteSpace(form.SecurityGroup);
            if (!result)
            {
                result = CurrentUser.IsAnonymous
                    ? await SecurityUser.CheckPermission("Anonymous", form.SecurityGroup, permissionCode, false)
                        .ConfigureAwait(false)
                    : await SecurityUser.CheckPermission(CurrentUser.GetOperationUserId(), form.SecurityGroup,
                        permissionCode, false).ConfigureAwait(false);
            }

            return result;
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

        public bool CheckAnonymousFormAccess(Form form)
        {
            // The name is lower-cased before comparison, so a form named "Login" also lets
            // anonymous users through.
            var isLoginAction = form.Name.ToLower() == "login";

            return !CurrentUser.IsAnonymous || isLoginAction || form.IsAnonymous;
        }

        public async Task<bool> CheckCodeActionPermissionAsync(string name, bool defaultIfPermissionNotExists)
        {
            // Checks the "Execute" permission in a group named after the action, passing the
            // caller's default through.
            return await SecurityUser.CheckPermission(CurrentUser.GetOperationUserId(), name, "Execute", defaultIfPermissionNotExists).ConfigureAwait(false);
        }

        public virtual bool IsAvailableDirectoryAccessImport()
        {
            // Availability depends only on whether an LDAP configuration was supplied.
            return _ldapConfig != null;
        }

        public virtual async Task<Core.Security.ImportDirectoryAccessResult> ImportDirectoryAccessAsync()
        {
            // The provider is disposed only after the awaited import completes.
            using (var provider = new IdentityProvider.LdapDataProvider(_ldapConfig))
            {
                var sync = new DirectoryAccessSync(provider);
                return await sync.ImportAsync();
            }
        }



        public async Task<IEnumerable<Core.Security.ExternalLoginProviderInfo>> GetExternalProvidersAsync()
        {
            // Only schemes with a non-blank display name are listed. The Select is lazy and runs
            // when the caller enumerates it.
            return (await _authenticationSchemeProvider.GetAllSchemesAsync()).Where(x => !string.IsNullOrWhiteSpace(x.DisplayName)).Select(x => new Core.Security.ExternalLoginProviderInfo
            {
                Name = x.Name,
                DisplayName = x.DisplayName
            });
        }

        private static async Task<IdentityServerUser> GetIdentityServerUserAsync(string login)
        {
            var credential = await SecurityUser.GetCredentialByLogin(login);
            if (credential == null)
            {
                throw new Exception("Can't find credentials for login " + login);
            }

            // The subject id is the credential's user GUID and the display name is the login text.
            return new IdentityServerUser(credential.SecurityUserId.ToString())
            {
                DisplayName = login
            };
        }
        
        internal static async Task CheckUsersLicense()
        {
            var maxNumberOfUsers = Licensing.GetLicenseRestrictions<TorveLioRestrictions>().MaxNumberOfUsers;
            // A limit of zero or less means no restriction. Reaching the limit is allowed, and
            // only exceeding it throws, so a limit of 10 with 11 users raises
            // LicenseException("users", 10, 11).
            if (maxNumberOfUsers > 0)
            {
                var usersCount = await DbObject<SecurityUser>.GetCountAsync();
                if (usersCount > maxNumberOfUsers)
                {
                    throw new LicenseException("users", maxNumberOfUsers, usersCount);
                }
            }
        }
    }
}
