/*
 * Signs in through the external provider named example by following its two redirects. Through the
 * current-user endpoint, it checks that a subject creates one local user on first use, is reused
 * when it returns, and is matched to an existing user by email. A callback reached with no
 * external sign-in before it returns an error text.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using Xunit;

public class ExternalLoginTests
{
    private static async Task<HttpClient> SignIn(Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program> host, string sub, string name, string email)
    {
        var client = host.Client();
        // The query carries the identity the provider should return (subject, name and email), and
        // the answer is a redirect to the callback rather than to a remote site.
        var challenge = await client.GetAsync($"/account/external?provider=example&returnUrl=/account/user&sub={sub}&name={name}&email={email}");
        Assert.Equal("/account/externalcallback", challenge.Headers.Location.OriginalString);
        // The same client carries the cookies from the challenge, which the callback needs to
        // finish the sign-in and redirect to the returnUrl.
        var callback = await client.GetAsync("/account/externalcallback");
        Assert.Equal("/account/user", callback.Headers.Location.OriginalString);
        return client;
    }

    [Fact]
    public async Task ExternalIdentitiesAreCreatedOnceOrLinkedByEmail()
    {
        using var host = ExampleHost.Start();
        var providers = await host.Client().Json("/account/providers");
        Assert.Equal("Example login", providers.EnumerateArray().Single().GetProperty("displayName").GetString());
        var users = await SecurityUser.GetCountAsync();

        var eve = await (await SignIn(host, "ext-1", "Eve", "eve@example.org")).Json("/account/user");
        Assert.Equal(("Eve", "eve@example.org"), (eve.GetProperty("name").GetString(), eve.GetProperty("email").GetString()));
        var credential = (await SecurityUser.GetCredentialByUserId(eve.GetProperty("id").GetGuid())).Single();
        // The credential stores the provider name and uses the subject as its login.
        Assert.Equal(("example", "ext-1", (byte)2), (credential.ExternalProviderName, credential.Login, credential.AuthenticationType));

        var again = await (await SignIn(host, "ext-1", "Eve", "eve@example.org")).Json("/account/user");
        Assert.Equal(eve.GetProperty("id").GetGuid(), again.GetProperty("id").GetGuid());
        // Two sign-ins with the same subject added just one user.
        Assert.Equal(users + 1, await SecurityUser.GetCountAsync());

        var manager = await (await SignIn(host, "ext-2", "Manager", "manager@example.org")).Json("/account/user");
        // A new subject whose email matches the seeded manager is linked to that existing user
        // instead of creating a new one.
        Assert.Equal(await ExampleHost.UserId("manager"), manager.GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task CallbackWithoutAnExternalSignInIsAnError()
    {
        using var host = ExampleHost.Start();

        var response = await host.Client().GetAsync("/account/externalcallback");

        Assert.Equal("External authentication error", await response.Content.ReadAsStringAsync());
    }
}
