/*
 * Completes an external sign-in. It reads the temporary external cookie and finds the local user
 * by provider scheme and provider user id. If no user is found, it creates or links one through
 * IExternalCredentialsProcessor. It then signs in locally with the provider's session id and
 * id_token carried over, and removes the external cookie. Finally it raises a login success event
 * and returns the URL to continue to.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityModel;
using IdentityServer4;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using IdentityServer4.Events;
using IdentityServer4.Services;
using IdentityServerUser = IdentityServer4.IdentityServerUser;

namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public class ExternalLogonService : IExternalLogonService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IIdentityServerInteractionService _interaction;
        private readonly IEventService _events;
        private readonly IExternalCredentialsProcessor _externalCredentialsProcessor;

        public ExternalLogonService(IHttpContextAccessor httpContextAccessor, IIdentityServerInteractionService interaction, IEventService events, IExternalCredentialsProcessor externalCredentialsProcessor)
        {
            _httpContextAccessor = httpContextAccessor;
            _interaction = interaction;
            _events = events;
            _externalCredentialsProcessor = externalCredentialsProcessor;
        }

        public async Task<string> Callback()
        {
            var result = await _httpContextAccessor.HttpContext.AuthenticateAsync(IdentityServerConstants.ExternalCookieAuthenticationScheme);
            // A null result and a failed result are both rejected here.
            if (result?.Succeeded != true)
            {
                throw new Exception("External authentication error");
            }


            (SecurityUser user, string provider, string providerUserId, IEnumerable<Claim> claims) = await FindUserFromExternalProviderAsync(result).ConfigureAwait(false);

            if (user == null)
            {
                user = await _externalCredentialsProcessor.UserFromCredentialsAsync(provider, providerUserId, claims).ConfigureAwait(false);
            }

            var additionalClaims = new List<Claim>();
            var localSignInProps = new AuthenticationProperties();
            // Fills additionalClaims and localSignInProps in place before they are used to build
            // the local sign-in.
            ProcessLoginCallbackForOidc(result, additionalClaims, localSignInProps);

            var isuser = new IdentityServerUser(user.Id.ToString())
            {
                DisplayName = user.Name,
                IdentityProvider = provider,
                AdditionalClaims = additionalClaims.ToArray()
            };

            await _httpContextAccessor.HttpContext.SignInAsync(isuser, localSignInProps).ConfigureAwait(false);

            // Runs after the local sign-in, so the external cookie is removed only once the local
            // one has been issued.
            await _httpContextAccessor.HttpContext.SignOutAsync(IdentityServerConstants.ExternalCookieAuthenticationScheme)
                .ConfigureAwait(false);

            result.Properties.Items.TryGetValue("returnUrl", out var returnUrl);
            // Without a stored returnUrl, the app root "~/" is used.
            returnUrl = returnUrl ?? "~/";
            // Gives null when returnUrl is not an authorization request, so the event is raised
            // with a null client id.
            var context = await _interaction.GetAuthorizationContextAsync(returnUrl);

            await _events.RaiseAsync(new UserLoginSuccessEvent(provider, providerUserId, user.Id.ToString(), user.Name, true, context?.Client?.ClientId)).ConfigureAwait(false);

            return returnUrl;
        }

        private async Task<(SecurityUser user, string provider, string providerUserId, IEnumerable<Claim> claims)>
            FindUserFromExternalProviderAsync(AuthenticateResult result)
        {
            var externalUser = result.Principal;
            // Prefers the "sub" claim and falls back to NameIdentifier. The chosen claim is
            // removed from the list so only the remaining claims reach the credentials processor.
            var userIdClaim = externalUser.FindFirst(JwtClaimTypes.Subject) ?? externalUser.FindFirst(ClaimTypes.NameIdentifier) ?? throw new Exception("Unknown userid");
            var claims = externalUser.Claims.ToList();
            claims.Remove(userIdClaim);

            // The dictionary indexer throws if the "scheme" item is absent.
            var provider = result.Properties.Items["scheme"];
            var providerUserId = userIdClaim.Value;

            var user = await SecurityUser.SelectByExternalProvider(provider, providerUserId).ConfigureAwait(false);

            return (user, provider, providerUserId, claims);
        }

        private void ProcessLoginCallbackForOidc(AuthenticateResult externalResult, List<Claim> localClaims, AuthenticationProperties localSignInProps)
        {
            // Copies the provider's session id claim, if any, into the local sign-in claims.
            var sid = externalResult.Principal.Claims.FirstOrDefault(x => x.Type == JwtClaimTypes.SessionId);
            if (sid != null)
            {
                localClaims.Add(new Claim(JwtClaimTypes.SessionId, sid.Value));
            }

            // Stores the provider's id_token in the local authentication properties when one was
            // saved.
            var idToken = externalResult.Properties.GetTokenValue("id_token");
            if (idToken != null)
            {
                localSignInProps.StoreTokens(new[] { new AuthenticationToken { Name = "id_token", Value = idToken } });
            }
        }
    }
}
