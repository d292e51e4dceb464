/*
 * Tests the OpenID Connect server built on IdentityServer4. It covers password-grant tokens and
 * the userinfo they unlock, the choice and rules of the redirect URI validator, and which key
 * signs tokens outside development. Each check starts its own host, with settings passed as
 * key=value strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Security.OpenIdConnect;
using Xunit;

public class IdentityServerTests
{
    /// <summary>
    /// Requests a token for the mobile client with the password grant; the scopes include openid
    /// and profile so the userinfo endpoint can return the user's claims.
    /// </summary>
    private static Task<HttpResponseMessage> Token(HttpClient client, string user, string password) =>
        client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = "mobile",
            ["grant_type"] = "password",
            ["username"] = user,
            ["password"] = password,
            ["scope"] = "openid profile IdentityServerApi"
        }));

    [Fact]
    public async Task PasswordGrantGivesATokenWhoseUserinfoHoldsTheUsersClaims()
    {
        using var host = ExampleHost.Start();
        var client = host.Client();

        var response = await Token(client, "manager", "manager-pass");
        var token = (await response.Content.ReadFromJsonElement()).GetProperty("access_token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var userinfo = await client.Json("/connect/userinfo");

        // The subject claim is the local user id.
        Assert.Equal((await ExampleHost.UserId("manager")).ToString(), userinfo.GetProperty("sub").GetString());
        Assert.Equal("manager", userinfo.GetProperty("name").GetString());
        Assert.Equal("Europe/Berlin", userinfo.GetProperty("zoneinfo").GetString());
        // A wrong password and a locked account are refused the same way, with 400 and
        // invalid_grant.
        foreach (var (user, password) in new[] { ("manager", "wrong"), ("locked", "locked-pass") })
        {
            var refused = await Token(host.Client(), user, password);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("invalid_grant", (await refused.Content.ReadFromJsonElement()).GetProperty("error").GetString());
        }

        var manager = await SecurityUser.SelectByKey(await ExampleHost.UserId("manager"));
        manager.IsLocked = true;
        await manager.ApplyAsync();
        // The token issued before the lock no longer reaches userinfo, so the lock is checked each
        // time the token is used, not only when it is issued.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/connect/userinfo")).StatusCode);
    }

    [Fact]
    public async Task RedirectHostsChooseTheRedirectUriValidator()
    {
        // Without RedirectHosts the same-host validator is registered; the wildcard entry below
        // switches to the void-host validator.
        using (var host = ExampleHost.Start())
            Assert.IsType<SameHostRedirectUriValidator>(host.Services.GetRequiredService<IRedirectUriValidator>());
        using (var host = ExampleHost.Start("IdentityServerSettings:RedirectHosts:0=*"))
            Assert.IsType<VoidHostRedirectUriValidator>(host.Services.GetRequiredService<IRedirectUriValidator>());

        var context = new DefaultHttpContext();
        context.Request.Scheme = "https";
        context.Request.Host = new HostString("app.example.org");
        // Builds the validator over a fixed request context, so the current host it compares
        // against is https on app.example.org.
        var validator = new SameHostRedirectUriValidator(new HttpContextAccessor { HttpContext = context });
        // GetClients takes a list of redirect hosts, and one empty entry is enough to build the
        // spa client.
        var spa = IdentityServerConfig.GetClients(new[] { string.Empty }).Single(c => c.ClientId == "spa");
        // The same path passes on the current host and fails on another host.
        Assert.True(await validator.IsRedirectUriValidAsync("https://app.example.org/silentRenew.html", spa));
        Assert.False(await validator.IsRedirectUriValidAsync("https://other.example.org/silentRenew.html", spa));
        Assert.True(await validator.IsPostLogoutRedirectUriValidAsync("https://app.example.org/Account/Login", spa));
    }

    [Fact]
    public async Task OutsideDevelopmentTheCertificateFileSignsAndAMissingFileFallsBack()
    {
        using var key = RSA.Create(2048);
        // A self-signed RSA certificate valid from a day ago to a day from now, so it is current
        // whenever the test runs.
        using var certificate = new CertificateRequest("CN=signing", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var file = Path.GetTempFileName();
        // Written as a password-protected PFX file that the host loads by path.
        File.WriteAllBytes(file, certificate.Export(X509ContentType.Pfx, "pwd"));

        using (var host = ExampleHost.Start("environment=Production", $"IdentityServerSettings:CertificateFile={file}", "IdentityServerSettings:CertificatePassword=pwd"))
        {
            var keys = (await host.Client().Json("/.well-known/openid-configuration/jwks")).GetProperty("keys");
            // In Production the first published key is the certificate's, identified by its
            // thumbprint.
            Assert.Equal(certificate.Thumbprint, keys[0].GetProperty("kid").GetString());
        }
        // A missing certificate file does not stop the host from starting; it publishes a
        // different key instead.
        using (var host = ExampleHost.Start("environment=Production", "IdentityServerSettings:CertificateFile=/nonexistent.pfx"))
        {
            var keys = (await host.Client().Json("/.well-known/openid-configuration/jwks")).GetProperty("keys");
            Assert.NotEqual(certificate.Thumbprint, keys[0].GetProperty("kid").GetString());
        }
        File.Delete(file);
    }
}
