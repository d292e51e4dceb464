/*
 * Runs the example host with the ObsoleteCookieProvider setting switched on. Through HTTP clients
 * that each keep their own cookies, it checks how that provider treats a signed-in user later
 * removed from the directory, an anonymous caller, and a user count above the licence. Each test
 * starts a fresh host. The first test also resets the directory and imports it through a manager's
 * session before acting.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RenvoVio.TorveLio.Core;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using Xunit;

public class CookieProviderTests
{
    [Fact]
    public async Task ARemovedDirectoryUserIsSentToTheLogin()
    {
        ExampleHost.StartDirectory();
        using var host = ExampleHost.Start("ObsoleteCookieProvider=true");
        var manager = host.Client();
        await manager.Login("manager", "manager-pass");
        // The manager's import creates the directory users, so the domain login below has a local
        // account to sign in to.
        await manager.Json("/account/import", HttpMethod.Post);
        var anna = host.Client();
        Assert.True(await anna.Login("corp\\anna", "anna-pass"));
        Assert.Equal("Anna Berg", (await anna.Json("/account/user")).GetProperty("name").GetString());

        ExampleHost.DeleteFromDirectory("anna");
        // This second import locks the removed user while the client still holds that user's
        // cookie.
        await manager.Json("/account/import", HttpMethod.Post);

        // This user leaves the directory without another import; the unlocked state asserted below
        // shows that the refused request did not start an import of its own.
        ExampleHost.DeleteFromDirectory("carl");
        var authorized = await anna.PostAsync("/account/import", null);
        Assert.Equal(HttpStatusCode.Redirect, authorized.StatusCode);
        Assert.Equal("/account/login?ReturnUrl=/account/import", authorized.Headers.Location.OriginalString);
        Assert.Equal("", await authorized.Content.ReadAsStringAsync());
        Assert.False((await SecurityUser.SelectByPrincipal("corp\\carl")).IsLocked);
        // A GET for the current user is not redirected; it answers 200 with a JSON null body, so
        // the old cookie no longer names any user.
        var anonymous = await anna.GetAsync("/account/user");
        Assert.Equal(HttpStatusCode.OK, anonymous.StatusCode);
        Assert.Equal("null", await anonymous.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AnAnonymousCallerIsRefusedWhereAGroupOrSignInIsNeeded()
    {
        using var host = ExampleHost.Start("ObsoleteCookieProvider=true");
        var anonymous = host.Client();
        Assert.Equal("false", await anonymous.GetStringAsync("/account/form?name=Orders&permission=Read"));
        Assert.Equal("false", await anonymous.GetStringAsync("/account/codeaction?name=ExportOrders"));
        Assert.False(TorveLioRuntime.Security.CheckAnonymousFormAccess("Orders"));
        Assert.True(TorveLioRuntime.Security.CheckAnonymousFormAccess("Welcome"));
    }

    [Fact]
    public async Task MoreUsersThanTheLicenceAllowsStopTheCurrentUser()
    {
        using var host = ExampleHost.Start("ObsoleteCookieProvider=true");
        var client = host.Client();
        await client.Login("manager", "manager-pass");
        Assert.Equal("manager", (await client.Json("/account/user")).GetProperty("name").GetString());

        // The loop stops at the first count above ten, which is 11 when ten or fewer users existed
        // before, matching the count in the expected message.
        while (await SecurityUser.GetCountAsync() <= 10)
            await new SecurityUser { Id = Guid.NewGuid(), Name = "extra" }.ApplyAsync();

        // A user who is already signed in is refused on the next request with a 500 whose body is
        // the licence message.
        var response = await client.GetAsync("/account/user");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("The licence allows 10 users; there are 11.", await response.Content.ReadAsStringAsync());
    }
}
