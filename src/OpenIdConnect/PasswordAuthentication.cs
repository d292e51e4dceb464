/*
 * Validates the resource-owner password grant through the runtime security provider. On success it
 * also signs the user in with a persistent cookie and sets the grant result.
 */
using System;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Hosting;
using RenvoVio.TorveLio.Core;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Core.Security;
using RenvoVio.TorveLio.Security.Providers;

namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public class PasswordAuthentication : IResourceOwnerPasswordValidator
    {
        public async Task ValidateAsync(ResourceOwnerPasswordValidationContext context)
        {
            if (await TorveLioRuntime.Security.ValidateUserByLoginAsync(context.UserName, context.Password))
            {
                await TorveLioRuntime.Security.SignInAsync(context.UserName, true);
                var cred = await SecurityUser.GetCredentialByLogin(context.UserName);

                // The result is set only when the credential is found, so a valid login without a
                // credential leaves context.Result untouched.
                if (cred != null)
                {
                    // The subject is the security user's id, not the login name, and "pwd" is
                    // recorded as the authentication method.
                    context.Result = new GrantValidationResult(cred.SecurityUserId.ToString(), "pwd");
                }
            }
        }
    }
}
