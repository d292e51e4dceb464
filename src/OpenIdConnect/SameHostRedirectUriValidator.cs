/*
 * Accepts a redirect or post-logout URI only when it equals the current request's scheme and host
 * followed by one of the client's registered values, so those values are stored as host-relative
 * paths.
 */
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public class SameHostRedirectUriValidator : IRedirectUriValidator
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public SameHostRedirectUriValidator(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<bool> IsPostLogoutRedirectUriValidAsync(string requestedUri, Client client)
        {
            var request = _httpContextAccessor.HttpContext.Request;
            return Task.FromResult(client.PostLogoutRedirectUris.Any(u => requestedUri == $"{request.Scheme}://{request.Host}{u}"));
        }
        public Task<bool> IsRedirectUriValidAsync(string requestedUri, Client client)
        {
            var request = _httpContextAccessor.HttpContext.Request;
            return Task.FromResult(client.RedirectUris.Any(u => requestedUri == $"{request.Scheme}://{request.Host}{u}"));
        }
    }
}
