/*
 * Registers the IdentityServer4 host in DI from the "IdentityServerSettings" configuration
 * section. It adds local API bearer authentication and a default authorization policy over the
 * IdentityServer schemes, then chooses a redirect URI validator from the configured hosts. It
 * builds the client list, sets up in-memory stores and a profile service, chooses a signing
 * credential by environment and certificate file, and adds password grant validation. The builder
 * is returned so that callers can chain more registrations.
 */
using System.Collections.Generic;
using System.Linq;
using IdentityServer4.Hosting.LocalApiAuthentication;
using IdentityServer4.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RenvoVio.TorveLio.Security.OpenIdConnect;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using IdentityServer4.Validation;

namespace Microsoft.Extensions.DependencyInjection;

public static class IdentityServerExtensions
{
    public static IIdentityServerBuilder ConfigureIdentityServer(this IServiceCollection services,
        IConfigurationRoot configuration, IWebHostEnvironment hostingEnvironment, ILogger logger = null,
        List<Client> extraClients = null)
    {
        // settings is null when the section is absent, and every later use guards for that case.
        var settings = configuration.GetSection("IdentityServerSettings")
            .Get<RenvoVio.TorveLio.Security.OpenIdConnect.IdentityServerSettings>();
        
        
        services.AddAuthentication()
            .AddLocalApi(options =>{
                options.ExpectedScope = "IdentityServerApi";
            });

        services.AddAuthorization(options =>
        {
            // Any of the three schemes can authenticate a request under the default policy.
            options.DefaultPolicy = new AuthorizationPolicyBuilder(
                    "idsrv.external",
                    "idsrv",
                    "IdentityServerAccessToken")
                .RequireAuthenticatedUser()
                .Build();
        });

        IEnumerable<string> hosts = null;
        // Three cases are handled. A list with no "*" is used as the redirect hosts. A "*"
        // anywhere in the list swaps in VoidHostRedirectUriValidator with a single empty host. A
        // missing or empty list uses SameHostRedirectUriValidator with a single empty host.
        if (settings?.RedirectHosts?.Length > 0)
        {
            var isAnyHost = settings.RedirectHosts.Any(c => c == "*");
            if (!isAnyHost)
            {
                hosts = settings.RedirectHosts;
            }
            else
            {
                hosts = new List<string>() { string.Empty };
                logger?.LogInformation("'Redirect hosts provided '*'. Using VoidHostRedirectUriValidator");
                services.AddTransient<IRedirectUriValidator, VoidHostRedirectUriValidator>();
            }
        }
        else
        {
            hosts = new List<string>() { string.Empty };
            logger?.LogInformation("No redirect hosts provided. Using SameHostRedirectUriValidator");
            services.AddTransient<IRedirectUriValidator, SameHostRedirectUriValidator>();
        }


        // Mobile redirect hosts are passed as null when they are not configured, and are copied
        // into a new list otherwise.
        var clients = IdentityServerConfig.GetClients(hosts,
            settings?.RedirectHostsMobile != null
                ? new List<string>(settings.RedirectHostsMobile)
                : null);

        if (extraClients != null)
        {
            // Extra clients are appended after the configured ones.
            clients.AddRange(extraClients);
        }

        // The in-memory persisted grants live in process memory, so issued refresh tokens and
        // codes do not survive a restart.
        var builder = services.AddIdentityServer(options => { options.UserInteraction.LogoutUrl = "/account/logoff"; })
            .AddInMemoryPersistedGrants()
            .AddInMemoryIdentityResources(IdentityServerConfig.GetIdentityResources())
            .AddInMemoryApiResources(IdentityServerConfig.GetApiResources())
            .AddInMemoryApiScopes(IdentityServerConfig.GetApiScopes())
            .AddInMemoryClients(clients)
            .AddProfileService<UserProfileService>();

        // TryAddTransient registers nothing if an implementation is already registered, so a
        // caller can supply its own before calling this.
        services.TryAddTransient<IExternalCredentialsProcessor, ExternalCredentialsProcessor>();
        services.TryAddTransient<IExternalLogonService, ExternalLogonService>();

        // Outside Development, a real certificate is used only when CertificateFile is set and the
        // file exists. In both other cases a developer signing credential is added and a warning
        // is logged.
        if (hostingEnvironment.IsDevelopment())
        {
            builder.AddDeveloperSigningCredential();
        }
        else
        {
            if (settings != null && !string.IsNullOrWhiteSpace(settings.CertificateFile))
            {
                if (!File.Exists(settings.CertificateFile))
                {
                    builder.AddDeveloperSigningCredential();
                    logger?.LogWarning($"Signing certificate file `{settings.CertificateFile}` for Identity Server not found.");
                }
                else
                {
                    // CertificatePassword is passed as-is to the X509Certificate2 constructor, and
                    // tokens are signed with RS256.
                    builder.AddSigningCredential(new X509Certificate2(settings.CertificateFile, settings.CertificatePassword),"RS256");
                }

            }
            else
            {
                builder.AddDeveloperSigningCredential();
                logger?.LogWarning("Configuration for signing JWT tokens wasn't provided.");
            }
        }

        builder.AddResourceOwnerValidator<PasswordAuthentication>();

        return builder;
    }
}
