// The IdentityServer4 4.x members that the module calls and 3.0.0 (the only version served) lacks,
// over 3.0.0's own types.
using System.Collections.Generic;
using IdentityServer4.Models;

namespace IdentityServer4.Models
{
    /// <summary>
    /// 4.x's API scope; 3.0.0 names it Scope.
    /// </summary>
    public class ApiScope : Scope
    {
        public ApiScope(string name) : base(name)
        {
        }
    }
}

namespace IdentityServer4
{
    public static class AuthorizationRequestExtensions
    {
        extension(AuthorizationRequest request)
        {
            /// <summary>
            /// 4.x's client of the request; 3.0.0 keeps only its ClientId.
            /// </summary>
            public Client Client => new Client { ClientId = request.ClientId };
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class IdentityServerBuilderApiScopeExtensions
    {
        /// <summary>
        /// 3.0.0 serves an API's scopes from its ApiResource, and an ApiResource made from a name
        /// already holds the scope of that name; the scopes are registered for whoever reads them.
        /// </summary>
        public static IIdentityServerBuilder AddInMemoryApiScopes(this IIdentityServerBuilder builder, IEnumerable<ApiScope> scopes)
        {
            builder.Services.AddSingleton(scopes);
            return builder;
        }
    }
}
