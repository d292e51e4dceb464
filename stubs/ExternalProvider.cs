// Stand-in for an external sign-in provider (a social or company login), which is not rebuilt
// here. Challenging it signs the identity given on the request's query (sub, name, email) into
// IdentityServer's external cookie, as a provider's callback would, and redirects to the
// challenge's RedirectUri.
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ExternalProviderStandIn
{
    public class ExternalProviderHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public ExternalProviderHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync() => Task.FromResult(AuthenticateResult.NoResult());

        protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            var query = Request.Query;
            var identity = new ClaimsIdentity(new[]
            {
                new Claim("sub", query["sub"].ToString()),
                new Claim(ClaimTypes.Name, query["name"].ToString()),
                new Claim(ClaimTypes.Email, query["email"].ToString())
            }, Scheme.Name);

            var signIn = new AuthenticationProperties();
            signIn.Items["scheme"] = Scheme.Name;
            signIn.Items["returnUrl"] = properties.Items.TryGetValue("returnUrl", out var returnUrl) ? returnUrl : null;
            await Context.SignInAsync("idsrv.external", new ClaimsPrincipal(identity), signIn);

            Response.Redirect(properties.RedirectUri);
        }
    }
}
