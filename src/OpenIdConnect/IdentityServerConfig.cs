/*
 * Builds the static IdentityServer setup: the openid and profile identity resources, one API
 * resource and scope named "IdentityServerApi", and two clients. Redirect and CORS settings for
 * those clients come from the hosts passed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using IdentityServer4;
using IdentityServer4.Models;
using IdentityServer4.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RenvoVio.TorveLio.Core.Security;

namespace RenvoVio.TorveLio.Security.OpenIdConnect
{
    public class IdentityServerConfig
    {

        public static IEnumerable<IdentityResource> GetIdentityResources()
        {
            return new List<IdentityResource>
            {
                new IdentityResources.OpenId(),
                new IdentityResources.Profile()
            };
        }

        public static IEnumerable<ApiResource> GetApiResources()
        {
            return new List<ApiResource>
            {
                new ApiResource("IdentityServerApi")
            };
        }
        
        public static IEnumerable<ApiScope> GetApiScopes()
        {
            return new List<ApiScope>
            {
                new ApiScope("IdentityServerApi")
            };
        }
        
        /// <summary>
        /// For each host H this adds H and "H/silentRenew.html" as redirect URIs and
        /// "H/Account/Login" as a post-logout URI. allowedHosts is enumerated twice, here and for
        /// the CORS origins.
        /// </summary>
        public static List<Client> GetClients(IEnumerable<string> allowedHosts,
            List<string> allowedRedirectsMobile = null)
        {
            var redirectUris = new List<string>();
            var postLogoutRedirectUris = new List<string>();

            foreach (var redirectHost in allowedHosts)
            {
                redirectUris.Add(redirectHost);
                redirectUris.Add($"{redirectHost}/silentRenew.html");
                postLogoutRedirectUris.Add($"{redirectHost}/Account/Login");
            }

            // A null or empty mobile list is replaced by one custom-scheme redirect.
            if (allowedRedirectsMobile == null || allowedRedirectsMobile.Count == 0)
            {
                allowedRedirectsMobile = new List<string>() { "torvelio:/oauthredirect" };
            }
            
            return new List<Client>
            {
                new Client
                {
                    // The browser client uses the implicit flow with tokens sent through the
                    // browser and no consent screen. Its CORS origins skip blank hosts, which are
                    // still added to its redirect lists. The mobile client needs no secret but
                    // requires PKCE, allows refresh tokens through offline access, and accepts
                    // code, password and client-credential grants.
                    ClientId = "spa",
                    ClientName = "SinglePage",
                    AllowedGrantTypes = GrantTypes.Implicit,
                    AllowAccessTokensViaBrowser = true,
                    RequireConsent = false,
                    RedirectUris = redirectUris,
                    PostLogoutRedirectUris = postLogoutRedirectUris,
                    AllowedScopes = {"openid", "profile", "IdentityServerApi"},
                    AllowedCorsOrigins = allowedHosts.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()
                },

                new Client
                {
                    ClientId = "mobile",
                    ClientName = "MobileApp",
                    RequireClientSecret = false,
                    RedirectUris = allowedRedirectsMobile,
                    AllowedGrantTypes = new List<string>()
                    {
                        GrantType.AuthorizationCode,
                        GrantType.ResourceOwnerPassword,
                        GrantType.ClientCredentials
                    },

                    RequireConsent = false,
                    RequirePkce = true,
                    AllowedScopes = {"openid", "profile", "IdentityServerApi"},
                    AllowOfflineAccess = true,
                }
            };
        }
    }
}
