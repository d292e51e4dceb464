/*
 * Redirect URI validator that reports every requested redirect and post-logout URI as valid,
 * whatever the URI or client.
 */
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public class VoidHostRedirectUriValidator : IRedirectUriValidator
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public VoidHostRedirectUriValidator(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<bool> IsPostLogoutRedirectUriValidAsync(string requestedUri, Client client)
        {
            // Returns an already completed task without inspecting requestedUri or client.
            return Task.FromResult(true);
        }
        public Task<bool> IsRedirectUriValidAsync(string requestedUri, Client client)
        {
            return Task.FromResult(true);

        }
    }
}
